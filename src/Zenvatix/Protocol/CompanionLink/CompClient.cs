/*
 * Keeps the bytes of any unfinished frame in one pending array across calls, so AddIncomingData
 * can take chunks however the socket splits them, and subscribers see only complete frames, in the
 * order they arrived. The static helpers then read a frame's type and payload.
 */
using System;
using telbetia;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// Reassembles received bytes into whole Companion frames (1 type byte, 3-byte big-endian
    /// length, payload) and raises NewCompProtocolMessage once per frame, header kept.
    /// </summary>
    internal class CompClient
    {
        public enum CompanionFrameType
        {
            NoOp = CompanionFrame.FrameType.NoOp,
            PV_Start = CompanionFrame.FrameType.PV_Start,
            PV_Next = CompanionFrame.FrameType.PV_Next,
            U_OPACK = CompanionFrame.FrameType.U_OPACK,
            E_OPACK = CompanionFrame.FrameType.E_OPACK,
        }

        private byte[] pending = new byte[0];

        public event Action<byte[]> NewCompProtocolMessage;

        /// <summary>
        /// Only the first length bytes of data are used, appended after the bytes left over from
        /// the previous call.
        /// </summary>
        public void AddIncomingData(byte[] data, int length)
        {
            byte[] joined = new byte[this.pending.Length + length];
            Buffer.BlockCopy(this.pending, 0, joined, 0, this.pending.Length);
            Buffer.BlockCopy(data, 0, joined, this.pending.Length, length);

            int offset = 0;
            // The header test comes first so the payload length is never read from a partial
            // header: with the 4-byte header, 10 buffered bytes of a frame whose payload is 8
            // bytes wait for 2 more.
            while (joined.Length - offset >= CompanionFrame.HeaderSize && joined.Length - offset >= CompanionFrame.HeaderSize + CompanionFrame.PayloadLength(joined, offset))
            {
                byte[] frame = new byte[CompanionFrame.HeaderSize + CompanionFrame.PayloadLength(joined, offset)];
                Buffer.BlockCopy(joined, offset, frame, 0, frame.Length);
                offset += frame.Length;

                var handler = this.NewCompProtocolMessage;
                if (handler != null)
                {
                    handler(frame);
                }
            }

            // The bytes after the last whole frame are kept for the next call; the array is empty
            // when every byte was used.
            this.pending = new byte[joined.Length - offset];
            Buffer.BlockCopy(joined, offset, this.pending, 0, this.pending.Length);
        }

        public static CompanionFrameType GetCompanionFrameType(byte[] frame)
        {
            return (CompanionFrameType)CompanionFrame.ReadType(frame);
        }

        public static byte[] StripCompPrefix(byte[] frame)
        {
            return CompanionFrame.ReadPayload(frame);
        }
    }
}

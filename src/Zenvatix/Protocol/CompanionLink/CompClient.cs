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
            NoOp = M0.af.NoOp,
            PV_Start = M0.af.PV_Start,
            PV_Next = M0.af.PV_Next,
            U_OPACK = M0.af.U_OPACK,
            E_OPACK = M0.af.E_OPACK,
        }

        private byte[] pending = new byte[0];

        public event Action<byte[]> NewCompProtocolMessage;

        public void AddIncomingData(byte[] data, int length)
        {
            byte[] joined = new byte[this.pending.Length + length];
            Buffer.BlockCopy(this.pending, 0, joined, 0, this.pending.Length);
            Buffer.BlockCopy(data, 0, joined, this.pending.Length, length);

            int offset = 0;
            while (joined.Length - offset >= M0.HeaderSize && joined.Length - offset >= M0.HeaderSize + M0.hl(joined, offset))
            {
                byte[] frame = new byte[M0.HeaderSize + M0.hl(joined, offset)];
                Buffer.BlockCopy(joined, offset, frame, 0, frame.Length);
                offset += frame.Length;

                var handler = this.NewCompProtocolMessage;
                if (handler != null)
                {
                    handler(frame);
                }
            }

            this.pending = new byte[joined.Length - offset];
            Buffer.BlockCopy(joined, offset, this.pending, 0, this.pending.Length);
        }

        public static CompanionFrameType GetCompanionFrameType(byte[] frame)
        {
            return (CompanionFrameType)M0.f(frame);
        }

        public static byte[] StripCompPrefix(byte[] frame)
        {
            return M0.hf(frame);
        }
    }
}

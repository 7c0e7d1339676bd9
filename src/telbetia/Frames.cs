/*
 * Companion frames: one type byte, a 3-byte big-endian payload length, then the payload.
 */
using System;

namespace telbetia
{
    /// <summary>
    /// Builds and reads Companion frames.
    /// </summary>
    internal static class CompanionFrame
    {
        internal enum FrameType : byte
        {
            NoOp = 1,
            PV_Start = 5,
            PV_Next = 6,
            U_OPACK = 7,
            E_OPACK = 8,
        }

        public const int HeaderSize = 4;

        public static byte[] Build(FrameType frameType, byte[] payload)
        {
            byte[] frame = new byte[HeaderSize + payload.Length];
            frame[0] = (byte)frameType;
            frame[1] = (byte)(payload.Length >> 16);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, frame, HeaderSize, payload.Length);
            return frame;
        }

        public static FrameType ReadType(byte[] frame)
        {
            return (FrameType)frame[0];
        }

        /// <summary>
        /// The payload length that a header (at offset in data) announces.
        /// </summary>
        public static int PayloadLength(byte[] data, int offset)
        {
            return data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }

        public static byte[] ReadPayload(byte[] frame)
        {
            byte[] body = new byte[PayloadLength(frame, 0)];
            Buffer.BlockCopy(frame, HeaderSize, body, 0, body.Length);
            return body;
        }
    }

    /// <summary>
    /// The connection a session sends its frames through.
    /// </summary>
    internal interface IFrameConnection
    {
        /// <summary>Sends the bytes as they are.</summary>
        void Send(byte[] data);

        /// <summary>Whether the connection is up.</summary>
        bool IsConnected();
    }
}

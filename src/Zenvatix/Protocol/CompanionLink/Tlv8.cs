using System;
using System.Collections.Generic;
using System.IO;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// HAP-style TLV8, the layout of the pair-verify messages: a type byte, a length byte and up to
    /// 255 bytes of value; a longer value is split into items of the same type that follow each other.
    /// </summary>
    internal static class Tlv8
    {
        public const byte Identifier = 1;
        public const byte PublicKey = 3;
        public const byte EncryptedData = 5;
        public const byte State = 6;
        public const byte Error = 7;
        public const byte Signature = 10;

        /// <summary>
        /// Writes the pairs given as type, value, type, value...
        /// </summary>
        public static byte[] Encode(params object[] items)
        {
            var stream = new MemoryStream();
            for (int i = 0; i < items.Length; i += 2)
            {
                byte[] value = (byte[])items[i + 1];
                int offset = 0;
                do
                {
                    int length = Math.Min(255, value.Length - offset);
                    stream.WriteByte((byte)items[i]);
                    stream.WriteByte((byte)length);
                    stream.Write(value, offset, length);
                    offset += length;
                }
                while (offset < value.Length);
            }

            return stream.ToArray();
        }

        public static Dictionary<byte, byte[]> Decode(byte[] data)
        {
            var items = new Dictionary<byte, byte[]>();
            byte previous = 0;
            for (int offset = 0; offset + 2 <= data.Length; offset += 2 + data[offset + 1])
            {
                byte type = data[offset];
                int length = Math.Min(data[offset + 1], data.Length - offset - 2);
                byte[] earlier = type == previous && items.ContainsKey(type) ? items[type] : new byte[0];
                byte[] value = new byte[earlier.Length + length];
                Buffer.BlockCopy(earlier, 0, value, 0, earlier.Length);
                Buffer.BlockCopy(data, offset + 2, value, earlier.Length, length);
                items[type] = value;
                previous = type;
            }

            return items;
        }
    }
}

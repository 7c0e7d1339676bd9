/*
 * OPACK, the Companion protocol's binary encoding, as public protocol documentation describes it:
 *   0x01 true, 0x02 false, 0x03 end of an open-ended container, 0x04 null, 0x05 UUID (16 bytes),
 *   0x06 date (float64);
 *   0x08-0x2F the integers 0 to 39, 0x30/0x31/0x32/0x33 integers of 1/2/4/8 bytes, 0x35 float32,
 *   0x36 float64;
 *   0x40-0x60 strings of 0 to 32 bytes, 0x61-0x64 strings with a 1/2/3/4-byte length;
 *   0x70-0x90 data of 0 to 32 bytes, 0x91-0x94 data with a 1/2/4/8-byte length;
 *   0xA0-0xC0 a back-reference to object 0 to 32 decoded before it, 0xC1-0xC4 with a 1-4 byte index;
 *   0xD0-0xDE arrays of 0 to 14 items, 0xDF an array ended by 0x03;
 *   0xE0-0xEE dictionaries of 0 to 14 pairs, 0xEF a dictionary ended by 0x03.
 * Every number is little-endian. The objects a back-reference may name are the strings, the data of
 * two bytes or more, and the numbers that are not inline, in the order they were decoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace telbetia
{
    /// <summary>
    /// Converts between OPACK bytes and .NET values. Encode walks a value tree depth first into a
    /// MemoryStream, and Decode reads one value from the start of the bytes. Encode never writes
    /// back-references, UUIDs, dates or the float32 tag, so those appear only in data it decodes.
    /// </summary>
    internal static class Opack
    {
        public static byte[] Encode(Dictionary<string, object> value)
        {
            var stream = new MemoryStream();
            Write(stream, value);
            return stream.ToArray();
        }

        /// <summary>
        /// Decodes to dictionaries (string keys), lists, strings, byte[], bool, null, double, and
        /// integers as int where they fit, else long.
        /// </summary>
        public static object Decode(byte[] data)
        {
            int offset = 0;
            // The list collects each value a back-reference may name, in decode order. Nested
            // containers share the list, so an index counts objects across the whole message,
            // dictionary keys included.
            return Read(data, ref offset, new List<object>());
        }

        private static void Write(MemoryStream stream, object value)
        {
            // The order of the checks matters. bool comes before the integer fallback, which would
            // turn true into 1. byte[] comes before IList, which every array implements, so
            // without it the bytes would be written as a list of integers.
            if (value == null)
            {
                stream.WriteByte(0x04);
            }
            else if (value is bool)
            {
                stream.WriteByte((bool)value ? (byte)0x01 : (byte)0x02);
            }
            else if (value is string)
            {
                WriteSized(stream, Encoding.UTF8.GetBytes((string)value), 0x40, 0x61, new[] { 1, 2, 3, 4 });
            }
            else if (value is byte[])
            {
                WriteSized(stream, (byte[])value, 0x70, 0x91, new[] { 1, 2, 4, 8 });
            }
            else if (value is double || value is float)
            {
                // Both float and double go out as float64 (0x36).
                stream.WriteByte(0x36);
                stream.Write(BitConverter.GetBytes(Convert.ToDouble(value)), 0, 8);
            }
            else if (value is IDictionary)
            {
                var dictionary = (IDictionary)value;
                // Fewer than 15 pairs fit in the tag itself, so 3 pairs give 0xE3. With 15 or
                // more, the open-ended tag 0xEF is written and needs the 0x03 after the last pair.
                stream.WriteByte(dictionary.Count < 15 ? (byte)(0xE0 + dictionary.Count) : (byte)0xEF);
                foreach (DictionaryEntry entry in dictionary)
                {
                    // Keys go through Write like any value, so a string key takes the string
                    // encoding.
                    Write(stream, entry.Key);
                    Write(stream, entry.Value);
                }

                if (dictionary.Count >= 15)
                {
                    stream.WriteByte(0x03);
                }
            }
            else if (value is IList)
            {
                var list = (IList)value;
                // The same rule as for dictionaries: 2 items give 0xD2, and 15 or more give 0xDF
                // followed by a closing 0x03.
                stream.WriteByte(list.Count < 15 ? (byte)(0xD0 + list.Count) : (byte)0xDF);
                foreach (object item in list)
                {
                    Write(stream, item);
                }

                if (list.Count >= 15)
                {
                    stream.WriteByte(0x03);
                }
            }
            else if (value is ulong)
            {
                // ulong has its own branch because Convert.ToInt64 throws OverflowException for a
                // ulong above long.MaxValue.
                WriteInteger(stream, (ulong)value);
            }
            else
            {
                // int, short, byte and long all land here, and a value that is not convertible
                // makes Convert.ToInt64 throw. A negative number becomes a large ulong: -1 gives
                // 0xFFFFFFFFFFFFFFFF, which WriteInteger writes as 0x33 and eight 0xFF bytes.
                WriteInteger(stream, unchecked((ulong)Convert.ToInt64(value)));
            }
        }

        /// <summary>A negative number is written as its 8-byte two's complement.</summary>
        private static void WriteInteger(MemoryStream stream, ulong value)
        {
            // Values 0 to 39 are the tag itself, so 39 gives 0x08 + 39 = 0x2F.
            if (value < 0x28)
            {
                stream.WriteByte((byte)(0x08 + value));
                return;
            }

            // Otherwise the smallest of 1, 2, 4 or 8 bytes that holds the value is used. 300 gives
            // size 2 and tag 0x31, followed by 0x2C 0x01.
            int size = value <= 0xFF ? 1 : value <= 0xFFFF ? 2 : value <= 0xFFFFFFFF ? 4 : 8;
            stream.WriteByte((byte)(size == 1 ? 0x30 : size == 2 ? 0x31 : size == 4 ? 0x32 : 0x33));
            WriteLittleEndian(stream, value, size);
        }

        private static void WriteSized(MemoryStream stream, byte[] bytes, int inlineBase, int sizedBase, int[] lengthSizes)
        {
            // Up to 32 bytes, the length sits in the tag, so "abc" becomes 0x43 and then its three
            // bytes.
            if (bytes.Length <= 0x20)
            {
                stream.WriteByte((byte)(inlineBase + bytes.Length));
            }
            else
            {
                int index = 0;
                // Finds the first length size that holds the length. For a 300-byte string, 300 >>
                // 8 is 1, so index moves to 1; 300 >> 16 is 0, so the tag is 0x61 + 1 = 0x62 with
                // a 2-byte length. A byte[] length is an int, so four bytes suffice and the loop
                // stops within lengthSizes.
                while ((ulong)bytes.Length >> (8 * lengthSizes[index]) != 0)
                {
                    index++;
                }

                stream.WriteByte((byte)(sizedBase + index));
                WriteLittleEndian(stream, (ulong)bytes.Length, lengthSizes[index]);
            }

            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteLittleEndian(MemoryStream stream, ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        private static ulong ReadLittleEndian(byte[] data, ref int offset, int size)
        {
            // The check comes before any byte is read, so short input throws InvalidDataException
            // and leaves offset unchanged.
            if (offset + size > data.Length)
            {
                throw new InvalidDataException("OPACK data ends early");
            }

            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value |= (ulong)data[offset + i] << (8 * i);
            }

            offset += size;
            return value;
        }

        private static byte[] ReadBytes(byte[] data, ref int offset, ulong length)
        {
            // The comparison is in ulong because a length read from the data may not fit an int.
            if ((ulong)offset + length > (ulong)data.Length)
            {
                throw new InvalidDataException("OPACK data ends early");
            }

            byte[] bytes = new byte[length];
            Buffer.BlockCopy(data, offset, bytes, 0, bytes.Length);
            offset += bytes.Length;
            return bytes;
        }

        private static object Number(ulong value, int size)
        {
            // Only 8-byte numbers are read back as signed, so the -1 written as 0x33 and eight
            // 0xFF bytes decodes as -1. Numbers of 1, 2 and 4 bytes are never negative; 0x32 with
            // 0xFFFFFFFF exceeds int.MaxValue and comes back as a long.
            long signed = size == 8 ? unchecked((long)value) : (long)value;
            return signed >= int.MinValue && signed <= int.MaxValue ? (object)(int)signed : signed;
        }

        /// <summary>The terminator 0x03 reads as this marker, which only containers see.</summary>
        private static readonly object End = new object();

        private static object Read(byte[] data, ref int offset, List<object> objects)
        {
            if (offset >= data.Length)
            {
                throw new InvalidDataException("OPACK data ends early");
            }

            // Cases that return directly are never added to objects: the constants, UUIDs,
            // integers 0 to 39, the empty string, data shorter than two bytes, back-references and
            // containers. The rest fall through to objects.Add, and that order fixes the
            // back-reference numbering.
            int type = data[offset++];
            object value;
            if (type == 0x01 || type == 0x02)
            {
                return type == 0x01;
            }
            else if (type == 0x03)
            {
                return End;
            }
            else if (type == 0x04)
            {
                return null;
            }
            else if (type == 0x05)
            {
                return ReadBytes(data, ref offset, 16);
            }
            else if (type >= 0x08 && type <= 0x2F)
            {
                // type - 0x08 gives 0 for 0x08 and 39 for 0x2F, boxed as int.
                return type - 0x08;
            }
            else if (type >= 0x30 && type <= 0x33)
            {
                // 1 << (type - 0x30) maps 0x30 to 0x33 onto sizes 1, 2, 4 and 8.
                int size = 1 << (type - 0x30);
                value = Number(ReadLittleEndian(data, ref offset, size), size);
            }
            else if (type == 0x35)
            {
                // The float32 is widened to double, so callers see a single floating type.
                value = (double)BitConverter.ToSingle(ReadBytes(data, ref offset, 4), 0);
            }
            else if (type == 0x06 || type == 0x36)
            {
                // A date is read as its bare float64, with no conversion to a date type.
                value = BitConverter.ToDouble(ReadBytes(data, ref offset, 8), 0);
            }
            else if (type >= 0x40 && type <= 0x64)
            {
                // For 0x61 to 0x64, type - 0x60 gives the byte count of the length, 1 to 4.
                ulong length = type <= 0x60 ? (ulong)(type - 0x40) : ReadLittleEndian(data, ref offset, type - 0x60);
                string text = Encoding.UTF8.GetString(ReadBytes(data, ref offset, length));
                value = text;
                if (text.Length == 0)
                {
                    return text;
                }
            }
            else if (type >= 0x70 && type <= 0x94)
            {
                // Inline lengths run from 0 to 32. For 0x91 to 0x94, 1 << (type - 0x91) gives a
                // length field of 1, 2, 4 or 8 bytes.
                byte[] bytes = ReadBytes(data, ref offset, type <= 0x90 ? (ulong)(type - 0x70) : ReadLittleEndian(data, ref offset, 1 << (type - 0x91)));
                value = bytes;
                if (bytes.Length < 2)
                {
                    return bytes;
                }
            }
            else if (type >= 0xA0 && type <= 0xC4)
            {
                // Index 0 names the first recorded object. 0xA0 to 0xC0 carry the index inline,
                // and 0xC1 to 0xC4 carry it in 1 to 4 bytes.
                ulong index = type <= 0xC0 ? (ulong)(type - 0xA0) : ReadLittleEndian(data, ref offset, type - 0xC0);
                if (index >= (ulong)objects.Count)
                {
                    throw new InvalidDataException("OPACK back-reference to an object not yet decoded");
                }

                // The recorded instance itself is returned, so two references to the same data
                // share one byte[].
                return objects[(int)index];
            }
            else if (type >= 0xD0 && type <= 0xDF)
            {
                var list = new List<object>();
                // 0xD0 to 0xDE read exactly that many items, while 0xDF reads until an item comes
                // back as End. A 0x03 inside a counted list also ends it early.
                for (int i = 0; type == 0xDF || i < type - 0xD0; i++)
                {
                    object item = Read(data, ref offset, objects);
                    if (item == End)
                    {
                        break;
                    }

                    list.Add(item);
                }

                return list;
            }
            else if (type >= 0xE0 && type <= 0xEF)
            {
                var dictionary = new Dictionary<string, object>();
                for (int i = 0; type == 0xEF || i < type - 0xE0; i++)
                {
                    object key = Read(data, ref offset, objects);
                    if (key == End)
                    {
                        break;
                    }

                    // Keys go through ToString, so an integer key 5 becomes "5". A repeated key
                    // keeps its last value.
                    dictionary[key.ToString()] = Read(data, ref offset, objects);
                }

                return dictionary;
            }
            else
            {
                // Tags outside the ranges above, such as 0x07, 0x34 or 0x37 to 0x3F, end the
                // decode here.
                throw new InvalidDataException(string.Format("Unknown OPACK type 0x{0:X2}", type));
            }

            objects.Add(value);
            return value;
        }
    }
}

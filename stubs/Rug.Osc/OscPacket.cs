// Stand-in for Rug.Osc's packets (Rug.Osc is not served by any registry here): only the members
// that ObteRo calls, in the OSC 1.0 binary format.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Rug.Osc
{
    public abstract class OscPacket
    {
        /// <summary>
        /// Reads "address, arg, arg, ...": an integer becomes an int32, any other number a float32,
        /// anything else a string without surrounding double quotes.
        /// </summary>
        public static OscPacket Parse(string text)
        {
            string[] parts = text.Split(',');
            var arguments = new List<object>();
            // An address with nothing after its comma has no arguments.
            if (parts.Length > 2 || (parts.Length == 2 && parts[1].Trim().Length > 0))
            {
                foreach (string part in parts.Skip(1).Select(p => p.Trim()))
                {
                    int integer;
                    float number;
                    if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                    {
                        arguments.Add(integer);
                    }
                    else if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        arguments.Add(number);
                    }
                    else if (part.Length >= 2 && part.StartsWith("\"") && part.EndsWith("\""))
                    {
                        arguments.Add(part.Substring(1, part.Length - 2));
                    }
                    else
                    {
                        arguments.Add(part);
                    }
                }
            }
            return new OscMessage(parts[0].Trim(), arguments.ToArray());
        }

        /// <summary>
        /// Reads the message or the bundle that count bytes from index hold.
        /// </summary>
        internal static OscPacket Read(byte[] data, int index, int count)
        {
            if (data[index] == (byte)'#')
            {
                return OscBundle.ReadBundle(data, index, count);
            }
            return OscMessage.ReadMessage(data, index);
        }

        internal static string ReadString(byte[] data, ref int index)
        {
            int end = Array.IndexOf(data, (byte)0, index);
            string value = Encoding.UTF8.GetString(data, index, end - index);
            index = Padded(end + 1);
            return value;
        }

        internal static void WriteString(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // A null terminator, then nulls up to a multiple of 4 bytes.
            int nulls = Padded(bytes.Length + 1) - bytes.Length;
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(new byte[nulls], 0, nulls);
        }

        internal static int Padded(int length)
        {
            return (length + 3) & ~3;
        }
    }

    public class OscMessage : OscPacket
    {
        private readonly object[] _arguments;

        internal OscMessage(string address, object[] arguments)
        {
            Address = address;
            _arguments = arguments;
        }

        public string Address { get; private set; }

        public object[] ToArray()
        {
            return (object[])_arguments.Clone();
        }

        internal static OscMessage ReadMessage(byte[] data, int index)
        {
            string address = ReadString(data, ref index);
            string tags = ReadString(data, ref index);
            var arguments = new List<object>();
            foreach (char tag in tags.Substring(1))
            {
                var span = new ReadOnlySpan<byte>(data, index, data.Length - index);
                switch (tag)
                {
                    case 'i':
                        arguments.Add(BinaryPrimitives.ReadInt32BigEndian(span));
                        index += 4;
                        break;
                    case 'f':
                        arguments.Add(BinaryPrimitives.ReadSingleBigEndian(span));
                        index += 4;
                        break;
                    case 's':
                        arguments.Add(ReadString(data, ref index));
                        break;
                    case 'b':
                        int size = BinaryPrimitives.ReadInt32BigEndian(span);
                        arguments.Add(span.Slice(4, size).ToArray());
                        index += 4 + Padded(size);
                        break;
                    case 'h':
                        arguments.Add(BinaryPrimitives.ReadInt64BigEndian(span));
                        index += 8;
                        break;
                    case 'd':
                        arguments.Add(BinaryPrimitives.ReadDoubleBigEndian(span));
                        index += 8;
                        break;
                    case 'T':
                        arguments.Add(true);
                        break;
                    case 'F':
                        arguments.Add(false);
                        break;
                    default:
                        // This stub throws on tags other than i, f, s, b, h, d, T and F, while
                        // Rug.Osc also reads further types such as nil, impulse, time tags,
                        // characters, colours, MIDI messages and arrays.
                        throw new FormatException("Unknown OSC type tag '" + tag + "'.");
                }
            }
            return new OscMessage(address, arguments.ToArray());
        }

        /// <summary>
        /// Writes the message with the types that Parse makes: int32, float32 and string.
        /// </summary>
        internal byte[] ToByteArray()
        {
            var stream = new MemoryStream();
            WriteString(stream, Address);
            WriteString(stream, "," + string.Concat(_arguments.Select(a => a is int ? 'i' : a is float ? 'f' : 's')));
            var number = new byte[4];
            foreach (object argument in _arguments)
            {
                if (argument is int)
                {
                    BinaryPrimitives.WriteInt32BigEndian(number, (int)argument);
                    stream.Write(number, 0, 4);
                }
                else if (argument is float)
                {
                    BinaryPrimitives.WriteSingleBigEndian(number, (float)argument);
                    stream.Write(number, 0, 4);
                }
                else
                {
                    // An argument that is neither int nor float is cast to string here, so a
                    // message read with booleans, blobs, longs or doubles throws
                    // InvalidCastException in this stub, whereas Rug.Osc writes every type it
                    // supports.
                    WriteString(stream, (string)argument);
                }
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// "#bundle", an 8-byte time tag, then elements each preceded by its int32 size.
    /// </summary>
    public class OscBundle : OscPacket, IEnumerable<OscPacket>
    {
        private readonly List<OscPacket> _packets;

        private OscBundle(List<OscPacket> packets)
        {
            _packets = packets;
        }

        internal static OscBundle ReadBundle(byte[] data, int index, int count)
        {
            int end = index + count;
            var packets = new List<OscPacket>();
            // The 16 bytes skipped are "#bundle" with its null terminator and the 8-byte time tag,
            // which this stub drops, while Rug.Osc's bundles keep it as their timestamp.
            for (index += 16; index < end; )
            {
                int size = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, index, 4));
                packets.Add(Read(data, index + 4, size));
                index += 4 + size;
            }
            return new OscBundle(packets);
        }

        public IEnumerator<OscPacket> GetEnumerator()
        {
            return _packets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

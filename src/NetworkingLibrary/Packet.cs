/*
 * Serialises ints, floats, doubles, bytes and length-prefixed UTF-8 strings into one byte payload,
 * and reads them back through a cursor that only moves forward, so reads must follow the order and
 * types of the writes. Bytes adds a four-byte length prefix for sending, and GetPackets undoes
 * that prefix on a received stream, carrying any incomplete tail over to the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetworkingLibrary
{
    /// <summary>
    /// Values written one after another, read back in the same order. On the wire a packet is its payload's length
    /// (an int) followed by the payload, so a stream of packets can be split again.
    /// </summary>
    public class Packet
    {
        private byte[] _payload;
        private int _readIndex;

        /// <summary>
        /// Any other type, null included, throws ArgumentException. A string is written as its
        /// UTF-8 byte count followed by the bytes, which is the layout GetString reads back.
        /// </summary>
        public Packet(object[] values)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            foreach (object value in values)
            {
                switch (value)
                {
                    case int i: writer.Write(i); break;
                    case float f: writer.Write(f); break;
                    case double d: writer.Write(d); break;
                    case byte b: writer.Write(b); break;
                    case string s:
                        byte[] text = Encoding.UTF8.GetBytes(s);
                        writer.Write(text.Length);
                        writer.Write(text);
                        break;
                    default: throw new ArgumentException("A packet can't hold " + value?.GetType().Name);
                }
            }
            _payload = stream.ToArray();
        }

        private Packet(byte[] payload) { _payload = payload; }

        /// <summary>The length prefix followed by the payload.</summary>
        public byte[] Bytes
        {
            get
            {
                byte[] bytes = new byte[4 + _payload.Length];
                BitConverter.GetBytes(_payload.Length).CopyTo(bytes, 0);
                _payload.CopyTo(bytes, 4);
                return bytes;
            }
        }

        /// <summary>
        /// Each AddFirst goes in front of what is already there, so the value added last is read
        /// first. SendMethodData adds the data type and then the PacketType, which gives
        /// [PacketType][dataType][values].
        /// </summary>
        public void AddFirst(int value) => Prepend(BitConverter.GetBytes(value));

        public void AddFirst(byte value) => Prepend(new[] { value });

        private void Prepend(byte[] value)
        {
            byte[] payload = new byte[value.Length + _payload.Length];
            value.CopyTo(payload, 0);
            _payload.CopyTo(payload, value.Length);
            _payload = payload;
        }

        /// <summary>
        /// Returns the offset to read from and advances the cursor. With an 8-byte payload and the
        /// cursor at 4, Take(4) returns 4 and leaves the cursor at 8, and any further read throws.
        /// </summary>
        private int Take(int size)
        {
            if (_readIndex + size > _payload.Length) throw new InvalidDataException("Read past the end of the packet");
            _readIndex += size;
            return _readIndex - size;
        }

        public int GetInt() => BitConverter.ToInt32(_payload, Take(4));
        public byte GetByte() => _payload[Take(1)];
        public float GetFloat() => BitConverter.ToSingle(_payload, Take(4));
        public double GetDouble() => BitConverter.ToDouble(_payload, Take(8));

        public string GetString()
        {
            int length = GetInt();
            return Encoding.UTF8.GetString(_payload, Take(length), length);
        }

        /// <summary>
        /// Splits shift followed by data into whole packets; an unfinished packet at the end is kept in shift for the
        /// next call.
        /// </summary>
        public static List<Packet> GetPackets(byte[] data, ref byte[] shift)
        {
            // A length prefix whose payload is cut off, or fewer than four leftover bytes, stays
            // in shift. For example, 12 bytes of [8][8 bytes] followed by 3 more bytes give one
            // packet and a 3-byte shift.
            byte[] all = new byte[shift.Length + data.Length];
            shift.CopyTo(all, 0);
            data.CopyTo(all, shift.Length);

            var packets = new List<Packet>();
            int index = 0;
            while (all.Length - index >= 4)
            {
                int length = BitConverter.ToInt32(all, index);
                if (length < 0) throw new InvalidDataException("Negative packet length");
                if (all.Length - index - 4 < length) break;
                packets.Add(new Packet(all.AsSpan(index + 4, length).ToArray()));
                index += 4 + length;
            }
            shift = all.AsSpan(index).ToArray();
            return packets;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace NetworkingLibrary
{
    /// <summary>What a frame sent over TCP holds: one packet, or a buffer of several packets back to back.</summary>
    public enum PacketCodeByte : byte { Default, GameDataBuffer }

    /// <summary>
    /// Sends packets over TCP in frames of [code byte][int length][packets' Bytes], and reads the whole packets back
    /// however the stream was cut.
    /// </summary>
    public static class Transfer
    {
        private const int HEADER_SIZE = 5;

        public static void SendTCP(Packet packet, Socket socket, PacketCodeByte code)
        {
            byte[] bytes = packet.Bytes;
            SendTCP(bytes, socket, code, bytes.Length);
        }

        public static void SendTCP(byte[] buffer, Socket socket, PacketCodeByte code, int length)
        {
            byte[] frame = new byte[HEADER_SIZE + length];
            frame[0] = (byte)code;
            BitConverter.GetBytes(length).CopyTo(frame, 1);
            Array.Copy(buffer, 0, frame, HEADER_SIZE, length);
            lock (socket)
            {
                int sent = 0;
                while (sent < frame.Length)
                    sent += socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
            }
        }

        /// <summary>
        /// Waits for data and returns the packets of every whole frame received so far; a partial frame stays in
        /// buffer for the next call. A closed connection throws SocketException.
        /// </summary>
        public static List<Packet> Receive(Socket socket, ref byte[] buffer)
        {
            byte[] chunk = new byte[65536];
            int received;
            try { received = socket.Receive(chunk); }
            catch (ObjectDisposedException) { throw new SocketException((int)SocketError.NotConnected); }
            if (received == 0) throw new SocketException((int)SocketError.ConnectionReset);

            byte[] all = new byte[buffer.Length + received];
            buffer.CopyTo(all, 0);
            Array.Copy(chunk, 0, all, buffer.Length, received);

            var packets = new List<Packet>();
            int index = 0;
            while (all.Length - index >= HEADER_SIZE)
            {
                var code = (PacketCodeByte)all[index];
                int length = BitConverter.ToInt32(all, index + 1);
                if (all.Length - index - HEADER_SIZE < length) break;
                byte[] shift = new byte[0];
                List<Packet> framePackets = Packet.GetPackets(all.AsSpan(index + HEADER_SIZE, length).ToArray(), ref shift);
                if (shift.Length > 0 || (code == PacketCodeByte.Default && framePackets.Count != 1))
                    throw new InvalidDataException("Malformed " + code + " frame");
                packets.AddRange(framePackets);
                index += HEADER_SIZE + length;
            }
            buffer = all.AsSpan(index).ToArray();
            return packets;
        }
    }
}

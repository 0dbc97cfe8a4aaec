/*
 * Checks the packet format and TCP transfer of the networking library. Values written to a Packet
 * must read back in order, and GetPackets must keep a partial packet in its shift buffer between
 * calls. Transfer.Receive must rebuild a frame split across sends and split a batch into its
 * packets. The assembly attribute disables parallel runs, so tests in this assembly run one at a
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkingLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameClient.Tests
{
    public class NetworkingTests
    {
        [Fact]
        public void EveryValueTypeSurvivesBytesAndAddFirstGoesInFront()
        {
            var packet = new Packet(new object[] { 7, 1.5f, 2.25, "名字 name", (byte)200 });
            // AddFirst prepends, so after two calls the int 3 comes before the byte 1, and both
            // come ahead of the constructor's values.
            packet.AddFirst((byte)1);
            packet.AddFirst(3);
            byte[] shift = new byte[0];
            var read = Packet.GetPackets(packet.Bytes, ref shift).Single();
            Assert.Equal((3, (byte)1, 7, 1.5f, 2.25, "名字 name", (byte)200),
                         (read.GetInt(), read.GetByte(), read.GetInt(), read.GetFloat(), read.GetDouble(), read.GetString(), read.GetByte()));
            // Reading past the last value throws.
            Assert.Throws<System.IO.InvalidDataException>(() => read.GetByte());
        }

        [Fact]
        public void GetPacketsKeepsAnUnfinishedPacketForTheNextCall()
        {
            byte[] stream = new Packet(new object[] { 1 }).Bytes.Concat(new Packet(new object[] { "two" }).Bytes).ToArray();
            byte[] shift = new byte[0];
            // The first 10 bytes hold the whole first packet and 2 bytes of the second. GetPackets
            // leaves those 2 bytes in shift and puts them in front of the next call's input.
            var first = Packet.GetPackets(stream.Take(10).ToArray(), ref shift);
            Assert.Equal(1, first.Single().GetInt());
            Assert.Equal(2, shift.Length);
            Assert.Equal("two", Packet.GetPackets(stream.Skip(10).ToArray(), ref shift).Single().GetString());
            Assert.Empty(shift);
        }

        static (Socket, Socket) Pair()
        {
            // Port 0 lets the system choose a free loopback port. Stopping the listener after the
            // accept leaves the accepted connection open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(listener.LocalEndpoint);
            var server = listener.AcceptSocket();
            listener.Stop();
            return (client, server);
        }

        [Fact]
        public void ReceiveJoinsAPacketSplitAcrossSendsAndSplitsABufferOfPackets()
        {
            var (a, b) = Pair();
            Transfer.SendTCP(new Packet(new object[] { 42, "whole" }), a, PacketCodeByte.Default);
            byte[] frame = new byte[100];
            // The pause lets the whole frame arrive, so a single Receive captures all of it.
            Thread.Sleep(100);
            int length = b.Receive(frame);

            var (c, d) = Pair();
            // Only the first 6 bytes of the frame are sent, so Receive returns no packet and holds
            // the bytes in buffer until the rest arrives.
            c.Send(frame, 0, 6, SocketFlags.None);
            byte[] buffer = new byte[0];
            Assert.Empty(Transfer.Receive(d, ref buffer));
            c.Send(frame, 6, length - 6, SocketFlags.None);
            var packet = Transfer.Receive(d, ref buffer).Single();
            Assert.Equal((42, "whole"), (packet.GetInt(), packet.GetString()));

            // As NetClient.FillBuffer and SendBuffer do it.
            var bytes = new List<byte>();
            for (int i = 0; i < 3; i++) bytes.AddRange(new Packet(new object[] { i }).Bytes);
            Transfer.SendTCP(bytes.ToArray(), c, PacketCodeByte.GameDataBuffer, bytes.Count);
            var packets = new List<Packet>();
            while (packets.Count < 3) packets.AddRange(Transfer.Receive(d, ref buffer));
            Assert.Equal(new[] { 0, 1, 2 }, packets.Select(p => p.GetInt()));

            c.Close();
            // With the peer closed, Receive must throw.
            Assert.Throws<SocketException>(() => Transfer.Receive(d, ref buffer));
        }
    }
}

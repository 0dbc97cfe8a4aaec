// A plain stand-in for the game's server, so that GameClient can be run and tested on this machine. It speaks the
// client's packets over TCP: player ids and spawn points, global IDs, its clock, plain terrain computed from sector
// coordinates, and relays each client's game objects to the others. Nothing of a game's rules beyond that.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GameLibrary;
using NetworkingLibrary;
using static GameLibrary.Net;

namespace GameServer
{
    public class Server
    {
        private class Client
        {
            public Socket Socket;
            public readonly HashSet<int> Objects = new HashSet<int>();
        }

        private readonly TcpListener _listener;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<Client> _clients = new List<Client>();
        /// <summary>The last refresh of every live object, as sent to the others.</summary>
        private readonly Dictionary<int, Packet> _objects = new Dictionary<int, Packet>();
        private int _nextPlayerID = 1, _nextGlobalID = 1;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Server(int port) { _listener = new TcpListener(IPAddress.Loopback, port); }

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 7777);
            server.Start();
            Console.WriteLine("game server stand-in on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Socket socket;
                    try { socket = _listener.AcceptSocket(); } catch (SocketException) { return; }
                    var client = new Client { Socket = socket };
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients) foreach (Client client in _clients) client.Socket.Close();
        }

        private void Serve(Client client)
        {
            byte[] buffer = new byte[0];
            try
            {
                while (true)
                    foreach (Packet packet in Transfer.Receive(client.Socket, ref buffer))
                        Handle(client, packet);
            }
            catch (Exception) { }
            lock (_clients)
            {
                _clients.Remove(client);
                foreach (int globalID in client.Objects)
                {
                    _objects.Remove(globalID);
                    Relay(client, Build(PacketType.GameObjectRefresh, (byte)0, globalID, -1));
                }
            }
            client.Socket.Close();
        }

        private static Packet Build(PacketType type, params object[] values) => new Packet(new object[] { (int)type }.Concat(values).ToArray());

        private static void Send(Client client, Packet packet)
        {
            try { Transfer.SendTCP(packet, client.Socket, PacketCodeByte.Default); }
            catch (Exception) { }
        }

        private void Relay(Client from, Packet packet)
        {
            foreach (Client client in _clients.Where(c => c != from)) Send(client, packet);
        }

        private void Handle(Client client, Packet packet)
        {
            var type = (PacketType)packet.GetInt();
            if (type == PacketType.GameObjectData)
            {
                bool isMessage = packet.GetByte() == 1;
                int globalID = packet.GetInt(), goDataType = packet.GetInt();
                // The same packet with its type changed, so the rest of it passes on unread.
                byte[] bytes = packet.Bytes;
                BitConverter.GetBytes((int)(isMessage ? PacketType.GameObjectMessage : PacketType.GameObjectRefresh)).CopyTo(bytes, 4);
                byte[] shift = new byte[0];
                Packet relay = Packet.GetPackets(bytes, ref shift)[0];
                lock (_clients)
                {
                    if (!isMessage && goDataType == -1) { _objects.Remove(globalID); client.Objects.Remove(globalID); }
                    else if (!isMessage) { _objects[globalID] = relay; client.Objects.Add(globalID); }
                    Relay(client, relay);
                }
                return;
            }
            if (type != PacketType.MethodData) return;
            var method = (MethodDataType)packet.GetInt();
            switch (method)
            {
                case MethodDataType.ClientInfoRequest:
                    lock (_clients)
                    {
                        int playerID = _nextPlayerID++;
                        Send(client, Build(PacketType.MethodData, (int)method, playerID, (playerID - 1) % 5 * 22f, 0f));
                        foreach (Packet known in _objects.Values) Send(client, known);
                        _clients.Add(client);
                    }
                    break;
                case MethodDataType.PlayerData:
                    Console.WriteLine("player " + packet.GetInt() + " joined");
                    break;
                case MethodDataType.GlobalIDRequest:
                    int amount = packet.GetInt();
                    int first = Interlocked.Add(ref _nextGlobalID, amount) - amount;
                    Send(client, Build(PacketType.MethodData, new object[] { (int)method, amount }.Concat(Enumerable.Range(first, amount).Cast<object>()).ToArray()));
                    break;
                case MethodDataType.ClockSync:
                    Send(client, Build(PacketType.MethodData, (int)method, _clock.Elapsed.TotalSeconds));
                    break;
                case MethodDataType.SectorRequest:
                    int x = packet.GetInt(), y = packet.GetInt();
                    Send(client, Build(PacketType.SectorData, new object[] { x, y, Sector.TILES * Sector.TILES }.Concat(Terrain(x, y).Cast<object>()).ToArray()));
                    break;
            }
        }

        /// <summary>Mostly grass with patches of sand, stone and water, the same for the same coordinates.</summary>
        public static IEnumerable<byte> Terrain(int sectorX, int sectorY)
        {
            for (int row = 0; row < Sector.TILES; row++)
                for (int column = 0; column < Sector.TILES; column++)
                {
                    int x = sectorX * Sector.TILES + column, y = sectorY * Sector.TILES + row;
                    int hash = (int)((uint)(x * 73856093 ^ y * 19349663) % 100);
                    yield return (byte)(hash < 70 ? 0 : hash < 82 ? 1 : hash < 92 ? 2 : 3);
                }
        }
    }
}

/*
 * Manages the client's TCP link to the server and routes traffic both ways. Init reads the server
 * address, connects and starts a receive thread. That thread first asks the server for client
 * info, then dispatches incoming packets: method replies are handled on that thread, while
 * game-object packets are queued until Update applies them. Outgoing game-object updates are
 * batched in a shared byte buffer that SendBuffer flushes, whereas method requests go out
 * immediately. Update also keeps a pool of server-issued global IDs topped up and resynchronises
 * Net.GlobalTime every two seconds.
 */
using GameLibrary;
using static GameLibrary.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NetworkingLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GameClient
{
    internal static class NetClient
    {
        //client
        private static Socket _serverDataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private static UdpClient _udpClient;
        /// <summary>
        /// Set by Connect: the data endpoint uses the configured port and the fast endpoint uses
        /// the next port up.
        /// </summary>
        private static IPEndPoint _iPEndData, _iPEndFast;

        private static Thread _receiveThreadData, _receiveThreadFast;

        /// <summary>
        /// Capacity of the outgoing batch in bytes; if more than this is queued before SendBuffer
        /// runs, Array.Copy in FillBuffer throws.
        /// </summary>
        private const int SOCKET_BUFFER_SIZE = 100000;

        /// <summary>
        /// Pool of global IDs received from the server; locking this list also guards
        /// _requestedGlobalIDs.
        /// </summary>
        public static List<int> _bufferedGlobalIDs = new List<int>();
        /// <summary>
        /// IDs that have been requested but not yet answered; Update counts them with the pool so
        /// the same shortfall is not requested twice.
        /// </summary>
        private static int _requestedGlobalIDs = 0;

        /// <summary>
        /// Half of the last measured round trip, in Stopwatch ticks.
        /// </summary>
        private static long _clockSyncLatency;
        private static long _clockSyncSendTimeStamp;

        private const int MAX_SEND_TRIES = 3;
        private const int BUFFERED_GLOBALIDS_NO = 100;
        private const double CLOCKSYNC_INTERVAL = 2;

        /// <summary>
        /// Starts 4 seconds before zero, so the first Update always sees more than
        /// CLOCKSYNC_INTERVAL elapsed and syncs at once.
        /// </summary>
        private static double _lastClockSync = -4f;

        /// <summary>
        /// Batch of serialized game-object packets; _socketBufferIndex is the number of bytes used,
        /// and both are accessed under a lock on _socketBuffer.
        /// </summary>
        private static byte[] _socketBuffer = new byte[SOCKET_BUFFER_SIZE];
        private static int _socketBufferIndex = 0;

        public static void Init(Player localPlayer, GraphicsDevice graphicsDevice)
        {
            NetworkingLibrary.NetLogger.Init(NetSide.Client);
            // Registers Send as the library's outgoing path, so Net code sends over this class's
            // TCP socket.
            Net.Init(NetSide.Client, Send, null, null, GameClient.LocalGameObjectList, graphicsDevice);

            GameClient.LocalPlayer = localPlayer;

            // Nagle stays on by default; Send turns it off only for calls that ask for no delay.
            _serverDataSocket.NoDelay = false;
            _serverDataSocket.DontFragment = true;

            _receiveThreadData = new Thread(new ThreadStart(() => ReceiveTCP(_serverDataSocket)));
            _receiveThreadFast = new Thread(new ThreadStart(ReceiveUDP));

            // The first line of settings.txt must hold an IP literal and a port separated by a
            // colon; a missing or empty file throws here.
            string ipAddress = System.IO.File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "settings.txt")[0];

            Connect(ipAddress);

            // Blocks the caller until the socket reports it is connected.
            while (!_serverDataSocket.Connected)
            {
                Thread.Sleep(10);
            }
        }

        public static void Connect(string ipAddress)
        {
            // Takes the IP literal before ':' and the port after it; a line without ':' throws
            // IndexOutOfRangeException, and a non-numeric port throws FormatException.
            _iPEndData = new IPEndPoint(IPAddress.Parse(ipAddress.Split(':')[0]), int.Parse(ipAddress.Split(':')[1]));
            _iPEndFast = new IPEndPoint(IPAddress.Parse(ipAddress.Split(':')[0]), int.Parse(ipAddress.Split(':')[1]) + 1);

            _serverDataSocket.Connect(_iPEndData);

            Thread.Sleep(100);
            // The receive thread's first action is to send the client info request, so the socket
            // must already be connected.
            _receiveThreadData.Start();
        }

        public static void Update(GameTime gameTime)
        {
            lock (_bufferedGlobalIDs)
            {
                // Tops up so that buffered plus outstanding IDs reach BUFFERED_GLOBALIDS_NO: with
                // 70 buffered and 10 outstanding, it asks for 20 and the outstanding count becomes
                // 30.
                if (_bufferedGlobalIDs.Count + _requestedGlobalIDs < BUFFERED_GLOBALIDS_NO)
                {
                    int amount = BUFFERED_GLOBALIDS_NO - _bufferedGlobalIDs.Count - _requestedGlobalIDs;
                    _requestedGlobalIDs += amount;
                    Packet packet = new Packet(new object[] { amount });

                    NetClient.SendMethodData(packet, MethodDataType.GlobalIDRequest, false);
                }
            }

            // Every CLOCKSYNC_INTERVAL seconds of game time, records the send timestamp and sends
            // a ClockSync request with Nagle off, so send coalescing does not stretch the measured
            // round trip.
            if (gameTime.TotalGameTime.TotalSeconds - _lastClockSync > CLOCKSYNC_INTERVAL)
            {
                _clockSyncSendTimeStamp = Stopwatch.GetTimestamp();

                SendMethodData(new Packet(new object[] { 0 }), MethodDataType.ClockSync, true);

                _lastClockSync = gameTime.TotalGameTime.TotalSeconds;
            }
            // Applies the game-object packets queued by the receive threads since the last call.
            HandleGameObjectPackets();
        }

        public static void RefreshGameObject(GameObject gameObject)
        {
            Packet packet = gameObject.GetPacket();

            // AddFirst prepends, so the wire order is the PacketType int, then flag byte 0 (state
            // refresh), then the object's own data.
            packet.AddFirst((byte)0);
            packet.AddFirst((int)PacketType.GameObjectData);

            // Only queued here; nothing is sent until SendBuffer is called.
            FillBuffer(packet);
        }

        public static void SendGameObjectMessage(Packet packet, GameObject sendTo)
        {
            // Flag byte 1 marks a message rather than a state refresh.
            packet.AddFirst((byte)1);
            packet.AddFirst((int)PacketType.GameObjectData);

            FillBuffer(packet);
        }

        public static void SendMethodData(Packet packet, MethodDataType dataType, bool noDelay)
        {
            // The header becomes PacketType.MethodData followed by the MethodDataType, the order
            // in which the receive loops read them back.
            packet.AddFirst((int)dataType);
            packet.AddFirst((int)PacketType.MethodData);
            
            // Sent at once instead of being batched.
            Send(packet, noDelay);
        }

        private static void FillBuffer(Packet packet)
        {
            lock (_socketBuffer)
            {
                byte[] bytes = packet.Bytes;
                Array.Copy(bytes, 0, _socketBuffer, _socketBufferIndex, bytes.Length);
                _socketBufferIndex += bytes.Length;
            }
        }

        public static void SendBuffer()
        {
            // Sends the whole batch as one GameDataBuffer transfer of _socketBufferIndex bytes,
            // then rewinds the index so the buffer is reused.
            if (_socketBufferIndex > 0)
            {
                lock (_socketBuffer)
                {
                    Transfer.SendTCP(_socketBuffer, _serverDataSocket, PacketCodeByte.GameDataBuffer, _socketBufferIndex);

                    _socketBufferIndex = 0;
                }
            }
        }

        private static void Send(Packet packet, bool noDelay)
        {
            try
            {
                // NoDelay is set for this call and then restored, so one urgent packet does not
                // turn off Nagle for later sends.
                _serverDataSocket.NoDelay = noDelay;
                Transfer.SendTCP(packet, _serverDataSocket, PacketCodeByte.Default);
                _serverDataSocket.NoDelay = false;
            }
            catch (Exception)
            {
                // Any failure while sending shuts the client down.
                Exit();
            }
        }


        /// <summary>
        /// Passed by reference to Transfer.Receive on every call, so the library can replace it
        /// between reads.
        /// </summary>
        private static byte[] _receiveBuffer = new byte[0];

        private static void ReceiveTCP(Socket serverSocket)
        {
            // The server's answer to this request comes back through this same loop and is handled
            // by PlayerData.
            InitClient();

            while (GameClient.Running)
            {
                List<Packet> packets;
                try
                {
                    // A SocketException ends the thread; other exceptions are not caught in this
                    // loop.
                    packets = Transfer.Receive(serverSocket, ref _receiveBuffer);
                }
                catch (SocketException)
                {
                    return;
                }

                foreach (Packet packet in packets)
                {
                    // Each packet starts with its PacketType int, and each later Get call consumes
                    // the packet's fields in order.
                    PacketType packetType = (PacketType)packet.GetInt();

                    // Game-object packets are only queued here and are applied by
                    // HandleGameObjectPackets when Update runs.
                    if (packetType == PacketType.GameObjectRefresh | packetType == PacketType.GameObjectMessage)
                    {
                        lock (_gameObjectDataPackets)
                        {
                            _gameObjectDataPackets.Add(packet);
                        }
                    }

                    // Method replies are handled directly on this receive thread.
                    if (packetType == PacketType.MethodData)
                    {
                        MethodDataType dataType = (MethodDataType)packet.GetInt();
                        HandleMethodData(dataType, packet);
                    }

                    if (packetType == PacketType.SectorData)
                    {
                        // Sector data is passed straight to SectorGrid from this thread.
                        GameLibrary.SectorGrid.ClientReceive(packet, GameClient._spriteBatch);
                    }
                }
            }
        }

        private static void ReceiveUDP()
        {
            List<Packet> packets;
            // Passed by reference on every call so that Packet.GetPackets can keep state between
            // datagrams.
            byte[] shift = new byte[0];

            IPEndPoint sender = _iPEndFast;

            while (GameClient.Running)
            {
                try
                {
                    // Receive overwrites sender with the source address of the datagram.
                    byte[] receiveBuff = _udpClient.Receive(ref sender);
                    packets = Packet.GetPackets(receiveBuff, ref shift);
                }
                catch (SocketException)
                {
                    return;
                }

                // Unlike the TCP loop, a failure while dispatching is logged and the loop keeps
                // receiving.
                try
                {
                    foreach (Packet packet in packets)
                    {
                        PacketType packetType = (PacketType)packet.GetInt();

                        if (packetType == PacketType.GameObjectRefresh | packetType == PacketType.GameObjectMessage)
                        {
                            lock (_gameObjectDataPackets)
                            {
                                _gameObjectDataPackets.Add(packet);
                            }
                        }

                        if (packetType == PacketType.MethodData)
                        {
                            MethodDataType dataType = (MethodDataType)packet.GetInt();
                            HandleMethodData(dataType, packet);
                        }

                        if (packetType == PacketType.SectorData)
                        {
                            GameLibrary.SectorGrid.ClientReceive(packet, GameClient._spriteBatch);
                        }
                    }
                }
                catch (Exception e)
                {
                    NetworkingLibrary.NetLogger.Log("Packet receiption failed", e.StackTrace);
                }
            }
        }

        private static void HandleGameObjectPackets()
        {
            Packet[] packets;
            // Copies and empties the queue under the lock, then handles the packets outside it, so
            // the receive threads are not blocked while objects update.
            lock (_gameObjectDataPackets)
            {
                packets = _gameObjectDataPackets.ToArray();
                _gameObjectDataPackets.Clear();
            }

            foreach (Packet packet in packets)
            {
                HandleGameObjectData(packet);
            }
        }

        private static void HandleGameObjectData(Packet packet)
        {
            // Reads the header in order: flag byte (1 means message), global ID, then the data
            // type, where -1 means delete.
            bool isMessage = packet.GetByte() == 1;
            int globalID = packet.GetInt();
            int goDataType = packet.GetInt();
            NetLogger.Log("HandleGameObjectDataPre");
            // Only the first live object with this ID is affected; the return ends the search.
            foreach (GameObject gameObject in GameClient.LocalGameObjectList.GameObjects)
            {
                if (gameObject != null && gameObject.GlobalID == globalID && gameObject.IsAlive)
                {
                    // A data type of -1 deletes the object instead of updating it.
                    if (goDataType != -1)
                    {
                        if (isMessage)
                        {
                            // A message carries its name string first, and the rest of the packet
                            // is passed along with it.
                            string message = packet.GetString();
                            gameObject.RemoteMessage(message, packet);
                        }
                        else
                            gameObject.Receive(packet);
                    }
                    else
                        gameObject.Delete();

                    return;
                }
            }
            // When no live object has this ID, a non-delete packet builds the mapped type through
            // its (globalID, dataType, packet) constructor; a delete for an unknown ID is ignored.
            if (goDataType != -1)
            {
                NetLogger.Log("HandleGameObjectDataCreateNew", GameObject.GetGameObjectType(goDataType));
                Activator.CreateInstance(GameObject.GetGameObjectType(goDataType), new object[] { globalID, goDataType, packet });
            }
        }

        private static void HandleMethodData(MethodDataType dataType, Packet packet)
        {
            // Method data types other than these three are ignored.
            if (dataType == MethodDataType.GlobalIDRequest)
                GlobalIDRequest(packet);
            if (dataType == MethodDataType.ClockSync)
                ClockSync(packet);
            if(dataType == MethodDataType.ClientInfoRequest)
                PlayerData(packet);
        }

        private static void GlobalIDRequest(Packet packet)
        {
            // The reply holds a count followed by that many IDs; the count is taken off the
            // outstanding total so Update can request more.
            int amount = packet.GetInt();
            lock (_bufferedGlobalIDs)
            {
                _requestedGlobalIDs -= amount;
                for (int i = 0; i < amount; i++)
                {
                    _bufferedGlobalIDs.Add(packet.GetInt());
                }
            }
        }

        private static void ClockSync(Packet packet)
        {
            // One-way latency is taken as half the round trip since the last ClockSync send; a 20
            // ms round trip gives 10 ms, so a server time of 100.000 s becomes 100.010 s.
            _clockSyncLatency = (Stopwatch.GetTimestamp() - _clockSyncSendTimeStamp) / 2;

            double rawTime = packet.GetDouble();
            // Latency is in Stopwatch ticks, so dividing by Stopwatch.Frequency converts it to
            // seconds.
            double serverTime = rawTime + (_clockSyncLatency / (double)Stopwatch.Frequency);
            Net.GlobalTime = serverTime;
        }

        private static void PlayerData(Packet packet)
        {
            // Reads the ID, then X, then Y; C# evaluates arguments left to right, so the two
            // floats are read in packet order.
            GameClient.LocalPlayer = new Player(packet.GetInt(), new Vector2(packet.GetFloat(), packet.GetFloat()));
            Packet outPacket = new Packet(new object[] { GameClient.LocalPlayer.ID });
            // Echoes the assigned ID back to the server as PlayerData.
            SendMethodData(outPacket, MethodDataType.PlayerData, true);
        }

        private static void InitClient()
        {
            // The payload is a single int 0.
            Packet clientInfoRequest = new Packet(new object[] { 0 });
            SendMethodData(clientInfoRequest, MethodDataType.ClientInfoRequest, false);
        }

        public static void Exit()
        {
            if (_serverDataSocket != null)
            {
                _serverDataSocket.Close();
                if (_udpClient != null)
                    _udpClient.Close();
                NetworkingLibrary.NetLogger.Exit();

                // Clearing Running stops the receive loops at their next check.
                GameClient.Running = false;
                GameClient.Stop();
            }
        }

        /// <summary>
        /// Filled by both receive loops and drained by HandleGameObjectPackets; every access locks
        /// this list.
        /// </summary>
        private static List<Packet> _gameObjectDataPackets = new List<Packet>();
    }
}

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NetworkingLibrary;

namespace GameLibrary
{
    /// <summary>The network settings the game objects share, and the kinds of packets both sides exchange.</summary>
    public static class Net
    {
        /// <summary>The first int of every packet.</summary>
        public enum PacketType { GameObjectData, GameObjectRefresh, GameObjectMessage, MethodData, SectorData }

        /// <summary>The int after PacketType.MethodData.</summary>
        public enum MethodDataType { GlobalIDRequest, ClockSync, ClientInfoRequest, PlayerData, SectorRequest }

        public static NetSide Side { get; private set; }

        /// <summary>The server's clock in seconds, as the last clock sync measured it.</summary>
        public static double GlobalTime { get; set; }

        public static Vector2 ClientCameraPosition { get; set; }

        public static GameObjectList GameObjectList { get; private set; }

        public static GraphicsDevice GraphicsDevice { get; private set; }

        internal static Action<Packet, bool> Send { get; private set; }

        /// <summary>
        /// send takes a packet and whether it must go at once. sendFast (UDP) and sendToClient (server side) are
        /// null on a client.
        /// </summary>
        public static void Init(NetSide side, Action<Packet, bool> send, Action<Packet, bool> sendFast, Action<Packet, int> sendToClient,
                                GameObjectList gameObjectList, GraphicsDevice graphicsDevice)
        {
            Side = side;
            Send = send;
            GameObjectList = gameObjectList;
            GraphicsDevice = graphicsDevice;
        }

        /// <summary>A method data packet through the send callback: [MethodData][dataType][values].</summary>
        internal static void SendMethodData(MethodDataType dataType, params object[] values)
        {
            Packet packet = new Packet(values);
            packet.AddFirst((int)dataType);
            packet.AddFirst((int)PacketType.MethodData);
            Send(packet, true);
        }
    }
}

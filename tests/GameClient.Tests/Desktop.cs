/*
 * Gives the process tests a player's view. Desktop runs xdotool to list the client's windows and
 * sends a window the X close request, while Observer joins the game server as another client.
 * Observer's background thread decodes relayed object refreshes and key messages into a table
 * guarded by a lock on Objects. Between packets it moves each object by the keys its owner holds,
 * using Character's own direction table and speed, so positions follow what a client draws. Tests
 * read the table through the indexer and OfType, and can inject a block with SendBlock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using GameLibrary;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NetworkingLibrary;
using Xunit;

namespace GameClient.Tests
{
    /// <summary>The X display as a player uses it (xdotool), and a second client that watches what the server relays.</summary>
    static class Desktop
    {
        public static string Run(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true });
            // All output is read before WaitForExit, so a full pipe cannot stall xdotool.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        /// <summary>
        /// One window id per line; when nothing matches, the array is empty.
        /// </summary>
        public static string[] Windows() => Run("search --name \"Tratz Pre-Alpha\"").Split('\n', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Polls every 20 ms without pumping any message loop.
        /// </summary>
        public static void Until(Func<bool> condition, int ms = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(20); }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);

        /// <summary>What a window manager sends when the close button is clicked.</summary>
        public static void Close(string window)
        {
            // The window id is parsed from the decimal text xdotool printed, the atoms are looked
            // up on this display connection, and XFlush pushes the event out before returning.
            var display = XOpenDisplay(IntPtr.Zero);
            var message = new long[24];
            message[0] = 33; message[2] = 1; message[3] = (long)display; message[4] = long.Parse(window);
            message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); message[6] = 32;
            message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, new IntPtr(long.Parse(window)), false, IntPtr.Zero, message);
            XFlush(display);
        }
    }

    /// <summary>A second client on the stand-in: records the objects it is told about and can send its own.</summary>
    public class Observer
    {
        readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        /// <summary>By global ID: goDataType and the position of the last refresh (goDataType -1 once deleted).</summary>
        public readonly Dictionary<int, (int goDataType, float x, float y, byte[] color)> Objects = new();

        public Observer(int port)
        {
            socket.Connect(IPAddress.Loopback, port);
            // The ClientInfoRequest goes out before any relayed packet is read.
            Transfer.SendTCP(new Packet(new object[] { (int)Net.PacketType.MethodData, (int)Net.MethodDataType.ClientInfoRequest }), socket, PacketCodeByte.Default);
            // The reader loops until a SocketException ends it; as a background thread it does not
            // keep the test process running.
            new Thread(() =>
            {
                // Passed by ref so that Transfer.Receive can keep bytes between calls.
                byte[] buffer = new byte[0];
                try
                {
                    while (true)
                        foreach (Packet packet in Transfer.Receive(socket, ref buffer))
                        {
                            int type = packet.GetInt();
                            // All other packet types are skipped; both handled types carry one
                            // byte after the type, which is read and dropped here.
                            if (type != (int)Net.PacketType.GameObjectRefresh && type != (int)Net.PacketType.GameObjectMessage) continue;
                            packet.GetByte();
                            // For a key message, the second int is also read into goDataType but
                            // is not used.
                            int id = packet.GetInt(), goDataType = packet.GetInt();
                            lock (Objects)
                            {
                                // Positions are advanced first, so the movement up to this packet
                                // uses the keys held before it.
                                Follow();
                                if (type == (int)Net.PacketType.GameObjectMessage)
                                {
                                    // Any text other than KeyDown releases the key.
                                    bool down = packet.GetString() == "KeyDown";
                                    var key = (id, (Keys)packet.GetInt());
                                    if (down) held.Add(key); else held.Remove(key);
                                    continue;
                                }
                                // -1 marks a deleted object and drops its position; a refresh of
                                // goDataType 0 also carries three color bytes after x and y.
                                Objects[id] = goDataType == -1 ? (-1, 0, 0, null)
                                    : (goDataType, packet.GetFloat(), packet.GetFloat(), goDataType == 0 ? new[] { packet.GetByte(), packet.GetByte(), packet.GetByte() } : null);
                            }
                        }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Movement keys held by the objects' owners, by global ID, as their KeyDown and KeyUp messages tell.</summary>
        readonly HashSet<(int id, Keys key)> held = new();
        /// <summary>
        /// Started with the observer and restarted by every Follow, so it times the gap between
        /// packets.
        /// </summary>
        readonly Stopwatch sinceLastPacket = Stopwatch.StartNew();
        /// <summary>The character's own key directions.</summary>
        static readonly Dictionary<Keys, Vector2> directions = (Dictionary<Keys, Vector2>)typeof(GameLibrary.GameObjects.Character)
            .GetField("_directions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        /// <summary>Moves each object by its held keys since the last packet, as a client's copy moves between refreshes.</summary>
        void Follow()
        {
            // Example: D held for 0.5 s moves an object SPEED × 0.5 along D's direction, while
            // opposite keys sum to zero and leave it in place.
            float seconds = (float)sinceLastPacket.Elapsed.TotalSeconds;
            sinceLastPacket.Restart();
            foreach (var keys in held.GroupBy(h => h.id))
            {
                Vector2 direction = keys.Aggregate(Vector2.Zero, (sum, h) => sum + directions[h.key]);
                if (direction == Vector2.Zero || !Objects.TryGetValue(keys.Key, out var o)) continue;
                // Normalizing keeps a diagonal at SPEED rather than SPEED × √2; objects not yet in
                // the table are skipped.
                Vector2 position = new Vector2(o.x, o.y) + Vector2.Normalize(direction) * GameLibrary.GameObjects.Character.SPEED * seconds;
                Objects[keys.Key] = (o.goDataType, position.X, position.Y, o.color);
            }
        }

        /// <summary>
        /// -2 means never seen, kept apart from -1, which means deleted.
        /// </summary>
        public (int goDataType, float x, float y, byte[] color) this[int id] { get { lock (Objects) return Objects.TryGetValue(id, out var o) ? o : (-2, 0, 0, null); } }

        /// <summary>
        /// Returns a copy of the matching ids, taken under the lock.
        /// </summary>
        public int[] OfType(int goDataType) { lock (Objects) return Objects.Where(o => o.Value.goDataType == goDataType).Select(o => o.Key).ToArray(); }

        /// <summary>A block of this client's, as NetClient sends one.</summary>
        public void SendBlock(int globalID, float x, float y)
        {
            // The payload is the id, goDataType 1 for a block, then x and y.
            var packet = new Packet(new object[] { globalID, 1, x, y });
            // AddFirst prepends, so the byte goes in before the type to give the order type, byte,
            // id: the header the reader above skips.
            packet.AddFirst((byte)0);
            packet.AddFirst((int)Net.PacketType.GameObjectData);
            Transfer.SendTCP(packet, socket, PacketCodeByte.Default);
        }

        public void Close() => socket.Close();
    }
}

/*
 * Unit tests of GameLibrary run in process, with no server. The constructor builds a
 * GameObjectList from IDs 500 to 509 and hooks Net and GameObject to callbacks that store sent
 * packets, refreshes and messages in lists. xUnit makes a new instance for each test, so every
 * test starts with empty lists and sets the static hooks again. Remote rebuilds an object from a
 * refresh as a receiving client would, so a test can compare a local object with its copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameLibrary;
using GameLibrary.GameObjects;
using GameLibrary.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NetworkingLibrary;
using Xunit;

namespace GameClient.Tests
{
    /// <summary>GameLibrary wired as GameClient and NetClient wire it, with the callbacks recording what is sent.</summary>
    public class GameLibraryTests
    {
        /// <summary>
        /// New objects take their global IDs from this list in order, so the first one gets 500.
        /// </summary>
        readonly List<int> buffered = Enumerable.Range(500, 10).ToList();
        readonly GameObjectList list;
        readonly List<Packet> refreshes = new List<Packet>(), messages = new List<Packet>(), sent = new List<Packet>();

        public GameLibraryTests()
        {
            list = new GameObjectList(2, buffered);
            // Every packet Net sends is collected in sent; the flag passed with it is ignored.
            Net.Init(NetSide.Client, (p, noDelay) => sent.Add(p), null, null, list, null);
            GameObject.Init(list, go => refreshes.Add(go.GetPacket()), null, null, (p, go) => messages.Add(p), null);
            SectorGrid.ClientInit(null);
        }

        /// <summary>
        /// Half a second of elapsed game time per frame by default; total time stays zero.
        /// </summary>
        static GameTime Frame(double seconds = 0.5) => new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));

        /// <summary>What HandleGameObjectData does with a relayed packet: read the header, build by goDataType.</summary>
        static GameObject Remote(Packet packet)
        {
            byte[] shift = new byte[0];
            // GetPackets frames the raw bytes. The header is globalID then goDataType, and the
            // type found for goDataType is built with (globalID, goDataType, packet).
            packet = Packet.GetPackets(packet.Bytes, ref shift)[0];
            int globalID = packet.GetInt(), goDataType = packet.GetInt();
            return (GameObject)Activator.CreateInstance(GameObject.GetGameObjectType(goDataType), globalID, goDataType, packet);
        }

        [Fact]
        public void ListTakesBufferedIDsAndReusesAFreedSlot()
        {
            var player = new Player(1, new Vector2(10, 20));
            var first = new Character(Color.Red, player, Vector2.Zero, true);
            var second = new Block(new Vector2(1, 1));
            // IDs are handed out in list order: 500, then 501.
            Assert.Equal((500, 501), (first.GlobalID, second.GlobalID));
            Assert.Equal(new GameObject[] { first, second }, list.GameObjects);
            list.Remove(first);
            // The freed slot 0 is reused, so the count stays at 2.
            var third = new Block(Vector2.Zero);
            Assert.Same(third, list.GameObjects[0]);
            Assert.Equal(2, list.GameObjects.Count);
        }

        [Fact]
        public void CharacterStateReachesTheRemoteCopyAndMovesOnlyWhileAllowedByHeldKeys()
        {
            var character = new Character(new Color(10, 20, 30), new Player(1, new Vector2(10, 20)), new Vector2(1, 0), true);
            // CanMove is still false, so D is ignored and the position is the player's (10, 20)
            // plus the given (1, 0).
            character.Move(new KeyboardState(Keys.D), Frame());
            Assert.Equal(new Vector2(11, 20), character.Position);
            character.CanMove = true;
            // D plus Up for 0.5 s: the normalized diagonal moves x by SPEED / 2 / √2, and Up
            // raises y.
            character.Move(new KeyboardState(Keys.D, Keys.Up), Frame());
            Assert.Equal(11 + Character.SPEED / 2 / MathF.Sqrt(2), character.Position.X, 3);
            Assert.True(character.Position.Y > 20);
            // K is not a movement key; the position after it is the one the copy should receive.
            character.Move(new KeyboardState(Keys.K), Frame());
            Vector2 moved = character.Position;

            character.Update(Frame());
            Assert.Single(refreshes);
            // A second frame sends no further refresh.
            character.Update(Frame());
            Assert.Single(refreshes);
            var copy = (Character)Remote(refreshes[0]);
            Assert.Equal((moved, new Color(10, 20, 30), true, false), (copy.Position, copy.Color, copy.CanMove, copy.IsLocal));

            // Only Left yields a message, since K sends none, so Single holds; the copy then moves
            // left.
            character.KeyDown(Keys.K);
            character.KeyDown(Keys.Left);
            var message = Packet.GetPackets(messages.Single().Bytes, ref refreshesShift)[0];
            // A message starts with the sender's global ID, then 0, then the event name.
            Assert.Equal((character.GlobalID, 0, "KeyDown"), (message.GetInt(), message.GetInt(), message.GetString()));
            copy.RemoteMessage("KeyDown", message);
            copy.Update(Frame());
            // Half a second of Left moves the copy SPEED / 2 to the left of moved, and its
            // LifeSpan counts that 0.5 s.
            Assert.Equal(moved.X - Character.SPEED / 2, copy.Position.X, 3);
            Assert.Equal(0.5, copy.LifeSpan, 3);
        }

        /// <summary>
        /// Shift buffer for parsing the message packet above.
        /// </summary>
        byte[] refreshesShift = new byte[0];

        [Fact]
        public void DeletedObjectTellsTheOthersWithMinusOne()
        {
            var block = new Block(new Vector2(3, 4));
            block.Delete();
            var packet = refreshes.Single();
            // A deletion is sent as a refresh with goDataType -1.
            Assert.Equal((block.GlobalID, -1), (packet.GetInt(), packet.GetInt()));
            Assert.False(block.IsAlive);
            // Neither building this second block nor deleting the copy rebuilt from its packet
            // adds a refresh, so only the first one remains.
            var copy = Remote(new Block(Vector2.Zero).GetPacket());
            copy.Delete();
            Assert.Single(refreshes);
        }

        [Fact]
        public void SectorDataIsStoredWhereItBelongsAndRequestsCountFromTheOrigin()
        {
            // With no offset, 2 × WORLD_SIZE + 1 falls in sector 2 along x, and -1 falls in sector
            // -1 along y, as the assertions below show.
            var character = new Character(Color.Blue, new Player(1, new Vector2(2 * Sector.WORLD_SIZE + 1, -1)), Vector2.Zero, true);
            var player = new Player(1, Vector2.Zero) { Character = character };
            SectorGrid.ClientUpdate(Frame(), player, list);
            Assert.Equal(new Point(2, -1), SectorGrid.ClientSectorOrigin);
            Assert.Equal(new Point(2, -1), character.CurrentSector.Position);
            // The first update from the new origin sends 49 sector requests.
            Assert.Equal(49, sent.Count);
            sent.Clear();
            SectorGrid.RequestSector(15, 15);
            // A repeated request sends nothing. The coordinates sent are the asked ones plus the
            // origin: 15 + 2 = 17 and 15 - 1 = 14.
            SectorGrid.RequestSector(15, 15);
            var request = sent.Single();
            Assert.Equal(((int)Net.PacketType.MethodData, (int)Net.MethodDataType.SectorRequest, 17, 14),
                         (request.GetInt(), request.GetInt(), request.GetInt(), request.GetInt()));

            // Terrain bytes cycle through 0 to 3 by index, so tile 3 holds 3.
            var terrain = new object[Sector.TILES * Sector.TILES].Select((_, i) => (object)(byte)(i % 4));
            // The packet carries sector x, sector y and the tile count, then one byte per tile.
            SectorGrid.ClientReceive(new Packet(new object[] { 5, -7, Sector.TILES * Sector.TILES }.Concat(terrain).ToArray()), null);
            var sector = SectorGrid.GetSector(new Point(5, -7));
            Assert.True(sector.NeedsRender);
            Assert.Equal(3, sector.Terrain[3]);
        }

        [Fact]
        public void BuildMenuPlacesABlockAtTheSnappedCursorOnlyWhileOpen()
        {
            var menus = new List<Menu>();
            Menu.ClientInit(menus, null, null);
            // ClientInit creates exactly one menu, a BuildMenu.
            var menu = (BuildMenu)menus.Single();
            BuildMenu.RoundedCursorPosition = new Vector2(27.5f, -5.5f);
            // While the menu is closed, a left click places nothing.
            menu.LeftClick();
            Assert.All(list.GameObjects, Assert.Null);
            // Pressing and then releasing B opens the menu.
            menu.HandleKey(Keys.B, KeyState.Down);
            menu.HandleKey(Keys.B, KeyState.Up);
            menu.LeftClick();
            var block = list.GameObjects.OfType<Block>().Single();
            Assert.Equal(new Vector2(27.5f, -5.5f), block.Position);
            block.Update(Frame());
            // The block's refresh carries the snapped position to its remote copy.
            Assert.Equal(new Vector2(27.5f, -5.5f), Remote(refreshes.Single()).Position);
            // A right click leaves the menu, so the next left click adds no second block.
            menu.RightClick();
            menu.LeftClick();
            Assert.Single(list.GameObjects.OfType<Block>().Where(b => b.IsLocal));
        }
    }
}

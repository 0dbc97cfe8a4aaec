/*
 * Runs the full game client on a background thread against a local game server and checks it
 * through real input events sent to its window. GameFixture starts the server first, then an
 * Observer on the server's port, then the settings file, and only then the game thread. It waits
 * for the local character and records how that character behaved during the spawn freeze. xunit
 * builds the fixture once and shares it across every test in GameTests. The game updates on its
 * own thread, so tests read its state directly or by reflection and poll with Desktop.Until
 * instead of checking once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameLibrary;
using GameLibrary.GameObjects;
using GameLibrary.Menus;
using Microsoft.Xna.Framework;
using Xunit;
using Game = global::GameClient.GameClient;

namespace GameClient.Tests
{
    /// <summary>The game running in this process against the stand-in, driven through the X display.</summary>
    public class GameFixture : IDisposable
    {
        public readonly GameServer.Server Server = new GameServer.Server(0);
        public readonly Observer Observer;
        public readonly Thread Thread;
        public Game Game;
        public string Window;
        public bool FrozenAtSpawn, StayedWhileFrozen;

        public GameFixture()
        {
            // Start comes before anything reads Server.Port, which both the observer and the
            // settings file use.
            Server.Start();
            Observer = new Observer(Server.Port);
            // The address file is written beside the test binaries before the game thread starts,
            // so it already exists when the game is constructed.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.txt"), "127.0.0.1:" + Server.Port);
            // Game is assigned from inside this thread, so code on the test thread must wait
            // before using it.
            Thread = new Thread(() => { Game = new Game(); Game.Run(); });
            Thread.Start();
            Desktop.Until(() => Game.LocalPlayer?.Character != null);
            // Single throws unless exactly one window is listed, so the game's window must be the
            // only one on the display.
            Window = Desktop.Windows().Single();
            // The pointer enters the window, so that the game has the mouse's focus.
            Desktop.Run($"mousemove 0 0 sleep 0.2 mousemove --window {Window} 400 240 sleep 0.2");
            // The spawn freeze is sampled here, once, because every test runs after it has ended.
            // The character must not yet be able to move and must be under 2 seconds old. After
            // half a second of holding D it must still be where it spawned and under 3 seconds
            // old.
            Character character = Game.LocalPlayer.Character;
            Vector2 spawn = character.Position;
            FrozenAtSpawn = !character.CanMove && character.LifeSpan < 2;
            Desktop.Run("keydown d sleep 0.5 keyup d");
            StayedWhileFrozen = character.Position == spawn && character.LifeSpan < 3;
            // Tests start only after the freeze has lifted.
            Desktop.Until(() => character.CanMove);
        }

        public float Scale
        {
            // The camera scale is a private field, found by reflection again on every get and set.
            get => (float)typeof(Game).GetField("_cameraScale", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
            set => typeof(Game).GetField("_cameraScale", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game, value);
        }

        /// <summary>Moves the mouse to the world position and clicks, at camera scale 2.</summary>
        public void ClickAt(Vector2 world)
        {
            // Scale is forced to 2 so the pixel conversion below holds whatever zoom an earlier
            // test left.
            Scale = 2;
            // At scale 2 one world unit is two pixels from the window centre 400,240, and screen Y
            // runs downward, so Y is subtracted. A point 10 right of and 5 above the character
            // maps to pixel 420,230.
            Vector2 offset = (world - Game.LocalPlayer.Character.Position) * 2;
            Desktop.Run($"mousemove --window {Window} {400 + Math.Round(offset.X)} {240 - Math.Round(offset.Y)} sleep 0.2 mousedown 1 sleep 0.1 mouseup 1 sleep 0.2");
        }

        public void Dispose()
        {
            // The game is asked to exit, and its thread must end within ten seconds before the
            // observer and server are shut down.
            Game.Exit();
            Assert.True(Thread.Join(10000));
            Observer.Close();
            Server.Stop();
        }
    }

    /// <summary>Start, movement, zoom, selection, building, sectors and the clock sync of the game in the fixture.</summary>
    public class GameTests : IClassFixture<GameFixture>
    {
        readonly GameFixture f;
        Character Character => Game.LocalPlayer.Character;

        public GameTests(GameFixture fixture) { f = fixture; }

        [Fact]
        public void StartsWithPlayerAndIDsFromTheServerAndACharacterFrozenForThreeSeconds()
        {
            // IDs come from the server, so a player ID of at least 1 and a non-empty pool of
            // buffered global IDs show that the handshake finished.
            Assert.True(Game.LocalPlayer.ID >= 1);
            Assert.NotEmpty(NetClient._bufferedGlobalIDs);
            Assert.True(f.FrozenAtSpawn);
            Assert.True(f.StayedWhileFrozen);
            Assert.True(Character.IsLocal);
            // The observer receives the colour asynchronously; once it has arrived, its three
            // bytes must equal the character's RGB.
            Desktop.Until(() => f.Observer[Character.GlobalID].color != null);
            Assert.Equal(new[] { Character.Color.R, Character.Color.G, Character.Color.B }, f.Observer[Character.GlobalID].color);
        }

        [Fact]
        public void KeysMoveTheCharacterTheCameraFollowsAndTheOtherClientSeesIt()
        {
            // Until then CanMove is set, and the character refreshed, every frame.
            Desktop.Until(() => Character.LifeSpan > 4);
            Vector2 start = Character.Position;
            Desktop.Run($"mousemove --window {f.Window} 400 240 keydown w sleep 0.5 keyup w");
            // W moves the character toward growing world Y by more than 10 units in half a second,
            // with no sideways drift.
            Assert.True(Character.Position.Y > start.Y + 10);
            Assert.Equal(start.X, Character.Position.X);
            // The camera catches up over several frames, so it is polled. The 300 ms pause gives
            // the last position update time to reach the observer.
            Desktop.Until(() => Net.ClientCameraPosition == Character.Position);
            Thread.Sleep(300);
            var copy = f.Observer[Character.GlobalID];
            Assert.True(Vector2.Distance(new Vector2(copy.x, copy.y), Character.Position) < 0.05f, $"the other client's copy is at {copy.x},{copy.y}, the owner's at {Character.Position}");
        }

        [Fact]
        public void WheelAndKLZoomWithinOneToTwenty()
        {
            Desktop.Run($"mousemove --window {f.Window} 400 240");
            f.Scale = 1;
            // From scale 1, four wheel-up clicks must give exactly 3, one more must give 3.6, and
            // a wheel-down must return to 3.
            Desktop.Run("click --repeat 4 --delay 150 4");
            Desktop.Until(() => f.Scale == 3);
            Desktop.Run("click 4");
            Desktop.Until(() => Math.Abs(f.Scale - 3.6f) < 0.01);
            Desktop.Run("click 5");
            Desktop.Until(() => Math.Abs(f.Scale - 3) < 0.01);
            // K adds 1 to the scale, so 3 becomes 4.
            Desktop.Run("keydown k sleep 0.1 keyup k sleep 0.1");
            Desktop.Until(() => Math.Abs(f.Scale - 4) < 0.01);
            // The scale is capped at 20, so K from 19.5 gives 20, not 20.5.
            f.Scale = 19.5f;
            Desktop.Run("keydown k sleep 0.1 keyup k sleep 0.1");
            Desktop.Until(() => f.Scale == 20);
            // L takes 1 off down to a floor of 1, so 1.5 gives 1, and a wheel-down at 1 leaves it
            // at 1.
            f.Scale = 1.5f;
            Desktop.Run("keydown l sleep 0.1 keyup l sleep 0.1");
            Desktop.Until(() => f.Scale == 1);
            Desktop.Run("click 5");
            Thread.Sleep(200);
            Assert.Equal(1, f.Scale);
        }

        [Fact]
        public void LeftClickSelectsTheNearestObjectWithinFiveUnitsAndANearMissClears()
        {
            // The blocks sit 40 and 46 units right of the character, 6 apart, so clicks can land
            // between them.
            Vector2 target = Character.Position + new Vector2(40, 0);
            f.Observer.SendBlock(900001, target.X, target.Y);
            f.Observer.SendBlock(900002, target.X + 6, target.Y);
            Desktop.Until(() => Game.LocalGameObjectList.GameObjects.Any(go => go?.GlobalID == 900002));
            // A click 2 units right of the first block is 2 from it and 4 from the second, so the
            // first wins. At 4 units right the distances are 4 and 2, so the second wins.
            f.ClickAt(target + new Vector2(2, 0));
            Assert.Equal(900001, Game.SelectedGameObject?.GlobalID);
            f.ClickAt(target + new Vector2(4, 0));
            Assert.Equal(900002, Game.SelectedGameObject?.GlobalID);
            // A click 8 above the first block is 8 from it and 10 from the second, both beyond 5
            // units, so the selection clears.
            f.ClickAt(target + new Vector2(0, 8));
            Assert.Null(Game.SelectedGameObject);
        }

        [Fact]
        public void BuildMenuPlacesABlockAtTheSnappedCursorThatTheOtherClientSees()
        {
            Vector2 cursor = Character.Position + new Vector2(-30, 20);
            Desktop.Run("keydown b sleep 0.1 keyup b sleep 0.1");
            // B opens the only menu, which must be the build menu.
            Desktop.Until(() => ((BuildMenu)Game.LocalMenus.Single()).IsOpen);
            f.ClickAt(cursor);
            Block block = Game.LocalGameObjectList.GameObjects.OfType<Block>().Single(b => b.IsLocal);
            // Placement snaps to an 11-unit grid shifted by PlaceOffset: (cursor - offset) / 11 is
            // rounded on each axis and scaled back. With a zero offset, a cursor X of 16 gives
            // about 1.45, which rounds to 1, so the block lands at 11.
            Vector2 snapped = (cursor - BuildMenu.PlaceOffset) / 11;
            Assert.Equal(new Vector2(MathF.Round(snapped.X), MathF.Round(snapped.Y)) * 11 + BuildMenu.PlaceOffset, block.Position);
            // The observer must see the new object as goDataType 1, at the same position as the
            // one placed locally.
            Desktop.Until(() => f.Observer[block.GlobalID].goDataType == 1);
            Assert.Equal(block.Position, new Vector2(f.Observer[block.GlobalID].x, f.Observer[block.GlobalID].y));
            // A second B closes the menu, so a click two grid cells away places nothing and
            // exactly one local block remains.
            Desktop.Run("keydown b sleep 0.1 keyup b sleep 0.1");
            f.ClickAt(cursor + new Vector2(22, 0));
            Assert.Single(Game.LocalGameObjectList.GameObjects.OfType<Block>().Where(b => b.IsLocal));
        }

        [Fact]
        public void SectorsAroundThePlayerArriveAndEndAsksForTheSector15Past()
        {
            Point here = Character.CurrentSector.Position;
            // A texture on the sector 3 across and 3 back in Y shows the surrounding grid has
            // loaded. The player's own sector must carry the terrain the server computes for those
            // coordinates.
            Desktop.Until(() => SectorGrid.GetSector(here + new Point(3, -3)).Texture != null);
            Assert.Equal(GameServer.Server.Terrain(here.X, here.Y), SectorGrid.GetSector(here).Terrain);
            // End must make the client ask for the sector 15 past the current one on both axes.
            Desktop.Run($"mousemove --window {f.Window} 400 240 keydown End sleep 0.1 keyup End sleep 0.1");
            Desktop.Until(() => SectorGrid.GetSector(here + new Point(15, 15)).Terrain != null);
        }

        [Fact]
        public void CursorHidesAfterTwoIdleSeconds()
        {
            // Moving the pointer makes the cursor visible. It must stay visible after one idle
            // second and hide within the next three.
            Desktop.Run($"mousemove --window {f.Window} 300 200 sleep 0.1 mousemove --window {f.Window} 400 240");
            Desktop.Until(() => f.Game.IsMouseVisible);
            Thread.Sleep(1000);
            Assert.True(f.Game.IsMouseVisible);
            Desktop.Until(() => !f.Game.IsMouseVisible, 3000);
        }

        [Fact]
        public void ClockSyncKeepsGlobalTimeWithTheServer()
        {
            // GlobalTime advances in steps, and waiting for one change aligns the start to a step
            // boundary. The game time between the next two changes must then match the wall-clock
            // time within 0.2 seconds either way.
            double first = Net.GlobalTime;
            Desktop.Until(() => Net.GlobalTime != first);
            first = Net.GlobalTime;
            var since = DateTime.Now;
            Desktop.Until(() => Net.GlobalTime != first);
            Assert.InRange(Net.GlobalTime - first - (DateTime.Now - since).TotalSeconds, -0.2, 0.2);
        }
    }
}

/*
 * Drives the compiled Small Basic game in-process, checking its window, drawing and jump physics
 * through the program's static fields and pixels of the library's canvas. The window is created
 * once, lazily: the program's _Main starts on a background thread and the test waits until the
 * score passes 5. Every test after that shares the same running game. Keys are delivered by
 * calling the form's protected OnKeyDown on its UI thread. The last test instead launches the
 * program as a separate process and closes its window through the X server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.SmallBasic.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeometryDash.Tests
{
    /// <summary>The compiled Small Basic game, run by its own _Main on the library replacement.</summary>
    public class GameTests
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        static readonly Type Game = Assembly.Load("GeometryDash").GetType("_SmallBasicProgram");
        static readonly Lazy<Form> Window = new Lazy<Form>(() =>
        {
            new Thread(() => Game.GetMethod("_Main", Static).Invoke(null, null)) { IsBackground = true }.Start();
            Until(() => Read("score") > 5);
            return Application.OpenForms.Cast<Form>().Single();
        });

        /// <summary>
        /// Values are read through ToString and then parsed, so a field that is not numeric reads
        /// as NaN and fails every comparison.
        /// </summary>
        static double Read(string field) => double.TryParse(Game.GetField(field, Static).GetValue(null).ToString(), out var v) ? v : double.NaN;

        static string Text(string field) => Game.GetField(field, Static).GetValue(null).ToString();

        static void Until(Func<bool> condition, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            // Polls every 2 ms and fails the test with "timed out" once the limit passes.
            while (!condition()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(2); }
        }

        /// <summary>Whether any pixel of the window's picture in the area matches.</summary>
        static bool Any(Rectangle area, Func<Color, bool> match)
        {
            // The canvas is a private static field of GraphicsWindow and is locked while its
            // pixels are read. The loops clip the area to the bitmap, so rectangles reaching past
            // its edges do not throw.
            var canvas = (Bitmap)typeof(GraphicsWindow).GetField("canvas", Static).GetValue(null);
            lock (canvas)
                for (int x = Math.Max(0, area.Left); x < Math.Min(canvas.Width, area.Right); x++)
                    for (int y = Math.Max(0, area.Top); y < Math.Min(canvas.Height, area.Bottom); y++)
                        if (match(canvas.GetPixel(x, y))) return true;
            return false;
        }

        static void Press(Keys key)
        {
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            // OnKeyDown is protected, so it is called by reflection, and Invoke runs it on the
            // form's own thread.
            Window.Value.Invoke(new Action(() => onKeyDown.Invoke(Window.Value, new object[] { new KeyEventArgs(key) })));
        }

        [Fact]
        public void WindowShowsPlayerMovingObstacleAndRisingScore()
        {
            var form = Window.Value;
            Assert.Equal("Geometry Dash", form.Text);
            Assert.Equal(new Size(624, 441), form.ClientSize);
            // The player rests at Y 421, which is 20 above the bottom of the 441-pixel client
            // area.
            double ground = 441 - 20;
            Assert.Equal(ground, Read("playery"));
            // A white pixel must appear in the 20 by 20 square at x 50, y 421, while the
            // lower-left strip 40 wide stays all black.
            Assert.True(Any(new Rectangle(50, 421, 20, 20), c => c.ToArgb() == Color.White.ToArgb()));
            Assert.False(Any(new Rectangle(0, 300, 40, 141), c => c.ToArgb() != Color.Black.ToArgb()));
            Until(() => Any(new Rectangle(0, 100, 624, 1), c => c.ToArgb() == Color.Red.ToArgb()));
            Until(() => Any(new Rectangle(20, 70, 120, 20), c => c.ToArgb() == Color.Yellow.ToArgb()));

            double score = Read("score"), x = Read("obstaclex");
            Until(() => Read("obstaclex") != x);
            // Once the obstacle's X changes, it must have moved left, unless x - 10 + 40 was
            // already below zero and a reset is allowed. Either way, the score must have risen.
            Assert.True(Read("obstaclex") < x || x - 10 + 40 < 0);
            Assert.True(Read("score") > score);
            Until(() => Read("obstaclex") > x);
            // After the reset the obstacle starts again between 500 and the right edge at 624.
            Assert.InRange(Read("obstaclex"), 500, 624);
        }

        [Fact]
        public void SpaceJumps110PixelsAndLandsAfter21Frames_OtherKeysAndMidAirSpaceDoNothing()
        {
            var form = Window.Value;
            double ground = 441 - 20;
            // A key other than Space must neither start a jump nor move the player.
            Press(Keys.A);
            Thread.Sleep(200);
            Assert.Equal("False", Text("isjumping"));
            Assert.Equal(ground, Read("playery"));

            // The score rises once per frame, so keeping the first Y seen at each score gives one
            // height per frame.
            var heights = new Dictionary<double, double>();
            Press(Keys.Space);
            Until(() =>
            {
                double s = Read("score"), y = Read("playery");
                if (!heights.ContainsKey(s)) heights[s] = y;
                // At the sixth recorded frame Space is pressed again in mid-air, and the checks
                // below still expect the single-jump figures.
                if (heights.Count == 6) Press(Keys.Space);
                return heights.Count > 3 && y == ground && Text("isjumping") == "False";
            });
            // The peak must be 110 above the ground, with exactly 20 recorded frames off the
            // ground.
            Assert.Equal(ground - 110, heights.Values.Min());
            Assert.Equal(20, heights.Values.Count(y => y < ground));
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);

        [Fact]
        public void ClosingTheWindowEndsTheProgram()
        {
            Func<string[]> windows = () =>
            {
                // Lists the IDs of every window named Geometry Dash.
                var search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"Geometry Dash\"") { UseShellExecute = false, RedirectStandardOutput = true });
                var ids = search.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                search.WaitForExit();
                return ids;
            };
            // Windows already open are recorded before the launch so the new one can be told
            // apart.
            var before = windows();
            var game = Process.Start(new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeometryDash.exe") + "\"") { UseShellExecute = false });
            try
            {
                string id = null;
                // The new process has 30 seconds to open its window.
                Until(() => (id = windows().Except(before).FirstOrDefault()) != null, 30000);
                Thread.Sleep(500);
                Assert.False(game.HasExited);
                // What a window manager sends when the close button is clicked.
                var display = XOpenDisplay(IntPtr.Zero);
                var window = new IntPtr(long.Parse(id));
                var message = new long[24];
                // The 24 longs form the X event buffer. The protocol and delete-window atoms are
                // interned on this display, then the event is sent to the window and flushed.
                message[0] = 33; message[2] = 1; message[3] = (long)display; message[4] = (long)window;
                message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); message[6] = 32;
                message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
                XSendEvent(display, window, false, IntPtr.Zero, message);
                XFlush(display);
                Assert.True(game.WaitForExit(10000));
                // The program must end on its own with exit code 0; the finally block kills it if
                // it is still running.
                Assert.Equal(0, game.ExitCode);
            }
            finally { if (!game.HasExited) game.Kill(); }
        }
    }
}

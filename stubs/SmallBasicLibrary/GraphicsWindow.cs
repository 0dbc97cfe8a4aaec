// A small working replacement for the Small Basic library's graphics window: a real WinForms window on its own
// thread that shows what the program draws, with only the members that src/_SmallBasicProgram.cs calls.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.SmallBasic.Library
{
    public delegate void SmallBasicCallback();

    public static class GraphicsWindow
    {
        static Form window;
        static Bitmap canvas;
        static Color background = Color.White, brush = Color.SlateBlue;
        static float fontSize = 12;

        public static event SmallBasicCallback KeyDown;

        public static Primitive LastKey { get; private set; }

        public static Primitive Title { set => OnWindow(f => f.Text = value.ToString()); }

        public static Primitive BackgroundColor
        {
            set { background = ToColor(value); OnWindow(f => f.BackColor = background); Clear(); }
        }

        public static Primitive BrushColor { set => brush = ToColor(value); }

        public static Primitive FontSize { set => fontSize = (float)value.ToInt(); }

        public static Primitive Width { get { Show(); return canvas.Width; } }

        public static Primitive Height { get { Show(); return canvas.Height; } }

        public static void Clear() => Draw(g => g.Clear(background));

        public static void FillRectangle(Primitive x, Primitive y, Primitive width, Primitive height) =>
            Draw(g => { using (var b = new SolidBrush(brush)) g.FillRectangle(b, x.ToInt(), y.ToInt(), width.ToInt(), height.ToInt()); });

        public static void DrawText(Primitive x, Primitive y, Primitive text) =>
            Draw(g =>
            {
                using (var b = new SolidBrush(brush))
                using (var font = new Font(FontFamily.GenericSansSerif, fontSize, GraphicsUnit.Pixel))
                    g.DrawString(text.ToString(), font, b, x.ToInt(), y.ToInt());
            });

        /// <summary>Colour names in any case, or #RRGGBB.</summary>
        static Color ToColor(Primitive name) => ColorTranslator.FromHtml(name.ToString());

        static void Draw(Action<Graphics> paint)
        {
            Show();
            lock (canvas)
                using (var g = Graphics.FromImage(canvas)) paint(g);
            OnWindow(f => f.Invalidate());
        }

        static void OnWindow(Action<Form> change)
        {
            Show();
            window.BeginInvoke(change, window);
        }

        /// <summary>Opens the window on a thread of its own the first time the program touches it.</summary>
        internal static void Show()
        {
            if (window != null) return;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                var form = new Canvas { ClientSize = new Size(624, 441), BackColor = background, KeyPreview = true };
                canvas = new Bitmap(624, 441);
                form.Paint += (s, e) => { lock (canvas) e.Graphics.DrawImageUnscaled(canvas, 0, 0); };
                form.KeyDown += (s, e) => { LastKey = e.KeyCode.ToString(); KeyDown?.Invoke(); };
                // Closing the window ends the program, as in Small Basic.
                form.FormClosed += (s, e) => Environment.Exit(0);
                form.Shown += (s, e) => ready.Set();
                window = form;
                Application.Run(form);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }

        internal static void WaitUntilClosed()
        {
            while (window != null && !window.IsDisposed) Thread.Sleep(100);
        }

        class Canvas : Form
        {
            public Canvas() { DoubleBuffered = true; }
        }
    }

    public static class Program
    {
        public static void Delay(Primitive milliseconds) => Thread.Sleep(milliseconds.ToInt());

        public static void End() => Environment.Exit(0);
    }

    public static class TextWindow
    {
        /// <summary>Waits for a key only when the text window is open; this program never opens it.</summary>
        public static void PauseIfVisible() { }
    }
}

namespace Microsoft.SmallBasic.Library.Internal
{
    using System.Globalization;

    public static class SmallBasicApplication
    {
        /// <summary>Numbers read and print the same whatever the machine's language.</summary>
        public static void BeginProgram() => Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        /// <summary>A program whose graphics window is open ends when the window is closed.</summary>
        public static void EndProgram() => GraphicsWindow.WaitUntilClosed();
    }
}

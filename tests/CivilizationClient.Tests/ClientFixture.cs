/*
 * Sets up client UI tests: StartServer brings a ProxyServer up on an unused loopback port, and the
 * constructor points CIVILIZATION_PROXY_URL at it and moves the process into a new temporary
 * folder, optionally seeded with username.txt. Tests then add players straight into
 * Server.Players, call Open to show a MainForm, read its private controls by reflection and drive
 * its buttons through Dialogs. Until polls while pumping the message loop so the form's timers and
 * posted callbacks keep running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CivilizationServer;
using Xunit;

namespace CivilizationClient.Tests
{
    /// <summary>
    /// The proxy stand-in on a free loopback port, the client pointed at it by its setting, and a fresh
    /// working folder for username.txt.
    /// </summary>
    public class ClientFixture : IDisposable
    {
        public ProxyServer Server;
        public MainForm Form;
        public string Url;

        public ClientFixture(int startDay = 1, string username = null, params string[] nations)
        {
            // With no nations given, the server gets three default ones, in the order the nation
            // list is later expected to show them.
            Server = StartServer(startDay, out Url, nations.Length > 0 ? nations : new[] { "华夏", "罗马", "埃及" });
            Environment.SetEnvironmentVariable("CIVILIZATION_PROXY_URL", Url);
            var dir = Path.Combine(Path.GetTempPath(), "civ-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Relative paths such as username.txt now resolve into this folder, so no file carries
            // over from an earlier test.
            Environment.CurrentDirectory = dir;
            if (username != null) File.WriteAllText("username.txt", username);
        }

        public static ProxyServer StartServer(int startDay, out string url, params string[] nations)
        {
            // Port 0 lets the system choose a free port; the probe is stopped only so ProxyServer
            // can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new ProxyServer(port, startDay, nations);
            server.Start(3600);
            url = $"http://127.0.0.1:{port}/api/proxy";
            return server;
        }

        public Player Add(string username, string nation)
        {
            // The indexer replaces any player of the same name; tests take this same lock when
            // they later change a returned player.
            lock (Server.Players) return Server.Players[username] = new Player { Username = username, Nation = nation };
        }

        public MainForm Open()
        {
            Form = new MainForm();
            Form.Show();
            return Form;
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails with a
        /// NullReferenceException.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string[] Items(string listName) => Field<ListBox>(listName).Items.Cast<object>().Select(i => i.ToString()).ToArray();

        public Button Button(string text) => Dialogs.All(Form).OfType<Button>().First(b => b.Text == text);

        /// <summary>Clicks a button of the main window, answering the dialogs it opens in order.</summary>
        public void Click(string text, params Func<Form, bool>[] answers) => Dialogs.Run(() => Button(text).PerformClick(), answers);

        public static void Until(Func<bool> condition, int ms = 20000, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked before the deadline, so one that turns true on the last
            // poll still passes; a failure names the caller's line.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting at line " + line);
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Form?.Close();
            Server.Stop();
        }
    }
}

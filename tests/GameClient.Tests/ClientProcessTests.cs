/*
 * Runs the built GameClient as a separate dotnet process, pointed at a server through the
 * settings.txt it reads from its own folder. One test closes its window over X and expects the
 * process to exit and an Observer to see its character deleted. The other starts it with nothing
 * listening and expects a crash file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GameClient.Tests
{
    /// <summary>GameClient started as a player starts it, with settings.txt beside it.</summary>
    public class ClientProcessTests
    {
        static Process Start(int port)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.txt"), "127.0.0.1:" + port);
            return Process.Start(new ProcessStartInfo("dotnet", "GameClient.dll") { WorkingDirectory = AppContext.BaseDirectory });
        }

        [Fact]
        public void ClosingTheWindowStopsTheClientAndTheOtherClientSeesItsCharacterLeave()
        {
            // Port 0 lets the server choose a port; server.Port reports the one it bound.
            var server = new GameServer.Server(0);
            server.Start();
            var observer = new Observer(server.Port);
            var before = Desktop.Windows();
            var client = Start(server.Port);
            try
            {
                // The client's character is the only goDataType 0 object the observer learns of.
                Desktop.Until(() => observer.OfType(0).Length == 1);
                int character = observer.OfType(0)[0];
                // The new window is found by its difference from the snapshot; Single fails unless
                // exactly one appeared.
                string window = Desktop.Windows().Except(before).Single();
                Desktop.Close(window);
                Assert.True(client.WaitForExit(15000), "the client's threads kept it running");
                // goDataType -1 is how the observer records a deletion relayed by the server.
                Desktop.Until(() => observer[character].goDataType == -1);
            }
            finally
            {
                if (!client.HasExited) client.Kill();
                observer.Close();
                server.Stop();
            }
        }

        [Fact]
        public void StartedWithNoServerItWritesACrashFile()
        {
            // Nothing listens once the probe stops, so the client's connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Old crash files are removed first, so Single below sees only this run's file.
            foreach (var old in Directory.GetFiles(AppContext.BaseDirectory, "Crash_*.txt")) File.Delete(old);
            var client = Start(port);
            Assert.True(client.WaitForExit(30000));
            var crash = Directory.GetFiles(AppContext.BaseDirectory, "Crash_*.txt").Single();
            Assert.Contains("refused", File.ReadAllText(crash));
        }
    }
}

/*
 * Starts the game client. Outside a debugger, an exception that escapes the game closes the
 * network logger and writes the message and stack trace to a timestamped crash file in the
 * application directory.
 */
using GameLibrary;
using NetworkingLibrary;
using System;
using System.Diagnostics;
using System.IO;

namespace GameClient
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // With a debugger attached nothing is caught, so exceptions stop in the debugger.
            if (Debugger.IsAttached)
            {
                using (var game = new GameClient())
                    game.Run();
            }
            else
            {
                try
                {
                    using (var game = new GameClient())
                        game.Run();
                }
                catch (Exception e)
                {
                    NetLogger.Exit();
                    LogException(e);
                }
            }
        }

        private static void LogException(Exception e)
        {
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "Crash_" + DateTime.Now.ToString("yyyy-dd-M-HH-mm-s") + ".txt", e.Message + "\n\n" + e.StackTrace);
        }
    }
}

/*
 * Writes one timestamped line per Log call to a file named after the side (for example
 * ServerLog.txt) in the program's base directory. Init opens or reopens that file, overwriting any
 * earlier log, and Exit closes it; Log before Init or after Exit writes nothing. All three take
 * the same lock, so lines from different threads never interleave.
 */
using System;
using System.IO;

namespace NetworkingLibrary
{
    public enum NetSide { Client, Server }

    /// <summary>Writes the network side's log to a file beside the program.</summary>
    public static class NetLogger
    {
        private static StreamWriter _writer;
        private static readonly object _lock = new object();

        public static void Init(NetSide side)
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, side + "Log.txt"), false) { AutoFlush = true };
            }
        }

        public static void Log(string message, params object[] details)
        {
            lock (_lock)
                _writer?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + (details.Length > 0 ? ": " + string.Join(", ", details) : ""));
        }

        public static void Exit()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the bus, the pins and the environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NXP752.Tests
{
    /// <summary>
    /// The stand-in board's wiring for the tests: a fresh BOARD folder and the files in it.
    /// </summary>
    static class Board
    {
        private static NetworkStream console;

        /// <summary>
        /// Opens the console (COM2) on a listener of the tests, once, and drops what it got before.
        /// </summary>
        public static NetworkStream OpenConsole()
        {
            if (console == null)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Environment.SetEnvironmentVariable("COM2", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                Program.OpenConsolePort();
                console = listener.AcceptTcpClient().GetStream();
                listener.Stop();
            }
            while (console.DataAvailable)
            {
                console.ReadByte();
            }
            return console;
        }

        public static string Fresh()
        {
            string board = Directory.CreateTempSubdirectory("board").FullName;
            Environment.SetEnvironmentVariable("BOARD", board);
            return board;
        }

        public static void Append(string board, string name, params byte[] data)
        {
            File.AppendAllBytes(Path.Combine(board, name), data);
        }

        public static string Text(string board, string name)
        {
            string file = Path.Combine(board, name);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public static bool Holds(string board, string name, params byte[] data)
        {
            string file = Path.Combine(board, name);
            return File.Exists(file) && File.ReadAllBytes(file).AsSpan().IndexOf(data) >= 0;
        }

        /// <summary>
        /// Runs the action and returns what it printed on standard error.
        /// </summary>
        public static string Printed(Action action)
        {
            TextWriter error = Console.Error;
            StringWriter printed = new StringWriter();
            Console.SetError(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return printed.ToString();
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "waited for " + what);
        }
    }
}

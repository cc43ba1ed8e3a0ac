/*
 * Runs the built program as a child process on a file-backed board and types at it, then calls
 * Program.openValve in-process. The child inherits BOARD from Board.Fresh, reaches the instrument
 * through a loopback listener on COM3, and keeps its console on standard input and output. The
 * test then watches standard error, standard output and the .out files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace NXP752.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the built program as a user would and types at its console: start-up, the sed-trap
        /// terminal, the backtick, the instrument relay both ways and the ISU power-fault report.
        /// </summary>
        [Fact]
        public void StartsAndRelaysAsTyped()
        {
            string board = Board.Fresh();
            // An empty i2c34 makes the bridge acknowledge while every read gives zeros, until
            // bytes are appended.
            Board.Append(board, "i2c34");
            TcpListener instrument = new TcpListener(IPAddress.Loopback, 0);
            instrument.Start();

            ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location);
            start.Environment["COM3"] = "127.0.0.1:" + ((IPEndPoint)instrument.LocalEndpoint).Port;
            // Board.OpenConsole may have set COM2 in this process. Removing it from the inherited
            // environment keeps the child's console on its standard input and output.
            start.Environment.Remove("COM2");
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            Process program = Process.Start(start);

            List<byte> output = new List<byte>();
            StringBuilder errors = new StringBuilder();
            // Debug.Print output arrives on standard error line by line. Standard output is read
            // byte by byte on its own thread, since the console's output need not end in a
            // newline.
            program.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            program.BeginErrorReadLine();
            new System.Threading.Thread(() =>
            {
                int b;
                while ((b = program.StandardOutput.BaseStream.ReadByte()) >= 0)
                {
                    lock (output) output.Add((byte)b);
                }
            }).Start();
            Func<string> printed = () => { lock (errors) return errors.ToString(); };
            Func<string> shown = () => { lock (output) return Encoding.ASCII.GetString(output.ToArray()); };

            try
            {
                // Start-up: unit 2 powered, its bridge initialised and its stale data cleared.
                Board.WaitFor(() => Board.Text(board, "pin37") == "1", "pin37");
                Board.WaitFor(() => printed().Contains("Clearing B1:0"), "bridge cleared");
                Assert.Equal(new byte[] { 0x18, 0xBF }, File.ReadAllBytes(Path.Combine(board, "i2c34.out"))[..2]);

                // Sed-trap terminal: typed text to the bridge, the bridge's answer to the console.
                program.StandardInput.Write("hi");
                program.StandardInput.Flush();
                Board.WaitFor(() => Board.Holds(board, "i2c34.out", 0x00, (byte)'h', 0x00, (byte)'i'), "hi to the bridge");
                // A length byte of 3, then the three characters o, k and carriage return.
                Board.Append(board, "i2c34", 0x03, (byte)'o', (byte)'k', (byte)'\r');
                Board.WaitFor(() => shown().Contains("ok"), "ok on the console");
                // The pause lets later reads of the exhausted file, which come back as zeros,
                // reach the console if they would; none may show.
                System.Threading.Thread.Sleep(300);
                Assert.DoesNotContain('\0', shown());

                // The backtick ends the terminal; the relay runs both ways.
                program.StandardInput.Write("`");
                program.StandardInput.Flush();
                Board.WaitFor(() => printed().Contains("96"), "the backtick");
                // Blocks until the program's COM3 connection is accepted; that connection may
                // already be waiting in the listener's backlog.
                NetworkStream relay = instrument.AcceptTcpClient().GetStream();
                // Matches WaitFor's 20-second bound, so a missing relay fails the test instead of
                // hanging it.
                relay.ReadTimeout = 20000;
                program.StandardInput.Write("go");
                program.StandardInput.Flush();
                byte[] relayed = new byte[2];
                relay.ReadExactly(relayed);
                Assert.Equal("go", Encoding.ASCII.GetString(relayed));
                relay.Write(Encoding.ASCII.GetBytes("back"));
                Board.WaitFor(() => shown().Contains("back"), "back on the console");

                // ISU power fault.
                File.WriteAllText(Path.Combine(board, "pin95"), "0");
                Board.WaitFor(() => printed().Contains("ISU Power DISABLED!!!"), "the fault report");
            }
            finally
            {
                program.Kill();
                instrument.Stop();
            }
        }

        [Fact]
        public void OpenValveDrivesTheCommandLineLow()
        {
            string board = Board.Fresh();

            Program.openValve();
            Assert.Equal("0", Board.Text(board, "pin101"));
        }
    }
}

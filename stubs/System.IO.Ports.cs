// Stand-in for the Micro Framework's System.IO.Ports serial port on the board. A port whose name is
// set in the environment as host:port (e.g. COM3=127.0.0.1:5003) is a TCP connection to that
// address; a port whose name is not set is the program's standard input and output.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace System.IO.Ports
{
    public enum Parity
    {
        None
    }

    public enum StopBits
    {
        One
    }

    public class SerialPort
    {
        private string portName;
        private Stream input;
        private Stream output;
        // What has arrived and not yet been read.
        private List<byte> received = new List<byte>();

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            this.portName = portName;
        }

        public int ReadTimeout { get; set; }

        public bool IsOpen { get; private set; }

        public int BytesToRead
        {
            get
            {
                lock (received)
                {
                    return received.Count;
                }
            }
        }

        public void Open()
        {
            string address = Environment.GetEnvironmentVariable(portName);
            if (string.IsNullOrEmpty(address))
            {
                input = Console.OpenStandardInput();
                output = Console.OpenStandardOutput();
            }
            else
            {
                int colon = address.LastIndexOf(':');
                TcpClient client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                input = output = client.GetStream();
            }
            Thread reader = new Thread(Receive);
            reader.IsBackground = true;
            reader.Start();
            IsOpen = true;
        }

        // Keeps what arrives until the stream ends.
        private void Receive()
        {
            byte[] buffer = new byte[256];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (received)
                {
                    received.AddRange(new ArraySegment<byte>(buffer, 0, count));
                }
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                count = Math.Min(count, received.Count);
                received.CopyTo(0, buffer, offset, count);
                received.RemoveRange(0, count);
                return count;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            output.Flush();
        }

        public void DiscardInBuffer()
        {
            lock (received)
            {
                received.Clear();
            }
        }

        // Writes are sent at once, so nothing is left to discard or flush.
        public void DiscardOutBuffer()
        {
        }

        public void Flush()
        {
        }
    }
}

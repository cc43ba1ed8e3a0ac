// Stand-in for the board's Microsoft.SPOT.Hardware runtime: the pins and the I2C bus. The folder
// that the environment variable BOARD names stands for the board's wiring (see README.md); it is
// read at each use, and when it is unset nothing is wired.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Microsoft.SPOT.Hardware
{
    public delegate void NativeEventHandler(uint data1, uint data2, DateTime time);

    public static class Cpu
    {
        public enum Pin
        {
        }
    }

    public class Port
    {
        public enum ResistorMode
        {
            Disabled
        }

        public enum InterruptMode
        {
            InterruptEdgeBoth
        }

        protected readonly int pin;

        protected Port(Cpu.Pin pin)
        {
            this.pin = (int)pin;
        }

        // The file pinN that stands for the pin, or null when nothing is wired.
        protected string PinFile()
        {
            string board = Environment.GetEnvironmentVariable("BOARD");
            return string.IsNullOrEmpty(board) ? null : Path.Combine(board, "pin" + pin);
        }
    }

    public class OutputPort : Port
    {
        public OutputPort(Cpu.Pin pin, bool initialState) : base(pin)
        {
            Write(initialState);
        }

        public void Write(bool state)
        {
            string file = PinFile();
            if (file != null)
            {
                File.WriteAllText(file, state ? "1" : "0");
            }
        }
    }

    public class InterruptPort : Port
    {
        public event NativeEventHandler OnInterrupt;

        public InterruptPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor, InterruptMode interrupt) : base(pin)
        {
            Thread watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        // Polls the pin's file and reports each change of its level to 1 or 0.
        private void Watch()
        {
            string last = Level();
            while (true)
            {
                Thread.Sleep(50);
                string level = Level();
                if ((level == "1" || level == "0") && level != last)
                {
                    last = level;
                    if (OnInterrupt != null)
                    {
                        OnInterrupt((uint)pin, level == "1" ? 1u : 0u, DateTime.Now);
                    }
                }
            }
        }

        private string Level()
        {
            string file = PinFile();
            return file != null && File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }

    public class I2CDevice
    {
        public class Configuration
        {
            public readonly ushort Address;

            // The clock rate has no meaning on the stand-in bus.
            public Configuration(ushort address, int clockRateKhz)
            {
                Address = address;
            }
        }

        public class I2CTransaction
        {
            public readonly byte[] Buffer;
            public readonly bool IsRead;

            public I2CTransaction(byte[] buffer, bool isRead)
            {
                Buffer = buffer;
                IsRead = isRead;
            }
        }

        // How far each device file has been taken, by its path.
        private static Dictionary<string, int> taken = new Dictionary<string, int>();

        public Configuration Config { get; set; }

        public I2CDevice(Configuration config)
        {
            Config = config;
        }

        public static I2CTransaction CreateWriteTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, false);
        }

        public static I2CTransaction CreateReadTransaction(byte[] buffer)
        {
            return new I2CTransaction(buffer, true);
        }

        // The device at the configured address is the file i2cXX: writes are appended to
        // i2cXX.out, reads take the next bytes of i2cXX. Returns the number of bytes moved, 0
        // when the device does not acknowledge.
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            string board = Environment.GetEnvironmentVariable("BOARD");
            if (string.IsNullOrEmpty(board) || Config == null)
            {
                return 0;
            }
            string file = Path.GetFullPath(Path.Combine(board, "i2c" + Config.Address.ToString("x2")));
            if (!File.Exists(file))
            {
                return 0;
            }

            int moved = 0;
            foreach (I2CTransaction xAction in xActions)
            {
                if (xAction.IsRead)
                {
                    byte[] data = File.ReadAllBytes(file);
                    int start;
                    taken.TryGetValue(file, out start);
                    int count = Math.Min(xAction.Buffer.Length, data.Length - start);
                    Array.Clear(xAction.Buffer, 0, xAction.Buffer.Length);
                    Array.Copy(data, start, xAction.Buffer, 0, count);
                    taken[file] = start + count;
                }
                else
                {
                    File.AppendAllBytes(file + ".out", xAction.Buffer);
                }
                moved += xAction.Buffer.Length;
            }
            return moved;
        }
    }
}

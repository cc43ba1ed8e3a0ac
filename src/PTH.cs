/*
 * Reads a humidity and temperature sensor and a pressure and temperature sensor over the shared
 * I2C bus Program.g400I2C, and returns all four values as one PTHData. init powers the sensors and
 * configures the pressure part, and should run before the first getPTH. getPTH calls GetHumidity
 * and GetSHT21Temperature under configTH, then ReadLPS331 under configP, and stores the results in
 * the static pthData. Failed transfers leave NaN in the matching field and an error text in the
 * shared sbTemp buffer, which is not printed here. tick and tock time a section of code.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using System.IO.Ports;
using Microsoft.SPOT.Hardware;

namespace NXP752
{
    public static class PTH
    {

        const double maxVacuum = 950.0;  // max vacuum pressure
        const double maxHumidity = 65.0;  // max humidity

        /// <summary>
        /// The first argument is the device address and the second the clock rate in kHz. Every
        /// routine assigns one of these to Program.g400I2C.Config before it transfers, because the
        /// same bus object also serves the SedTrap bridges.
        /// </summary>
        static I2CDevice.Configuration configTH = new I2CDevice.Configuration(64, 400);
        static I2CDevice.Configuration configP = new I2CDevice.Configuration(93, 400);

        /// <summary>
        /// Holds the pair that ReadLPS331 builds; getPTH copies it into pthData.
        /// </summary>
        struct LPS331Data
        {
            public double pressure;
            public double temperature;
        };

        /// <summary>
        /// A snapshot of all four readings; a field holds NaN when its reading could not be
        /// obtained.
        /// </summary>
        public struct PTHData
        {
            public double LPS331Pressure;
            public double LPS331Temperature;
            public double SHT21Humidity;
            public double SHT21Temperature;
        }

        static LPS331Data lps331Data;
        static PTHData pthData;

        static StringBuilder pthMessage = new StringBuilder(128);
        static StringBuilder lps331P = new StringBuilder("LPS331 P,");
        static StringBuilder lps331T = new StringBuilder("LPS331 T,");
        static StringBuilder sht21H = new StringBuilder("SHT21 H,");
        static StringBuilder sht21T = new StringBuilder("SHT21 T");
        /// <summary>
        /// Scratch text shared by every method in the class. Each error overwrites the last one,
        /// and PTH_TEST appends to whatever is left here.
        /// </summary>
        static StringBuilder sbTemp = new StringBuilder(128);

        static TimeSpan lossOfVacuumErrorTS = new TimeSpan(1, 0, 0);
        static StringBuilder lossOfVacuumLabel = new StringBuilder("Loss of Vacuum Error");

        //LPS331

        static byte[] ipSetResolution = new byte[] { 0x10, 0x6a };  // average 8 temp readings and 32 pressure readings
        static byte[] ipSetActive = new byte[] { 0x20, 0x80 }; // set sensor to active mode
        /// <summary>
        /// Register addresses, each read as a write of the address followed by a one-byte read. The
        /// three pressure bytes go low to high (XL, L, H), then the temperature bytes low and high.
        /// </summary>
        static byte[] readIPXL = new byte[] { 0x28 };
        static byte[] readIPL = new byte[] { 0x29 };
        static byte[] readIPH = new byte[] { 0x2a };
        static byte[] readTempL = new byte[] { 0x2b };
        static byte[] readTempH = new byte[] { 0x2c };
        static byte[] readCtrlReg2 = new byte[] { 0x21 };
        /// <summary>
        /// One byte buffer and one transaction pair reused by every register read in ReadLPS331, so
        /// two reads must not run at the same time.
        /// </summary>
        static byte[] I2CReturnByte1 = new byte[1];
        static I2CDevice.I2CTransaction[] xActions2Bytes = new I2CDevice.I2CTransaction[2];

        static int InternalPressureReadCount = 0;


        // SHT21
        static byte[] readRH = new byte[] { 0xe5 };
        /// <summary>
        /// The device returns three bytes here; only the first two go into the conversion.
        /// </summary>
        static byte[] RHBytes = new byte[3];
        static int HumidityReadCount = 0;
        static I2CDevice.I2CTransaction[] xActionsTH = new I2CDevice.I2CTransaction[2];
        static TimeSpan overHumidityErrorTS = new TimeSpan(1, 0, 0);
        static StringBuilder overHumidityLabel = new StringBuilder("Over Humidity Error");

        static byte[] CommandReadSHT21Temperature = new byte[] { 0xe3 };
        static byte[] SHT21TemperatureValueBytes = new byte[3];
        static int TempReadCount = 0;

        static TimeSpan tic, toc, timeDiff;
        static int elapsedMilliseconds;

        /// <summary>
        /// Each call overwrites all four fields of pthData and returns that struct by value.
        /// </summary>
        public static PTHData getPTH()
        {
            // Get a new measurement
            pthData.SHT21Humidity = GetHumidity();
            pthData.SHT21Temperature = GetSHT21Temperature();
            lps331Data = ReadLPS331();
            pthData.LPS331Temperature = lps331Data.temperature;
            pthData.LPS331Pressure = lps331Data.pressure;

            return pthData;

        }
        
        public static void init()
        {
            
            // Drives the sensor power pin high and waits 200 ms before the first bus transfer.
            OutputPort SF6_SPARE5_PWR = new OutputPort(IO.SF6_SPARE5_PWR, false);
            SF6_SPARE5_PWR.Write(true);
            Thread.Sleep(200);

            Program.g400I2C.Config = configP;
            // Set LPS331 Resolution
            byte[] ipSetActive = new byte[] { 0x20, 0x84 };
            // Execute returns the number of bytes transferred, so zero marks a failed write. The
            // method only records the failure in sbTemp and goes on.
            if (Program.g400I2C.Execute(new[] { I2CDevice.CreateWriteTransaction(ipSetResolution) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set resolution transaction");
            }

            // Set LPS331 Active and ODR bits
            if (Program.g400I2C.Execute(new[] { I2CDevice.CreateWriteTransaction(ipSetActive) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set active bytes transaction");
            }
            // Until the first getPTH, the stored readings stay NaN.
            pthData.LPS331Pressure = double.NaN;
            pthData.LPS331Temperature = double.NaN;
            pthData.SHT21Humidity = double.NaN;
            pthData.SHT21Temperature = double.NaN;

        }

        /// <summary>
        /// Triggers one conversion, waits for it to finish, then reads three pressure bytes and two
        /// temperature bytes one register at a time. Data fields stay NaN unless all of their byte
        /// reads succeed.
        /// </summary>
        static LPS331Data ReadLPS331()
        {
            // Bytes are added into pressureRaw as they arrive, starting with the low byte.
            Int32 pressureRaw = 0;
            Int16 temperatureRaw;
            // Set when a lower byte read fails, so no value is built from the other bytes.
            bool pressureByteFailed = false;
            bool temperatureByteFailed = false;
            Program.g400I2C.Config = configP;
            LPS331Data data;
            // NaN is the result unless the matching byte reads succeed.
            data.pressure = Double.NaN;
            data.temperature = Double.NaN;

            // Set LPS331 to one shot mode
            byte[] ipSetOneShot = new byte[] { 0x21, 0x1 };
            // Writes bit 0 of register 0x21, the same register the poll below reads back, to start
            // a single conversion.
            if (Program.g400I2C.Execute(new[] { I2CDevice.CreateWriteTransaction(ipSetOneShot) }, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C set one shot transaction");
            }

            // Poll bits until ready for measurement
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readCtrlReg2);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            int PollCount = 0;
            Program.g400I2C.Execute(xActions2Bytes, 1000); // double execution for some odd reason
            // Re-runs the status read while it succeeds and CTRL_REG2 still has the one-shot bit
            // set, for at most 1000 tries about 1 ms apart, so the wait is roughly 1 s at most.
            for (PollCount = 0; ((Program.g400I2C.Execute(xActions2Bytes, 1000) != 0x0) && ((I2CReturnByte1[0] & 0x01) != 0) && (PollCount < 1000)); PollCount++)
            {
                Thread.Sleep(1);
            }
            // After a timeout the method still reads the result registers, so the values may come
            // from an earlier conversion.
            if (PollCount >= 1000)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure measurement transaction timed out");
                pressureRaw = 0;
            }
            // Clears the pair before it is rebuilt for the next register.
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Get IPX

            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPXL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPXL transaction");
                pressureRaw = 0;
                pressureByteFailed = true;
            }
            else
            {
                // The low byte starts the 24-bit value.
                pressureRaw = I2CReturnByte1[0];
            }
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Get IPL
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPL transaction");
                pressureRaw = 0;
                pressureByteFailed = true;
            }
            else pressureRaw += I2CReturnByte1[0] << 8;
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Get IPH
            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readIPH);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C pressure IPH transaction");
                pressureRaw = 0;
            }
            else
            {
                pressureRaw += I2CReturnByte1[0] << 16;
                // Example: XL=0x00, L=0x00, H=0x3F gives pressureRaw 0x3F0000 = 4128768, and
                // 4128768 / 4096 = 1008.0.
                if (!pressureByteFailed) data.pressure = pressureRaw / 4096.0;
            }
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Get Temperature
            // Get temperatureRawL

            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempL);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempL transaction");
                temperatureRaw = 0;
                temperatureByteFailed = true;
            }
            else temperatureRaw = I2CReturnByte1[0];
            Array.Clear(xActions2Bytes, 0, xActions2Bytes.Length);

            // Get temperatureRawH

            xActions2Bytes[0] = I2CDevice.CreateWriteTransaction(readTempH);
            xActions2Bytes[1] = I2CDevice.CreateReadTransaction(I2CReturnByte1);

            if (Program.g400I2C.Execute(xActions2Bytes, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C tempH transaction");
                temperatureRaw = 0;
            }
            else
            {
                // The cast wraps, so a high byte of 0xF0 gives -4096. With a low byte of 0, the
                // result is 42.5 + (-4096 / 480) ≈ 33.97.
                temperatureRaw += (short)(I2CReturnByte1[0] * 256);
                if (!temperatureByteFailed) data.temperature = 42.5 + temperatureRaw / 480.0;
            }
            // Counts every call, whether or not its reads succeeded.
            InternalPressureReadCount++;
            return (data);
        }

        static double GetHumidity()
        {
            double RHValue = double.NaN;
            double Humidity = double.NaN;
            // Selects the sensor address before the transfer.
            Program.g400I2C.Config = configTH;

            xActionsTH[0] = I2CDevice.CreateWriteTransaction(readRH);
            xActionsTH[1] = I2CDevice.CreateReadTransaction(RHBytes);

            if (Program.g400I2C.Execute(xActionsTH, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C get humidity TH transaction");
                Humidity = double.NaN;
            }
            else
            {
                // The first two bytes make a 16-bit value.
                RHValue = ConvertMSBLSBToDouble(RHBytes[0], RHBytes[1]);
                // Example: bytes 0x80, 0x00 give 32768, and 125 × 0.5 − 6 = 56.5.
                Humidity = 125.0 * (RHValue / 65536.0) - 6.0;
                // Counts only successful reads.
                HumidityReadCount++;
            }

            return Humidity;
        }

        static double GetSHT21Temperature()
        {
            double SHT21Value = double.NaN;
            double TemperatureValue = double.NaN;

            Program.g400I2C.Config = configTH;

            xActionsTH[0] = I2CDevice.CreateWriteTransaction(CommandReadSHT21Temperature);
            xActionsTH[1] = I2CDevice.CreateReadTransaction(SHT21TemperatureValueBytes);

            if (Program.g400I2C.Execute(xActionsTH, 1000) == 0)
            {
                sbTemp.Clear();
                sbTemp.Append("ERROR: PTH I2C SHT21 Temperature TH transaction");
                TemperatureValue = double.NaN;
            }
            else
            {
                SHT21Value = ConvertMSBLSBToDouble(SHT21TemperatureValueBytes[0], SHT21TemperatureValueBytes[1]);
                // Example: bytes 0x80, 0x00 give 32768, and 175.72 × 0.5 − 46.85 ≈ 41.01.
                TemperatureValue = 175.72 * (SHT21Value / 65536.0) - 46.85;
                TempReadCount++;
            }

            return TemperatureValue;
        }

        static double ConvertMSBLSBToDouble(byte MSB, byte LSB)
        {
            // Works out to MSB × 256 + LSB; for example 0x12, 0x34 gives 18 × 256 + 52 = 4660.
            double value = (MSB + LSB / 256.0) * 256.0;
            return (value);
        }

        public static void tick()
        {
            // Stores the start time; tock measures from the most recent tick.
            tic = Utility.GetMachineTime();
        }
        public static void tock()
        {
            toc = Utility.GetMachineTime();
            timeDiff = toc - tic;

            // Adds days, hours, minutes, seconds and milliseconds into one millisecond count.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 + timeDiff.Hours * 3600 * 1000 + timeDiff.Minutes * 60 * 1000 + timeDiff.Seconds * 1000 + timeDiff.Milliseconds;
            // Clearing here discards any error text left in sbTemp by the sensor reads.
            sbTemp.Clear();
            sbTemp.Append("Elapsed time (mSec) = ");
            sbTemp.Append(elapsedMilliseconds.ToString());
            Debug.Print(sbTemp.ToString());
        }
        /// <summary>
        /// Runs init, waits 2 s, takes one reading and prints it. sbTemp is not cleared first, so
        /// any error text from the reads appears at the front of the printed line.
        /// </summary>
        public static void PTH_TEST()
        {
            PTH.init();
            Thread.Sleep(2000);

            pthData = PTH.getPTH();
            sbTemp.Append(" Pressure/temp = ");
            sbTemp.Append(pthData.LPS331Pressure.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.LPS331Temperature.ToString("f2"));
            sbTemp.Append("   Humidity/temp = ");
            sbTemp.Append(pthData.SHT21Humidity.ToString("f2"));
            sbTemp.Append(" ");
            sbTemp.Append(pthData.SHT21Temperature.ToString("f2"));
            Debug.Print(sbTemp.ToString());
            Thread.Sleep(2000);

        }
    }
}

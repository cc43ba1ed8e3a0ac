/*
 * Checks PTH, ADC2485 and the tick/tock timer against device files that hold the bytes each chip
 * returns. Board.Printed captures what the code prints through Debug.Print, and readings are
 * compared to two decimal places.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace NXP752.Tests
{
    /// <summary>
    /// PTH (SHT21 at i2c40, LPS331 at i2c5d), the bellows ADC (i2c26) and tick/tock. Each device
    /// file holds the bytes that chip answers with, in the order the code reads them.
    /// </summary>
    public class SensorTests
    {
        // The SHT21's humidity and temperature, then the LPS331's status reads (the one-shot bit
        // still set twice, then clear) and its XL, L, H, TL and TH bytes.
        private static string Answering()
        {
            string board = Board.Fresh();
            Board.Append(board, "i2c40", 0x80, 0x00, 0x00, 0x80, 0x00, 0x00);
            Board.Append(board, "i2c5d", 0x01, 0x01, 0x00, 0x00, 0x80, 0x3E, 0x40, 0xED);
            return board;
        }

        [Fact]
        public void GetPTHReadsBothChipsAfterInit()
        {
            string board = Answering();

            // init must run before getPTH reads both chips. The power pin and the first four bytes
            // written to the LPS331 are checked below.
            PTH.init();
            PTH.PTHData data = PTH.getPTH();
            Assert.Equal(56.5, data.SHT21Humidity, 2);
            Assert.Equal(41.01, data.SHT21Temperature, 2);
            Assert.Equal(1000.0, data.LPS331Pressure, 2);
            Assert.Equal(32.5, data.LPS331Temperature, 2);
            Assert.Equal("1", Board.Text(board, "pin" + (int)IO.SF6_SPARE5_PWR));
            Assert.Equal(new byte[] { 0x10, 0x6A, 0x20, 0x84 }, File.ReadAllBytes(Path.Combine(board, "i2c5d.out"))[..4]);
        }

        [Fact]
        public void GetPTHGivesNaNWhenNoChipAnswers()
        {
            // No device files exist, so every transaction gets no acknowledgement and all four
            // readings come out NaN.
            Board.Fresh();

            PTH.init();
            PTH.PTHData data = PTH.getPTH();
            Assert.True(double.IsNaN(data.SHT21Humidity));
            Assert.True(double.IsNaN(data.SHT21Temperature));
            Assert.True(double.IsNaN(data.LPS331Pressure));
            Assert.True(double.IsNaN(data.LPS331Temperature));
        }

        [Fact]
        public void PTHTestPrintsOneReading()
        {
            Answering();

            string printed = Board.Printed(PTH.PTH_TEST);
            Assert.Contains("Pressure/temp = 1000.00 32.50   Humidity/temp = 56.50 41.01", printed);
            Assert.DoesNotContain("timed out", printed);
        }

        [Fact]
        public void ADCTimerCallbackPrintsTheBellowsPosition()
        {
            string board = Board.Fresh();
            Board.Append(board, "i2c26", 0x00, 0x00, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00);

            string printed = Board.Printed(() => Program.ADCTimerCallback(null));
            Assert.StartsWith("pos = ", printed);
            // Substring(6) skips the six characters of "pos = " before the number is parsed.
            Assert.Equal(125.05, double.Parse(printed.Substring(6)), 2);
        }

        [Fact]
        public void ReadBellowsPositionGivesNaNOutOfRangeOrWithoutADC()
        {
            string board = Board.Fresh();
            // This byte puts the reading outside the accepted range. After the second Fresh the
            // folder has no i2c26, so the ADC does not answer; both cases give NaN.
            Board.Append(board, "i2c26", 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00);

            Assert.True(double.IsNaN(ADC2485.readBellowsPosition()));
            Board.Fresh();
            Assert.True(double.IsNaN(ADC2485.readBellowsPosition()));
        }

        [Fact]
        public void TockPrintsTheMillisecondsSinceTick()
        {
            PTH.tick();
            Thread.Sleep(300);

            string printed = Board.Printed(PTH.tock);
            Assert.StartsWith("Elapsed time (mSec) = ", printed);
            // Offset 22 is the length of the printed prefix. The lower bound holds because tock
            // follows a 300 ms sleep, and the upper bound of 10000 leaves room for a slow machine.
            Assert.InRange(int.Parse(printed.Substring(22)), 300, 10000);
        }
    }
}

/*
 * Exercises SedTrap's commands against file-backed bridges. Each test uses a fresh board, so the
 * bus's per-file read offsets start at zero. SedTrapSelect is static state, so tests that depend
 * on it set it first, and echoed answers go to the console opened once through Board.OpenConsole.
 */
using System.Text;
using Xunit;

namespace NXP752.Tests
{
    /// <summary>
    /// The sed-trap commands on unit 2's bridge (i2c34), and unit 1's (i2c31) for advanceboth. Each
    /// bridge answers init's FIFO count, ClearIRQ's read and the buffer clear's count before the
    /// unit's own answer.
    /// </summary>
    public class SedTrapTests
    {
        private static string Answering(string board, string bridge, string answer)
        {
            // The three zero bytes are consumed by the reads listed in the class summary. The
            // fourth byte gives the answer's length, and the answer's bytes follow.
            Board.Append(board, bridge, 0x00, 0x00, 0x00, (byte)answer.Length);
            Board.Append(board, bridge, Encoding.ASCII.GetBytes(answer));
            return board;
        }

        [Fact]
        public void NextposSendsSampleAndPowersOffWhenConfirmed()
        {
            System.Net.Sockets.NetworkStream console = Board.OpenConsole();
            string board = Answering(Board.Fresh(), "i2c34", "(1)");
            SedTrap.SedTrapSelect = 2;

            Assert.True(SedTrap.nextpos(1));
            // Each character sent to the bridge is preceded by a zero byte, so the search looks
            // for S and then carriage return in that form.
            Assert.True(Board.Holds(board, "i2c34.out", 0x00, (byte)'S', 0x00, (byte)'\r'));
            Assert.Equal("0", Board.Text(board, "pin37"));
            byte[] shown = new byte[3];
            console.ReadExactly(shown);
            Assert.Equal("(1)", Encoding.ASCII.GetString(shown));
        }

        [Fact]
        public void NextposTimesOutWithNoAnswer()
        {
            string board = Board.Fresh();
            // With an empty file the bridge acknowledges, but every read yields zeros, so no
            // answer arrives and nextpos returns false.
            Board.Append(board, "i2c34");
            SedTrap.SedTrapSelect = 2;

            Assert.False(SedTrap.nextpos(1));
        }

        [Fact]
        public void HomeIsConfirmedByBangAndNotByParenthesis()
        {
            Board.OpenConsole();
            SedTrap.SedTrapSelect = 2;

            Answering(Board.Fresh(), "i2c34", "(1)");
            Assert.False(SedTrap.home(1));
            // Fresh makes a new folder, so this answer is read from offset zero rather than after
            // the earlier "(1)".
            string board = Answering(Board.Fresh(), "i2c34", "!");
            Assert.True(SedTrap.home(1));
            Assert.True(Board.Holds(board, "i2c34.out", 0x00, (byte)'H', 0x00, (byte)'\r'));
        }

        [Fact]
        public void AdvancebothFailsWhenOneUnitIsSilent()
        {
            Board.OpenConsole();
            string board = Answering(Board.Fresh(), "i2c34", "(1)");
            Board.Append(board, "i2c31");

            Assert.False(SedTrap.advanceboth(1));
            Assert.True(Board.Holds(board, "i2c31.out", 0x00, (byte)'A', 0x00, (byte)'\r'));
            Assert.True(Board.Holds(board, "i2c34.out", 0x00, (byte)'A', 0x00, (byte)'\r'));
            Assert.Equal(2, SedTrap.SedTrapSelect);
        }

        [Fact]
        public void GetPromptSendsReturnToTheSelectedBridge()
        {
            string board = Board.Fresh();
            Board.Append(board, "i2c34");
            SedTrap.SedTrapSelect = 2;

            SedTrap.getPrompt();
            // The whole file is compared, so getPrompt must write only these two bytes.
            Assert.Equal(new byte[] { 0x00, (byte)'\r' }, System.IO.File.ReadAllBytes(board + "/i2c34.out"));
        }
    }
}

/*
 * Drives one of two units through I2C-to-UART bridges on the shared bus Program.g400I2C.
 * SedTrapSelect picks which unit the power, bridge and send methods act on. nextpos, advance and
 * home each power the selected unit up, send a one-letter command ending in a carriage return, and
 * collect the replies into instr until a marker character appears or the timeout runs out. They
 * then power the unit off and report whether the marker was seen. advanceboth runs advance on unit
 * 1 and then on unit 2.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using System.IO.Ports;
using Microsoft.SPOT.Hardware;

namespace NXP752
{
    class SedTrap
    {
        /// <summary>
        /// Starting capacity of instr, which gathers all bridge output for one command.
        /// </summary>
        public static int SEDMAXBYTES = 2048;
        public static StringBuilder instr = new System.Text.StringBuilder(SEDMAXBYTES);
        /// <summary>
        /// Outgoing bytes for one command; the commands sent here are at most two bytes.
        /// </summary>
        private static byte[] txBytes = new byte[16];
        private static StringBuilder SampleCmd = new StringBuilder("S\r");
        private static StringBuilder AdvanceCmd = new StringBuilder("A\r");
        private static StringBuilder HomeCmd = new StringBuilder("H\r");
        private static StringBuilder sbTemp = new StringBuilder(256);

        private static DateTime wfrStartTime = new DateTime();

        private static ushort SedTrapBridgeAddress1 = 0x31;   
        private static ushort SedTrapBridgeAddress2 = 0x34;
        /// <summary>
        /// The bridges run at a 100 kHz clock, while the PTH sensors use 400 kHz on the same bus.
        /// </summary>
        public static I2CDevice.Configuration configSedTrap1 = new I2CDevice.Configuration(SedTrapBridgeAddress1, (100));
        public static I2CDevice.Configuration configSedTrap2 = new I2CDevice.Configuration(SedTrapBridgeAddress2, (100));

        /// <summary>
        /// Set to 1 or 2. Any other value makes power and bridge setup do nothing, and the send
        /// methods then use whatever Config the bus already had.
        /// </summary>
        public static UInt16 SedTrapSelect = 1;
        private static object SedTrapLock = new object();

        public static void init()
        {
        }

        /// <summary>
        /// Switches on the selected unit's power, waits 5 s, then initialises its bridge and clears
        /// the bridge's receive buffer.
        /// </summary>
        public static void pwrOn() // bring up sed trap
        {
            if (SedTrapSelect == 1)
            {
                Program.SedTrapPwr1.Write(true);
                Thread.Sleep(5000);

                Program.g400I2C.Config = (configSedTrap1);
                bridgeInit();
                I2CUartBridge.clear_i2c_buffer(Program.g400I2C, 1);
            }
            if (SedTrapSelect == 2)
            {
                Program.SedTrapPwr2.Write(true);
                Thread.Sleep(5000);

                Program.g400I2C.Config = (configSedTrap2);
                bridgeInit();
                I2CUartBridge.clear_i2c_buffer(Program.g400I2C, 1);
            }
        }
        public static void pwrOff()
        {
            if (SedTrapSelect == 1)
            {
                Program.SedTrapPwr1.Write(false);
            }
            if (SedTrapSelect == 2)
            {
                Program.SedTrapPwr2.Write(false);
            }
        }

        public static void bridgeInit()
        {
            if (SedTrapSelect == 1)
            {
                // Config is set again here because bridgeInit can also be called on its own.
                Program.g400I2C.Config = configSedTrap1; // setup for NXP I2C Address
                I2CUartBridge.init(Program.g400I2C);
                Debug.Print("Init Sed Trap I2C Bridge1 ... Done");
            }

            if (SedTrapSelect == 2)
            {
                Program.g400I2C.Config = configSedTrap2; // setup for NXP I2C Address
                I2CUartBridge.init(Program.g400I2C);
                Debug.Print("Init Sed Trap I2C Bridge2 ... Done");
            }
        }

        public static void sendSampleCmd()
        {
            Debug.Print("Sending Set Trap Sample command");
            sbTemp.Clear();
            sbTemp.Append(SampleCmd);
            // Clears the 16-byte buffer so no old bytes remain past the new command.
            Array.Clear(txBytes, 0, txBytes.Length);
            // The command is ASCII, so its UTF-8 byte count equals sbTemp.Length, and only that
            // many bytes are sent.
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            if (SedTrapSelect == 1)
            {
                Program.g400I2C.Config = (configSedTrap1);
            }
            if (SedTrapSelect == 2)
            {
                Program.g400I2C.Config = (configSedTrap2);
            }
            // The address is chosen just above, because other devices may have changed Config
            // since the last call.
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }
        public static void sendAdvanceCmd()
        {
            Debug.Print("Sending Sed Trap advance command");
            sbTemp.Clear();
            sbTemp.Append(AdvanceCmd);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            if (SedTrapSelect == 1)
            {
                Program.g400I2C.Config = (configSedTrap1);
            }
            if (SedTrapSelect == 2)
            {
                Program.g400I2C.Config = (configSedTrap2);
            }
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }
        public static void sendHomeCmd()
        {
            Debug.Print("Sending Set Trap HOME command");
            sbTemp.Clear();
            sbTemp.Append(HomeCmd);
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            if (SedTrapSelect == 1)
            {
                Program.g400I2C.Config = (configSedTrap1);
            }
            if (SedTrapSelect == 2)
            {
                Program.g400I2C.Config = (configSedTrap2);
            }
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }

        public static void getPrompt()
        {
            Debug.Print("Asking for Sed Trap prompt..");
            sbTemp.Clear();
            // Sends only a carriage return, for which this method reads no reply.
            sbTemp.Append("\r");
            Array.Clear(txBytes, 0, txBytes.Length);
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), txBytes, sbTemp.Length);
            if (SedTrapSelect == 1)
            {
                Program.g400I2C.Config = (configSedTrap1);
            }
            if (SedTrapSelect == 2)
            {
                Program.g400I2C.Config = (configSedTrap2);
            }
            I2CUartBridge.i2cprint(Program.g400I2C, txBytes, sbTemp.Length);
        }

        /// <summary>
        /// Startup takes about 10 s before the command is sent: 5 s inside pwrOn and 5 s here. The
        /// secs timeout starts only after that.
        /// </summary>
        public static bool nextpos(int secs) // returns true if command is echoed back, false if not detected
        {
            bool found = false;
            int i = 0;
            int j = 0;
            int k = 0;

            pwrOn();
            Thread.Sleep(5000);

            wfrStartTime = DateTime.Now;
            Debug.Print("Going to next position");
            instr.Clear();
            sendSampleCmd();
            // DateTime ticks are 100 ns, so secs × 10,000,000 ticks equals secs seconds; for
            // example, 30 gives 300,000,000 ticks.
            while ((DateTime.Now.Ticks - wfrStartTime.Ticks < (secs*10 * 1000 * 1000)) && !found)
            {
                if (SedTrapSelect == 1)
                {
                    Program.g400I2C.Config = (configSedTrap1);
                }
                if (SedTrapSelect == 2)
                {
                    Program.g400I2C.Config = (configSedTrap2);
                }
                sbTemp.Clear();
                // Replaces sbTemp with the builder the bridge returns; instr keeps the running
                // total across loop passes.
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);

                // Rescans all of instr each pass. Any ')' counts as a reply, whether or not a '('
                // came before it.
                for (i=0; (i<instr.Length) && (instr.Length>0) ; i++)
                {
                    if (instr[i] == '(')
                    {
                        j = i;
                    }
                    if (instr[i] == ')')
                    {
                        found = true;
                        k = i;
                    }
                }
            } 
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found);
            // Power goes off whether or not the reply was seen.
            pwrOff();
            return (found);
        }



        /// <summary>
        /// Works like nextpos but sends the advance command instead.
        /// </summary>
        public static bool advance(int secs) // returns true if command is echoed back, false if not detected
        {
            bool found = false;
            int i = 0;
            int j = 0;
            int k = 0;

            pwrOn();
            Thread.Sleep(5000);

            wfrStartTime = DateTime.Now;
            Debug.Print("Advancing");
            instr.Clear();
            sendAdvanceCmd();
            while ((DateTime.Now.Ticks - wfrStartTime.Ticks < (secs*10 * 1000 * 1000)) && !found)
            {
                if (SedTrapSelect == 1)
                {
                    Program.g400I2C.Config = (configSedTrap1);
                }
                if (SedTrapSelect == 2)
                {
                    Program.g400I2C.Config = (configSedTrap2);
                }
                sbTemp.Clear();
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);

                for (i=0; (i<instr.Length) && (instr.Length>0) ; i++)
                {
                    if (instr[i] == '(')
                    {
                        j = i;
                    }
                    if (instr[i] == ')')
                    {
                        found = true;
                        k = i;
                    }
                }
            }
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found);
            pwrOff();
            return (found);
        }

        /// <summary>
        /// Advances unit 1 and then unit 2, each with its own timeout. It returns true only if both
        /// units confirm, and leaves SedTrapSelect set to 2.
        /// </summary>
        public static bool advanceboth(int secs) // returns true if command is echoed back, false if not detected
        {
            SedTrapSelect = 1;
            bool found1 = advance(secs);
            SedTrapSelect = 2;
            bool found2 = advance(secs);

            return(found1 && found2);
        }

        /// <summary>
        /// Works like nextpos but sends the home command, and succeeds when any '!' appears in the
        /// collected output.
        /// </summary>
        public static bool home(int secs) // returns true if command is echoed back, false if not detected
        {
            bool found = false;
            int i = 0;

            pwrOn();
            Thread.Sleep(5000);

            wfrStartTime = DateTime.Now;
            Debug.Print("Going to next position");
            instr.Clear();
            sendHomeCmd();
            while ((DateTime.Now.Ticks - wfrStartTime.Ticks < (secs*10 * 1000 * 1000)) && !found)
            {
                if (SedTrapSelect == 1)
                {
                    Program.g400I2C.Config = (configSedTrap1);
                }
                if (SedTrapSelect == 2)
                {
                    Program.g400I2C.Config = (configSedTrap2);
                }
                sbTemp.Clear();
                sbTemp = I2CUartBridge.get_i2c_buffer(Program.g400I2C);
                instr.Append(sbTemp);

                for (i = 0; (i < instr.Length) && (instr.Length > 0); i++)
                {
                    if (instr[i] == '!')
                    {
                        found = true;
                    }
                }
            }
            Debug.Print("instr=" + instr);
            Debug.Print("found=" + found);
            pwrOff();
            return (found);
        }
    }
}

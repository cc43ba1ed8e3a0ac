using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace NXP752
{
    public class Program
    {

        /// <summary>
        /// COM2 is the operator console at 115200.
        /// </summary>
        private static SerialPort consolePort = new SerialPort("COM2", 115200, Parity.None, 8, StopBits.One);
        //  port on side of BIP for the 24V command = power to test chamber 
        //new Pin 101 -- pull up on S17 
        private static OutputPort openCommand = new OutputPort((Cpu.Pin)101, true);

        public static I2CDevice g400I2C = new I2CDevice(null);

        //buffer for temporary storage
        protected static StringBuilder sbTemp = new StringBuilder(512);
        private static byte[] byteTemp = new byte[1024];





        /// <summary>
        /// COM3 is the instrument port at 19200, with a 5 s read timeout set in init.
        /// </summary>
        public static SerialPort sensorPort = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);
        public static OutputPort SedTrapPwr1 = new OutputPort((Cpu.Pin)42, false);
        public static OutputPort SedTrapPwr2 = new OutputPort((Cpu.Pin)37, false);

        private static byte[] consolePortReadBytes = new byte[64];
        private static int consolePortBytesToRead = 0;
        private static int consolePortInBytesIndex = 0;

        private static byte[] sensorPortReadBytes = new byte[64];
        private static int sensorPortBytesToRead = 0;
        private static int sensorPortInBytesIndex = 0;






        public static void Main()
        {
            //set up an interrupt to monitor the ISU_PWR_FLT
            InterruptPort ISU_FLT = new InterruptPort((Cpu.Pin)95, false, Port.ResistorMode.Disabled, Port.InterruptMode.InterruptEdgeBoth);
            ISU_FLT.OnInterrupt += new NativeEventHandler(ISU_FLT_OnInterrupt);

            OpenConsolePort();          // open the COM2 port which is used for messages to/from thie NXP752 itself -- human interface port
            init();                     // set up the com3 for messages to the lip and sedtrap 

            OutputPort PushBtn1 = new OutputPort((Cpu.Pin)43, false);
            OutputPort PushBtnTop = new OutputPort((Cpu.Pin)44, false);
            OutputPort PushBtnLeft = new OutputPort((Cpu.Pin)45, true);

            OutputPort PushBtnRight = new OutputPort((Cpu.Pin)46, false);
            OutputPort Led1Green = new OutputPort((Cpu.Pin)47, true);

            OutputPort LedD1 = new OutputPort((Cpu.Pin)48, true);





            //initalize the I2CUartbridge and turn on the Sedtrap with RS-280 protocol
            SedTrap.init();
            SedTrap.SedTrapSelect = 2;
            SedTrap.pwrOn();

            // Blocks until a backtick arrives on the console, and only then does the COM2/COM3
            // relay loop below start.
            talktoSEDTRAP();

            //MAIN ENDLESS LOOP
            while (true)
            {
                while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                {
                    sensorPortBytesToRead = sensorPort.BytesToRead;
                    if (sensorPortBytesToRead > 0)
                    {
                        // Each read is capped to the 64-byte buffer, and the rest is picked up on
                        // later passes.
                        if (sensorPortBytesToRead > sensorPortReadBytes.Length) sensorPortBytesToRead = sensorPortReadBytes.Length;

                        sensorPort.Read(sensorPortReadBytes, 0, sensorPortBytesToRead);
                        // Instrument bytes go straight to the console while no console input is
                        // waiting, polled every 50 ms.
                        consolePort.Write(sensorPortReadBytes, 0, sensorPortBytesToRead);

                        Array.Clear(sensorPortReadBytes, 0, sensorPortBytesToRead);
                    }
                    Thread.Sleep(50);
                }

                if (consolePortBytesToRead > consolePortReadBytes.Length) consolePortBytesToRead = consolePortReadBytes.Length;
                try
                {
                    // Console bytes are sent to COM3. An exception here drops that chunk.
                    consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                    sensorPort.Write(consolePortReadBytes, 0, consolePortBytesToRead);
                    Debug.Print(consolePortReadBytes[0] + "");
                    Array.Clear(consolePortReadBytes, 0, consolePortBytesToRead);
                }
                catch
                {
                    Debug.Print("Console Read Exception");
                }


            }
        }

        public static void OpenConsolePort()
        {
            if (!consolePort.IsOpen)
            {
                // Pin 68 is driven high before the port is opened. The handle is local and not
                // kept.
                OutputPort chipsetsd = new OutputPort((Cpu.Pin)68, false);
                chipsetsd.Write(true);

                consolePort.Open();
            }
            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();

            // Zeroed so talktoSEDTRAP's backtick test starts from a known value.
            consolePortReadBytes[0] = 0;
        }


        public static void init()
        {

            // turn on the sensor stuff 
            ON();

            sensorPort.ReadTimeout = 5000;

            // and open the serial port to the sensor
            sensorPort.Open();
            sensorPort.DiscardInBuffer();
            sensorPort.DiscardOutBuffer();
        }




        public static void ON()
        {
        }



        /// <summary>
        /// Interrupt for the ISU_FLT_ signal 
        /// It doesn't mean much since ther isn't anything that VIP can do
        /// about it -- maybe we could prepare data to send when the ISU comes up
        /// asking if power was lost
        /// </summary>
        private static void ISU_FLT_OnInterrupt(uint port, uint state, DateTime time)
        {

            Debug.Print("ISU FLT transition");
            // state 1 means the line went high and 0 means low. Both edges are reported and
            // nothing else is done.
            if (state == 1)
            {
                Debug.Print("ISU Power restored");
            }
            if (state == 0)
            {
                Debug.Print("ISU Power DISABLED!!!");
            }
        }

        public static void openValve()
        {
            // The line is active low, since the pin is created high.
            openCommand.Write(false);
        }


        public static void SendLine(StringBuilder sbLineToSend)
        {
            //Send a string back to the computer; the intent here is to be able to test the Tx path
            sbTemp.Clear();
            sbTemp.Append(sbLineToSend);
            sbTemp.AppendLine();

            Array.Clear(byteTemp, 0, byteTemp.Length);
            // Copies sbTemp.Length bytes. This equals the encoded length only while the text is
            // ASCII.
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), byteTemp, sbTemp.Length);
            consolePort.Write(byteTemp, 0, sbTemp.Length);
        }

        public static void talktoSEDTRAP()
        {
            // Relays console to I2C UART until a chunk whose first byte is a backtick arrives.
            // That chunk is forwarded to the UART too.
            while (consolePortReadBytes[0] != '`')//loop until a backtick is received, sending and recieving data
            {
                consolePort.Flush();
                Array.Clear(consolePortReadBytes, 0, consolePortReadBytes.Length);
                while ((consolePortBytesToRead = consolePort.BytesToRead) == 0)
                {
                    Thread.Sleep(50);
                    // Polls the I2C UART every 50 ms, and anything read is echoed to the console
                    // via SendLine.
                    I2CUartBridge.get_i2c_buffer(g400I2C);
                }
                if (consolePortBytesToRead > consolePortReadBytes.Length) consolePortBytesToRead = consolePortReadBytes.Length;
                try
                {
                    consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
                    I2CUartBridge.i2cprint(g400I2C, consolePortReadBytes, consolePortBytesToRead);
                }
                catch
                {
                    Debug.Print("Console Read Exception");
                }
                Debug.Print(consolePortReadBytes[0] + "");
            }

        }



        public static void ADCTimerCallback(object state)
        {
                  
            double pos = 0.0;
            pos = ADC2485.readBellowsPosition();
            Debug.Print("pos = " + pos);
        }

    }
}

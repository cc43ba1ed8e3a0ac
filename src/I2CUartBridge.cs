using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Utilities;

namespace NXP752

{
    /// <summary>
    /// Register access for the I2C dual UART. Register numbers are masked to 4 bits and shifted
    /// left 3 before sending, and RegisterNum, RegisterValue, str and strLine are shared static
    /// buffers.
    /// </summary>
    public class I2CUartBridge
    {

        //channel A is COM3 = the I2C port to the uController (engineering interface)
        //thus the TX/RX registers on the NXP are for messages to and from the delicate instrument
        public static byte RHR = 0x00;
        public static byte THR = 0x00;
        public static byte IER = 0x01;
        public static byte FCR = 0x02;
        public static byte ISR = 0x02;
        public static byte LCR = 0x03;
        public static byte MCR = 0x04;
        public static byte LSR = 0x05;
        public static byte SHR = 0x05;
        public static byte MSR = 0x06;
        public static byte SFR = 0x06;
        public static byte TCR = 0x06;
        public static byte SPR = 0x07;
        public static byte GPIOLVL = 0x07;
        public static byte EMSR = 0x07;
        public static byte FC = 0x07;
        public static byte DLL = 0x00;
        public static byte DLM = 0x01;
        public static byte DLD = 0x02;
        public static byte TRIG = 0x00;
        public static byte FCTR = 0x01;
        public static byte EFR = 0x02;
        public static byte XON1 = 0x04;
        public static byte XON2 = 0x05;
        public static byte XOFF1 = 0x06;
        public static byte XOFF2 = 0x07;
        public static byte GPIOINT = 0x04;
        public static byte GPIO3T = 0x05;
        public static byte GPIOINV = 0x06;
        public static byte GPIOSEL = 0x07;

        public static byte[] RegisterNum = new byte[] { 0x12 };
        public static byte[] RegisterValue = new byte[1];

        //data buffer
        public static byte[] str = new byte[256];
        // string builder for messages in and messages out
        public static StringBuilder strLine = new StringBuilder(128);

        //number of bytes available in the Rx Fifo
        public static int nb;



        /// <summary>
        /// Initialize the UART
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <returns>exit status </returns>
        public static int init(I2CDevice MyI2C)
        {
            int i2cstatus = 0;

                //set divisor latches for 19200 baud       
                RegisterNum[0] = LCR;
                // 0xBF in LCR opens the enhanced register bank, so the writes to FCTR and EFR
                // below hit that bank and not IER/FCR.
                RegisterValue[0] = 0xBF;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = FCTR;
                RegisterValue[0] = 0x41;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = EFR;
                RegisterValue[0] = 0x10;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = LCR;
                // LCR 0x80 exposes the divisor latches at 0x00-0x02. This must come before the
                // DLD/DLM/DLL writes.
                RegisterValue[0] = 0x80;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                // Divisor latch d,h,l
                RegisterNum[0] = DLD;
                RegisterValue[0] = 0x0F;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = DLM;
                RegisterValue[0] = 0x00;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = DLL;
                RegisterValue[0] = 0x05;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = LCR;
                // Setting LCR to 0x03 closes the divisor latch, so the later writes reach MCR, FCR
                // and IER.
                RegisterValue[0] = 0x03;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = MCR;
                RegisterValue[0] = 0x00;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                //  FIFO control
                RegisterNum[0] = FCR;
                RegisterValue[0] = 0x01;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = SFR;
                RegisterValue[0] = 0x00;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                RegisterNum[0] = EMSR;
                RegisterValue[0] = 0x00;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                // Enable RX data interrupt
                RegisterNum[0] = IER;
                RegisterValue[0] = 0x01;
                RegWrite(MyI2C, RegisterNum, RegisterValue);

                // Clear the RX FIFO
                FifoRead(MyI2C, str);

                ClearIRQ(MyI2C);


            return (i2cstatus);
        }




        /// <summary>
        /// Read data from the RX
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <param name="rtstr">The return string</param>
        /// <returns>number of bytes in the RX fifo</returns>
        public static int FifoRead(I2CDevice MyI2C, byte[] rtstr)
        {
            RegisterNum[0] = SPR;
            // SPR is read as the count of bytes waiting in the RX FIFO.
            int nb = RegRead(MyI2C, RegisterNum);
                        
            if (nb == 0)
            {
                return 0;
            }

            if (nb < 1) nb = 0;
            // The count is clamped to 0..127 so a bad read cannot overrun the caller's buffer.
            if (nb > 127) nb = 127;

            int j = 0;
            // Up to three drain passes are made, re-reading the count after each, to pick up bytes
            // that arrive during the read.
            for (int i = 0; nb > 0 && i < 3; i++)
            {
                for (int k = 0; k < nb; k++)
                {
                    RegisterNum[0] = RHR;
                    rtstr[j] = (byte)I2CUartBridge.RegRead(MyI2C, RegisterNum);
                    j++;
                    // Ends the inner pass once 256 bytes are stored. The outer loop can still
                    // start another pass, so callers need a buffer of at least 256 bytes.
                    if (j > 255) k = nb + 1;
                    
                }

                RegisterNum[0] = SPR;
                nb = I2CUartBridge.RegRead(MyI2C, RegisterNum);
                if (nb < 1) nb = 0;
                if (nb > 127) nb = 127;
             
            }
            return (j);
        }




        /// <summary>
        /// Send a string out thru the I2C uart
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <param name="sndstr"> The string to send </param>
        /// <param name="nb"> The number of bytes in the send string</param>
        /// <returns>number of bytes sent</returns>
        public static int i2cprint(I2CDevice MyI2C, byte[] sndstr, int nb)
        {
            for (int i = 0; i < nb; i++)
            {
                // Each byte costs one I2C write to THR and is not throttled.
                RegisterNum[0] = THR;
                RegisterValue[0] = sndstr[i];
                I2CUartBridge.RegWrite(MyI2C, RegisterNum, RegisterValue);
            }
            return (nb);
        }



        /// <summary>
        /// Read an I2C register
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <param name="RegNum">Register number</param>
        /// <returns>register value </returns>
        public static UInt16 RegRead(I2CDevice MyI2C, byte[] RegNum)
        {

            I2CDevice.I2CTransaction[] xActions = new I2CDevice.I2CTransaction[2];

            // The caller's array is modified in place, so RegisterNum holds the shifted value
            // after the call.
            RegNum[0] = (byte)(RegNum[0] & 0x0F);
            RegNum[0] = (byte)(RegNum[0] << 3);

            xActions[0] = I2CDevice.CreateWriteTransaction(RegNum);
            // The read reuses RegNum as its receive buffer. The returned value is the byte read
            // back, or 0 if both tries fail.
            xActions[1] = I2CDevice.CreateReadTransaction(RegNum);

            if (MyI2C.Execute(xActions, 1000) == 0) //1000ms timeout
            {
                Debug.Print("RegRead:  Write Fail 1: " + RegNum[0]);
                // Retried once. A second failure is logged and reads as 0, so FifoRead sees an
                // empty FIFO.
                if (MyI2C.Execute(xActions, 1000) == 0) //1000ms timeout
                {
                    Debug.Print("RegRead:  Write Fail 2: " + RegNum[0]);
                    RegNum[0] = 0;
                }
            }

            return (RegNum[0]);
        }



        /// <summary>
        /// write to an I2C register
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <param name="RegNum">Register number</param>
        /// <param name="RegVal">value to write into the register</param>
        /// <returns>Failure status  (1 = failed) </returns>
        public static UInt16 RegWrite(I2CDevice MyI2C, byte[] RegNum, byte[] RegVal)
        {
            UInt16 status = 0;
            I2CDevice.I2CTransaction[] xActions = new I2CDevice.I2CTransaction[1];

            RegNum[0] = (byte)(RegNum[0] & 0x0F);
            RegNum[0] = (byte)(RegNum[0] << 3);
            // The two-byte write is the shifted register address followed by the value.
            byte[] buffer = new byte[] { RegNum[0], RegVal[0] };

            xActions[0] = I2CDevice.CreateWriteTransaction(buffer);

            if (MyI2C.Execute(xActions, 1000) == 0) //1000ms timeout
            {
                Debug.Print("RegWrite:  Write Fail 1: " + RegNum[0]);
                if (MyI2C.Execute(xActions, 1000) == 0) //1000ms timeout
                {
                    Debug.Print("RegWrite:  Write Fail 2: " + RegNum[0]);
                    // 1 is returned only if both the first try and the retry fail.
                    status = 1;
                }
            }
            return (status);
        }



        /// <summary>
        /// Clear the I2C interrupt bit - required if the interrupt line is connected
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        public static void ClearIRQ(I2CDevice MyI2C)
        {
            // Reading ISR here is how ClearIRQ clears the interrupt.
            RegisterNum[0] = ISR;
            I2CUartBridge.RegRead(MyI2C, RegisterNum);
        }


        /// <summary>
        /// Copy the RX fifo into the array str[] and return as a stringbuilder
        /// </summary>
        /// <param name="MyI2C">device pointer for the I2C interface </param>
        /// <returns>string builder containing the RX messages </returns>
        public static StringBuilder get_i2c_buffer(I2CDevice MyI2C)
        {
            nb = FifoRead(MyI2C, str);

            //if there are bytes available then turn them into a ascii character strings
            if (nb > 0)
            {

                for (int i = 0; i < nb; i++)
                {
                    // Bytes above 0x7E become NUL so the UTF8 decode sees only ASCII.
                    if (str[i] > 0x7E) str[i] = 0x00;
                }

                strLine.Clear();
                strLine.Append(System.Text.Encoding.UTF8.GetChars(str, 0, nb));

                if (strLine.Length > 0)
                {
                    Debug.Print(strLine.ToString());
                    // Every received batch is forwarded to the console, and strLine is overwritten
                    // on the next call.
                    Program.SendLine(strLine);

                }
            }
            
            return strLine;
        }

        //clears out the RX FIFO of the I2C to uart bridge
        //probably not necessary
        //used for debug purposes
        public static void clear_i2c_buffer(I2CDevice MyI2C, int x)
        {
            nb = FifoRead(MyI2C, str);
            Debug.Print("Clearing B" + x + ":" + nb);

        }
    }
}

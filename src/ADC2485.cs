using System;
using Microsoft.SPOT;
using GHI.Utilities;
using Microsoft.SPOT.Hardware;

namespace NXP752
{
    /// <summary>
    /// Reads the bellows position from the I2C ADC at address 0x26. All buffers are static, so
    /// calls must not overlap.
    /// </summary>
    class ADC2485
    {

        const double sensorLength = 250.1;

        private static I2CDevice.Configuration config2485 = new I2CDevice.Configuration(0x26, 400); //address, clock rate in kHz	
        private static I2CDevice.I2CTransaction[] xActions2485 = new I2CDevice.I2CTransaction[2];

        private static byte[] sampleBytes = new byte[4]; //data buffer
        private static byte[] convertBytes = new byte[4];
        private static byte[] mode0 = { 0x00 };
        private static byte[] mode4 = { 0x04 };
        private static Int32 xActionReturn = 0;

        private static Int32 value = 0;
        private static double voltage = 0.0;
        private static double position = 0.0;
        private static float volts = 0.0f;

        public static double readBellowsPosition()
        {
                Program.g400I2C.Config = config2485; //add odd address config for 2485
                xActions2485[0] = I2CDevice.CreateWriteTransaction(mode4);
                xActions2485[1] = I2CDevice.CreateReadTransaction(sampleBytes);
                xActionReturn = Program.g400I2C.Execute(xActions2485, 1000);
                //try reading a second time to make sure the A-to-D gets the mode command
                System.Threading.Thread.Sleep(200);
                xActionReturn = Program.g400I2C.Execute(xActions2485, 1000);
                if (xActionReturn == 0)
                {
                    Debug.Print("Error executing 2485 Transaction = " + xActionReturn);
                    return double.NaN;
                }

                // The first byte is the MSB of the sample; values outside 64..191 are rejected as
                // out of range before conversion.
                if (sampleBytes[0] >= 192 || sampleBytes[0] < 64)
                {
                    Debug.Print("2485 sample out of range");
                    return double.NaN;
                }

                //the following code assumes the ADC returns 4 bytes, LSB to MSB
                convertBytes[0] = sampleBytes[3];
                convertBytes[1] = sampleBytes[2];
                convertBytes[2] = sampleBytes[1];
                convertBytes[3] = sampleBytes[0];
                value = (Arrays.ExtractInt32(convertBytes, 0));
                //the following line converts the unsigned value to a signed value by flipping the MSB, 
                //this causes the ADC value (voltage) to be centered at the
                //correct point
                value = (int)(value ^ 0x80000000);
                volts = value;
                //the voltage value is now a signed number between -2.147e9 and 2.146e9
                //scale for 0-5V value

                voltage = 2.5 + 5.0 * volts / (2.147483648E9);
                // 0.1 V is position 0 and each volt is 250.1/4.8 units, so 2.5 V gives (2.4)*52.1
                // = 125.05.
                position = (voltage - 0.1) * (sensorLength / 4.8000);

                return position;
            
        }
    }
}

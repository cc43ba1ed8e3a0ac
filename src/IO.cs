using Microsoft.SPOT.Hardware;

namespace NXP752
{
    /// <summary>
    /// The board's pin map.
    /// </summary>
    public static class IO
    {
        // The real pin number is not in the code; 60 is a pick that no other port in src/ uses.
        public const Cpu.Pin SF6_SPARE5_PWR = (Cpu.Pin)60;
    }
}

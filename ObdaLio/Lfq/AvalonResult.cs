/*
 * Holds one abundance per protein group, in protein group order, and reads or writes it as a
 * double array through FileUtils.
 */
using System.IO;
using BaseLib.Num.Vector;
using BaseLib.Util;

namespace ObdaLio.Lfq
{
    public class AvalonResult
    {
        private readonly double[] intensities;

        public AvalonResult(double[] intensities)
        {
            this.intensities = intensities;
        }

        public AvalonResult(BinaryReader reader)
        {
            this.intensities = FileUtils.ReadDoubleArray(reader);
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(this.intensities, writer);
        }

        /// <summary>
        /// pgindex is a protein group position; one outside the array throws.
        /// </summary>
        public double GetIntensity(int pgindex)
        {
            return this.intensities[pgindex];
        }
    }
}

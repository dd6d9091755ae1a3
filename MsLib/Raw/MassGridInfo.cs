/*
 * Wraps one array of doubles that Write saves and the BinaryReader constructor loads, both through
 * FileUtils' array format.
 */
using System.IO;
using BaseLib.Util;

namespace MsLib.Raw
{
    public class MassGridInfo
    {
        private readonly double[] deltaM;

        internal MassGridInfo(double[] deltaM)
        {
            // Keeps the caller's array itself, not a copy, so later changes to it show through.
            this.deltaM = deltaM;
        }

        internal MassGridInfo(BinaryReader reader)
        {
            deltaM = FileUtils.ReadDoubleArray(reader);
        }

        internal void Write(BinaryWriter writer)
        {
            FileUtils.Write(deltaM, writer);
        }
    }
}

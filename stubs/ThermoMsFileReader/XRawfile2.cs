// Stand-in for Thermo's XRawfile2 COM library (namespace XRAWFILE2Lib): the MSFileReader stand-in
// in MsFileReader.cs, which reads the text scan format described there, plus label data.
using MSFileReaderLib;

namespace XRAWFILE2Lib
{
    public interface IXRawfile2 : IXRawfile
    {
        void GetLabelData(ref object pvarLabels, ref object pvarFlags, ref int pnScanNumber);
    }

    public class XRawfileClass : MSFileReader_XRawfileClass, IXRawfile2
    {
        /// <summary>
        /// The centroids of the scan: a [2, n] array of m/z and intensity, and one flag byte each.
        /// </summary>
        public void GetLabelData(ref object pvarLabels, ref object pvarFlags, ref int pnScanNumber)
        {
            double width = 0;
            int size = 0;
            GetMassListFromScanNum(ref pnScanNumber, null, 0, 0, 0, 1, ref width, ref pvarLabels, ref pvarFlags, ref size);
        }
    }
}

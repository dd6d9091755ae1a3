/*
 * Holds a measured peak shape, its FWHM interpolator and the index of the shape's maximum, and
 * reads or writes all three as one binary file.
 */
using BaseLib.Num;
using BaseLib.Util;
using MsLib.Raw;

namespace ObdaLio.Features
{
    public class PeakShapeData
    {
        public LinearInterpolator peakShape;
        public int peakShapeMaxInd;
        public LinearInterpolator peakShapeFwhm;

        public PeakShapeData(LinearInterpolator peakShape, int peakShapeMaxInd, LinearInterpolator peakShapeFwhm)
        {
            this.peakShape = peakShape;
            this.peakShapeMaxInd = peakShapeMaxInd;
            this.peakShapeFwhm = peakShapeFwhm;
        }

        public PeakShapeData(string path)
        {
            // Read order must match Write: peakShape, then peakShapeFwhm, then the Int32 index.
            var r = FileUtils.GetBinaryReader(path);
            peakShape = new LinearInterpolator(r);
            peakShapeFwhm = new LinearInterpolator(r);
            peakShapeMaxInd = r.ReadInt32();
            r.Close();
        }

        public void Write(string path)
        {
            var w = FileUtils.GetBinaryWriter(path);
            peakShape.Write(w);
            peakShapeFwhm.Write(w);
            // Written last, after both interpolators, matching the read order.
            w.Write(peakShapeMaxInd);
            w.Close();
        }
    }
}

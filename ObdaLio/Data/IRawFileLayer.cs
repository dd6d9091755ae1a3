/*
 * Declares the scan-level contract for a raw file: spectra, mass ranges and times by scan index,
 * separate MS1 and MS2 counts, and conversions among MS1 or MS2 indices, scan numbers and
 * retention time.
 */
using ObdaLio.Features;

namespace ObdaLio.Data
{
	public interface IRawFileLayer
	{
		MsLib.Search.Spectrum GetSpectrum(int ind, bool readCentroids);
		double[] GetMassRange(int ind);
		bool HasProfile(int ind);
		byte GetMassRangeIndex(int ind);
		int Count { get; }
		int MassRangeCount { get; }
		int Ms1Count { get; }
		int Ms2Count { get; }
		int MinPeaks { get; }
		int MissingScans { get; }
		float[] GetTimeSpan(int ind);
		int GetPreviousMs1IndForMs2Ind(int ms2Ind);
		float GetTime(int ind);
		double GetMs2ParentMz(int ind);
		float GetMs1Time(int ind);
		float GetMs2Time(int ind);
		int GetScanNumberFromMs1Index(int ind);
		int GetScanNumberFromMs2Index(int ind);
		int GetMs1IndexFromRt(float time);
	}
}

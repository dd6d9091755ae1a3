/*
 * Declares a delegate that yields a RawFile and two enums for visible data and run type.
 */
using MsLib.Raw;

namespace ObdaLio.Data
{
	public delegate RawFile RawFileInitializer();

	public enum VisibleData { Ms, Msms, Sim }

	public enum LcmsRunType { Standard, QuantificationOnly, AllIonFragmentation, ReporterIon, QuantificationOnlyNoCalib}
}

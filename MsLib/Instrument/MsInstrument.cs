/*
 * Declares per-instrument default settings as abstract members that each concrete instrument
 * answers, and builds one shared instance of each of five instrument classes when the class loads.
 * Static initializers run top to bottom: first the five fields, then AllInstruments from them,
 * then AllInstrumentsString from each Name in the same order. Some defaults depend on the
 * MsDataType, so they are methods rather than properties.
 */
using System.Linq;
using MsLib.Util;

namespace MsLib.Instrument
{
    /// <summary>
    /// Default processing settings of one instrument type; the shared instances are in
    /// AllInstruments at the position of their Index.
    /// </summary>
    public abstract class MsInstrument
    {
        /// <summary>
        /// Only one approach exists, so every Centroiding value is Normal.
        /// </summary>
        public enum CentroidApproach
        {
            Normal
        }

        /// <summary>
        /// The number given to each constructor equals the field's position in AllInstruments. A
        /// new instrument needs both the next number and an entry at that position.
        /// </summary>
        public static readonly MsInstrument thermoOrbi = new ThermoFtmsInstrument(0);
        public static readonly MsInstrument brukerTof = new BrukerTof(1);
        public static readonly MsInstrument sciexTof = new SciexTof(2);
        public static readonly MsInstrument agilentTof = new AgilentTof(3);
        public static readonly MsInstrument watersTof = new WatersTof(4);
        /// <summary>
        /// Must come after the five fields because static fields initialize in text order. Above
        /// them, the array would hold nulls and the next line would throw on i.Name.
        /// </summary>
        public static readonly MsInstrument[] AllInstruments = {thermoOrbi, brukerTof, sciexTof, agilentTof, watersTof};
        public static readonly string[] AllInstrumentsString = AllInstruments.Select(i => i.Name).ToArray();

        /// <summary>
        /// Protected, so instances come only from subclasses; Index is fixed here and has a private
        /// setter.
        /// </summary>
        protected MsInstrument(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
        public abstract string Name { get; }
        public abstract CentroidApproach Centroiding { get; }
        public abstract double IntensityThresholdDefault { get; }
        public abstract bool IntensityDependentCalibrationDefault { get; }
        /// <summary>
        /// Varies with the data type, unlike the single unit flag that follows it.
        /// </summary>
        public abstract double GetCentroidMatchTolDefault(MsDataType dataType);
        public abstract bool CentroidMatchTolInPpmDefault { get; }
        public abstract double IsotopeMatchTolDefault { get; }
        public abstract bool IsotopeMatchTolInPpmDefault { get; }
        public abstract double IsotopeTimeCorrelationDefault { get; }
        public abstract double TheorIsotopeCorrelationDefault { get; }
        public abstract bool RecalibrationInPpmDefault { get; }
        public abstract double PrecursorToleranceFirstSearchDefault { get; }
        public abstract double PrecursorToleranceMainSearchDefault { get; }
        public abstract bool PrecursorToleranceUnitPpmDefault { get; }
        public abstract int MaxChargeDefault { get; }
        public abstract bool IndividualPeptideMassTolerancesDefault { get; }
        public abstract bool UseMs1CentroidsDefault { get; }
        public abstract bool UseMs2CentroidsDefault { get; }
        public abstract double MinScoreForCalibrationDefault { get; }
        public abstract bool AdvancedPeakSplittingDefault { get; }
        public abstract IntensityDetermination IntensityDeterminationDefault { get; }
        public abstract double GetValleyFactorDefault(MsDataType dataType);
        public abstract int GetMinPeakLengthDefault(MsDataType dataType);
        public abstract float[] SmoothIntensityProfile(float[] origProfile);
    }
}

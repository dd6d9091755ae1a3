/*
 * Overrides MsInstrument with fixed defaults for this instrument type; the index goes to the base
 * constructor and nothing else is stored. Unlike the TOF classes in this library, every tolerance
 * here is in ppm, because each paired InPpm flag returns true. The class also turns off MS1 and
 * MS2 centroid use and advanced peak splitting. Smoothing is a two-pass chain rather than a single
 * pass.
 */
using System;
using BaseLib.Util;
using MsLib.Util;

namespace MsLib.Instrument {
    public class ThermoFtmsInstrument : MsInstrument {
        public ThermoFtmsInstrument(int index) : base(index) {
        }
        public override string Name {
            get { return "Orbitrap"; }
        }
        public override CentroidApproach Centroiding {
            get { return CentroidApproach.Normal; }
        }
        public override double IntensityThresholdDefault {
            get { return 500; }
        }
        public override bool IntensityDependentCalibrationDefault {
            get { return false; }
        }
        /// <summary>
        /// The value 2 means 2 ppm, because IsotopeMatchTolInPpmDefault returns true.
        /// </summary>
        public override double IsotopeMatchTolDefault {
            get { return 2; }
        }
        public override bool IsotopeMatchTolInPpmDefault {
            get {
                return true;
            }
        }
        public override bool CentroidMatchTolInPpmDefault {
            get {
                return true;
            }
        }
        public override double IsotopeTimeCorrelationDefault {
            get { return 0.6; }
        }
        public override double TheorIsotopeCorrelationDefault {
            get { return 0.6; }
        }
        public override bool RecalibrationInPpmDefault {
            get {
                return true;
            }
        }
        /// <summary>
        /// The 20 ppm first-search window narrows to 4.5 ppm in the main search. Both values are
        /// ppm because PrecursorToleranceUnitPpmDefault returns true.
        /// </summary>
        public override double PrecursorToleranceFirstSearchDefault {
            get { return 20; }
        }
        public override double PrecursorToleranceMainSearchDefault {
            get { return 4.5; }
        }
        public override bool PrecursorToleranceUnitPpmDefault {
            get {
                return true;
            }
        }
        public override int MaxChargeDefault {
            get {
                return 7;
            }
        }
        public override bool IndividualPeptideMassTolerancesDefault {
            get { return true; }
        }
        public override bool UseMs1CentroidsDefault {
            get { return false; }
        }
        public override bool UseMs2CentroidsDefault {
            get { return false; }
        }
        public override double MinScoreForCalibrationDefault {
            get { return 70; }
        }
        public override bool AdvancedPeakSplittingDefault {
            get { return false; }
        }
        public override IntensityDetermination IntensityDeterminationDefault {
            get { return IntensityDetermination.Maximum; }
        }
        /// <summary>
        /// The dataType argument is ignored, and 7.5 is read as ppm per
        /// CentroidMatchTolInPpmDefault.
        /// </summary>
        public override double GetCentroidMatchTolDefault(MsDataType dataType) {
            return 7.5;
        }
        /// <summary>
        /// Both known data types get 1.4, yet the switch still throws for any other MsDataType
        /// rather than returning 1.4.
        /// </summary>
        public override double GetValleyFactorDefault(MsDataType dataType) {
            switch (dataType) {
                case MsDataType.Peptides:
                    return 1.4;
                case MsDataType.Metabolites:
                    return 1.4;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Returns 2 for peptides and 3 for metabolites; other data types throw.
        /// </summary>
        public override int GetMinPeakLengthDefault(MsDataType dataType) {
            switch (dataType) {
                case MsDataType.Peptides:
                    return 2;
                case MsDataType.Metabolites:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// The median pass with parameter 1 runs first, and its output, not the original profile,
        /// feeds the mean pass with parameter 2. Because median smoothing is not linear, swapping
        /// the two passes generally gives a different result.
        /// </summary>
        public override float[] SmoothIntensityProfile(float[] origProfile) {
            float[] res = ArrayUtils.SmoothMedian(origProfile, 1);
            return ArrayUtils.SmoothMean(res, 2);
        }
    }
}

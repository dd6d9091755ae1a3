/*
 * Overrides MsInstrument to supply fixed default settings for this instrument type and keeps no
 * state beyond the base index. Mass tolerances are absolute, since every matching ppm flag returns
 * false. The valley-factor and minimum-peak-length defaults are chosen per MsDataType and throw
 * for anything other than peptides or metabolites.
 */
using System;
using BaseLib.Util;
using MsLib.Util;

namespace MsLib.Instrument {
    public class WatersTof : MsInstrument {
        public WatersTof(int index) : base(index) {
        }
        public override string Name {
            get { return "Waters TOF"; }
        }
        public override CentroidApproach Centroiding {
            get { return CentroidApproach.Normal; }
        }
        public override double IntensityThresholdDefault {
            get { return 500; }
        }
        public override bool IntensityDependentCalibrationDefault {
            get { return true; }
        }
        /// <summary>
        /// Returns 0.008 for every dataType, in absolute units, since CentroidMatchTolInPpmDefault
        /// is false.
        /// </summary>
        public override double GetCentroidMatchTolDefault(MsDataType dataType) {
            return 0.008;
        }
        public override bool CentroidMatchTolInPpmDefault {
            get {
                return false;
            }
        }
        /// <summary>
        /// The value 0.005 is absolute, because IsotopeMatchTolInPpmDefault returns false.
        /// </summary>
        public override double IsotopeMatchTolDefault {
            get { return 0.005; }
        }
        public override bool IsotopeMatchTolInPpmDefault {
            get {
                return false;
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
                return false;
            }
        }
        /// <summary>
        /// The first search allows 0.07 and the main search 0.006, both absolute because
        /// PrecursorToleranceUnitPpmDefault is false.
        /// </summary>
        public override double PrecursorToleranceFirstSearchDefault {
            get { return 0.07; }
        }
        public override double PrecursorToleranceMainSearchDefault {
            get { return 0.006; }
        }
        public override bool PrecursorToleranceUnitPpmDefault {
            get {
                return false;
            }
        }
        public override int MaxChargeDefault {
            get {
                return 6;
            }
        }
        public override bool IndividualPeptideMassTolerancesDefault {
            get { return true; }
        }
        public override bool UseMs1CentroidsDefault {
            get { return true; }
        }
        public override bool UseMs2CentroidsDefault {
            get { return true; }
        }
        public override double MinScoreForCalibrationDefault {
            get { return 47; }
        }
        public override bool AdvancedPeakSplittingDefault {
            get { return true; }
        }
        public override IntensityDetermination IntensityDeterminationDefault {
            get { return IntensityDetermination.Maximum; }
        }
        /// <summary>
        /// Returns 1.2 for peptides and 1.5 for metabolites; the default branch throws for any
        /// other data type.
        /// </summary>
        public override double GetValleyFactorDefault(MsDataType dataType) {
            switch (dataType) {
                case MsDataType.Peptides:
                    return 1.2;
                case MsDataType.Metabolites:
                    return 1.5;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Returns 3 for peptides and 5 for metabolites; other data types throw.
        /// </summary>
        public override int GetMinPeakLengthDefault(MsDataType dataType) {
            switch (dataType) {
                case MsDataType.Peptides:
                    return 3;
                case MsDataType.Metabolites:
                    return 5;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Applies a single ArrayUtils.SmoothMean pass with parameter 1 to the input profile.
        /// </summary>
        public override float[] SmoothIntensityProfile(float[] origProfile) {
            return ArrayUtils.SmoothMean(origProfile, 1);
        }
    }
}

/*
 * Holds the MS/MS settings of one analyzer as settable properties and uses them for mass
 * comparisons. MassMatch and DeNovoMassMatch pass a tolerance and its unit flag to
 * MolUtil.MassMatch. The static CalcDeviation and CalcAbs measure an error in a chosen Unit
 * without any instance. Clone gives a copy that can be changed on its own.
 */
using System;
using MsLib.Util;

namespace MsLib.Fragment
{
    /// <summary>
    /// MS/MS settings of one mass analyzer (Name): tolerances in ppm or Da, peaks per 100 Da, losses.
    /// </summary>
    public class FragmentSpectrumSettings : ICloneable
    {
        /// <summary>
        /// For the XML serializer, which reads these settings from the parameter file.
        /// </summary>
        public FragmentSpectrumSettings()
        {
        }

        /// <summary>
        /// Copies each argument to the property of the same name. Nothing is checked, so a negative
        /// tolerance or topx is stored as given.
        /// </summary>
        public FragmentSpectrumSettings(string name, int topx, double matchTolerance, bool matchToleranceInPpm, double deNovoTolerance,
            bool deNovoToleranceInPpm, double deisotopeTolerance, bool deisotopeToleranceInPpm, bool deisotope, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, bool recalibration)
        {
            Name = name;
            Topx = topx;
            MatchTolerance = matchTolerance;
            MatchToleranceInPpm = matchToleranceInPpm;
            DeNovoTolerance = deNovoTolerance;
            DeNovoToleranceInPpm = deNovoToleranceInPpm;
            DeisotopeTolerance = deisotopeTolerance;
            DeisotopeToleranceInPpm = deisotopeToleranceInPpm;
            Deisotope = deisotope;
            HigherCharges = higherCharges;
            IncludeWater = includeWater;
            IncludeAmmonia = includeAmmonia;
            DependentLosses = dependentLosses;
            Recalibration = recalibration;
        }

        public string Name { get; set; }
        public int Topx { get; set; }
        public double MatchTolerance { get; set; }
        public bool MatchToleranceInPpm { get; set; }
        public double DeNovoTolerance { get; set; }
        public bool DeNovoToleranceInPpm { get; set; }
        public double DeisotopeTolerance { get; set; }
        public bool DeisotopeToleranceInPpm { get; set; }
        public bool Deisotope { get; set; }
        public bool HigherCharges { get; set; }
        public bool IncludeWater { get; set; }
        public bool IncludeAmmonia { get; set; }
        public bool DependentLosses { get; set; }
        public bool Recalibration { get; set; }

        public bool MassMatch(double m1, double m2)
        {
            // Passes MatchTolerance together with MatchToleranceInPpm, so the same number is read
            // differently depending on that flag.
            return MolUtil.MassMatch(m1, m2, MatchTolerance, MatchToleranceInPpm);
        }

        /// <summary>With considerResolution (neighbouring peaks interfere) the tolerance is doubled.</summary>
        public bool DeNovoMassMatch(double m1, double m2, bool considerResolution)
        {
            // Example: DeNovoTolerance 10 with considerResolution passes 20 in the same unit. The
            // stored tolerance itself is not changed.
            return MolUtil.MassMatch(m1, m2, considerResolution ? 2 * DeNovoTolerance : DeNovoTolerance, DeNovoToleranceInPpm);
        }

        /// <summary>Measured minus theoretical, in Da or in ppm of the theoretical value.</summary>
        public static double CalcDeviation(Unit unit, double theoretical, double measured)
        {
            double d = measured - theoretical;
            // Only Unit.Ppm scales the difference; any other unit returns it plain. Example:
            // theoretical 500 and measured 500.001 give d = 0.001, which is 0.001 / 500 * 1e6 = 2
            // ppm. A theoretical value of 0 with Ppm divides by zero and yields infinity or NaN.
            return unit == Unit.Ppm ? d / theoretical * 1e6 : d;
        }

        public static double CalcAbs(Unit unit, double theoretical, double measured)
        {
            // Keeps only the magnitude: 500.001 and 499.999 against a theoretical 500 both give 2
            // ppm.
            return Math.Abs(CalcDeviation(unit, theoretical, measured));
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy. Every property is a value type or an immutable
            // string, so changing the copy leaves the original untouched.
            return MemberwiseClone();
        }
    }
}

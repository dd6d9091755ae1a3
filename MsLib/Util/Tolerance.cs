using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MsLib.Util
{
    /// <summary>
    /// Used as a delta in mass spectrometry
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "Tolerance", IsNullable = true)]
    [DebuggerStepThrough]
    public class Tolerance : ICloneable
    {
        protected Tolerance()
        {
        }

        public Tolerance(double value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// Only the exact string "Da" gives Dalton; any other value, including a misspelling,
        /// silently becomes ppm.
        /// </summary>
        public Tolerance(double value, IEquatable<string> unit)
        {
            Value = value;
            Unit = unit.Equals("Da") ? Unit.Dalton : Unit.Ppm;
        }

        /// <summary>
        /// Parses the ToString form "value;unit", e.g. "20;Ppm". With no ';' the Enum.Parse of the
        /// whole text as a unit name fails, so a bare number throws.
        /// </summary>
        public Tolerance(string line)
        {
            var ind = new[]
                          {
                              ';'
                          };
            var a = line.Split(ind);
            Value = double.Parse(a[0]);
            Unit = (Unit) Enum.Parse(typeof (Unit), a.Length > 1 ? a[1] : a[0]);
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [XmlElement("Value")]
        public double Value { get; set; }

        /// <summary>
        /// Gets or sets the unit.
        /// </summary>
        [XmlElement("Unit")]
        public Unit Unit { get; set; }

        /// <summary>
        /// The delta corresponding to the value in Dalton
        /// </summary>
        /// <param name="m">the mass</param>
        /// <returns>delta in Dalton</returns>
        public double Delta(double m)
        {
            // In ppm the delta scales with mass: 20 ppm at 1000 Da gives 0.02 Da.
            return Unit == Unit.Dalton ? Value : Value*(1e-6*m);
        }


        /// <summary>
        /// Indicates if the masses lie within the tolerance
        /// </summary>
        /// <param name="m1">other mass</param>
        /// <param name="m2">second other mass</param>
        /// <returns>true if they match</returns>
        public bool Matches(double m1, double m2)
        {
            if (Unit == Unit.Dalton)
            {
                return Math.Abs(m1 - m2) <= Value;
            }
            // The relative error is taken against m1, so argument order matters for ppm; an m1 of
            // zero divides by zero.
            return Math.Abs(m1 - m2)/m1*1.0e6 <= Value;
        }

        /// <summary>
        /// Indicates if the masses lie within the tolerance
        /// </summary>
        /// <param name="m1">other mass</param>
        /// <param name="m2">second other mass</param>
        /// <param name="tol">the value of the tolerance</param>
        /// <param name="inPpm">true if the tolereance is in ppm</param>
        /// <returns>true if they match</returns>
        public static bool Matches(double m1, double m2, double tol, bool inPpm)
        {
            if (!inPpm)
            {
                return Math.Abs(m1 - m2) <= tol;
            }
            // Same rule as the instance method: relative to m1, inclusive bound.
            return Math.Abs(m1 - m2)/m1*1.0e6 <= tol;
        }

        public override string ToString()
        {
            // Must stay in the "value;unit" format that the string constructor parses back.
            return Value + ";" + Unit;
        }

        public object Clone()
        {
            return new Tolerance(Value, Unit);
        }

        /// <summary>
        /// Converts an absolute deviation to ppm, e.g. 0.01 Da at 500 Da gives 20.
        /// </summary>
        public static double PpmNr(double mass, double deviation)
        {
            return deviation*1e6/mass;
        }
    }
}

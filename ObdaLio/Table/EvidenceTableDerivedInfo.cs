/*
 * Summarizes mass errors by adding each pair of ppm and mDa errors into running sums, then turning
 * those sums into averages in one final step. Before that final step, the properties hold raw
 * sums, not averages.
 */
using System;
using System.Diagnostics.Contracts;

namespace ObdaLio.Table
{
    public class EvidenceTableDerivedInfo
    {
        private long count;

        // Required fields are initialized to zero by default.

        public double AbsoluteMassDeviationPpm { get; private set; }

        public double MassStandardDeviationPpm { get; private set; }

        public double AbsoluteMassDeviationMda { get; private set; }

        public double MassStandardDeviationMda { get; private set; }

        /// <summary>
        /// Each call adds the absolute error and the squared error for both units and counts one
        /// more sample. Calls must all come before Finish.
        /// </summary>
        public void AddMassError(double errPpm, double errMda)
        {
            AbsoluteMassDeviationPpm += Math.Abs(errPpm);
            MassStandardDeviationPpm += errPpm * errPpm;
            AbsoluteMassDeviationMda += Math.Abs(errMda);
            MassStandardDeviationMda += errMda * errMda;
            count++;
        }

        public void Finish()
        {
            // With no samples every property stays zero, which avoids dividing by zero. Calling
            // Finish twice would divide again. For example, ppm errors 3 and -4 give an absolute
            // mean of 3.5 and a root mean square of sqrt(12.5), about 3.54.
            if (count > 0)
            {
                AbsoluteMassDeviationPpm /= count;
                MassStandardDeviationPpm /= count;
                MassStandardDeviationPpm = Math.Sqrt(MassStandardDeviationPpm);
                AbsoluteMassDeviationMda /= count;
                MassStandardDeviationMda /= count;
                MassStandardDeviationMda = Math.Sqrt(MassStandardDeviationMda);
            }
        }
    }
}

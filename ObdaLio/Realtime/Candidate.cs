/*
 * Holds one candidate's peak data: m/z, charge, summed and maximum intensity, the SILAC m/z and
 * intensity arrays and a reference peak are fixed at construction, while time, template id, amino
 * acid counts and ion count are set afterwards. Three further settable values remain only behind
 * Obsolete markers.
 */
using System;

namespace ObdaLio.Realtime
{
    public class Candidate
    {
        private readonly double mz;
        private readonly int charge;
        private readonly float sumIntensity;
        private readonly float maxIntensity;
        private readonly double[] silacMzs;
        private readonly float[] silacIntensities;
        private readonly RealTimePeak refPeak;

        private double retentionTimeMinute;

        private int templateUid;

        private int[] aaCounts;
        private double ionCount;
        private int predictedSn;
        private bool[] passScanCondition;
        private int keyLabelCount;

        /// <summary>
        /// templateUid starts at -1 and stays there until TemplateUid is set; the arrays and the
        /// reference peak are stored as passed in.
        /// </summary>
        public Candidate(float sumIntensity, float maxIntensity, double mz, int charge,
            double[] silacMzs, float[] silacIntensities, RealTimePeak refPeak)
        {
            this.sumIntensity = sumIntensity;
            this.maxIntensity = maxIntensity;
            this.mz = mz;
            this.charge = charge;
            this.silacMzs = silacMzs;
            this.silacIntensities = silacIntensities;
            this.refPeak = refPeak;
            templateUid = -1;
        }

        /// <summary>
        /// Unlike the peak values, the time is not part of the constructor and is 0 until a caller
        /// sets it.
        /// </summary>
        public double Time
        {
            get { return retentionTimeMinute; }
            set { retentionTimeMinute = value; }
        }

        public RealTimePeak RefPeak
        {
            get { return refPeak; }
        }

        public double Mz
        {
            get { return mz; }
        }

        public int Charge
        {
            get { return charge; }
        }

        public float SumIntensity
        {
            get { return sumIntensity; }
        }

        public float MaxIntensity
        {
            get { return maxIntensity; }
        }

        /// <summary>
        /// Returns the stored array itself, so a caller's changes show up in this candidate too;
        /// SilacIntensities and AaCounts behave the same way.
        /// </summary>
        public double[] SilacMzs
        {
            get { return silacMzs; }
        }

        public float[] SilacIntensities
        {
            get { return silacIntensities; }
        }

        public int TemplateUid
        {
            get { return templateUid; }
            set { templateUid = value; }
        }

        public int[] AaCounts
        {
            get { return aaCounts; }
            set { aaCounts = value; }
        }

        public double IonCount
        {
            get { return ionCount; }
            set { ionCount = value; }
        }

        [Obsolete(
            "A predictor for a unique user-id cannot be a good idea. Only used in old intrument control software.")
        ]
        public int PredictedSn
        {
            get { return predictedSn; }
            set { predictedSn = value; }
        }

        [Obsolete(
            "Whether or not a condition is passed can easily be tracked outside this class. Only used in old intrument control software."
            )]
        public bool[] PassScanCondition
        {
            get { return passScanCondition; }
            set { passScanCondition = value; }
        }

        [Obsolete("Not found to be used anywhere.")]
        public int LabelCount
        {
            // LabelCount reads and writes the keyLabelCount field.
            get { return keyLabelCount; }
            set { keyLabelCount = value; }
        }
    }
}

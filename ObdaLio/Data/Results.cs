/*
 * Stores three MS/MS counts in a binary file as three Int32 values, 12 bytes in all, in the order
 * multiplet, iso, peak. int.MaxValue marks a count as not yet known. Each getter calls Read on
 * first use when its field still holds that value. Write replaces any existing file with the
 * current values.
 */
using System.IO;
using BaseLib.Util;

namespace ObdaLio.Data
{
    public class Results
    {
        private readonly string path;
        /// <summary>
        /// A count really equal to int.MaxValue looks unknown and causes a re-read on every access.
        /// </summary>
        private int msmsMultiCount = int.MaxValue;
        private int msmsIsoCount = int.MaxValue;
        private int msmsPeakCount = int.MaxValue;

        public Results(string path)
        {
            this.path = path;
        }

        public Results(string path, int msmsMultiCount, int msmsIsoCount,
            int msmsPeakCount)
        {
            this.path = path;
            this.msmsMultiCount = msmsMultiCount;
            this.msmsIsoCount = msmsIsoCount;
            this.msmsPeakCount = msmsPeakCount;
        }

        public int MsmsMultipletCount
        {
            get
            {
                // If the file does not exist, Read returns without changing anything, so the
                // getter returns int.MaxValue.
                if (msmsMultiCount == int.MaxValue)
                {
                    Read();
                }

                return msmsMultiCount;
            }
        }

        public int MsmsIsoCount
        {
            get
            {
                if (msmsIsoCount == int.MaxValue)
                {
                    Read();
                }

                return msmsIsoCount;
            }
        }


        public int MsmsPeakCount
        {
            get
            {
                if (msmsPeakCount == int.MaxValue)
                {
                    Read();
                }

                return msmsPeakCount;
            }
        }


        /// <summary>
        /// Deletes any old file, then writes the counts in the order Read expects. An instance
        /// built from only a path and never read writes int.MaxValue for all three.
        /// </summary>
        public void Write()
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            BinaryWriter bw = FileUtils.GetBinaryWriter(path);
            bw.Write(msmsMultiCount);
            bw.Write(msmsIsoCount);
            bw.Write(msmsPeakCount);
            bw.Close();
            bw.Dispose();
        }


        /// <summary>
        /// Loads all three fields together, so the first getter that triggers a read also fills the
        /// other two.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(path))
            {
                return;
            }

            BinaryReader br = FileUtils.GetBinaryReader(path);
            msmsMultiCount = br.ReadInt32();
            msmsIsoCount = br.ReadInt32();
            msmsPeakCount = br.ReadInt32();
            br.Close();
            br.Dispose();
        }

        /// <summary>
        /// There is nothing to release, because Read and Write close their own reader and writer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

/*
 * Keeps a table of detected features as parallel per-row lists (m/z, monoisotopic m/z, charge,
 * SILAC channel, times, intensity, sequencing flags, ids), plus per-SILAC-cluster lists of row
 * indices and amino-acid counts. Rows come from AddIso, AddSilac or AddPeak, or from a
 * tab-separated text file in the same layout that Write produces. SortMe reorders every row list
 * by monoisotopic m/z and rewrites the stored row indices to match. MatchIsotope and MatchSilac
 * then search a ppm window over that order with CeilIndex and FloorIndex and filter by charge,
 * retention time and, for SILAC, channel and amino-acid counts. GetBestCandidate picks the match
 * closest in m/z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLib.Util;

namespace ObdaLio.Realtime
{
    public class RealTimePeakList
    {
        /// <summary>
        /// Set once SortMe has reordered the rows; no add method clears it, so rows added after a
        /// sort are not re-sorted by a later SortMe call.
        /// </summary>
        private bool sorted = false;
        /// <summary>
        /// Every list from mzs through _uid holds one entry per row and must keep the same length
        /// and order as the others, since one row index is used across all of them.
        /// </summary>
        private List<double> mzs = new List<double>(), monoisotopicMzs = new List<double>();
        private List<float> mzerr = new List<float>();
        /// <summary>
        /// Charge -1 marks a row from AddPeak; MatchIsotope accepts such rows for any query charge.
        /// </summary>
        private List<int> charge = new List<int>();
        /// <summary>
        /// Index into isoIndices and aaCounts of the SILAC cluster that owns the row, or -1 for
        /// AddPeak rows.
        /// </summary>
        private List<int> silacIndex = new List<int>();
        /// <summary>
        /// Position of the row within its SILAC cluster, i.e. its channel; -1 for AddPeak rows.
        /// </summary>
        private List<int> whichSilac = new List<int>();
        private List<bool> sequenced = new List<bool>();

        private List<bool> marked = new List<bool>();
        /// <summary>
        /// Only AddPeak and SetSequenceCount put nonzero values here; AddIso adds 0.
        /// </summary>
        private List<int> sequenceCount = new List<int>();

        private List<float> startTime = new List<float>(),
                            endTime = new List<float>(),
                            maxTime = new List<float>(),
                            maxIntensity = new List<float>();

        /// <summary>
        /// isoPatternPos is the isotope position of the chosen peak in its pattern (isoStartPos
        /// plus the peak's offset among the members), -1 for AddPeak rows.
        /// </summary>
        private List<int> isoPatternPos = new List<int>(),
                            msmsScanID = new List<int>(),
                            _uid = new List<int>();


        /// <summary>
        /// One entry per SILAC cluster: the row indices of its isotope clusters, one per channel;
        /// SortMe rewrites these arrays in place.
        /// </summary>
        private readonly List<int[]> isoIndices = new List<int[]>();
        /// <summary>
        /// One entry per SILAC cluster, parallel to isoIndices; MatchSilac reaches it through a
        /// row's silacIndex.
        /// </summary>
        private readonly List<int[]> aaCounts = new List<int[]>();


        public RealTimePeakList()
        {
        }

        /// <summary>
        /// Reads the layout Write produces: a row count, that many tab-separated rows of 14 or 15
        /// fields, a SILAC cluster count, then two lines per cluster (row indices, then amino-acid
        /// counts). Parsing uses the current culture and throws on a malformed field or a missing
        /// line; the sorted flag stays false.
        /// </summary>
        public RealTimePeakList(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            string aLine = reader.ReadLine();
            int count = int.Parse(aLine.Trim());
            string[] strings;
            int[] ints;
            int i;
            int[] isos;


            for (int k = 0; k < count; k++)
            {
                aLine = reader.ReadLine();
                strings = aLine.Split('\t');
                mzs.Add(double.Parse(strings[0]));
                monoisotopicMzs.Add(double.Parse(strings[1]));
                mzerr.Add(float.Parse(strings[2]));
                charge.Add(int.Parse(strings[3]));
                silacIndex.Add(int.Parse(strings[4]));
                whichSilac.Add(int.Parse(strings[5]));
                sequenced.Add(bool.Parse(strings[6]));
                marked.Add(bool.Parse(strings[7]));
                sequenceCount.Add(0);

                msmsScanID.Add(int.Parse(strings[8]));
                startTime.Add(float.Parse(strings[9]));
                endTime.Add(float.Parse(strings[10]));
                maxTime.Add(float.Parse(strings[11]));
                maxIntensity.Add(float.Parse(strings[12]));
                isoPatternPos.Add(int.Parse(strings[13]));
                // Rows written without the fifteenth field get no uid, stored as -1.
                if(strings.Length>14)
                    _uid.Add(int.Parse(strings[14]));
                else
                    _uid.Add(-1);
            }

            aLine = reader.ReadLine();
            count = int.Parse(aLine.Trim());

            // The file does not store sequence counts, so the row loop above fills the
            // sequenceCount list with zeros.
            for (int k = 0; k < count; k++)
            {
                aLine = reader.ReadLine();
                strings = aLine.Split('\t');
                isos = new int[strings.Length];

                for (i = 0; i < isos.Length; i++)
                {
                    isos[i] = int.Parse(strings[i]);
                }

                isoIndices.Add(isos);


                aLine = reader.ReadLine();
                // A cluster with no amino-acid counts is written as an empty line; splitting it
                // would give one empty field that int.Parse rejects, so it becomes an empty array
                // instead.
                strings = aLine.Length > 0 ? aLine.Split('\t') : new string[0];
                ints = new int[strings.Length];

                for (i = 0; i < ints.Length; i++)
                {
                    ints[i] = int.Parse(strings[i]);
                }

                aaCounts.Add(ints);
            }
            reader.Close();
        }

        
        /// <summary>
        /// Number of SILAC clusters, i.e. entries in isoIndices.
        /// </summary>
        public int SilacCount
        {
            get { return isoIndices.Count; }
        }

        /// <summary>
        /// Number of rows in the table.
        /// </summary>
        public int IsoCount
        {
            get { return mzs.Count; }
        }

        public int GetMsmsScanNumber(int i)
        {
            return msmsScanID[i];
        }

        public void SortMe()
        {
            if (sorted)
                return;
            // The row indices stored in isoIndices are remapped to the new row order below.
            int[] inds = monoisotopicMzs.ToArray().Order();
            // inds[j] is the old row that moves to position j, and newPos inverts it: with
            // monoisotopic values [500, 300, 400] sorted ascending, inds is [1, 2, 0] and newPos
            // is [2, 0, 1], so a stored row index 0 becomes 2.
            int[] newPos = new int[inds.Length];
            for (int j = 0; j < inds.Length; j++)
                newPos[inds[j]] = j;
            foreach (int[] isos in isoIndices)
            {
                for (int k = 0; k < isos.Length; k++)
                    isos[k] = newPos[isos[k]];
            }
            // Every row list must be permuted with the same inds; leaving one out would misalign
            // that column with the rest.
            mzs = mzs.SubList(inds);
            monoisotopicMzs = monoisotopicMzs.SubList(inds);
            mzerr = mzerr.SubList(inds);
            charge = charge.SubList(inds);
            silacIndex = silacIndex.SubList(inds);
            whichSilac = whichSilac.SubList(inds);
            sequenced = sequenced.SubList(inds);
            marked = marked.SubList(inds);
            sequenceCount = sequenceCount.SubList(inds);
            msmsScanID = msmsScanID.SubList(inds);
            startTime = startTime.SubList(inds);
            endTime = endTime.SubList(inds);
            maxTime = maxTime.SubList(inds);
            maxIntensity = maxIntensity.SubList(inds);
            isoPatternPos = isoPatternPos.SubList(inds);
            _uid = _uid.SubList(inds);
            sorted = true;
        }

        public void Write(string filename)
        {
            Write(filename, new RealTimePeak[0]);
        }

        /// <summary>
        /// Writes the layout the filename constructor reads back: row count, one 15-field
        /// tab-separated line per row, SILAC cluster count, then each cluster's row indices and
        /// amino-acid counts on two lines. sequenceCount is not written, and numbers are formatted
        /// with the current culture, as the reader parses them.
        /// </summary>
        public void Write(string filename, RealTimePeak[] peaks)
        {
            StreamWriter writer = new StreamWriter(filename);

            writer.WriteLine(mzs.Count);
            HashSet<int> done = new HashSet<int>();
            for (int i = 0; i < mzs.Count; i++)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(mzs[i]);
                builder.Append("\t" + monoisotopicMzs[i]);
                builder.Append("\t" + mzerr[i]);
                builder.Append("\t" + charge[i]);
                builder.Append("\t" + silacIndex[i]);
                builder.Append("\t" + whichSilac[i]);
                builder.Append("\t" + sequenced[i]);
                builder.Append("\t" + marked[i]);
                builder.Append("\t" + msmsScanID[i]);
                builder.Append("\t" + startTime[i]);
                builder.Append("\t" + endTime[i]);
                builder.Append("\t" + maxTime[i]);
                builder.Append("\t" + maxIntensity[i]);
                builder.Append("\t" + isoPatternPos[i]);
                builder.Append("\t" + _uid[i]);
                if(_uid[i]!=-1)
                    done.Add(_uid[i]);
                
                
                writer.WriteLine(builder.ToString());
            }

            writer.WriteLine(isoIndices.Count);
            for (int i = 0; i < isoIndices.Count; i++)
            {
                writer.WriteLine(StringUtils.Concat("\t", isoIndices[i]));
                writer.WriteLine(StringUtils.Concat("\t", aaCounts[i]));
            }
            writer.Close();
        }

        /// <summary>
        /// Adds one row per isotope cluster in ics through AddIso, then records the SILAC cluster.
        /// The row indices are predicted as mzs.Count + i before the rows exist, which holds
        /// because AddIso appends exactly one row per call in loop order; with 10 existing rows and
        /// two channels the cluster gets [10, 11].
        /// </summary>
        public void AddSilac(RealTimeSilacCluster sc, RealTimeIsotopeCluster[] ics, double[] mz, float[] mzErr,
                             RealTimePeak[] peaks, float[] intens, List<double> times, int[] isoStart, RealTimeTargetingMode targeting)
        {
            int[] iso = new int[ics.Length];
            for (int i = 0; i < iso.Length; i++)
            {
                iso[i] = mzs.Count + i;
            }
            for(int i=0; i<ics.Length; i++)
            {
                RealTimeIsotopeCluster ic = ics[i];
                // isoIndices.Count is the index this cluster will receive, because the cluster is
                // only added after the loop; adding it first would shift every silacIndex by one.
                AddIso(ic, isoIndices.Count, i, mz, mzErr, peaks, intens, times, isoStart[i], targeting);
            }

            isoIndices.Add(iso);
            // The cluster's AaCounts array is stored by reference, parallel to isoIndices.
            aaCounts.Add(sc.AaCounts);
        }
        
        /// <summary>
        /// Appends one row for the isotope cluster, described by its most intense member peak. mz,
        /// mzErr, intens and peaks are indexed by the member indices in ic.Members, and times by
        /// the peak's scan indices.
        /// </summary>
        public void AddIso(RealTimeIsotopeCluster ic, int silacInd, int whichSil, double[] mz, float[] mzErr,
                            RealTimePeak[] peaks, float[] intens, List<double> times, int isoStartPos, RealTimeTargetingMode targeting)
        {
            float[] peakIntens = intens.SubArray(ic.Members);
            // i is the offset of the most intense member within ic.Members; it also serves as that
            // peak's isotope offset from isoStartPos.
            int i = peakIntens.MaxInd();
            int peakIndex = ic.Members[i];

            mzs.Add(mz[peakIndex]);
            // The peak m/z times charge approximates the mass; the average mass difference for
            // isotope position isoStartPos + i, divided by charge, is subtracted. For charge 2,
            // isoStartPos 0 and the second member most intense, position 1 is used and half of
            // that difference is subtracted.
            monoisotopicMzs.Add(mz[peakIndex] - MsLib.Util.MolUtil.GetAverageDifferenceToMonoisotope(mz[peakIndex] * ic.Charge, isoStartPos + i) / ic.Charge);
            mzerr.Add(mzErr[peakIndex]);
            charge.Add(ic.Charge);
            silacIndex.Add(silacInd);
            whichSilac.Add(whichSil);

            // s becomes true as soon as any member peak has a SequenceCount below 2.
            bool s = false;

            foreach(int p in ic.Members)
            {
                if(peaks[p].SequenceCount<2)
                {    
                    s = true;
                    break;
                }
            }
            sequenced.Add(s);

            // The uid and, below, the MS/MS scan number are taken from the first member, in member
            // order, whose value is not -1; if none has one, -1 is kept.
            int id = -1;
            foreach (int p in ic.Members)
            {
                if (peaks[p].Uid != -1)
                {
                    id = peaks[p].Uid;
                    break;
                }
            }
            _uid.Add(id);

            int msmsId = -1;
            foreach (int p in ic.Members)
            {
                if (peaks[p].MsmsScanNumber != -1)
                {
                    msmsId = peaks[p].MsmsScanNumber;
                    break;
                }
            }
            msmsScanID.Add(msmsId);
            // Rows are marked only under Sequenced targeting, and then only when s is true and an
            // MS/MS scan was found.
            if (targeting == RealTimeTargetingMode.Sequenced)
            {
                marked.Add(s && msmsId != -1);
            }
            else
            {
                marked.Add(false);
            }
            sequenceCount.Add(0);

            float intensity;
            double time;

            // Start and end times come from the most intense member only, converting its scan
            // indices through times.
            startTime.Add((float)times[peaks[peakIndex].FirstScanIndex]);
            endTime.Add((float)times[peaks[peakIndex].LastScanIndex]);

            RealTimePeak bestPeak = peaks[peakIndex];
            intensity = bestPeak.GetMaxIntensity(times, out time);
            maxTime.Add((float)time);
            maxIntensity.Add(intensity);

            isoPatternPos.Add(isoStartPos + i);
        }





        /// <summary>
        /// Appends a row for a single peak outside any cluster: charge, silacIndex, whichSilac and
        /// isoPatternPos are -1, both m/z columns get the peak center, and the peak's own
        /// sequencing state is copied.
        /// </summary>
        public void AddPeak(RealTimePeak peak, List<double> times)
        {
            double time;
            float intensity = peak.GetMaxIntensity(times, out time);
            mzs.Add(peak.CenterMass);
            monoisotopicMzs.Add(peak.CenterMass);
            mzerr.Add((float)peak.MzError);
            charge.Add(-1);
            silacIndex.Add(-1);
            whichSilac.Add(-1);

            sequenced.Add(peak.Sequenced);
            marked.Add(peak.Marked);
            sequenceCount.Add(peak.SequenceCount);
            msmsScanID.Add(peak.Uid);
            startTime.Add((float)times[peak.FirstScanIndex]);
            endTime.Add((float)times[peak.LastScanIndex]);
            maxTime.Add((float)time);
            maxIntensity.Add(intensity);
            isoPatternPos.Add(-1);
            _uid.Add(peak.Uid);
        }

        public int[] GetIsoIndices(int index)
        {
            return isoIndices[index];
        }

        public double GetMz(int index)
        {
            return mzs[index];
        }

        public double GetMonoMz(int index)
        {
            return monoisotopicMzs[index];
        }

        public float GetMzErr(int index)
        {
            return mzerr[index];
        }

        public int GetCharge(int index)
        {
            return charge[index];
        }

        public int GetSilacIndex(int index)
        {
            return silacIndex[index];
        }

        public int GetWhichSilac(int index)
        {
            return whichSilac[index];
        }

        public bool GetSequenced(int index)
        {
            return sequenced[index];
        }

        public void SetSequenced(int index, bool b)
        {
            sequenced[index] = b;
        }

        public int GetSequenceCount(int index)
        {
            return sequenceCount[index];
        }

        public void SetSequenceCount(int index, int count)
        {
            sequenceCount[index] = count;
        }

        public bool GetMarked(int index)
        {
            return marked[index];
        }

        public void SetMarked(int index, bool b)
        {
            marked[index] = b;
        }

        public int GetMsMsScanId(int index)
        {
            return msmsScanID[index];
        }

        public void SetMsmsScanId(int index, int id)
        {
            msmsScanID[index] = id;
        }

        public float GetStartTime(int index)
        {
            return startTime[index];
        }

        public float GetEndTime(int index)
        {
            return endTime[index];
        }

        public float GetMaxTime(int index)
        {
            return maxTime[index];
        }

        public float GetMaxIntensity(int index)
        {
            return maxIntensity[index];
        }

        public int GetIsoPatternPos(int index)
        {
            return isoPatternPos[index];
        }

        public int[] GetAaCounts(int index)
        {
            return aaCounts[index];
        }

        public int GetUid(int index)
        {
            return _uid[index];
        }

        public void SetUid(int index, int uid)
        {
            _uid[index] = uid;
        }
        /// <summary>
        /// Returns rows whose monoisotopic m/z lies within massPpmTol ppm of monoMz and whose time
        /// is close to maxTime; 10 ppm at 500 gives a window of 499.995 to 500.005. The range
        /// lookup relies on monoisotopicMzs being in the order SortMe leaves it, so SortMe should
        /// run after the last row is added and before matching.
        /// </summary>
        public int[] MatchIsotope(double monoMz, int charge, float maxTime,
                                double massPpmTol, float timeTol, RealTimeExtrapolator extrapolator,
                                bool matchBeginning, bool dynamicTimeWindow)
        {
            double delta = massPpmTol*monoMz*1e-6;
            double lowerMass = monoMz - delta;
            double upperMass = monoMz + delta;
            int lowerInd = monoisotopicMzs.CeilIndex(lowerMass);
            int upperInd = monoisotopicMzs.FloorIndex(upperMass);
            // A -1 from either lookup, or a crossed range, means no row lies in the window, and an
            // empty array is returned.
            if (lowerInd == -1 || upperInd == -1 || lowerInd > upperInd)
                return new int[0];

            List<int> cands = new List<int>();
            for (int i = lowerInd; i <= upperInd; i++)
            {
                if (this.charge[i] != -1 && this.charge[i] != charge)
                    continue;

                // matchBeginning compares the row's start time instead of its apex time.
                double time = matchBeginning ? startTime[i] : this.maxTime[i];
                if (Math.Abs(time - maxTime) > timeTol)
                    continue;
                // With a dynamic window and extrapolator data for this time, time - maxTime must
                // also lie between LastMean minus LastLower and LastMean plus LastUpper, each
                // bound widened by 2 when matching start times and by 1.2 otherwise; LastMean 0.5,
                // LastUpper 1 and matchBeginning false allow differences up to 1.7.
                if (extrapolator.HasMeans(maxTime) && dynamicTimeWindow)
                {
                    double timeDiffUpperBound = extrapolator.LastUpper * (matchBeginning ? 2 : 1.2);
                    if (time - maxTime > extrapolator.LastMean + timeDiffUpperBound)
                        continue;
                    double timeDiffLowerBound = extrapolator.LastLower * (matchBeginning ? 2 : 1.2);
                    if (time - maxTime < extrapolator.LastMean - timeDiffLowerBound)
                        continue;
                }

                cands.Add(i);
            }
            return cands.ToArray();
        }


        /// <summary>
        /// Uses the same m/z window and time filters as MatchIsotope, but the row must also have
        /// charge ch, sit in channel whichSil, and belong to a SILAC cluster whose amino-acid
        /// counts equal aaC element by element.
        /// </summary>
        public int[] MatchSilac(double monoMz, int ch, int whichSil, float maxT, int[] aaC,
                                double massPpmTol, float timeTol, RealTimeExtrapolator extrapolator,
                                bool matchBeginning, bool dynamicTimeWindow)
        {
            double delta = massPpmTol*monoMz*1e-6;
            double lowerMass = monoMz - delta;
            double upperMass = monoMz + delta;
            int lowerInd = monoisotopicMzs.CeilIndex(lowerMass);
            int upperInd = monoisotopicMzs.FloorIndex(upperMass);
            if (lowerInd == -1 || upperInd == -1 || lowerInd > upperInd)
                return new int[0];

            List<int> cands = new List<int>();
            for (int i = lowerInd; i <= upperInd; i++)
            {
                // Unlike MatchIsotope, rows with charge -1 are not accepted here as a match for
                // any charge.
                if (charge[i] != ch)
                    continue;

                double time = matchBeginning ? startTime[i] : maxTime[i];
                if (Math.Abs(time - maxT) > timeTol)
                    continue;
                if (extrapolator.HasMeans(maxT) && dynamicTimeWindow)
                {
                    double timeDiffUpperBound = extrapolator.LastUpper;
                    if (matchBeginning)
                        timeDiffUpperBound *= 2;
                    else
                        timeDiffUpperBound *= 1.2;
                    if (time - maxT > extrapolator.LastMean + timeDiffUpperBound)
                        continue;

                    double timeDiffLowerBound = extrapolator.LastLower;
                    if (matchBeginning)
                        timeDiffLowerBound *= 2;
                    else
                        timeDiffLowerBound *= 1.2;
                    if (time - maxT < extrapolator.LastMean - timeDiffLowerBound)
                        continue;
                }


                if (whichSilac[i] != whichSil)
                    continue;

                bool match = true;
                // silacIndex maps the row to its cluster's counts; only the first aaC.Length
                // entries are compared, so a longer stored array matches on its prefix.
                int[] dbAAcounts = aaCounts[silacIndex[i]];
                for (int j = 0; j < aaC.Length; j++)
                {
                    if (aaC[j] != dbAAcounts[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                    continue;

                cands.Add(i);
            }
            return cands.ToArray();
        }


        /// <summary>
        /// A single candidate is returned unchecked; otherwise the one with monoisotopic m/z
        /// closest to monoMz wins, ties keep the earlier candidate, and an empty array yields -1.
        /// </summary>
        public int GetBestCandidate(double monoMz, int[] candidates)
        {
            if (candidates.Length == 1)
                return candidates[0];
            double minMzDist = double.MaxValue;
            int min = -1;
            foreach(int i in candidates)
            {
                double mzDist = Math.Abs(monoMz - monoisotopicMzs[i]);
                if (mzDist < minMzDist)
                {
                    minMzDist = mzDist;
                    min = i;

                }

            }
            return min;
        }

        public bool IsSequenced(int index)
        {
            return sequenced[index];
        }

        public bool IsMarked(int index)
        {
            return marked[index];
        }
    }
}

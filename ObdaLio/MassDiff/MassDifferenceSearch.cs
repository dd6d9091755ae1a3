/*
 * Finds unidentified features in one raw file whose mass matches an identified, unmodified peptide
 * plus one configured modification mass, and keeps one explanation per feature. FindDifferences
 * loads parameters and the run, builds a tolerance from instrument defaults and resolves
 * modification names. CreateMap then collects every candidate, keyed by the target feature's
 * index. Where a target has several candidates, the one whose retention-time shift is closest to
 * its modification's mean shift wins; CalcDtMeans computes those means before any pruning. The
 * results go into the run's MassDiffIdentifications as arrays sorted by target index and are
 * written out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObdaLio.Basic;
using MsLib.Util;
using ObdaLio.Data;
using ObdaLio.Features;
using BaseLib.Util;
using BaseLib.Mol;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace ObdaLio.MassDiff
{
    public static class MassDifferenceSearch
    {
        public static void FindDifferences(int fileIndex, string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            GroupParams gparam = param.GetGroupParamsForFile(fileIndex);
            string file = param.FilePaths[fileIndex];
            RunLayer run = new Run(file).GetPosLayer();
            PeakListLayer peaklist = run.PeakListLayer;
            // The tolerance unit follows the instrument default: ppm when
            // CentroidMatchTolInPpmDefault is true, Dalton otherwise.
            Tolerance tol = new Tolerance(
                gparam.msInstrument.GetCentroidMatchTolDefault(MsDataType.Peptides),
                gparam.msInstrument.CentroidMatchTolInPpmDefault
                ? Unit.Ppm : Unit.Dalton);
            string[] mods = param.massDifferenceMods;

            // Calibration is read before CreateMap looks at any multiplet.
            peaklist.ReadCalibration();

            Modification[] modifications = new Modification[mods.Length];
            for (int i = 0; i < mods.Length; i++)
            {
                modifications[i] = Tables.Modifications[mods[i]];
            }

            Dictionary<int, MassDifferenceMatch> map = CreateMap(run, peaklist,
                modifications, tol);
            // The means include every candidate, the competing ones included. Example: if mod 5
            // has a mean shift of 3.0 and mod 7 one of 1.0, a target with candidates (mod 5, 3.5)
            // and (mod 7, 10) keeps mod 5, whose distance of 0.5 beats 9.
            Dictionary<ushort, double> dtmeans = CalcDtMeans(map);
            foreach (MassDifferenceMatch match in map.Values)
            {
                if (match.mods.Count > 1)
                {
                    double[] dif = new double[match.mods.Count];
                    for (int i = 0; i < dif.Length; i++)
                    {
                        dif[i] = Math.Abs(match.deltaTs[i] - dtmeans[match.mods[i]]);
                    }
                    int ind = ArrayUtils.MinInd(dif);
                    // All six lists are rebuilt with just the chosen entry, so they stay aligned
                    // for the copy below.
                    match.deltaTs =
                        new List<float>(new float[] { match.deltaTs[ind] });
                    match.mods =
                        new List<ushort>(new ushort[] { match.mods[ind] });
                    match.baseInds =
                        new List<int>(new int[] { match.baseInds[ind] });
                    match.merrs =
                        new List<double>(new double[] { match.merrs[ind] });
                    match.baseScanNums =
                        new List<int>(new int[] { match.baseScanNums[ind] });
                    match.peptides =
                        new List<AndromedaPeptide>(
                        new AndromedaPeptide[] { match.peptides[ind] });
                }
            }

            MassDiffIdentifications idents = run.MassDiffIdentifications;

            idents.multipletInds = map.Keys.ToArray();
            Array.Sort(idents.multipletInds);

            idents.baseInds = new int[idents.multipletInds.Length];
            idents.mods = new ushort[idents.multipletInds.Length];
            idents.deltaTs = new float[idents.multipletInds.Length];
            idents.baseScanNumber = new int[idents.multipletInds.Length];
            idents.deltaMass = new double[idents.multipletInds.Length];
            idents.peptide = new AndromedaPeptide[idents.multipletInds.Length];

            for (int i = 0; i < idents.multipletInds.Length; i++)
            {
                MassDifferenceMatch match = map[idents.multipletInds[i]];
                idents.baseInds[i] = match.baseInds[0];
                idents.mods[i] = match.mods[0];
                idents.deltaTs[i] = match.deltaTs[0];
                // deltaMass receives merrs, the observed target mass minus the expected modified
                // mass from CreateMap.
                idents.deltaMass[i] = match.merrs[0];
                idents.baseScanNumber[i] = match.baseScanNums[0];
                idents.peptide[i] = match.peptides[0];
            }

            idents.Write();
        }

        /// <summary>
        /// Averages the retention-time shift per modification index over every candidate entry:
        /// dict first holds sums and count the tallies, then each sum is divided by its tally.
        /// Shifts 2.0 and 4.0 for one modification give 3.0.
        /// </summary>
        private static Dictionary<ushort, double> CalcDtMeans(
            Dictionary<int, MassDifferenceMatch> map)
        {
            Dictionary<ushort, double> dict =
                new Dictionary<ushort, double>();
            Dictionary<ushort, int> count =
                new Dictionary<ushort, int>();
            foreach (MassDifferenceMatch match in map.Values)
            {
                for (int i = 0; i < match.mods.Count; i++)
                {
                    ushort mod = match.mods[i];
                    float dt = match.deltaTs[i];
                    if (!dict.ContainsKey(mod))
                    {
                        dict.Add(mod, 0);
                        count.Add(mod, 0);
                    }
                    dict[mod] += dt;
                    count[mod]++;
                }
            }
            foreach (ushort mod in count.Keys)
            {
                dict[mod] /= count[mod];
            }
            return dict;
        }

        /// <summary>
        /// Sorts all multiplet masses once, and masssortinds maps a sorted position back to its
        /// multiplet index, so each expected mass can be searched as a window. A base is a
        /// multiplet whose best hit exists and carries no true modifications. For each modification
        /// ModPossible allows on its sequence, multiplets within hit.Mass + DeltaMass ± tolerance
        /// are tested as targets.
        /// </summary>
        private static Dictionary<int, MassDifferenceMatch> CreateMap(
            RunLayer run, PeakListLayer peaklist,
            Modification[] modifications, Tolerance tolerance)
        {
            Dictionary<int, MassDifferenceMatch> map =
                new Dictionary<int, MassDifferenceMatch>();
            double[] masses = new double[peaklist.MultipletCount];
            for (int i = 0; i < masses.Length; i++)
            {
                Multiplet multiplet = peaklist.GetMultiplet(i);
                masses[i] = multiplet.Mass;
            }
            int[] masssortinds = masses.Order();
            masses = masses.SubArray(masssortinds);
            int count = 0;
            for (int i = 0; i < peaklist.MultipletCount; i++)
            {
                int scanNum;
                ushort[] fixedMods;
                AndromedaPeptide[] hits =
                    run.GetBestHitForMultiplet(i, out fixedMods, out scanNum);
                if (hits == null)
                {
                    continue;
                }
                AndromedaPeptide hit = hits[0];
                if (hit == null)
                {
                    continue;
                }
                if (hit.GetTrueModifications().Count != 0)
                {
                    continue;
                }
                Multiplet multiplet = peaklist.GetMultiplet(i);
                int charge = peaklist.GetMultipletCharge(i);
                foreach (Modification modification in modifications)
                {
                    if (!ModPossible(hit.Sequence, modification))
                    {
                        continue;
                    }
                    double mass = hit.Mass + modification.DeltaMass;
                    int cindex =
                        masses.CeilIndex(mass - tolerance.Delta(mass));
                    int findex =
                        masses.FloorIndex(mass + tolerance.Delta(mass));
                    // If either bound search returns -1, this modification is skipped for this
                    // base.
                    if (cindex == -1 || findex == -1)
                    {
                        continue;
                    }
                    for (int index = cindex; index <= findex; index++)
                    {
                        int multipletIndex = masssortinds[index];
                        int scanNumi;
                        ushort[] fixedModsi;
                        AndromedaPeptide[] hitsi =
                            run.GetBestHitForMultiplet(multipletIndex,
                            out fixedModsi, out scanNumi);
                        // Identified multiplets are never targets. If one has the same sequence
                        // and already carries this modification, the rest of the window is
                        // abandoned for this base and modification.
                        if (hitsi != null && hitsi.Length > 0)
                        {
                            if (hitsi[0].Sequence.Equals(hit.Sequence))
                            {
                                if (ModOnPeptide(hitsi[0], modification))
                                {
                                    break;
                                }
                            }
                            continue;
                        }
                        int charge2 = peaklist.GetMultipletCharge(multipletIndex);
                        if (charge != charge2)
                        {
                            continue;
                        }
                        double mass1 = hit.Mass + modification.DeltaMass;
                        double massError1 = multiplet.MassError;
                        Multiplet multiplet2 = peaklist.GetMultiplet(multipletIndex);
                        double mass2 = multiplet2.Mass;
                        double massError2 = multiplet2.MassError;
                        double ms = mass2 - mass1;
                        // Keeps candidates whose mass deviation lies within three times the
                        // combined mass errors: with both errors at 0.001, a deviation of 0.003
                        // scores 4.5 and passes, while 0.005 scores 12.5 and is dropped.
                        if (ms * ms / (massError1 * massError1 + massError2 * massError2) > 9)
                        {
                            continue;
                        }
                        // The amino-acid count arrays must agree entry by entry over the base's
                        // length.
                        bool equals = true;
                        for (int k = 0; k < multiplet.AaCounts.Length; k++)
                        {
                            if (multiplet2.AaCounts[k] != multiplet.AaCounts[k])
                            {
                                equals = false;
                            }
                        }
                        if (!equals)
                        {
                            continue;
                        }
                        // Several bases or modifications can reach the same target, and each
                        // becomes a separate candidate. The shift is target minus base retention
                        // time, stored with the base's scan number and hit.
                        if (!map.ContainsKey(multipletIndex))
                        {
                            map.Add(multipletIndex,
                                new MassDifferenceMatch());
                        }
                        map[multipletIndex].AddMatch(i,
                            multiplet2.RetentionTime - multiplet.RetentionTime,
                            modification.Index, ms,
                            scanNum, hit);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// For internal modifications, true if any site residue occurs anywhere in the sequence.
        /// Otherwise a first site of '-' accepts any peptide. The remaining cases compare the site
        /// residues with the first residue for N-terminal modifications and with the last residue
        /// for all others.
        /// </summary>
        private static bool ModPossible(string seq, Modification mod)
        {
            if (mod.IsInternal)
            {
                foreach (ModificationSite site in mod.Sites)
                {
                    foreach (char aa in seq)
                    {
                        if (site.Aa == aa)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            else
            {
                if (mod.Sites[0].Aa == '-')
                {
                    return true;
                }
                char p = mod.IsNterminal ? seq[0] : seq[seq.Length - 1];
                foreach (ModificationSite site in mod.Sites)
                {
                    if (site.Aa == p)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The C-terminal check comes before the N-terminal one, so a modification flagged as both
        /// is judged only by the C-terminal slot; an internal modification matches if any internal
        /// index equals mod.Index.
        /// </summary>
        private static bool ModOnPeptide(AndromedaPeptide peptide,
            Modification mod)
        {
            PeptideModificationState state = peptide.Modifications;
            if (mod.IsCterminal)
            {
                return state.CTermModification == mod.Index;
            }
            if (mod.IsNterminal)
            {
                return state.NTermModification == mod.Index;
            }
            foreach (ushort ind in state.GetAllInternalModifications())
            {
                if (ind == mod.Index)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

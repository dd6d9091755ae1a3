/*
 * Builds, for each silac group, the mass lookup tables and step scores used in de novo scoring.
 * Each residue's mass is its monoisotopic mass plus any fixed modification and the group's label
 * shift, and optional variable modifications add extra entries. Separate tables are built for
 * internal, N-terminal and C-terminal steps, and a table of all unordered residue pairs is derived
 * from the internal table. The Order overloads merge masses closer than the tolerance into
 * clusters, so each table entry is a set of indistinguishable masses with its letter codes. The
 * constructor fills the tables, turns their sizes into log10 step penalties, and the indexer hands
 * one group's tables and scores to a DenovoScore.
 */
using System.Collections.Generic;
using System;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using ObdaLio.Basic;
using MsLib.Search;
using MsLib.Util;

namespace ObdaLio.Denovo {
    /// <summary>
    /// Every field is assigned only in the constructor, and the outer index of every array is the
    /// silac group, from 0 to multiplicity - 1.
    /// </summary>
    public class DenovoScores {

        private readonly double[][][] aamass; // silac group index x internal mass or count index x aa index
        /// <summary>
        /// Letter codes parallel to aamass: for each mass cluster, the codes of every plain or
        /// modified residue whose mass fell into it, such as S or pS.
        /// </summary>
        internal readonly string[][][] aalett;
        private readonly double[][][] dimass; // silac group index x internal mass or count index x aa pair index
        /// <summary>
        /// Pair labels parallel to dimass: each merged pair cluster keeps one label per residue
        /// pair that fell into it.
        /// </summary>
        internal readonly string[][][] dilett;
        private readonly int[][][][] diind; // silac group index x internal mass or count index x aa pair index x individual array index (length=2)
        /// <summary>
        /// Penalty for one residue step, equal to minus log10 of the number of internal mass
        /// clusters; 20 clusters give about -1.30.
        /// </summary>
        private readonly double[] oneStepScore;
        private readonly double[] oneStepScoreNterm;
        private readonly double[] oneStepScoreCterm;
        /// <summary>
        /// Penalty for a two-residue step, based on the number of merged pair clusters rather than
        /// on the number of single clusters.
        /// </summary>
        private readonly double[] twoStepScore;
        private readonly double termScore; // static score for sequence termination

        private readonly double[][][] aamassNterm; // silac group index x internal mass or count index x aa index, 
        internal readonly string[][][] aalettNterm; // for N terminal scoring and including Nterm modifications
        private readonly double[][][] aamassCterm; // silac group index x internal mass or count index x aa index, 
        internal readonly string[][][] aalettCterm; // for C terminal scoring and including Cterm modifications

        /// <summary>
        /// Single-residue tables must exist before the loop, because the loop reads their sizes and
        /// builds the pair tables from aamass. Only the internal table feeds the pair tables; the
        /// terminal tables get penalties but no pair tables.
        /// </summary>
        public DenovoScores(GroupParams param, bool includeVarMods, double probNorm, double massTolDa, DorleRaParams mqpar) {
            aamass = new double[param.multiplicity][][];
            aalett = new string[param.multiplicity][][];
            InitMasses(AminoAcids.aminoAcids, aamass, aalett, param, includeVarMods, massTolDa, mqpar);
            aamassNterm = new double[param.multiplicity][][];
            aalettNterm = new string[param.multiplicity][][];
            InitMassesNterm(AminoAcids.aminoAcids, aamassNterm, aalettNterm, param, includeVarMods, massTolDa, mqpar); // this needs to be done before normalization
            aamassCterm = new double[param.multiplicity][][];
            aalettCterm = new string[param.multiplicity][][];
            InitMassesCterm(AminoAcids.aminoAcids, aamassCterm, aalettCterm, param, includeVarMods, massTolDa, mqpar); // this needs to be done before normalization
            dimass = new double[param.multiplicity][][];
            dilett = new string[param.multiplicity][][];
            diind = new int[param.multiplicity][][][];
            oneStepScore = new double[param.multiplicity];
            oneStepScoreNterm = new double[param.multiplicity];
            oneStepScoreCterm = new double[param.multiplicity];
            twoStepScore = new double[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++) {
                // Each penalty is log10 of a uniform 1/count probability; for example, 10 clusters
                // give -1.
                oneStepScore[i] = -Math.Log10(aamass[i].Length);
                oneStepScoreNterm[i] = -Math.Log10(aamassNterm[i].Length);
                oneStepScoreCterm[i] = -Math.Log10(aamassCterm[i].Length);
                InitDimasses(aamass[i], aalett[i], out dimass[i], out dilett[i], out diind[i], massTolDa);
                twoStepScore[i] = -Math.Log10(dimass[i].Length);
            }
            // A probNorm of 0.01 gives a termScore of -2.
            termScore = Math.Log10(probNorm);
        }

        /// <summary>
        /// A new DenovoScore is built on every access from the arrays of group i, which must lie in
        /// 0 to multiplicity - 1.
        /// </summary>
        internal DenovoScore this[int i] { // silac group index
            get {
                return new DenovoScore(aamass[i], aalett[i], aamassNterm[i], aalettNterm[i],aamassCterm[i], aalettCterm[i], dimass[i], dilett[i], diind[i], oneStepScore[i], oneStepScoreNterm[i], oneStepScoreCterm[i], twoStepScore[i], termScore);
            }
        }

        /// <summary>
        /// Forms every unordered pair of residue clusters, labels it, and records its two cluster
        /// indices. It then merges pairs whose mass ranges lie within massTolDa of each other, so a
        /// pair cluster can hold several residue pairs.
        /// </summary>
        private static void InitDimasses(IList<double[]> aamass, IList<string[]> aalett, out double[][] dimass, out string[][] dilett, out int[][][] diind, double massTolDa) {
            // With j running only up to i, n clusters give n(n+1)/2 pairs; for example, 3 clusters
            // give 6.
            dimass = new double[aamass.Count * (aamass.Count + 1) / 2][];
            dilett = new string[aamass.Count * (aamass.Count + 1) / 2][];
            diind = new int[aamass.Count * (aamass.Count + 1) / 2][][];
            int dimassIndex = 0;
            for (int i = 0; i < aamass.Count; i++) {
                for (int j = 0; j <= i; j++) {
                    // Every mass of cluster i is added to every mass of cluster j, so clusters of
                    // sizes 2 and 3 give 6 sums.
                    dimass[dimassIndex] = GetDimasses(aamass[i], aamass[j]);
                    // A cluster with one code prints as that code, or as empty if that code is
                    // null. A cluster with several codes prints as {A|B}.
                    string t1 = aalett[i].Length == 1 ? (aalett[i][0] ?? "") : "{" + StringUtils.Concat("|", aalett[i]) + "}";
                    string t2 = aalett[j].Length == 1 ? (aalett[j][0] ?? "") : "{" + StringUtils.Concat("|", aalett[j]) + "}";
                    // Pairs of two different clusters are wrapped in brackets, while a cluster
                    // paired with itself is printed plainly as t1t2.
                    dilett[dimassIndex] = new[] {i != j ? "[" + t1 + t2 + "]" : t1 + t2};
                    // Records which two residue clusters formed this pair, as {i, j} with j <= i.
                    diind[dimassIndex] = new[] {new[] {i, j}};
                    dimassIndex++;
                }
            }
            // Pairs are merged by their mass ranges, the same way single residues are merged. Each
            // merged group then becomes one entry by concatenating its members' masses, labels and
            // index pairs.
            int[][] order = Order(dimass, massTolDa);
            double[][] dimass0 = new double[order.Length][];
            string[][] dilett0 = new string[order.Length][];
            int[][][] diind0 = new int[order.Length][][];
            for (int i = 0; i < order.Length; i++) {
                dimass0[i] = ArrayUtils.SubArray(dimass, order[i]).Concat();
                dilett0[i] = ArrayUtils.SubArray(dilett, order[i]).Concat();
                diind0[i] = ArrayUtils.SubArray(diind, order[i]).Concat();
            }
            dimass = dimass0;
            dilett = dilett0;
            diind = diind0;
        }

        /// <summary>
        /// Returns all sums m1 + m2, one for each combination, sorted in ascending order.
        /// </summary>
        private static double[] GetDimasses(IEnumerable<double> aamass1, IEnumerable<double> aamass2) {
            List<double> res = new List<double>();
            foreach (double m1 in aamass1) {
                foreach (double m2 in aamass2) {
                    res.Add(m1 + m2);
                }
            }
            res.Sort();
            return res.ToArray();
        }

        /// <summary>
        /// Builds the internal-residue table for each silac group. Each amino acid adds one
        /// unmodified entry and one entry per variable modification on its letter. The flat list is
        /// then clustered by Order, and the masses and codes of each cluster are gathered into
        /// aamass and aalett.
        /// </summary>
        private static void InitMasses(IEnumerable<AminoAcid> aminoAcids, IList<double[][]> aamass, IList<string[][]> aalett, GroupParams param, bool includeVarMods, double massTolDa, DorleRaParams mqpar) {
            Dictionary<char, double> fixedModMass = GetFixedModificationMasses(mqpar);
            // When includeVarMods is false, an empty map leaves only unmodified residues.
            Dictionary<char, Modification[]> varMods = includeVarMods ? GetInternalVariableModifications(param) : new Dictionary<char, Modification[]>(0);
            for (int silIndex = 0; silIndex < aamass.Count; silIndex++) {
                // Label shifts differ per group, so each silac group gets its own table.
                Dictionary<char, double> silMassAdd = GetLabelMasses(silIndex, param);
                List<double> masses = new List<double>();
                List<string[]> letters = new List<string[]>();
                foreach (AminoAcid aa in aminoAcids) {
                    double m = aa.MonoIsotopicMass;
                    char c = aa.Letter;
                    string[] s = {c + ""};
                    if (fixedModMass.ContainsKey(c)) {
                        m += fixedModMass[c];
                    }
                    if (silMassAdd.ContainsKey(c)) {
                        m += silMassAdd[c] ;
                    }
                    masses.Add(m);
                    letters.Add(s);
                    if (varMods.ContainsKey(c)) {
                        Modification[] mods = varMods[c];
                        foreach (Modification mod in mods) {
                            string name = mod.Name;
                            // A phosphorylation is written as p plus the letter. Any other
                            // modification is written as the letter followed by the first two
                            // characters of its name in parentheses, so its name needs at least
                            // two characters.
                            string l = mod.IsPhosphorylation ? "p" + c : c + "(" + name.Substring(0, 2) + ")";
                            // The modification delta is added on top of the fixed and label
                            // masses, so the variants of a labeled residue shift together with it.
                            masses.Add(m + mod.DeltaMass);
                            letters.Add(new[] {l});
                        }
                    }
                }
                double[] masses0 = masses.ToArray();
                // aalett briefly holds one code per flat entry so that Order's index lists can
                // select from it. The clustered codes replace it a few lines below.
                aalett[silIndex] = letters.ToArray();
                // With tol 0.05, masses 100.00, 100.03 and 101.00 give the index groups {0,1} and
                // {2}.
                int[][] order = Order(masses0, massTolDa);
                double[][] masses1 = new double[order.Length][];
                string[][] letters1 = new string[order.Length][];
                for (int i = 0; i < order.Length; i++) {
                    masses1[i] = ArrayUtils.SubArray(masses0, order[i]);
                    letters1[i] = ArrayUtils.SubArray(aalett[silIndex], order[i]).Concat();
                }
                aamass[silIndex] = masses1;
                aalett[silIndex] = letters1;
            }
        }

        /// <summary>
        /// Same steps as InitMasses, but uses the C-terminal step modifications. Every modification
        /// flagged C-terminal is also applied to each amino acid, whatever its letter.
        /// </summary>
        private static void InitMassesCterm(IEnumerable<AminoAcid> aminoAcids, IList<double[][]> aamass, IList<string[][]> aalett, GroupParams param, bool includeVarMods, double massTolDa, DorleRaParams mqpar) {
            Dictionary<char, double> fixedModMass = GetFixedModificationMasses(mqpar);
            Dictionary<char, IList<Modification>> varMods;
            Modification[] unconditionalMods;
            if (includeVarMods) {
                varMods = GetCtermStepVariableModifications(param, out unconditionalMods);
            }
            else {
                varMods = new Dictionary<char, IList<Modification>>(0);
                unconditionalMods = new Modification[0];
            }
            for (int silIndex = 0; silIndex < aamass.Count; silIndex++) {
                Dictionary<char, double> silMassAdd = GetLabelMasses(silIndex, param);
                List<double> masses = new List<double>();
                List<string[]> letters = new List<string[]>();
                foreach (AminoAcid aa in aminoAcids) {
                    double m = aa.MonoIsotopicMass;
                    char c = aa.Letter;
                    string[] s = {c + ""};
                    if (fixedModMass.ContainsKey(c)) {
                        m += fixedModMass[c];
                    }
                    if (silMassAdd.ContainsKey(c)) {
                        m += silMassAdd[c];
                    }
                    masses.Add(m);
                    letters.Add(s);
                    if (varMods.ContainsKey(c)) {
                        foreach (Modification mod in varMods[c]) {
                            string name = mod.Name;
                            string l = mod.IsPhosphorylation ? "p" + c : c + "(" + name.Substring(0, 2) + ")";
                            masses.Add(m + mod.DeltaMass);
                            letters.Add(new[] {l});
                        }
                    }
                    // With k unconditional modifications, each residue gains k more entries before
                    // clustering. Their codes never use the p prefix.
                    foreach (Modification mod in unconditionalMods) {
                        string name = mod.Name;
                        string l = c + "(" + name.Substring(0, 2) + ")";
                        masses.Add(m + mod.DeltaMass);
                        letters.Add(new[] {l});
                    }
                }
                double[] masses0 = masses.ToArray();
                aalett[silIndex] = letters.ToArray();
                int[][] order = Order(masses0, massTolDa);
                double[][] masses1 = new double[order.Length][];
                string[][] letters1 = new string[order.Length][];
                for (int i = 0; i < order.Length; i++) {
                    masses1[i] = ArrayUtils.SubArray(masses0, order[i]);
                    letters1[i] = ArrayUtils.SubArray(aalett[silIndex], order[i]).Concat();
                }
                aamass[silIndex] = masses1;
                aalett[silIndex] = letters1;
            }
        }

        /// <summary>
        /// Mirrors InitMassesCterm for the N-terminal table, using the N-terminal step
        /// modifications and applying the ones flagged N-terminal to every residue.
        /// </summary>
        private static void InitMassesNterm(IEnumerable<AminoAcid> aminoAcids, IList<double[][]> aamass, IList<string[][]> aalett, GroupParams param, bool includeVarMods, double massTolDa, DorleRaParams mqpar) {
            Dictionary<char, double> fixedModMass = GetFixedModificationMasses(mqpar);
            Dictionary<char, Modification[]> varMods;
            Modification[] unconditionalMods;
            if (includeVarMods) {
                varMods = GetNtermStepVariableModifications(param, out unconditionalMods);
            }
            else {
                varMods = new Dictionary<char, Modification[]>(0);
                unconditionalMods = new Modification[0];
            }
            for (int silIndex = 0; silIndex < aamass.Count; silIndex++) {
                Dictionary<char, double> silMassAdd = GetLabelMasses(silIndex, param);
                List<double> masses = new List<double>();
                List<string[]> letters = new List<string[]>();
                foreach (AminoAcid aa in aminoAcids) {
                    double m = aa.MonoIsotopicMass;
                    char c = aa.Letter;
                    string[] s = {c + ""};
                    if (fixedModMass.ContainsKey(c)) {
                        m += fixedModMass[c];
                    }
                    if (silMassAdd.ContainsKey(c)) {
                        m += silMassAdd[c];
                    }
                    masses.Add(m);
                    letters.Add(s);
                    if (varMods.ContainsKey(c)) {
                        foreach (Modification mod in varMods[c]) {
                            string name = mod.Name;
                            string l = mod.IsPhosphorylation ? "p" + c : c + "(" + name.Substring(0, 2) + ")";
                            masses.Add(m + mod.DeltaMass);
                            letters.Add(new[] {l});
                        }
                    }
                    foreach (Modification mod in unconditionalMods) {
                        string name = mod.Name;
                        string l = c + "(" + name.Substring(0, 2) + ")";
                        masses.Add(m + mod.DeltaMass);
                        letters.Add(new[] {l});
                    }
                }
                double[] masses0 = masses.ToArray();
                aalett[silIndex] = letters.ToArray();
                int[][] order = Order(masses0, massTolDa);
                double[][] masses1 = new double[order.Length][];
                string[][] letters1 = new string[order.Length][];
                for (int i = 0; i < order.Length; i++) {
                    masses1[i] = ArrayUtils.SubArray(masses0, order[i]);
                    letters1[i] = ArrayUtils.SubArray(aalett[silIndex], order[i]).Concat();
                }
                aamass[silIndex] = masses1;
                aalett[silIndex] = letters1;
            }
        }


        /// <summary>
        /// Visits the arrays in the order given by their means. An array joins the current group
        /// when its smallest mass is within tol of the previous array's largest mass, and otherwise
        /// it starts a new group. Joining chains from neighbour to neighbour, so one group can span
        /// more than tol. At least one array is needed because ind[0] is read.
        /// </summary>
        private static int[][] Order(IList<double[]> vec, double tol) {
            double[] means = new double[vec.Count];
            for (int i = 0; i < means.Length; i++) {
                means[i] = vec[i].Mean();
            }
            int[] ind = ArrayUtils.Order(means);
            List<int[]> res = new List<int[]>();
            List<int> curr = new List<int> {ind[0]};
            for (int i = 1; i < ind.Length; i++) {
                // For example, with tol 0.05, a previous range of 200.00 to 200.02 and a next
                // minimum of 200.05 differ by 0.03, so the two arrays join.
                if (Math.Abs(vec[ind[i]].Min() - vec[ind[i - 1]].Max()) < tol) {
                    curr.Add(ind[i]);
                }
                else {
                    res.Add(curr.ToArray());
                    curr.Clear();
                    curr.Add(ind[i]);
                }
            }
            // Once the input is non-empty, curr always holds at least the last index here, so the
            // final group is added.
            if (curr.Count > 0) {
                res.Add(curr.ToArray());
            }
            return res.ToArray();
        }

        /// <summary>
        /// Walks the values in sorted order and starts a new group wherever two neighbours differ
        /// by tol or more. It returns the original indices of each group, and needs at least one
        /// value.
        /// </summary>
        private static int[][] Order(IList<double> vec, double tol) {
            int[] ind = ArrayUtils.Order(vec);
            List<int[]> res = new List<int[]>();
            List<int> curr = new List<int> {ind[0]};
            for (int i = 1; i < ind.Length; i++) {
                if (Math.Abs(vec[ind[i]] - vec[ind[i - 1]]) < tol) {
                    curr.Add(ind[i]);
                }
                else {
                    res.Add(curr.ToArray());
                    curr.Clear();
                    curr.Add(ind[i]);
                }
            }
            if (curr.Count > 0) {
                res.Add(curr.ToArray());
            }
            return res.ToArray();
        }

        /// <summary>
        /// Inverts modification-to-letters into letter-to-modifications, so a modification that
        /// targets three letters appears under all three keys.
        /// </summary>
        private static Dictionary<char, Modification[]> GetInternalVariableModifications(GroupParams param) {
            Dictionary<char, List<Modification>> mods = new Dictionary<char, List<Modification>>();
            foreach (Modification mod in param.GetInternalModifications()) {
                for (int i = 0; i < mod.AaCount; i++) {
                    char c = mod.GetAaAt(i);
                    if (!mods.ContainsKey(c)) {
                        mods.Add(c, new List<Modification>());
                    }
                    mods[c].Add(mod);
                }
            }
            Dictionary<char, Modification[]> res = new Dictionary<char, Modification[]>();
            foreach (KeyValuePair<char, List<Modification>> kvp in mods) {
                res.Add(kvp.Key, kvp.Value.ToArray());
            }
            return res;
        }

        /// <summary>
        /// Groups the N-terminal step modifications by target letter. Modifications flagged
        /// N-terminal are also returned separately as unconditional, so a flagged modification that
        /// has letters appears in both outputs.
        /// </summary>
        private static Dictionary<char, Modification[]> GetNtermStepVariableModifications(GroupParams param, out Modification[] unconditionalMods) {
            // first we need to group these by aaLettter
            List<Modification> mods0 = new List<Modification>();
            Dictionary<char, List<Modification>> mods = new Dictionary<char, List<Modification>>();
            var mods1 = param.GetNtermStepModifications();
            foreach (Modification mod in mods1) {
                if (mod.IsNterminal) {
                    mods0.Add(mod);
                }
                for (int i = 0; i < mod.AaCount; i++) {
                    char c = mod.GetAaAt(i);
                    if (!mods.ContainsKey(c)) {
                        mods.Add(c, new List<Modification>());
                    }
                    mods[c].Add(mod);
                }
            }
            Dictionary<char, Modification[]> res = new Dictionary<char, Modification[]>();
            foreach (KeyValuePair<char, List<Modification>> kvp in mods) {
                res.Add(kvp.Key, kvp.Value.ToArray());
            }
            unconditionalMods = mods0.ToArray();
            return res;
        }

        /// <summary>
        /// Same grouping as the N-terminal version, but for C-terminal step modifications and the
        /// C-terminal flag. The lists are stored as IList without copying them into arrays.
        /// </summary>
        private static Dictionary<char, IList<Modification>> GetCtermStepVariableModifications(GroupParams param, out Modification[] unconditionalMods) {
            // first we need to group these by aaLettter
            List<Modification> mods0 = new List<Modification>();
            Dictionary<char, List<Modification>> mods = new Dictionary<char, List<Modification>>();
            var mods1 = param.GetCtermStepModifications();
            foreach (Modification mod in mods1) {
                if (mod.IsCterminal) {
                    mods0.Add(mod);
                }
                for (int i = 0; i < mod.AaCount; i++) {
                    char c = mod.GetAaAt(i);
                    if (!mods.ContainsKey(c)) {
                        mods.Add(c, new List<Modification>());
                    }
                    mods[c].Add(mod);
                }
            }
            Dictionary<char, IList<Modification>> res = new Dictionary<char, IList<Modification>>();
            foreach (KeyValuePair<char, List<Modification>> kvp in mods) {
                res.Add(kvp.Key, kvp.Value);
            }
            unconditionalMods = mods0.ToArray();
            return res;
        }

        /// <summary>
        /// Looks up each fixed modification by name in Tables.Modifications and maps each of its
        /// target letters to its delta mass. Dictionary.Add throws if two fixed modifications
        /// target the same letter.
        /// </summary>
        private static Dictionary<char, double> GetFixedModificationMasses(DorleRaParams mqpar) {
            Dictionary<char, double> res = new Dictionary<char, double>();
            foreach (string s in mqpar.fixedModifications) {
                Modification mod = Tables.Modifications[s];
                double deltaMass = mod.DeltaMass;
                for (int i = 0; i < mod.AaCount; i++) {
                    res.Add(mod.GetAaAt(i), deltaMass);
                }
            }
            return res;
        }

        /// <summary>
        /// Handles only groups 0, 1 and 2 and throws for any other index, so a multiplicity above
        /// three fails during construction.
        /// </summary>
        private static Dictionary<char, double> GetLabelMasses(int silIndex, GroupParams param) {
            if (silIndex == 0) {
                return GetLabelMasses(param.Labels[0]);
            }
            if (silIndex == 1) {
                return GetLabelMasses(param.Labels[1]);
            }
            if (silIndex == 2) {
                return GetLabelMasses(param.Labels[2]);
            }
            throw new Exception("Never get here.");
        }
        /// <summary>
        /// Maps each label name to its amino acid letter and labeling mass difference. Two labels
        /// on the same letter make Add throw.
        /// </summary>
        private static Dictionary<char, double> GetLabelMasses(IEnumerable<string> labels) {
            Dictionary<char, double> mass1 = new Dictionary<char, double>();
            foreach (string label in labels) {
                AminoAcid aa = LabelModification.GetAminoAcidFromLabel(label);
                double dm = MolUtil.GetLabelingMassDiff(LabelModification.GetLabelByName(label));
                mass1.Add(aa.Letter, dm);
            }
            return mass1;
        }
    }
}

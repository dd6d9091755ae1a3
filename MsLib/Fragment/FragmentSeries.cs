/*
 * Computes theoretical fragment ion m/z values for a peptide sequence, with optional peak
 * annotations. ResidueMasses turns the sequence into one mass per residue plus N- and C-terminal
 * deltas. IonMz sums a prefix or suffix of those masses and applies the offset of the ion type.
 * GetSeries builds one series for the spectrum viewer, and Build lists every ion of several types
 * and charges in one flat array, along with their neutral losses and diagnostic ions. The only
 * shared state is a static residue-mass table and a thread-safe cache of composition masses filled
 * on demand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using MsLib.Annot;
using MsLib.Data.Peptide;

namespace MsLib.Fragment
{
    /// <summary>
    /// Theoretical fragment ions. A residue carries its variable modification, else its fixed one
    /// (from fixedMods, else from fixedMasses by residue); the termini likewise.
    /// </summary>
    public static class FragmentSeries
    {
        internal static readonly double massCo = Molecule.massC + Molecule.massO;
        internal static readonly double massNh3 = Molecule.massN + 3 * Molecule.massH;
        internal static readonly double massH2o = Molecule.massWater;
        /// <summary>
        /// Indexed directly by the residue character code; any character not in
        /// AminoAcids.aminoAcids keeps mass 0.
        /// </summary>
        private static readonly double[] aaMasses = CreateAaMasses();
        /// <summary>
        /// Shared across threads; GetOrAdd may run the factory more than once under contention, but
        /// only one value is stored per composition.
        /// </summary>
        private static readonly ConcurrentDictionary<string, double> compositionMasses = new ConcurrentDictionary<string, double>();

        private static double[] CreateAaMasses()
        {
            // 128 slots cover the ASCII range, so a residue character at 128 or above would index
            // out of range here and in ResidueMasses.
            double[] result = new double[128];
            foreach (AminoAcid aa in AminoAcids.aminoAcids)
            {
                result[aa.Letter] = aa.MonoIsotopicMass;
            }
            return result;
        }

        internal static double CompositionMass(string composition)
        {
            return compositionMasses.GetOrAdd(composition, c => new Molecule(c).MonoIsotopicMass);
        }

        /// <summary>
        /// ushort.MaxValue stands for "no modification", both for a null state and for an
        /// unmodified position.
        /// </summary>
        private static ushort ModAt(PeptideModificationState mods, int i)
        {
            return mods == null ? ushort.MaxValue : mods.GetModificationAt(i);
        }

        /// <summary>
        /// Each residue's mass is its amino acid mass plus one delta. The delta is chosen in this
        /// order: the variable modification, the fixed modification, the fixedMasses entry for that
        /// letter, otherwise 0. Example: with no modifications, fixedMassesAas {'K'} and
        /// fixedMasses {8.0}, "SK" gives r[1] = mass of K + 8.0.
        /// </summary>
        internal static double[] ResidueMasses(string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, double[] fixedMasses,
            char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, out double nterm, out double cterm)
        {
            double[] r = new double[seq.Length];
            for (int i = 0; i < seq.Length; i++)
            {
                ushort v = ModAt(varMods, i), f = ModAt(fixedMods, i);
                // Array.IndexOf returns the first match, so a letter listed twice uses its first
                // mass.
                int k = fixedMassesAas == null ? -1 : Array.IndexOf(fixedMassesAas, seq[i]);
                r[i] = aaMasses[seq[i]] + (v != ushort.MaxValue ? Tables.ModificationList[v].DeltaMass
                           : f != ushort.MaxValue ? Tables.ModificationList[f].DeltaMass : k >= 0 ? fixedMasses[k] : 0);
            }
            // A null modification state makes the ushort? argument null, which TermMass treats the
            // same as "no modification".
            nterm = TermMass(varMods?.NTermModification, fixedMods?.NTermModification, fixedNtermMod);
            cterm = TermMass(varMods?.CTermModification, fixedMods?.CTermModification, fixedCtermMod);
            return r;
        }

        /// <summary>
        /// Uses the same precedence as for residues: variable, then fixed, then the explicit
        /// terminal Modification, otherwise 0.
        /// </summary>
        private static double TermMass(ushort? v, ushort? f, Modification fixedMod)
        {
            if (v.HasValue && v.Value != ushort.MaxValue)
            {
                return Tables.ModificationList[v.Value].DeltaMass;
            }
            if (f.HasValue && f.Value != ushort.MaxValue)
            {
                return Tables.ModificationList[f.Value].DeltaMass;
            }
            return fixedMod == null ? 0 : fixedMod.DeltaMass;
        }

        /// <summary>Singly charged m/z of the ion of the given type with len residues.</summary>
        internal static double IonMz(IonType type, double[] r, double nterm, double cterm, int len)
        {
            // N-terminal types sum the first len residues, and the others sum the last len.
            // Example: n = 5, len = 2 on a C-terminal type reads r[4] and r[3].
            int n = r.Length;
            double s = 0;
            bool nTerminal = type.IsNTerminal;
            for (int i = 0; i < len; i++)
            {
                s += r[nTerminal ? i : n - 1 - i];
            }
            s += Molecule.massProton;
            if (nTerminal)
            {
                s += nterm;
                // The b mass is residues plus proton plus N-terminal delta. The a ion subtracts CO
                // from it, and the c ion adds NH3.
                return type is Annot.Ions.AIon ? s - massCo : type is Annot.Ions.CIon ? s + massNh3 : s;
            }
            // This sum is the y mass (residues, C-terminal delta, water and proton); the x and z
            // types below are offsets from it.
            s += cterm + massH2o;
            if (type is Annot.Ions.XIon)
            {
                return s + massCo - 2 * Molecule.massH;
            }
            if (type is Annot.Ions.ZDotIon)
            {
                return s - massNh3 + Molecule.massH;
            }
            return type is Annot.Ions.ZPrimeIon ? s - massNh3 + 2 * Molecule.massH : s;
        }

        /// <summary>
        /// Series of one ion type for the spectrum viewer, indexed by the number of residues (the
        /// precursor types give one entry). With neutralLoss each ion loses water; the M-X type
        /// gives the precursor after the neutral losses of its variable modifications.
        /// </summary>
        public static double[] GetSeries(IonType type, string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, bool neutralLoss,
            out PeakAnnotation[] annot)
        {
            double nterm, cterm;
            // Only the modification states are applied here; no fixedMasses table or explicit
            // terminal modifications.
            double[] r = ResidueMasses(seq, fixedMods, varMods, null, null, null, null, out nterm, out cterm);
            int n = seq.Length;
            // A type that is neither N- nor C-terminal is handled as a precursor type and yields a
            // single parent-based result.
            if (!type.IsNTerminal && !type.IsCTerminal)
            {
                // A full-length y ion already has the C terminus, water and proton, so adding the
                // N-terminal delta gives the singly charged precursor.
                PeakAnnotation parent = new MsmsPeakAnnotation(IonType.Parent, n, 1, IonMz(IonType.Y, r, nterm, cterm, n) + nterm);
                if (type is Annot.Ions.PXIon)
                {
                    // Without neutralLoss, the M-X type yields nothing: both the return value and
                    // annot are null.
                    if (!neutralLoss)
                    {
                        annot = null;
                        return null;
                    }
                    List<PeakAnnotation> l = new List<PeakAnnotation>();
                    // One entry is made for every neutral loss of every variable modification,
                    // each annotated with the residue that carries it.
                    for (int i = 0; i < n; i++)
                    {
                        foreach (NeutralLoss loss in NeutralLosses(varMods, seq, i))
                        {
                            l.Add(new LossPeakAnnotation(parent, new NeutralLossLib(loss.Composition, seq[i].ToString())));
                        }
                    }
                    annot = l.ToArray();
                    return annot.Select(a => a.Mz).ToArray();
                }
                annot = new[] {neutralLoss ? new LossPeakAnnotation(parent, new NeutralLossLib("H2O", "")) : parent};
                return new[] {annot[0].Mz};
            }
            annot = new PeakAnnotation[n];
            double[] result = new double[n];
            // No ion has zero residues, so slot 0 is NaN. The loop fills lengths 1..n-1, and the
            // array has no slot for length n.
            result[0] = double.NaN;
            for (int len = 1; len < n; len++)
            {
                PeakAnnotation a = new MsmsPeakAnnotation(type, len, 1, IonMz(type, r, nterm, cterm, len));
                // The water loss is applied to every ion, whatever residues it contains.
                annot[len] = neutralLoss ? new LossPeakAnnotation(a, new NeutralLossLib("H2O", "")) : a;
                result[len] = annot[len].Mz;
            }
            return result;
        }

        public static double[] GetXSeries(string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, out PeakAnnotation[] annot)
        {
            return GetSeries(IonType.X, seq, fixedMods, varMods, false, out annot);
        }

        /// <summary>
        /// Same as GetXSeries, but every x ion is reported after the loss of water.
        /// </summary>
        public static double[] GetNeutralLossXSeries(string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, out PeakAnnotation[] annot)
        {
            return GetSeries(IonType.X, seq, fixedMods, varMods, true, out annot);
        }

        public static double[] GetZDotSeries(string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, out PeakAnnotation[] annot)
        {
            return GetSeries(IonType.ZDot, seq, fixedMods, varMods, false, out annot);
        }

        public static double[] GetZPrimeSeries(string seq, PeptideModificationState fixedMods, PeptideModificationState varMods, out PeakAnnotation[] annot)
        {
            return GetSeries(IonType.ZPrime, seq, fixedMods, varMods, false, out annot);
        }

        /// <summary>
        /// Returns the first site of the variable modification whose residue matches seq[i]. It
        /// returns null when the position is unmodified or no site matches.
        /// </summary>
        private static ModificationSite SiteAt(PeptideModificationState varMods, string seq, int i)
        {
            ushort m = ModAt(varMods, i);
            return m == ushort.MaxValue ? null : Tables.ModificationList[m].Sites.FirstOrDefault(s => s.Aa == seq[i]);
        }

        private static IEnumerable<NeutralLoss> NeutralLosses(PeptideModificationState varMods, string seq, int i)
        {
            ModificationSite site = SiteAt(varMods, seq, i);
            return site?.neutralloss_collection ?? Enumerable.Empty<NeutralLoss>();
        }

        /// <summary>
        /// Theoretical ions of the given series with charges 1..maxCharge; losses of water (S, T, E,
        /// D), ammonia (R, K, Q, N) and of variable modifications follow the ion they come from and
        /// depend on it when dependentLosses. Diagnostic ions of the variable modifications last.
        /// </summary>
        internal static double[] Build(IonType[] types, int maxCharge, string seq, PeptideModificationState fixedMods, PeptideModificationState varMods,
            bool includeNeutralLoss, bool secondLoss, bool includeWater, bool includeAmmonia, bool dependentLosses, bool diagnostic,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool annotate,
            out PeakAnnotation[] annotation, out int[] dependent)
        {
            double nterm, cterm;
            double[] r = ResidueMasses(seq, fixedMods, varMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, out nterm, out cterm);
            int n = seq.Length;
            // Holds the mass of the first listed neutral loss of each residue's variable
            // modification; it stays 0 when includeNeutralLoss is off or there is no loss.
            double[] modLoss = new double[n];
            if (includeNeutralLoss)
            {
                for (int i = 0; i < n; i++)
                {
                    NeutralLoss loss = NeutralLosses(varMods, seq, i).FirstOrDefault();
                    modLoss[i] = loss == null ? 0 : CompositionMass(loss.Composition);
                }
            }
            List<double> masses = new List<double>();
            List<PeakAnnotation> annots = annotate ? new List<PeakAnnotation>() : null;
            List<int> deps = new List<int>();
            // Output order is type, then charge, then length. Each ion is followed directly by its
            // own losses, so dependency indices always point backwards.
            foreach (IonType type in types)
            {
                for (int z = 1; z <= maxCharge; z++)
                {
                    for (int len = 1; len < n; len++)
                    {
                        double m1 = IonMz(type, r, nterm, cterm, len);
                        // Records the index of the base ion so that its losses can refer to it
                        // through deps.
                        int parent = masses.Count;
                        MsmsPeakAnnotation pa = null;
                        // m1 already carries one proton, so charge z adds z-1 more before
                        // dividing. Example: m1 = 1001.0 and z = 2 give (1001.0 + 1.00728) / 2 ≈
                        // 501.0.
                        masses.Add((m1 + (z - 1) * Molecule.massProton) / z);
                        deps.Add(-1);
                        if (annotate)
                        {
                            pa = new MsmsPeakAnnotation(type, len, z, masses[parent]);
                            annots.Add(pa);
                        }
                        // A C-terminal ion covers the last len residues. Example: n = 6, len = 2
                        // gives from = 4, so the fragment is seq[4..5].
                        int from = type.IsNTerminal ? 0 : n - len;
                        string frag = seq.Substring(from, len);
                        // The loss mass is divided by z to shift the m/z. Each loss records its
                        // base ion as dependency only when dependentLosses is set, otherwise -1.
                        Action<double, string, string> addLoss = (loss, formula, by) =>
                        {
                            masses.Add(masses[parent] - loss / z);
                            deps.Add(dependentLosses ? parent : -1);
                            if (annotate)
                            {
                                annots.Add(new LossPeakAnnotation(pa, new NeutralLossLib(formula, by)));
                            }
                        };
                        // A single water loss is added if the fragment has any of S, T, E or D,
                        // however many there are.
                        if (includeWater && frag.IndexOfAny(new[] {'S', 'T', 'E', 'D'}) >= 0)
                        {
                            addLoss(massH2o, "H2O", "");
                        }
                        if (includeAmmonia && frag.IndexOfAny(new[] {'R', 'K', 'Q', 'N'}) >= 0)
                        {
                            addLoss(massNh3, "NH3", "");
                        }
                        // Only the first residue with a modification loss contributes. The second
                        // loss doubles that residue's loss mass and needs at least two such
                        // residues in the fragment.
                        int[] lossSites = Enumerable.Range(from, len).Where(i => modLoss[i] > 0).ToArray();
                        if (lossSites.Length > 0)
                        {
                            int i0 = lossSites[0];
                            string formula = NeutralLosses(varMods, seq, i0).First().Composition;
                            addLoss(modLoss[i0], formula, seq[i0].ToString());
                            if (secondLoss && lossSites.Length > 1)
                            {
                                addLoss(2 * modLoss[i0], formula, seq[i0].ToString());
                                if (annotate)
                                {
                                    // Replaces the double-loss annotation with a loss wrapped
                                    // around the single-loss annotation, so it reads as two
                                    // stacked losses. Its deps entry still points at the base ion.
                                    annots[annots.Count - 1] = new LossPeakAnnotation(annots[annots.Count - 2], new NeutralLossLib(formula, seq[i0].ToString()));
                                }
                            }
                        }
                    }
                }
            }
            if (diagnostic)
            {
                HashSet<string> done = new HashSet<string>();
                for (int i = 0; i < n; i++)
                {
                    ModificationSite site = SiteAt(varMods, seq, i);
                    // The key joins the modification index and the residue letter, so each
                    // modification-residue pair contributes its diagnostic peaks only once.
                    if (site?.diagnostic_collection == null || !done.Add(varMods.GetModificationAt(i) + seq.Substring(i, 1)))
                    {
                        continue;
                    }
                    foreach (DiagnosticPeak d in site.diagnostic_collection)
                    {
                        // Diagnostic ions are singly charged (mass plus one proton) and have no
                        // dependency.
                        masses.Add(d.Mass + Molecule.massProton);
                        deps.Add(-1);
                        if (annotate)
                        {
                            annots.Add(new DiagnosticPeakAnnotation(seq[i], varMods.GetModificationAt(i), masses[masses.Count - 1]));
                        }
                    }
                }
            }
            // annotation is null when annotate is false; dependent always has one entry per mass.
            annotation = annots?.ToArray();
            dependent = deps.ToArray();
            return masses.ToArray();
        }
    }
}

/*
 * Annotates the peaks of one MS/MS spectrum for a peptide hit. It generates theoretical fragment
 * annotations and keeps those whose m/z matches an observed mass within the tolerance. Run first
 * adds immonium and side-chain ions straight to a candidate set, then seeds a worklist with
 * parent, a, b, c, x, y and PX ion series. GeneralEnumeration drains that worklist: each item may
 * be dropped as unstable, promoted to a candidate, or expanded into internal fragments and
 * neutral-loss variants, which go back on the worklist only when observed. PriorityEnumeration
 * then scores each candidate by ion kind and losses and moves it into Results. All steps share the
 * candidate set, the worklist, a list of already-enqueued annotation strings and the current-item
 * fields, so Run's steps must keep their order, and Clear resets that state for reuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Annot.Ions;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Util;

namespace ObdaLio.Viewer.Msms
{
    internal class WorkingMemory
    {
        /// <summary>
        /// Observed peak m/z values; InSpectrum compares every theoretical m/z against each entry
        /// with Tolerance, and an empty or null list makes every match fail.
        /// </summary>
        private readonly IList<double> observedMasses;
        private MsmsMassAnalyzerEnum MassAnalyzerType { get; set; }
        private FragmentationTypeEnum FragmentationType { get; set; }
        internal PeptideHit Peptide { get; private set; }
        /// <summary>
        /// Used only by CheckNeutralLoss to count residue occurrences; all other sequence work
        /// reads Peptide.Sequence.
        /// </summary>
        private string PeptideSequence { get; set; }
        private Tolerance Tolerance { get; set; }

        /// <summary>
        /// Annotations whose m/z matched the spectrum during the rule steps and GeneralEnumeration,
        /// waiting to be scored; PriorityEnumeration drains it.
        /// </summary>
        private HashSet<PeakAnnotation> candidates;
        private HashSet<PeakAnnotation> results;
        /// <summary>
        /// Worklist item currently being expanded by GeneralEnumeration; FragmentSequence is
        /// derived from it.
        /// </summary>
        private PeakAnnotation annotation;
        /// <summary>
        /// The candidate being scored in PriorityEnumeration; GetNextCandidate removes the previous
        /// one from Candidates before picking the next.
        /// </summary>
        private PeakAnnotation Candidate { get; set; }
        /// <summary>
        /// Worklist of theoretical annotations still to be expanded; series ions enter without an
        /// m/z check, while losses and internal fragments enter only when observed.
        /// </summary>
        private List<PeakAnnotation> series;
        /// <summary>
        /// String form of every annotation ever added to the worklist. Entries stay even after
        /// removal, so an annotation with the same text is never enqueued twice, which keeps the
        /// loss expansion from looping on itself.
        /// </summary>
        private readonly List<string> queue = new List<string>();

        /// <summary>
        /// Rule switches: Run sets sidechain and immonium from the mass analyzer, neutralloss and
        /// internalfragment are set per worklist item, and unstable marks an item dropped by the
        /// a1/a2/b1 checks.
        /// </summary>
        internal bool sidechain;
        internal bool immonium;
        internal bool candidate;
        internal bool unstable;
        internal bool neutralloss;
        internal bool internalfragment;

        /// <summary>
        /// Cache for FragmentSequence; GetNextAnnotation resets it to null whenever a new worklist
        /// item is taken.
        /// </summary>
        private string fragmentSequence;

        /// <summary>
        /// peptideSequence is stored separately from hit.Sequence and only feeds the residue counts
        /// in CheckNeutralLoss; nothing is computed until Run.
        /// </summary>
        internal WorkingMemory(PeptideHit hit, IList<double> observedMasses, MsmsMassAnalyzerEnum massanalyzer, FragmentationTypeEnum fragmentation, string peptideSequence, Tolerance tolerance)
        {
            Peptide = hit;
            this.observedMasses = observedMasses;
            PeptideSequence = peptideSequence;
            Tolerance = tolerance;
            MassAnalyzerType = massanalyzer;
            FragmentationType = fragmentation;
        }

        internal HashSet<PeakAnnotation> Results
        {
            // Created on first access, so Results is never null even before Run; the setter can
            // replace it, including with null, which the next get turns back into an empty set.
            get { return results ?? (results = new HashSet<PeakAnnotation>()); }
            set { results = value; }
        }

        private HashSet<PeakAnnotation> Candidates
        {
            get { return candidates ?? (candidates = new HashSet<PeakAnnotation>()); }
        }

        private List<PeakAnnotation> Series
        {
            // Clear sets the list to null, and this getter rebuilds an empty one on next use.
            get { return series ?? (series = new List<PeakAnnotation>()); }
            set { series = value; }
        }

        private string FragmentSequence
        {
            get
            {
                // Computed once per worklist item from the current annotation against the full
                // peptide sequence; stays null while no annotation is current.
                if (fragmentSequence == null && annotation != null)
                {
                    fragmentSequence = annotation.GetSequence(Peptide.Sequence);
                }
                return fragmentSequence;
            }
        }

        /// <summary>
        /// Resets the candidate set, worklist, result set, enqueued-string list and current
        /// annotation so Run can start over; Candidate and the rule flags other than unstable keep
        /// their values, and Run resets immonium and sidechain itself.
        /// </summary>
        internal void Clear()
        {
            Candidates.Clear();
            Series.Clear();
            Results.Clear();
            this.annotation = null;
            Series = null;
            queue.Clear();
            unstable = false;
        }

        private AminoAcid GetLastAminoAcid()
        {
            // Needs a non-empty sequence, since an empty one has no last index. The residue found
            // here is the one lost from y and parent ions.
            var chars = Peptide.Sequence.ToCharArray();
            var c = chars[chars.Length - 1];
            return AminoAcids.FromLetter(c);
        }

        private void RemoveAnnotation(PeakAnnotation pa)
        {
            // Null is ignored. Dropping the current annotation also nulls the field, so the next
            // GetNextAnnotation removes nothing before taking the list head; the annotation's text
            // stays in queue, so it cannot be enqueued again.
            if (pa != null)
            {
                Candidates.Remove(pa);
                Series.Remove(pa);
                this.annotation = null;
            }
        }

        private void AddToCandidates(PeakAnnotation pa)
        {
            // Only annotations whose m/z matches an observed peak become candidates, so with no
            // observed masses nothing is ever scored.
            if (pa != null && InSpectrum(pa)) 
                Candidates.Add(pa);
        }

        private void AddToSeries(PeakAnnotation pa)
        {
            // Default path with the m/z check; internal fragments, loss peaks and the extra c ion
            // use it, while ion series from GetSeries bypass the check.
            AddToSeries(pa, true);
        }

        private void AddToSeries(PeakAnnotation pa, bool checkMz)
        {
            // Guards in order: skipped if null, already a candidate, already enqueued at any time
            // (compared by ToString text), or, when checkMz is set, not observed; otherwise
            // appended and its text recorded.
            if (pa == null) return;
            if (Candidates.Contains(pa)) return;
            if (queue.Contains(pa+"")) return;
            if (checkMz && !InSpectrum(pa)) return;
            Series.Add(pa);
            queue.Add(pa+"");
        }

        private void AddToResult(PeakAnnotation pa)
        {
            // Same m/z filter as AddToCandidates; being a set, Results keeps one entry for
            // repeated adds of an equal annotation.
            if (pa != null && InSpectrum(pa))
                Results.Add(pa);
        }

        private static PeakAnnotation ChangeCharge(PeakAnnotation pa, int charge)
        {
            // Returns a clone in every non-null case. When the charge differs, Mz is recomputed
            // from the neutral mass with Molecule.ConvertToMz and the saved mass is written back;
            // with an equal charge the clone is returned unchanged, which is the only case
            // GeneralEnumeration calls it with.
            if (pa == null) return null;
            var m = pa.Mass;
            var clone = (PeakAnnotation) pa.Clone();
            if (pa.Charge != charge)
            {
                clone.Mz = Molecule.ConvertToMz(m, charge);
                clone.Charge = charge;
                clone.Mass = m;
            }
            return clone;
        }

        private static int NeutralLossCountOf(PeakAnnotation pa, IList<string> losses)
        {
            // Counts the losses of a loss annotation whose formula is in the list; any other
            // annotation type counts 0. PriorityEnumeration uses it for the water, ammonia and CO
            // losses.
            var count = 0;
            if (pa is LossPeakAnnotation)
            {
                var lpa = (LossPeakAnnotation)pa;
                foreach (var loss in lpa.NeutralLosses)
                {
                    if (losses.Contains(loss.Formula))
                        count++;
                }
            }
            return count;
        }

        private static int NeutralLossCountExceptFor(PeakAnnotation pa, IList<string> losses)
        {
            // Mirror of NeutralLossCountOf, counting formulas not in the list: a loss annotation
            // with H2O and CH2S gives 1 here and 1 there.
            var count = 0;
            if (pa is LossPeakAnnotation)
            {
                var lpa = (LossPeakAnnotation)pa;
                foreach (var loss in lpa.NeutralLosses)
                {
                    if (!losses.Contains(loss.Formula))
                        count++;
                }
            }
            return count;
        }

        private PeakAnnotation GetNextAnnotation()
        {
            // Drops the item just processed (a no-op while annotation is null), then takes the
            // list head and resets the per-item cache and flags. If the list is now empty, the
            // previous annotation is returned unchanged.
            Series.Remove(annotation);
            if (Series.Count > 0)
            {
                this.annotation = Series.First();
                fragmentSequence = null;
                neutralloss = false;
                internalfragment = false;
            }
            return this.annotation;
        }

        private PeakAnnotation GetNextCandidate()
        {
            // The previous Candidate is removed only here, so the current one stays in Candidates
            // while it is scored; First on a HashSet follows no defined order.
            if (Candidate != null)
            {
                Candidates.Remove(Candidate);
            }
            if (Candidates.Count > 0) 
            {
                Candidate = Candidates.First();
            }
            return Candidate;
        }

        private PeakAnnotation GetPeakAnnotation(IonType iontype, int index, bool loss)
        {
            PeakAnnotation[] pas;
            // Builds the whole ion series for the full peptide and its modifications on each call,
            // then picks one element; an index past the end gives null. The loss flag selects the
            // neutral-loss variant.
            IonType.GetSeries(iontype, Peptide.Sequence, Peptide.FixMods, Peptide.VarMods, loss, out pas);
            return index >= pas.Length ? null : pas[index];
        }

        private void GetSeries(string sequence, IonType iontype, bool neutralLoss)
        {
            PeakAnnotation[] pas;
            // Plain series first, then the loss variant when requested. Both are enqueued with
            // checkMz false, so every theoretical series ion is expanded even if unobserved, and
            // null slots in the returned array are skipped.
            IonType.GetSeries(iontype, sequence, Peptide.FixMods, Peptide.VarMods, false, out pas);
            if (pas != null)
            {
                foreach (var pa in pas.Where(x => x != null))
                {
                    AddToSeries(pa, false);    
                }
            }
            if (neutralLoss)
            {
                IonType.GetSeries(iontype, sequence, Peptide.FixMods, Peptide.VarMods, true, out pas);
                if (pas != null)
                {
                    foreach (var pa in pas.Where(x => x != null))
                    {
                        AddToSeries(pa, false);
                    }
                }
            }
        }

        private void GetSeries(IonType iontype, bool neutralLoss)
        {
            GetSeries(Peptide.Sequence, iontype, neutralLoss);
        }

        private void GetInternalFragments(string sequence)
        {
            // Builds internal fragments from the current annotation's sequence: suffixes for an
            // N-terminal fragment and prefixes for a C-terminal one, always shorter than the
            // fragment. A fragment flagged both ways gets both sets.
            int p, endOffset;
            double mass;
            AminoAcid[] aas;
            Modification[] mods;
            int i, j;
            bool modified;
            if (annotation.IsNTerminal)
            {
                // Example: fragment "PEPT" gives p = 3, 2, 1 with endOffset 0, 1, 2, so residues
                // start at j + 1 = 1, 2, 3, giving "EPT", "PT" and "T". The same index j + 1
                // selects both the residue and its modification.
                for (p = sequence.Length - 1; p > 0; p--)
                {
                    endOffset = sequence.Length - 1 - p;
                    // Every internal fragment starts from this b-ion style base mass, then adds
                    // residue masses and the delta of any fixed and variable modification;
                    // ConvertToMass is applied at charge 1 before the annotation is built.
                    mass = Molecule.massH + Molecule.massProton + AminoAcids.bIonMassOffset;
                    aas = new AminoAcid[p];
                    mods = new Modification[p];
                    i = 0;
                    modified = false;
                    for (j = endOffset; i < p; j++, i++)
                    {
                        aas[i] = AminoAcids.FromLetter(sequence[j + 1]);
                        mass += aas[i].MonoIsotopicMass;
                        if (Peptide.FixMods.GetModificationAt(j + 1) != ushort.MaxValue)
                        {
                            mods[i] = Tables.ModificationList[Peptide.FixMods.GetModificationAt(j + 1)];
                            mass += mods[i].DeltaMass;
                            modified = true;
                        }
                        if (Peptide.VarMods.GetModificationAt(j + 1) != ushort.MaxValue)
                        {
                            mods[i] = Tables.ModificationList[Peptide.VarMods.GetModificationAt(j + 1)];
                            mass += mods[i].DeltaMass;
                            modified = true;
                        }
                    }
                    mass = Molecule.ConvertToMass(mass, 1);
                    AddToSeries(new InternalPeakAnnotation(aas, mods, modified, mass));
                }
            }
            if (annotation.IsCTerminal)
            {
                // Example: a 10-residue peptide with fragment "TIDE" gives endOffset 6 and
                // prefixes "T", "TI" and "TID", whose modifications are read at peptide positions
                // 6, 7 and 8.
                for (p = 1; p <= sequence.Length - 1; p++)
                {
                    endOffset = Peptide.Sequence.Length - sequence.Length;
                    mass = Molecule.massH + Molecule.massProton + AminoAcids.bIonMassOffset;
                    aas = new AminoAcid[p];
                    mods = new Modification[p];
                    i = 0;
                    modified = false;
                    for (j = 0; i < p; j++, i++)
                    {
                        aas[i] = AminoAcids.FromLetter(sequence[j]);
                        mass += aas[i].MonoIsotopicMass;
                        if (Peptide.FixMods.GetModificationAt(endOffset + j) != ushort.MaxValue)
                        {
                            mods[i] = Tables.ModificationList[Peptide.FixMods.GetModificationAt(endOffset + j)];
                            mass += mods[i].DeltaMass;
                            modified = true;
                        }
                        if (Peptide.VarMods.GetModificationAt(endOffset + j) != ushort.MaxValue)
                        {
                            mods[i] = Tables.ModificationList[Peptide.VarMods.GetModificationAt(endOffset + j)];
                            mass += mods[i].DeltaMass;
                            modified = true;
                        }
                    }
                    mass = Molecule.ConvertToMass(mass, 1);
                    // As in the N-terminal branch, the fragment is enqueued only if its m/z is
                    // observed.
                    AddToSeries(new InternalPeakAnnotation(aas, mods, modified, mass));
                }
            }
        }

        private static PeakAnnotation CreateImmoniumAnnotation(string immoniumIon)
        {
            // Immonium ions are looked up by name and always created at charge 1.
            return new ImmoniumPeakAnnotation(ImmoniumIon.FindImmoniumIon(immoniumIon), 1);
        }

        private static PeakAnnotation CreateSidechainAnnotation(string formula)
        {
            SideChain sideChain = null;
            // Linear search of the configured side chains by exact formula; the first match wins,
            // and a formula that is not configured throws, which aborts Run.
            foreach (var s in AnnotationConfig.GetSideChainArray())
            {
                if (s.Formula.Equals(formula))
                {
                    sideChain = s;
                    break;
                }
            }
            if (sideChain == null)
            {
                throw new Exception("Could not find Side Chain " + formula);
            }
            var ann = new SideChainPeakAnnotation(sideChain, 1);
            return ann;
        }

        /// <summary>
        /// Rejects a loss of the second level or deeper when it is taken from a residue more often
        /// than that residue appears in the peptide; single losses always pass.
        /// </summary>
        private bool CheckNeutralLoss(PeakAnnotation a)
        {
            // Only multi-level loss annotations are examined. By must parse as one character, so
            // origins such as "phS", "M(Ox)" or "C-term" are never rejected here. Example: a loss
            // with Count 2 from By 'D' on a peptide containing one D is rejected.
            if ((a is LossPeakAnnotation) && a.NeutralLossLevel > 1)
            {
                var loss = a as LossPeakAnnotation;
                foreach (var losss in loss.NeutralLosses)
                {
                    char c;
                    if (char.TryParse(losss.By, out c))
                        if (losss.Count > PeptideSequence.OccurenceCount(c))
                            return false;
                }
            }
            return true;
        }

        private IList<string> ModificationAtAa(char aa, PeakAnnotation pa)
        {
            // Returns the names of the modifications carried by residue aa inside the fragment
            // described by pa, or null when there are none; the modification states are rebuilt in
            // fragment coordinates so that index i matches seq[i].
            var seq = pa.GetSequence(Peptide.Sequence);

            if (string.IsNullOrEmpty(seq) && !seq.Contains(aa.ToString(CultureInfo.InvariantCulture))) return null;
            while (pa is LossPeakAnnotation) pa = ((LossPeakAnnotation)pa).Parent;
            PeptideModificationState varMods = new PeptideModificationState(seq.Length), fixedMods = new PeptideModificationState(seq.Length);

            if (pa is MsmsPeakAnnotation)
            {
                var ind = pa.Index;
                // A parent ion spans the whole peptide, so the full modification arrays are used
                // as they are.
                if (pa.IonType is ParentIon)
                {
                    varMods.Modifications = Peptide.VarMods.Modifications;
                    fixedMods.Modifications = Peptide.FixMods.Modifications;
                }
                else if (pa.IsCTerminal)
                {
                    // C-terminal ions take the last ind positions: an ion with Index 3 of a
                    // 10-residue peptide copies peptide positions 7, 8 and 9 into 0, 1 and 2.
                    for (int i = 0; i < ind; i++)
                    {
                        varMods.Modifications[i] = Peptide.VarMods.Modifications[i + Peptide.Sequence.Length - ind];
                        fixedMods.Modifications[i] = Peptide.FixMods.Modifications[i + Peptide.Sequence.Length - ind];
                    }
                }
                else
                {
                    for (int i = 0; i < ind; i++)
                    {
                        // N-terminal ions take the first ind positions unchanged.
                        varMods.Modifications[i] = Peptide.VarMods.Modifications[i];
                        fixedMods.Modifications[i] = Peptide.FixMods.Modifications[i];
                    }
                }
            }
            if (pa is InternalPeakAnnotation)
            {
                // The internal sequence is located by its first occurrence in the peptide, so a
                // repeated stretch always maps to the modifications of its leftmost copy.
                var ind = Peptide.Sequence.IndexOf(seq, StringComparison.InvariantCulture);
                for (int i = 0; i < seq.Length; i++)
                {
                    varMods.Modifications[i] = Peptide.VarMods.Modifications[i + ind];
                    fixedMods.Modifications[i] = Peptide.FixMods.Modifications[i + ind];
                }
            }
            return ModificationAtAa(aa, seq, varMods, fixedMods);
        }

        private IList<string> ModificationAtAa(char aa)
        {
            // Whole-peptide form, used by the immonium rules.
            return ModificationAtAa(aa, Peptide.Sequence, Peptide.VarMods, Peptide.FixMods);
        }

        private bool ContainsModificationAtAa(char aa, PeakAnnotation pa, string modification)
        {
            // True only when a modification's text equals the given name exactly, e.g. "Oxidation
            // (M)"; a null lookup counts as absent.
            var mods = ModificationAtAa(aa, pa);
            return mods != null && mods.Contains(modification);
        }

        private bool ContainsModificationAtAa(char aa, string modification)
        {
            var mods = ModificationAtAa(aa);
            return mods != null && mods.Contains(modification);
        }

        private bool HasModification(PeakAnnotation pa)
        {
            // The a1 stability check keeps an a1 only when this reports a variable modification on
            // it.
            return pa.ContainsModification(Peptide.VarMods);
        }

        private static IList<string> ModificationAtAa(char aa, string sequence, PeptideModificationState varMods, PeptideModificationState fixMods)
        {
            var ret = new List<string>();
            // For each position holding aa, the variable and then the fixed modification id is
            // collected (ushort.MaxValue meaning none) and turned into names through the
            // modification table. An empty result becomes null, so callers test for null to mean
            // that no residue aa is modified, which also holds when aa does not occur.
            var indizi = sequence.ToCharArray().IndicesOf(aa);
            foreach (var i in indizi)
            {
                var oneaa = new List<ushort>();
                if (varMods.GetModificationAt(i) != ushort.MaxValue)
                {
                    oneaa.Add(varMods.GetModificationAt(i));
                }
                if (fixMods.GetModificationAt(i) != ushort.MaxValue)
                {
                    oneaa.Add(fixMods.GetModificationAt(i));
                }
                ret.AddRange(Tables.ToModifications(oneaa).Select(x => x + ""));
            }
            if (ret.Count == 0) ret = null;
            return ret;
        }

        private LossPeakAnnotation GetNewLossPeakAnnotation(PeakAnnotation a, string formula, string parent)
        {
            // Wraps the annotation with a loss named by formula and origin; a null return
            // (rejected by CheckNeutralLoss) is ignored by AddToSeries.
            var lossannotation = new LossPeakAnnotation(a, new NeutralLossLib(formula, parent));
            if (!CheckNeutralLoss(lossannotation)) return null;
            return lossannotation;
        }

        private LossPeakAnnotation GetNewLossPeakAnnotation(PeakAnnotation a, AminoAcid aa)
        {
            // Residue-loss variant, used for the C-terminal residue of y and parent ions.
            var lossannotation = new LossPeakAnnotation(a, new NeutralLossLib(aa));
            if (!CheckNeutralLoss(lossannotation)) return null;
            return lossannotation;
        }

        private static int GetLossCount(PeakAnnotation pa)
        {
            // Number of losses already applied: the loss count of a loss annotation, 1 for a
            // series ion built with a loss, and 0 otherwise or for null. The loss rules stop
            // expanding at 3.
            if (pa != null)
            {
                if (pa is LossPeakAnnotation)
                {
                    return ((LossPeakAnnotation) pa).NeutralLossCount;
                }
                if (pa.NeutralLossLevel > 0)
                {
                    return 1;
                }
            }
            return 0;
        }

        private bool InSpectrum(PeakAnnotation pa)
        {
            return InSpectrum(pa.Mz);
        }

        private bool InSpectrum(double mz)
        {
            // Linear scan over all observed masses per query; with no masses, every annotation is
            // unobserved.
            if (observedMasses == null || observedMasses.Count == 0) return false;
            foreach (var obs in observedMasses)
            {
                if (Tolerance.Matches(mz, obs))
                {
                    return true;
                }
            }
            return false;
        }

        internal void Run()
        {
            // Only the ion-trap analyzer enables immonium and side-chain candidates; any other
            // type leaves those rules inactive.
            if (MassAnalyzerType == MsmsMassAnalyzerEnum.Itms)
            {
                immonium = true;
                sidechain = true;
            }
            else
            {
                immonium = false;
                sidechain = false;
            }
            // The rule steps fill Candidates and the worklist, GeneralEnumeration turns the
            // worklist into more candidates, and PriorityEnumeration drains Candidates into
            // Results. Earlier state is not reset here; Clear does that.
            ApplyImmoniumRules();
            ApplySidechainRules();

            #region ions series
            ApplySeriesRules();
            GeneralEnumeration();
            PriorityEnumeration();
        }

        private void PriorityEnumeration()
        {
            while (Candidates.Count > 0)
            {
                Candidate = GetNextCandidate();
                // Scores add up from zero: b and y get 100, parent 99, a and c 98, immonium 97,
                // scramble 96 plus 20, and internal 80 if its sequence starts with P, else 70.
                Candidate.Score = 0;
                if (Candidate == null) continue;
                // Set Ion Score
                if (Candidate.IonType != null && Candidate.IonType.Equals(IonType.B)) Candidate.Score += 100;
                if (Candidate.IonType != null && Candidate.IonType.Equals(IonType.Y)) Candidate.Score += 100;
                if (Candidate.IonType != null && Candidate.IonType.Equals(IonType.Parent)) Candidate.Score += 99;
                if (Candidate.IonType != null && Candidate.IonType.Equals(IonType.A)) Candidate.Score += 98;
                if (Candidate.IonType != null && Candidate.IonType.Equals(IonType.C)) Candidate.Score += 98;
                if (Candidate is ImmoniumPeakAnnotation) Candidate.Score += 97;
                if (Candidate is ScramblePeakAnnotation) Candidate.Score += 96;
                if (Candidate is InternalPeakAnnotation && Candidate.GetSequence(Peptide.Sequence).StartsWith("P")) Candidate.Score += 80; // InternalProline
                if (Candidate is InternalPeakAnnotation && !Candidate.GetSequence(Peptide.Sequence).StartsWith("P")) Candidate.Score += 70; // Internal
                if (Candidate is ScramblePeakAnnotation) Candidate.Score += 20; 
                if (Candidate is LossPeakAnnotation)
                {
                    // Each water, ammonia or CO loss costs 5 points and every other loss costs 30,
                    // so one H2O plus one CH2S loss subtracts 35.
                    Candidate.Score -= 5 * NeutralLossCountOf(Candidate, new[] { "H2O", "NH3", "CO" });
                    Candidate.Score -= 30 * NeutralLossCountExceptFor(Candidate, new[] { "H2O", "NH3", "CO" });
                }

                // If not already in results add it
                if (Candidates.Count > 0 && Candidate != null)
                {
                    AddToResult(Candidate);
                }
            }
        }

        private void GeneralEnumeration()
        {
            // Runs until the worklist is empty. Losses and internal fragments pushed during a pass
            // are handled in later passes, and the enqueued-text list plus the three-loss cap
            // bound the growth.
            while (Series.Count > 0)
            {
                this.annotation = GetNextAnnotation();
                // An a1 is dropped unless it carries a variable modification.
                if (annotation != null && annotation.ToString().Equals("a1"))
                {
                    if (!HasModification(annotation)) unstable = true;
                }
                // An a2 is dropped when the second residue is Q or N, or when a C in it carries
                // Carbamidomethyl.
                if (annotation != null && annotation.ToString().Equals("a2"))
                {
                    if ((Peptide.Sequence[1] == 'Q' || Peptide.Sequence[1] == 'N') || ContainsModificationAtAa('C', annotation, "Carbamidomethyl (C)")) unstable = true;
                }
                // A b1 is dropped unless the peptide starts with R, H or K, or an M, S or A in the
                // b1 carries Acetylation.
                if (annotation != null && annotation.ToString().Equals("b1"))
                {
                    if (!Peptide.Sequence.StartsWith("R") && !Peptide.Sequence.StartsWith("H") && !Peptide.Sequence.StartsWith("K") &&
                        !ContainsModificationAtAa('M', annotation, "Acetylation") && !ContainsModificationAtAa('S', annotation, "Acetylation") && !ContainsModificationAtAa('A', annotation, "Acetylation")) unstable = true;
                } 
                // Unstable items are removed from the worklist and candidates and then skipped, so
                // they spawn no losses or internal fragments.
                if (unstable && annotation != null)
                {
                    RemoveAnnotation(annotation);
                    unstable = false;
                    continue;
                }

                // An item becomes a candidate only at its own charge, only for charges 1 to 5, and
                // only if the peptide charge is at least that high: a 2+ ion of a 3+ peptide is
                // added, but a 4+ ion of a 3+ peptide is not.
                for (var j = 1; j <= 5; j++)
                {
                    if (annotation != null && annotation.Charge == j && Peptide.Charge >= j) 
                    {
                        AddToCandidates(j == 1 ? annotation : ChangeCharge(annotation, j));
                    }
                }

                // Only observed items with fewer than 3 losses get residue and terminal losses;
                // the phospho losses and the immonium K loss below test the loss count or type
                // instead.
                if (annotation != null && InSpectrum(annotation) && GetLossCount(annotation) < 3)
                {
                    neutralloss = true;
                }
                else
                {
                    neutralloss = false;
                }

                // Only MsmsPeakAnnotation items spawn internal fragments.
                if (annotation is MsmsPeakAnnotation)
                {
                    internalfragment = true;
                }
                else
                {
                    internalfragment = false;
                }

                #region INTERNAL FRAGMENTS

                // The fragment's first residue triggers at most one call; a sequence starting with
                // a letter outside this list gets no internal fragments.
                foreach (var c in "PHEDFSLKARNCQGIMTWYV")
                {
                    if (internalfragment && FragmentSequence.StartsWith(c + "")) GetInternalFragments(FragmentSequence);
                }

                #endregion

                #region LOSS PEAKS

                // Each residue type present in the fragment allows its characteristic losses,
                // unless any residue of that type in the fragment is modified. Results must pass
                // CheckNeutralLoss and the m/z check before joining the worklist.
                if (neutralloss && FragmentSequence.Contains("C") && ModificationAtAa('C', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH2S", "C"));

                if (neutralloss && FragmentSequence.Contains("D") && ModificationAtAa('D', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "H2O", "D"));
                if (neutralloss && FragmentSequence.Contains("D") && ModificationAtAa('D', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CO2", "D"));
                if (neutralloss && FragmentSequence.Contains("D") && ModificationAtAa('D', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H4O2", "D"));

                if (neutralloss && FragmentSequence.Contains("E") && ModificationAtAa('E', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "H2O", "E"));
                if (neutralloss && FragmentSequence.Contains("E") && ModificationAtAa('E', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H4O2", "E"));

                if (neutralloss && FragmentSequence.Contains("I") && ModificationAtAa('I', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H4", "I"));

                if (neutralloss && FragmentSequence.Contains("K") && ModificationAtAa('K', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H5N", "K"));
                if (neutralloss && FragmentSequence.Contains("K") && ModificationAtAa('K', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C4H9N", "K"));
                if (neutralloss && FragmentSequence.Contains("K") && ModificationAtAa('K', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C4H11N", "K"));
                if (neutralloss && FragmentSequence.Contains("K") && ModificationAtAa('K', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H9N", "K"));

                if (neutralloss && FragmentSequence.Contains("L") && ModificationAtAa('L', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H6", "L"));
                if (neutralloss && FragmentSequence.Contains("L") && ModificationAtAa('L', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C4H8", "L"));

                if (neutralloss && FragmentSequence.Contains("M") && ModificationAtAa('M', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H4S", "M"));
                if (neutralloss && FragmentSequence.Contains("M") && ModificationAtAa('M', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H6S", "M"));

                // Oxidized-methionine losses depend on the modification being present rather than
                // on M being unmodified.
                if (neutralloss && ContainsModificationAtAa('M', annotation, "Oxidation (M)")) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH4SO", "M(Ox)"));
                if (neutralloss && ContainsModificationAtAa('M', annotation, "Oxidation (M)")) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H8SO", "M(Ox)"));
                if (neutralloss && ContainsModificationAtAa('M', annotation, "Oxidation (M)")) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H6SO", "M(Ox)"));

                if (neutralloss && FragmentSequence.Contains("N") && ModificationAtAa('N', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "NH3", "N"));
                if (neutralloss && FragmentSequence.Contains("N") && ModificationAtAa('N', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH3NO", "N"));
                if (neutralloss && FragmentSequence.Contains("N") && ModificationAtAa('N', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H5NO", "N"));

                if (neutralloss && FragmentSequence.Contains("Q") && ModificationAtAa('Q', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "NH3", "Q"));
                if (neutralloss && FragmentSequence.Contains("Q") && ModificationAtAa('Q', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH3NO", "Q"));
                if (neutralloss && FragmentSequence.Contains("Q") && ModificationAtAa('Q', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H5NO", "Q"));
                if (neutralloss && FragmentSequence.Contains("Q") && ModificationAtAa('Q', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H5NO", "Q"));

                if (neutralloss && FragmentSequence.Contains("R") && ModificationAtAa('R', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "NH3", "R"));
                if (neutralloss && FragmentSequence.Contains("R") && ModificationAtAa('R', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH2N2", "R"));
                if (neutralloss && FragmentSequence.Contains("R") && ModificationAtAa('R', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H9N3", "R"));
                
                if (neutralloss && FragmentSequence.Contains("S") && ModificationAtAa('S', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "H2O", "S"));
                if (neutralloss && FragmentSequence.Contains("S") && ModificationAtAa('S', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "CH4O", "S"));

                // Phospho losses ignore whether the item was observed and need only fewer than 3
                // prior losses.
                if (ContainsModificationAtAa('S', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "H3PO4", "phS"));
                if (ContainsModificationAtAa('S', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "HPO3", "phS"));

                if (neutralloss && FragmentSequence.Contains("T") && ModificationAtAa('T', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "H2O", "T"));
                if (neutralloss && FragmentSequence.Contains("T") && ModificationAtAa('T', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C2H4O", "T"));

                if (ContainsModificationAtAa('T', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "H3PO4", "phT"));
                if (ContainsModificationAtAa('T', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "HPO3", "phT"));

                if (neutralloss && FragmentSequence.Contains("V") && ModificationAtAa('V', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C3H6", "V"));

                if (neutralloss && FragmentSequence.Contains("W") && ModificationAtAa('W', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C8H7N", "W"));
                if (neutralloss && FragmentSequence.Contains("W") && ModificationAtAa('W', annotation) == null) AddToSeries(GetNewLossPeakAnnotation(annotation, "C9H9N", "W"));

                if (ContainsModificationAtAa('Y', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "H3PO4", "phY"));
                if (ContainsModificationAtAa('Y', annotation, "Phospho (STY)") && GetLossCount(annotation) < 3) AddToSeries(GetNewLossPeakAnnotation(annotation, "HPO3", "phY"));

                // Immonium ions with no loss yet may lose ammonia when their sequence contains K.
                if ((annotation is ImmoniumPeakAnnotation) && GetLossCount(annotation) == 0 && FragmentSequence.Contains("K")) AddToSeries(GetNewLossPeakAnnotation(annotation, "NH3", "IM K"));
                
                // Water from the C-terminus applies to parent or C-terminal ions with no prior
                // loss and no C-terminal modification. Ammonia from the N-terminus applies to ions
                // with no prior loss, no N-terminal modification and a sequence not starting with
                // P.
                if (neutralloss && annotation != null && !Peptide.HasCTermModification && GetLossCount(annotation) == 0 && (annotation is MsmsPeakAnnotation) && (Equals(annotation.IonType, IonType.Parent) || annotation.IsCTerminal)) AddToSeries(GetNewLossPeakAnnotation(annotation, "H2O", "C-term"));
                if (neutralloss && annotation != null && !Peptide.HasNTermModification && GetLossCount(annotation) == 0 && (annotation is MsmsPeakAnnotation) && !FragmentSequence.StartsWith("P")) AddToSeries(GetNewLossPeakAnnotation(annotation, "NH3", "N-term"));

                // y and parent ions may lose the peptide's last residue; parent, internal and
                // scramble items may lose CO.
                if (neutralloss && annotation is MsmsPeakAnnotation && (Equals(annotation.IonType, IonType.Y) || Equals(annotation.IonType, IonType.Parent))) AddToSeries(GetNewLossPeakAnnotation(annotation, GetLastAminoAcid()));
                if (neutralloss && annotation is MsmsPeakAnnotation && Equals(annotation.IonType, IonType.Parent)) AddToSeries(GetNewLossPeakAnnotation(annotation, "CO", "Parent"));
                if (neutralloss && annotation is InternalPeakAnnotation) AddToSeries(GetNewLossPeakAnnotation(annotation, "CO", "in"));
                if (neutralloss && annotation is ScramblePeakAnnotation) AddToSeries(GetNewLossPeakAnnotation(annotation, "CO", "sr"));

                #endregion
            }
            #endregion
        }

        private void ApplySeriesRules()
        {
            // Each series is enqueued together with its loss variant and without an m/z check.
            ApplySimpleSeriesRule(new ParentIon());
            ApplySimpleSeriesRule(new AIon());
            ApplySimpleSeriesRule(new BIon());
            ApplySimpleSeriesRule(new CIon());
            ApplySimpleSeriesRule(new XIon());
            ApplySimpleSeriesRule(new YIon());
            // Reads the second residue, so the peptide needs at least two residues; with Q or N
            // there, the c ion at index 1 is enqueued if observed.
            if (Peptide.Sequence[1] == 'Q' || Peptide.Sequence[1] == 'N')
            {
                AddToSeries(GetPeakAnnotation(IonType.C, 1, false));
            }
            // The PX series, with losses, is added only when variable modifications exist.
            if (Peptide.VarMods != null)
            {
                GetSeries(new PXIon(), true); 
            }
        }

        private void ApplySimpleSeriesRule(IonType ionType)
        {
            #region A B C X Y Z
            GetSeries(Peptide.Sequence, ionType, true);
            #endregion
        }

        private void ApplySidechainRules()
        {
            // Each rule adds its side-chain candidates only when the residue occurs and side
            // chains are enabled; W contributes three formulas.
            ApplySidechainRule("R", "C4H9N3");
            ApplySidechainRule("N", "C4H6N2");
            ApplySidechainRule("K", "C5H11N");
            ApplySidechainRule("W", "C10H9N", "C9H9N", "C9H7N");
        }

        private void ApplySidechainRule(string aa, params string[] compositions)
        {
            if (sidechain && Peptide.Sequence.Contains(aa))
            {
                foreach (var composition in compositions)
                {
                    AddToCandidates(CreateSidechainAnnotation(composition));
                }
            }
        }

        private void ApplyImmoniumRules()
        {
            // Eighteen residues get a plain immonium candidate when present; C and M depend on
            // modification state, and phosphorylated residues get their own ions.
            ApplySimpleImmoniumRule("A");

            ApplySimpleImmoniumRule("R");
            ApplySimpleImmoniumRule("N");
            ApplySimpleImmoniumRule("D");
            ApplySimpleImmoniumRule("Q");
            ApplySimpleImmoniumRule("E");
            ApplySimpleImmoniumRule("G");
            ApplySimpleImmoniumRule("H");
            ApplySimpleImmoniumRule("I");
            ApplySimpleImmoniumRule("L");
            ApplySimpleImmoniumRule("K");
            ApplySimpleImmoniumRule("F");
            ApplySimpleImmoniumRule("P");
            ApplySimpleImmoniumRule("S");
            ApplySimpleImmoniumRule("T");
            ApplySimpleImmoniumRule("W");
            ApplySimpleImmoniumRule("Y");
            ApplySimpleImmoniumRule("V");
            
            ApplyCysImmoniumRules();
            ApplyMetImmoniumRules();
            ApplyPhosphoImmoniumRules();
        }

        private void ApplyPhosphoImmoniumRules()
        {
            // A phosphorylated S, T or Y anywhere in the peptide adds its phospho immonium
            // candidate.
            if (immonium && Peptide.Sequence.Contains("S") && ContainsModificationAtAa('S', "Phospho (STY)"))
            {
                AddToCandidates(CreateImmoniumAnnotation("PhS"));
            }
            if (immonium && Peptide.Sequence.Contains("T") && ContainsModificationAtAa('T', "Phospho (STY)"))
            {
                AddToCandidates(CreateImmoniumAnnotation("PhT"));
            }
            if (immonium && Peptide.Sequence.Contains("Y") && ContainsModificationAtAa('Y', "Phospho (STY)"))
            {
                AddToCandidates(CreateImmoniumAnnotation("PhY"));
            }
        }

        private void ApplyMetImmoniumRules()
        {
            // Plain M immonium is added only when no M in the peptide is modified; OxM is added
            // when any M carries Oxidation (M).
            if (immonium && Peptide.Sequence.Contains("M") && ModificationAtAa('M') == null)
            {
                AddToCandidates(CreateImmoniumAnnotation("M"));
            }
            if (immonium && Peptide.Sequence.Contains("M") && ContainsModificationAtAa('M', "Oxidation (M)"))
            {
                AddToCandidates(CreateImmoniumAnnotation("OxM"));
            }
        }

        private void ApplyCysImmoniumRules()
        {
            // Same pattern for C: plain when no C is modified, CaC when any C carries
            // Carbamidomethyl.
            if (immonium && Peptide.Sequence.Contains("C") && ModificationAtAa('C') == null)
            {
                AddToCandidates(CreateImmoniumAnnotation("C"));
            }
            if (immonium && Peptide.Sequence.Contains("C") && ContainsModificationAtAa('C', "Carbamidomethyl (C)"))
            {
                AddToCandidates(CreateImmoniumAnnotation("CaC"));
            }
        }

        private void ApplySimpleImmoniumRule(string aa)
        {
            // Added only when immonium ions are enabled, the residue is present, and the ion is
            // observed in the spectrum.
            if (immonium && Peptide.Sequence.Contains(aa)) AddToCandidates(CreateImmoniumAnnotation(aa));
        }
    }
}

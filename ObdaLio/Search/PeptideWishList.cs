/*
 * Works out which distinct protein, peptide and modified-peptide database builds a search
 * configuration needs, then builds them or finds their paths through PeptideListController.
 * AddPeptideFilesFirstSearch and AddPeptideFilesMainSearch walk the parameter object and feed
 * settings to the three Add methods. Each Add method wraps the settings in a private key object
 * and stores it only if no equal key is held yet. The three hash sets are the only shared state,
 * and CreateFiles, GetPaths and the static CreateProteinFilesImpl read them only after they are
 * filled. Protein builds are split across workers by index stride, while CreateFiles builds
 * peptide and modified-peptide sets one after another.
 */
using System;
using System.Collections.Generic;
using ObdaLio.Work;
using ObdaLio.Basic;
using ObdaLio.Common;
using MsLib.Decoy;
using BaseLib.Mol;
using MsLib.Data.Peptide;
using ObdaLio.Search;
using BaseLib.Param;
using BaseLib.Util;
using UtilsC;
using MsLib.Data.Protein;
using Utils;

namespace ObdaLio.Search
{
    /// <summary>
    /// Entries only ever go in, through the Add methods; nothing here removes them. So a list built
    /// from the first-search and main-search settings keeps the union of both.
    /// </summary>
    public class PeptideWishList
    {
        /// <summary>
        /// Holds one key per distinct combination of fasta files, decoy strategy, contaminant flag
        /// and equalIl flag.
        /// </summary>
        private readonly HashSet<WishListProtein> proteins = new HashSet<WishListProtein>();
        /// <summary>
        /// Holds peptide-level keys, which add digestion, fixed-modification and length settings to
        /// the protein-level settings.
        /// </summary>
        private readonly HashSet<WishListPeptide> peptides = new HashSet<WishListPeptide>();
        /// <summary>
        /// Holds modified-peptide keys, which add variable, label and additional modifications, a
        /// mass limit and a modification count on top of the peptide settings.
        /// </summary>
        private readonly HashSet<WishListModPeptide> modPeptides = new HashSet<WishListModPeptide>();

        /// <summary>
        /// A value key for one protein set. Equality compares all four settings. The hash comes
        /// from the controller's protein key string, so any two keys that compare equal must yield
        /// the same string for the hash set to find them.
        /// </summary>
        private class WishListProtein
        {
            /// <summary>
            /// The caller's array is kept by reference, not copied. Changing it after the key is
            /// stored would change both equality and hash for an entry already in a set.
            /// </summary>
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContamiants;
            private readonly bool equalIl;

            internal WishListProtein(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl)
            {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContamiants = includeContamiants;
                this.equalIl = equalIl;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // The exact type check means a subclass instance never compares equal to a
                // WishListProtein.
                return obj.GetType() == typeof(WishListProtein) && Equals((WishListProtein)obj);
            }

            public bool Equals(WishListProtein other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                // Arrays go through ArrayUtils.EqualArrays because == on arrays compares
                // references only. The decoy strategy goes through the static object.Equals, which
                // also copes with a null field.
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy) && other.includeContamiants == includeContamiants && other.equalIl == equalIl;
            }

            public override int GetHashCode()
            {
                // The hash is taken from the string form of the same settings the controller uses
                // to name the protein set.
                return (PeptideListController.GetProteinString(fastaFiles, decoyStrategy,
                    includeContamiants, equalIl)).GetHashCode();
            }

            /// <summary>
            /// Whatever GetProteinSet returns is dropped here. Each call asks mqpar for a new temp
            /// folder via GetNextTempFolder and passes false as the last argument.
            /// </summary>
            public void CreateFile(PeptideListController plc, BasicParams mqpar)
            {
                plc.GetProteinSet(fastaFiles, decoyStrategy, includeContamiants,
                    equalIl, mqpar.GetNextTempFolder(), false);
            }


            /// <summary>
            /// Builds the path from the same four settings that CreateFile hands to the controller,
            /// so both refer to one protein set.
            /// </summary>
            public string GetPath(PeptideListController plc)
            {
                return plc.GetProteinPath(fastaFiles, decoyStrategy, includeContamiants, equalIl);
            }
        }

        /// <summary>
        /// A value key for one digested peptide set. It extends the protein settings with enzymes,
        /// enzyme mode, missed cleavages, fixed modifications and the two length bounds.
        /// </summary>
        private class WishListPeptide
        {
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContamiants;
            private readonly bool equalIl;
            private readonly string[] enzymes;
            private readonly EnzymeMode enzymeMode;
            private readonly int maxMissedCleavages;
            private readonly string[] fixedModifications;
            private readonly int minPepLenNoEnzyme;
            private readonly int maxPepLenNoEnzyme;

            internal WishListPeptide(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants,
                bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
            {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContamiants = includeContamiants;
                this.equalIl = equalIl;
                this.enzymes = enzymes;
                this.enzymeMode = enzymeMode;
                this.maxMissedCleavages = maxMissedCleavages;
                this.fixedModifications = fixedModifications;
                this.minPepLenNoEnzyme = minPepLenNoEnzyme;
                this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                return obj.GetType() == typeof(WishListPeptide) && Equals((WishListPeptide)obj);
            }

            /// <summary>
            /// All ten settings must match; array fields are compared element by element through
            /// ArrayUtils.
            /// </summary>
            public bool Equals(WishListPeptide other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy) && other.includeContamiants == includeContamiants && other.equalIl == equalIl && ArrayUtils.EqualArrays(other.enzymes, enzymes) && Equals(other.enzymeMode, enzymeMode) && other.maxMissedCleavages == maxMissedCleavages && ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications) && other.minPepLenNoEnzyme == minPepLenNoEnzyme && other.maxPepLenNoEnzyme == maxPepLenNoEnzyme;
            }

            public override int GetHashCode()
            {
                // The hash comes from the controller's peptide key string built from the stored
                // settings.
                return (PeptideListController.GetPeptideString(fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode,
                    maxMissedCleavages, fixedModifications, maxPepLenNoEnzyme, maxPepLenNoEnzyme)).GetHashCode();
            }

            /// <summary>
            /// nCores and infoFolder pass straight through to the controller.
            /// BuildType.externalCalculations is fixed for every peptide build made from this list.
            /// </summary>
            public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder, string infoFolder)
            {
                plc.GetPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes, enzymeMode,
                    maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder, BuildType.externalCalculations);
            }


            public string GetPath(PeptideListController plc)
            {
                return plc.GetPeptidePath(fastaFiles, decoyStrategy, includeContamiants, equalIl, enzymes,
                    enzymeMode, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            }
        }

        /// <summary>
        /// A value key for one modified-peptide set. The jagged label and additional-modification
        /// arrays are compared with EqualArraysOfArrays, and the boolean flag is compared
        /// separately from the arrays it goes with.
        /// </summary>
        private class WishListModPeptide
        {
            private readonly string[] fastaFiles;
            private readonly DecoyStrategy decoyStrategy;
            private readonly bool includeContaminants;
            private readonly bool equalIl;
            private readonly string[] enzymes;
            private readonly EnzymeMode enzymeMode;
            private readonly int maxMissedCleavages;
            private readonly string[] fixedModifications;
            private readonly string[] variableModifications;
            private readonly string[][] labelModifications;
            private readonly bool hasAdditionalVariableModifications;
            private readonly string[][] additionalVariableModifications;
            private readonly string[][] additionalVariableModificationProteins;
            private readonly double maxPeptideMass;
            private readonly int maxNmods;
            private readonly int minPepLenNoEnzyme;
            private readonly int maxPepLenNoEnzyme;

            internal WishListModPeptide(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants,
                bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, string[] variableModifications,
                string[][] labelModifications, bool hasAdditionalVariableModifications, string[][] additionalVariableModifications, string[][] additionalVariableModificationProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
            {
                this.fastaFiles = fastaFiles;
                this.decoyStrategy = decoyStrategy;
                this.includeContaminants = includeContaminants;
                this.equalIl = equalIl;
                this.enzymes = enzymes;
                this.enzymeMode = enzymeMode;
                this.maxMissedCleavages = maxMissedCleavages;
                this.fixedModifications = fixedModifications;
                this.variableModifications = variableModifications;
                this.labelModifications = labelModifications;
                this.hasAdditionalVariableModifications = hasAdditionalVariableModifications;
                this.additionalVariableModifications = additionalVariableModifications;
                this.additionalVariableModificationProteins = additionalVariableModificationProteins;
                this.maxPeptideMass = maxPeptideMass;
                this.maxNmods = maxNmods;
                this.minPepLenNoEnzyme = minPepLenNoEnzyme;
                this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                return obj.GetType() == typeof(WishListModPeptide) && Equals((WishListModPeptide)obj);
            }

            /// <summary>
            /// Two keys are equal only if all seventeen settings match. That includes the mass
            /// limit, compared with exact double equality, and maxNmods.
            /// </summary>
            public bool Equals(WishListModPeptide other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles) && Equals(other.decoyStrategy, decoyStrategy) && other.includeContaminants == includeContaminants && other.equalIl == equalIl && ArrayUtils.EqualArrays(other.enzymes, enzymes) && Equals(other.enzymeMode, enzymeMode) && other.maxMissedCleavages == maxMissedCleavages && ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications) && ArrayUtils.EqualArrays(other.variableModifications, variableModifications) && ArrayUtils.EqualArraysOfArrays(other.labelModifications, labelModifications) && other.hasAdditionalVariableModifications == hasAdditionalVariableModifications && ArrayUtils.EqualArraysOfArrays(other.additionalVariableModifications, additionalVariableModifications) && ArrayUtils.EqualArraysOfArrays(other.additionalVariableModificationProteins, additionalVariableModificationProteins) && other.maxPeptideMass == maxPeptideMass && other.maxNmods == maxNmods && other.minPepLenNoEnzyme == minPepLenNoEnzyme && other.maxPepLenNoEnzyme == maxPepLenNoEnzyme;
            }

            public override int GetHashCode()
            {
                // The hash comes from the controller's modified-peptide key string. Equal keys
                // give the same arguments here, so they hash alike.
                return (PeptideListController.GetModPeptideString(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode,
                    maxMissedCleavages, fixedModifications, variableModifications,
                    labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme)).GetHashCode();
            }

            public string GetPath(PeptideListController plc)
            {
                return plc.GetModPeptidePath(fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes,
                    enzymeMode, maxMissedCleavages, fixedModifications, variableModifications,
                    labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            }

            /// <summary>
            /// Unlike GetPath, this call also passes maxNmods, along with a new temp folder, the
            /// core count and the info folder.
            /// </summary>
            public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder, string infoFolder)
            {
                plc.GetModPeptideSet(searchFolder, fastaFiles, decoyStrategy, includeContaminants, equalIl, enzymes, enzymeMode,
                    maxMissedCleavages, fixedModifications, variableModifications,
                    labelModifications, hasAdditionalVariableModifications, additionalVariableModifications, additionalVariableModificationProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder, BuildType.externalCalculations);
            }
        }


        /// <summary>
        /// Wraps the settings in a key and adds it only when no equal key is stored. Two identical
        /// requests leave a single entry.
        /// </summary>
        internal void AddProteinSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants,
            bool equalIl)
        {
            var wlp = new WishListProtein(fastaFiles, decoyStrategy, includeContamiants, equalIl);
            if (IsNewProtein(wlp))
                proteins.Add(wlp);
        }

        /// <summary>
        /// Same pattern for peptide sets. Label-specific variants reach here as separate calls
        /// whose fixed modifications already include the label.
        /// </summary>
        internal void AddPeptideSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants,
               bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
        {
            WishListPeptide wlp = new WishListPeptide(fastaFiles, decoyStrategy, includeContamiants,
                equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            if (IsNewPeptide(wlp))
                peptides.Add(wlp);
        }

        /// <summary>
        /// Same pattern for modified-peptide sets. Callers pass an empty jagged array for labelMods
        /// when labels are folded into the fixed modifications.
        /// </summary>
        internal void AddModPeptideSet(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContamiants, bool equalIl, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, string[] fixedModifications, string[] variableModifications, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme)
        {
            WishListModPeptide wlp = new WishListModPeptide(fastaFiles, decoyStrategy, includeContamiants,
                equalIl, enzymes, enzymeMode, maxMissedCleavages, fixedModifications, variableModifications,
                labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme);
            if (IsNewModPeptide(wlp))
                modPeptides.Add(wlp);
        }


        /// <summary>
        /// Compares against every stored key with Equals, so a check costs time in proportion to
        /// the set size. An empty set always reports the key as new.
        /// </summary>
        private bool IsNewProtein(WishListProtein wlp)
        {
            foreach(WishListProtein old in proteins)
                if (old.Equals(wlp))
                    return false;
            return true;
        }

        private bool IsNewPeptide(WishListPeptide wlp)
        {
            foreach (WishListPeptide old in peptides)
                if (old.Equals(wlp))
                    return false;
            return true;
        }

        private bool IsNewModPeptide(WishListModPeptide wlp)
        {
            foreach (WishListModPeptide old in modPeptides)
                if (old.Equals(wlp))
                    return false;
            return true;
        }


        /// <summary>
        /// Only folders, the core count and the parameter file path go to ProteinFileCreator. This
        /// instance's three sets are not passed.
        /// </summary>
        public void CreateProteinFiles(string searchFolder, string mqparFile, int nCores, string infoFolder)
        {
            var pfc = new ProteinFileCreator(infoFolder, nCores, searchFolder, mqparFile);
            pfc.Start();
        }

        /// <summary>
        /// Static worker entry. Start is staggered by index times 100 ms, so worker 3 waits 300 ms.
        /// Each worker reads the parameter file and rebuilds the whole list from both searches. It
        /// then builds every nCores-th protein key starting at its own index: with nCores 4, index
        /// 1 and 10 keys, it handles keys 1, 5 and 9.
        /// </summary>
        public static void CreateProteinFilesImpl(string searchFolder, string mqparFile, int nCores, int index)
        {
            System.Threading.Thread.Sleep(index * 100);
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            PeptideWishList pwl = new PeptideWishList();
            pwl.AddPeptideFilesFirstSearch(mqpar);
            pwl.AddPeptideFilesMainSearch(mqpar);
            PeptideListController plc = new PeptideListController(searchFolder);

            // The stride split gives each key to exactly one worker only if every worker's array
            // lists the keys in the same order. A key beyond the last index for a worker is simply
            // never reached.
            WishListProtein[] wlp = ArrayUtils.ToArray(pwl.proteins);
            for (int i = index; i < wlp.Length; i += nCores)
            {
                wlp[i].CreateFile(plc, mqpar);
            }
        }

        /// <summary>
        /// Only peptide and modified-peptide keys are built here, with peptide sets first. Protein
        /// keys are built through CreateProteinFiles. With empty sets, the method does nothing.
        /// </summary>
        public void CreateFiles(string searchFolder, DorleRaParams mqpar, int nCores, string infoFolder)
        {
            PeptideListController plc = new PeptideListController(searchFolder);
            foreach (WishListPeptide wlp in peptides)
            {
                wlp.CreateFile(plc, mqpar, nCores, searchFolder, infoFolder);
            }
            foreach (WishListModPeptide wlp in modPeptides)
            {
                wlp.CreateFile(plc, mqpar, nCores, searchFolder, infoFolder);
            }
        }

        /// <summary>
        /// Collects the path of every stored key across all three kinds. The hash set drops
        /// repeated paths, so the result can be shorter than the total key count. It is empty when
        /// nothing was added.
        /// </summary>
        public string[] GetPaths(string searchFolder, DorleRaParams mqpar)
        {
            PeptideListController plc = new PeptideListController(searchFolder);
            HashSet<string> paths = new HashSet<string>();
            foreach (WishListProtein wlp in proteins)
            {
                paths.Add(wlp.GetPath(plc));
            }
            foreach (WishListPeptide wlp in peptides)
            {
                paths.Add(wlp.GetPath(plc));
            }
            foreach (WishListModPeptide wlp in modPeptides)
            {
                paths.Add(wlp.GetPath(plc));
            }
            return ArrayUtils.ToArray(paths);
        }

        /// <summary>
        /// Main-search settings. The protein set's decoy strategy comes from mqpar.DecoyMode and
        /// specialAas, while every peptide-level key uses mqpar.GetDecoyStrategy(). Each group adds
        /// its own peptide and modified-peptide keys, and equal keys from different groups collapse
        /// to one.
        /// </summary>
        public void AddPeptideFilesMainSearch(DorleRaParams mqpar)
        {
            AddProteinSet(mqpar.fastaFiles, ProteinSet.GetDecoyStrategy(mqpar.DecoyMode, mqpar.specialAas), mqpar.includeContamiants, mqpar.equalIl);
            foreach (GroupParams gp in mqpar.groups)
            {
                string[] labels;
                // For all-ion fragmentation runs, one peptide set is made with the plain fixed
                // modifications and no label.
                if (gp.lcmsRunType == Data.LcmsRunType.AllIonFragmentation)
                {
                    AddPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                  mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                  mqpar.fixedModifications, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                }
                else
                {
                    // Otherwise there is one peptide set per label, with that label's entries
                    // appended to the fixed modifications. A group with two labels adds two
                    // peptide keys. A group with no labels adds none.
                    foreach (string[] label in gp.Labels)
                    {
                        labels = label;
                        AddPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                      mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                      ArrayUtils.Concat(mqpar.fixedModifications, labels), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    }
                }

                // For all-ion fragmentation, one modified-peptide set carries all of the group's
                // labels as label modifications.
                if (gp.lcmsRunType == Data.LcmsRunType.AllIonFragmentation)
                {
                    AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                     mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                     mqpar.fixedModifications, gp.variableModifications, gp.Labels, gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins, mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                }
                else
                {
                    // With multiplicity above 1, one set keeps all labels as label modifications,
                    // and then one more set is added per label with that label folded into the
                    // fixed modifications. For two labels that makes three modified-peptide keys.
                    if (gp.multiplicity > 1)
                    {
                        AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                         mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                         mqpar.fixedModifications, gp.variableModifications, gp.Labels, gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins, mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);

                        // These per-label sets pass an empty jagged label array, because the label
                        // already sits in the fixed modifications.
                        foreach (string[] label in gp.Labels)
                        {
                            labels = label;
                            AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                             mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                             ArrayUtils.Concat(mqpar.fixedModifications, labels),
                                             gp.variableModifications, new string[0][], gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins, mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                        }
                    }
                    else
                    {
                        // With multiplicity 1 or less, the single set has no label modifications
                        // at all.
                        AddModPeptideSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                                         mqpar.equalIl, gp.enzymes, gp.enzymeMode, gp.maxMissedCleavages,
                                         mqpar.fixedModifications, gp.variableModifications, new string[0][], gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins, mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    }
                }

            }
        }

        /// <summary>
        /// First-search settings. The protein set and every peptide-level key use
        /// FastaFilesFirstSearch and a decoy strategy fixed to DecoyMode.Revert. The loop runs per
        /// file, not per group, so files that share a group request the same keys and the Add
        /// methods drop the repeats.
        /// </summary>
        public void AddPeptideFilesFirstSearch(DorleRaParams mqpar)
        {
            AddProteinSet(mqpar.FastaFilesFirstSearch,
                          ProteinSet.GetDecoyStrategy(DecoyMode.Revert, mqpar.specialAas), mqpar.includeContamiants,
                          mqpar.equalIl);

            for (int fileIdx = 0; fileIdx < mqpar.FilePaths.Length; fileIdx++)
            {
                // The group is looked up for each file index, from 0 up to FilePaths.Length minus
                // 1.
                GroupParams gp = mqpar.GetGroupParamsForFile(fileIdx);
                
                // The group's own variable modifications are used unless its first-search flag
                // asks for the first-search list instead.
                string[] variableModifications = gp.variableModifications;
                if (gp.useVariableModificationsFirstSearch)
                    variableModifications = gp.variableModificationsFirstSearch;

                // Enzymes and enzyme mode are swapped together when the first-search enzyme flag
                // is set, so they always come from the same source.
                string[] enzymes = gp.enzymes;
                EnzymeMode enzymeMode = gp.enzymeMode;
                if (gp.useEnzymeFirstSearch)
                {
                    enzymes = gp.enzymesFirstSearch;
                    enzymeMode = gp.enzymeModeFirstSearch;
                }

                string[] labels;
                // As in the main search, all-ion fragmentation gives one unlabelled peptide set,
                // and other run types give one peptide set per label.
                if (gp.lcmsRunType == Data.LcmsRunType.AllIonFragmentation)
                {
                    AddPeptideSet(mqpar.FastaFilesFirstSearch,
                                  ProteinSet.GetDecoyStrategy(DecoyMode.Revert, mqpar.specialAas), mqpar.includeContamiants,
                                  mqpar.equalIl, enzymes,
                                  enzymeMode, gp.maxMissedCleavages,
                                  mqpar.fixedModifications, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                } else
                {
                    foreach (string[] label in gp.Labels)
                    {
                        labels = label;
                        AddPeptideSet(mqpar.FastaFilesFirstSearch,
                                      ProteinSet.GetDecoyStrategy(DecoyMode.Revert, mqpar.specialAas), mqpar.includeContamiants,
                                      mqpar.equalIl, enzymes,
                                      enzymeMode, gp.maxMissedCleavages,
                                      ArrayUtils.Concat(mqpar.fixedModifications, labels), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    }
                }

                // First-search modified-peptide sets never use additional variable modifications:
                // the flag is false and both arrays are empty. The mass limit is capped at 4000
                // and the modification count at 2. For example, maxPeptideMass 4600 becomes 4000,
                // and maxNmods 5 becomes 2 while 1 stays 1.
                if (gp.lcmsRunType == Data.LcmsRunType.AllIonFragmentation)
                {
                    AddModPeptideSet(mqpar.FastaFilesFirstSearch,
                                     ProteinSet.GetDecoyStrategy(DecoyMode.Revert, mqpar.specialAas), mqpar.includeContamiants,
                                     mqpar.equalIl, enzymes, enzymeMode, gp.maxMissedCleavages,
                                     mqpar.fixedModifications, variableModifications, gp.Labels, false, new string[0][], new string[0][], Math.Min(4000, mqpar.maxPeptideMass), Math.Min(gp.maxNmods,2),
                                     mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                }
                else
                {
                    // Non-all-ion runs get one modified-peptide set per label, with the label
                    // folded into the fixed modifications. Unlike the main search, multiplicity is
                    // not checked here, and there is no combined set carrying all labels.
                    foreach (string[] label in gp.Labels)
                    {
                        labels = label;
                        AddModPeptideSet(mqpar.FastaFilesFirstSearch,
                                         ProteinSet.GetDecoyStrategy(DecoyMode.Revert, mqpar.specialAas), mqpar.includeContamiants,
                                         mqpar.equalIl, enzymes, enzymeMode, gp.maxMissedCleavages,
                                         ArrayUtils.Concat(mqpar.fixedModifications, labels), variableModifications,
                                         new string[0][], false, new string[0][], new string[0][], Math.Min(4000, mqpar.maxPeptideMass), Math.Min(gp.maxNmods,2),
                                         mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch);
                    }
                }
            }
        }
    }
}

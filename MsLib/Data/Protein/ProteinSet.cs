/*
 * Builds and reads a per-folder protein database. The building constructor parses FASTA entries
 * into memory, writes each one as a record to proteins.bin while noting its accession and byte
 * offset, and then saves those pairs to proteins.ind. The opening constructor reloads only that
 * index, and Get seeks into the record file through one shared reader that is opened on first use
 * and guarded by a lock. Digest writes the digestion parameters to digest.txt and runs
 * DigestProteins so that each task calls DigestImpl with its own index; it then deletes the file
 * and merges the tasks' temporary peptide files. Dispose closes the shared reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BaseLib.Mol;
using MsLib.Data.Peptide;
using MsLib.Decoy;
using MsLib.Search;
using MsLib.Work;

namespace MsLib.Data.Protein
{
    /// <summary>
    /// The proteins of the FASTA files (plus contaminants and decoys) in a folder: a record file
    /// and an index of accessions and record offsets.
    /// </summary>
    public class ProteinSet : IDisposable
    {
        /// <summary>
        /// Record file: for each protein, six fields in the order WriteProtein writes them and Get
        /// reads them.
        /// </summary>
        private const string dataFile = "proteins.bin";
        /// <summary>
        /// Index file: an int count, then one accession string and one Int64 offset per record.
        /// </summary>
        private const string indexFile = "proteins.ind";
        /// <summary>
        /// Parameter file passed from Digest to each DigestImpl task, one value per line; Digest
        /// shows the layout.
        /// </summary>
        private const string digestFile = "digest.txt";
        /// <summary>
        /// Prepended to every decoy accession, contaminants included, so a contaminant's decoy
        /// starts with REV__CON__.
        /// </summary>
        public const string decoyPrefix = "REV__";
        public const string contaminantPrefix = "CON__";

        private readonly string folder;
        /// <summary>
        /// accessions and offsets are parallel lists in record order; position i is the index that
        /// Get(int) and GetName use.
        /// </summary>
        private List<string> accessions = new List<string>();
        private List<long> offsets = new List<long>();
        /// <summary>
        /// Maps an accession to its position. AddIndex overwrites the entry, so for a repeated
        /// accession the later record wins.
        /// </summary>
        private Dictionary<string, int> indexOf = new Dictionary<string, int>();
        /// <summary>
        /// Accessions that ReadFasta skipped because they were already seen; WriteDuplicates writes
        /// them out.
        /// </summary>
        private readonly List<string> duplicates = new List<string>();
        /// <summary>
        /// Opened lazily by Get and closed by Dispose. All callers share it, which is why locker
        /// guards it.
        /// </summary>
        private BinaryReader reader;
        private readonly object locker = new object();

        /// <summary>Opens an existing set.</summary>
        public ProteinSet(string folder)
        {
            this.folder = folder;
            // Only the index is loaded here; Get reads records from proteins.bin on demand.
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(folder, indexFile))))
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    AddIndex(r.ReadString(), r.ReadInt64());
                }
            }
        }

        /// <summary>
        /// Reads the FASTA files (accession = first group of the file's parse rule), then the
        /// contaminants, then adds a decoy for every entry.
        /// </summary>
        public ProteinSet(string folder, string[] fastaFiles, string[] parseRules, string[] taxonomyIds, string contaminantFile,
            string contaminantParseRule, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            List<Protein> proteins = new List<Protein>();
            for (int i = 0; i < fastaFiles.Length; i++)
            {
                // parseRules and taxonomyIds may each be null as a whole; then every file has no
                // rule and an empty taxonomy id.
                ReadFasta(fastaFiles[i], parseRules?[i], taxonomyIds?[i], "", false, proteins);
            }
            // Contaminant accessions get the CON__ prefix before the duplicate check, so they do
            // not clash with target accessions that lack the prefix.
            if (includeContaminants && contaminantFile != null && File.Exists(contaminantFile))
            {
                ReadFasta(contaminantFile, contaminantParseRule, null, contaminantPrefix, true, proteins);
            }
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, dataFile))))
            {
                foreach (Protein p in proteins)
                {
                    if (equalIl)
                    {
                        p.Sequence = p.Sequence.Replace('I', 'L');
                    }
                    WriteProtein(w, p);
                }
                if (decoyStrategy != null)
                {
                    // Second pass over the same Protein objects, each turned into its decoy.
                    // Targets fill the first half of the records and decoys the second half, in
                    // the same order. After this loop the in-memory list holds only decoys.
                    foreach (Protein p in proteins)
                    {
                        p.Accession = decoyPrefix + p.Accession;
                        p.Sequence = decoyStrategy.ProcessProtein(p.Sequence);
                        p.Decoy = true;
                        WriteProtein(w, p);
                    }
                }
            }
            // Saves the offsets gathered by WriteProtein so that ProteinSet(folder) can reopen the
            // set.
            WriteShortIndex();
        }

        /// <summary>
        /// Parses one FASTA file and appends new entries to proteins. seen starts from the
        /// accessions already in the list, so entries from earlier files count as duplicates too.
        /// </summary>
        private void ReadFasta(string file, string parseRule, string taxId, string prefix, bool contaminant, List<Protein> proteins)
        {
            Regex rule = string.IsNullOrEmpty(parseRule) ? null : new Regex(parseRule);
            HashSet<string> seen = new HashSet<string>(proteins.Select(p => p.Accession));
            string header = null;
            StringBuilder seq = new StringBuilder();
            // Flushes the entry collected so far; it runs at each header and once after the last
            // line. Text before the first header is discarded because header is still null. A
            // header without sequence lines is dropped and not counted as a duplicate.
            Action add = () =>
            {
                if (header == null || seq.Length == 0)
                {
                    return;
                }
                Match m = rule?.Match(header);
                // When there is no rule, or the rule does not match or has no group, the accession
                // is the header after '>' up to the first space or tab; '>abc def' gives 'abc'.
                string acc = m != null && m.Success && m.Groups.Count > 1 ? m.Groups[1].Value : header.Substring(1).Split(' ', '\t')[0];
                acc = prefix + acc;
                if (!seen.Add(acc))
                {
                    duplicates.Add(acc);
                    return;
                }
                // Description is the whole header after '>', trimmed. Trailing '*' characters are
                // removed from the sequence.
                proteins.Add(new Protein
                {
                    Accession = acc, Description = header.Substring(1).Trim(), Sequence = seq.ToString().TrimEnd('*'),
                    TaxonomyId = taxId ?? "", Contaminant = contaminant
                });
            };
            foreach (string line in File.ReadLines(file))
            {
                if (line.StartsWith(">"))
                {
                    add();
                    header = line;
                    seq.Clear();
                }
                else
                {
                    // Sequence lines are trimmed and upper-cased; blank lines add nothing.
                    seq.Append(line.Trim().ToUpperInvariant());
                }
            }
            add();
        }

        /// <summary>
        /// The stream position is taken before writing, so the offset points to the start of this
        /// record's accession string.
        /// </summary>
        private void WriteProtein(BinaryWriter w, Protein p)
        {
            AddIndex(p.Accession, w.BaseStream.Position);
            w.Write(p.Accession);
            w.Write(p.Description);
            w.Write(p.Sequence);
            w.Write(p.TaxonomyId);
            w.Write(p.Decoy);
            w.Write(p.Contaminant);
        }

        private void AddIndex(string accession, long offset)
        {
            // The position is taken before appending, so the new entry's index equals its slot in
            // accessions and offsets.
            indexOf[accession] = accessions.Count;
            accessions.Add(accession);
            offsets.Add(offset);
        }

        public int Count
        {
            get { return accessions.Count; }
        }

        public Protein Get(int index)
        {
            // The seek and the six reads must not interleave with another thread's, because all
            // callers share one stream position.
            lock (locker)
            {
                if (reader == null)
                {
                    // A Get after Dispose opens the file again, since Dispose sets reader back to
                    // null.
                    reader = new BinaryReader(File.OpenRead(Path.Combine(folder, dataFile)));
                }
                // Fields are read in WriteProtein's order. An index outside offsets throws from
                // the list.
                reader.BaseStream.Seek(offsets[index], SeekOrigin.Begin);
                return new Protein
                {
                    Accession = reader.ReadString(), Description = reader.ReadString(), Sequence = reader.ReadString(),
                    TaxonomyId = reader.ReadString(), Decoy = reader.ReadBoolean(), Contaminant = reader.ReadBoolean()
                };
            }
        }

        /// <summary>Null for an unknown accession.</summary>
        public Protein Get(string accession)
        {
            int i = GetIndex(accession);
            return i < 0 ? null : Get(i);
        }

        public string GetName(int index)
        {
            return accessions[index];
        }

        /// <summary>-1 for an unknown accession.</summary>
        public int GetIndex(string accession)
        {
            int i;
            return indexOf.TryGetValue(accession, out i) ? i : -1;
        }

        /// <summary>Writes the index of accessions and record offsets that ProteinSet(folder) reads.</summary>
        public void WriteShortIndex()
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, indexFile))))
            {
                w.Write(accessions.Count);
                for (int i = 0; i < accessions.Count; i++)
                {
                    w.Write(accessions[i]);
                    w.Write(offsets[i]);
                }
            }
        }

        public void WriteStatistics()
        {
            // Reads every record from disk through Get, so its cost grows with the record file.
            // The results go to proteins.stat.txt as tab-separated name and value lines.
            int decoys = 0, contaminants = 0;
            long residues = 0;
            for (int i = 0; i < Count; i++)
            {
                Protein p = Get(i);
                decoys += p.Decoy ? 1 : 0;
                contaminants += p.Contaminant ? 1 : 0;
                residues += p.Length;
            }
            File.WriteAllLines(Path.Combine(folder, "proteins.stat.txt"), new[]
            {
                "Proteins\t" + Count, "Decoys\t" + decoys, "Contaminants\t" + contaminants, "Residues\t" + residues
            });
        }

        /// <summary>Lists the accessions that occurred more than once; only the first entry is kept.</summary>
        public void WriteDuplicates()
        {
            File.WriteAllLines(Path.Combine(folder, "proteins.dupl.txt"), duplicates);
        }

        public static DecoyStrategy GetDecoyStrategy(DecoyMode decoyMode, string specialAas)
        {
            // None gives null, which the building constructor and DigestImpl both treat as no
            // decoys. Any mode not listed throws.
            switch (decoyMode)
            {
                case DecoyMode.None:
                    return null;
                case DecoyMode.Revert:
                    return new DecoyStrategyRevert(specialAas);
                case DecoyMode.Randomize:
                    return new DecoyStrategyRandomize(specialAas);
                case DecoyMode.Reward:
                    return new DecoyStrategyReward(specialAas);
                default:
                    throw new ArgumentException("Decoy mode not supported: " + decoyMode);
            }
        }

        /// <summary>
        /// Digests the protein set of the FASTA files into the peptide set in folder: nCores tasks
        /// (DigestProteins, each one in DigestImpl) write sorted temporary files, which are merged.
        /// </summary>
        public static PeptideSet Digest(string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl, string[] enzymes,
            EnzymeMode enzymeMode, int maxMissedCleavages, string folder, int minLen, int maxLen, string[] fixedMods, int nCores,
            string searchFolder, string infoFolder, bool externalCalculations)
        {
            Directory.CreateDirectory(folder);
            ProteinSet proteinSet = new PeptideListController(searchFolder).GetProteinSet(fastaFiles, decoyStrategy, includeContaminants, equalIl);
            string proteinFolder = proteinSet.folder;
            proteinSet.Dispose();
            // There is at least one task, so DigestImpl's stride nTasks is never zero.
            nCores = Math.Max(1, nCores);
            // DigestImpl reads these lines back by position: 0 protein folder, 1 task count, 2
            // enzyme mode, 3 missed cleavages, 4 minimum length, 5 maximum length, 6 decoy mode or
            // -1 for none, 7 special amino acids, 8 enzyme count n, then n enzyme lines, then the
            // fixed modifications to the end of the file.
            List<string> lines = new List<string>
            {
                proteinFolder, nCores.ToString(), ((int)enzymeMode).ToString(), maxMissedCleavages.ToString(), minLen.ToString(), maxLen.ToString(),
                decoyStrategy == null ? "-1" : ((int)decoyStrategy.DecoyMode).ToString(), decoyStrategy?.SpecialAas ?? "", enzymes.Length.ToString()
            };
            lines.AddRange(enzymes);
            lines.AddRange(fixedMods);
            File.WriteAllLines(Path.Combine(folder, digestFile), lines);
            // Each task runs DigestImpl with its own index and leaves tmpPeptides* files in
            // folder. The parameter file is removed once Start returns.
            new DigestProteins(infoFolder, nCores, folder, externalCalculations).Start();
            File.Delete(Path.Combine(folder, digestFile));
            PeptideSet result = new PeptideSet(folder);
            // Collects the temporary files of all tasks so that Finish can merge them.
            result.tempFileNames.AddRange(Directory.GetFiles(folder, "tmpPeptides*"));
            result.Finish(Tables.ToModifications(fixedMods), nCores, infoFolder, externalCalculations);
            return result;
        }

        /// <summary>Task taskIndex of Digest: digests every nTasks-th protein.</summary>
        public static void DigestImpl(int taskIndex, string folder)
        {
            // Reads the parameter lines from the positions where Digest wrote them.
            string[] lines = File.ReadAllLines(Path.Combine(folder, digestFile));
            int nTasks = int.Parse(lines[1]);
            EnzymeMode enzymeMode = (EnzymeMode)int.Parse(lines[2]);
            int missed = int.Parse(lines[3]), minLen = int.Parse(lines[4]), maxLen = int.Parse(lines[5]), decoyMode = int.Parse(lines[6]);
            // -1 means no decoy strategy; otherwise the strategy is rebuilt from the mode and the
            // special amino acids.
            DecoyStrategy decoyStrategy = decoyMode < 0 ? null : GetDecoyStrategy((DecoyMode)decoyMode, lines[7]);
            int nenzymes = int.Parse(lines[8]);
            Enzyme[] enzymes = Tables.ToEnzymes(lines.Skip(9).Take(nenzymes).ToArray());
            Modification[] fixedMods = Tables.ToModifications(lines.Skip(9 + nenzymes).ToArray());
            double nterm, cterm;
            // Fixed-modification masses per residue, plus the terminal shifts, computed once per
            // task and passed to every peptide.
            Dictionary<char, double> masses = DigestionUtil.GetModMasses(fixedMods, out nterm, out cterm);
            PeptideSet peptideSet = new PeptideSet(folder, taskIndex);
            using (ProteinSet proteinSet = new ProteinSet(lines[0]))
            {
                // Round-robin split: with 4 tasks, task 1 takes proteins 1, 5, 9 and so on, so the
                // tasks together cover each protein exactly once.
                for (int i = taskIndex; i < proteinSet.Count; i += nTasks)
                {
                    Protein p = proteinSet.Get(i);
                    // A copy of i for the lambda, which would otherwise capture the shared loop
                    // variable.
                    int index = i;
                    p.Digest(enzymeMode, minLen, maxLen, missed, enzymes,
                        (s, isNterm, isCterm, offset) => peptideSet.Add(s, index, isNterm, isCterm, nterm, cterm, masses, decoyStrategy, p.Decoy));
                }
            }
            // Called once, after the task's last protein.
            peptideSet.Finish2();
        }

        public void Dispose()
        {
            // A second call does nothing, and a later Get opens a new reader.
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
        }
    }
}

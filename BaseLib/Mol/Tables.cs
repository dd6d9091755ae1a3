/*
 * Loads the XML configuration tables from the config folder and serves lookups on them.
 * Modifications and enzymes are loaded lazily with a double-checked lock on one shared object, and
 * the name dictionary of each is assigned last because it is the field tested to see whether
 * loading is done. Databases load lazily without a lock. The Clear methods null only that tested
 * field, so the next access reads the file again and replaces all related fields. The remaining
 * helpers convert between names, indices and abbreviations and Modification objects, and match
 * FASTA paths to database entries by file name for parse rules and taxonomy ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLib.Util;

namespace BaseLib.Mol
{
    /// <summary>
    /// The configuration tables of the conf folder (modifications.xml, enzymes.xml, databases.xml,
    /// crosslinks.xml), read on first use and again after a Clear call. A modification's Index is its
    /// position in modifications.xml, and ModificationList is indexed by it.
    /// </summary>
    public static class Tables
    {
        /// <summary>
        /// Parse rule of a FASTA file not listed in databases.xml: the header up to the first blank.
        /// </summary>
        private const string defaultParseRule = ">([^ ]*)";
        /// <summary>
        /// One lock for both modification and enzyme loading and for their Clear methods.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Entry i has Index i, since ReadModificationList numbers entries by position, so
        /// ModificationList[mod.Index] finds mod again.
        /// </summary>
        private static Modification[] modificationList;
        /// <summary>
        /// Doubles as the "loaded" flag: null means the file must be read; all three modification
        /// fields are rebuilt together when it is null.
        /// </summary>
        private static Dictionary<string, Modification> modifications;
        private static Dictionary<string, Modification> isobaricLabelModifications;
        private static Enzyme[] enzymeList;
        private static Dictionary<string, Enzyme> enzymes;
        private static SequenceDatabase[] databases;

        public static Modification[] ModificationList
        {
            get
            {
                InitModifications();
                return modificationList;
            }
        }

        public static Dictionary<string, Modification> Modifications
        {
            get
            {
                InitModifications();
                return modifications;
            }
        }

        public static Dictionary<string, Modification> IsobaricLabelModifications
        {
            get
            {
                InitModifications();
                return isobaricLabelModifications;
            }
        }

        private static void InitEnzymes()
        {
            // Fast path without the lock once loaded; the second check inside the lock stops a
            // thread that waited from reading the file again.
            if (enzymes != null)
            {
                return;
            }
            lock (locker)
            {
                if (enzymes != null)
                {
                    return;
                }
                // The cast holds because ReadProteaseList returns its Enzyme[] array typed as
                // IList.
                Enzyme[] list = (Enzyme[]) ReadProteaseList();
                var byName = new Dictionary<string, Enzyme>();
                foreach (Enzyme enzyme in list)
                {
                    // Add throws on a duplicate or null name, so such an enzymes.xml aborts
                    // loading and leaves enzymes null, and the next access tries again.
                    byName.Add(enzyme.Name, enzyme);
                }
                enzymeList = list;
                // Assigned after enzymeList so a thread that sees enzymes set by the unlocked
                // check also finds the list.
                enzymes = byName;
            }
        }

        private static SequenceDatabase[] Databases
        {
            get
            {
                // Filled on first access or after ClearDatabases; no lock is taken here.
                if (databases == null)
                {
                    databases = ReadDatabaseList();
                }
                return databases;
            }
        }

        private static void InitModifications()
        {
            if (modifications != null)
            {
                return;
            }
            lock (locker)
            {
                if (modifications != null)
                {
                    return;
                }
                Modification[] list = (Modification[]) ReadModificationList();
                var isobaric = new Dictionary<string, Modification>();
                var byName = new Dictionary<string, Modification>();
                foreach (Modification mod in list)
                {
                    // A duplicate modification name throws here and leaves all three fields as
                    // they were.
                    byName.Add(mod.Name, mod);
                    if (mod.ModificationType == ModificationType.IsobaricLabel)
                    {
                        // Isobaric labels appear in both dictionaries.
                        isobaric.Add(mod.Name, mod);
                    }
                }
                modificationList = list;
                isobaricLabelModifications = isobaric;
                // Set last, being the flag that the unlocked check reads.
                modifications = byName;
            }
        }

        private static string GetConfigFile(string name)
        {
            return Path.Combine(FileUtils.GetConfigPath(), name);
        }

        /// <summary>
        /// Reads modifications.xml anew; each Index is set to the position in the file, and missing
        /// sites, neutral losses and diagnostic peaks become empty arrays.
        /// </summary>
        public static IList<Modification> ReadModificationList()
        {
            var list = (ModificationList) XmlSerialization.DeserializeObject(GetConfigFile("modifications.xml"),
                typeof(ModificationList));
            Modification[] mods = list.Modifications ?? new Modification[0];
            for (int i = 0; i < mods.Length; i++)
            {
                // The ushort cast wraps for files with more than 65535 entries.
                mods[i].Index = (ushort) i;
                // Missing Site elements become an empty array so AaCount, HasAa and ToDictionary
                // can loop without null checks.
                mods[i].Sites = mods[i].Sites ?? new ModificationSite[0];
                foreach (ModificationSite site in mods[i].Sites)
                {
                    site.neutralloss_collection = site.neutralloss_collection ?? new NeutralLoss[0];
                    site.diagnostic_collection = site.diagnostic_collection ?? new DiagnosticPeak[0];
                }
            }
            return mods;
        }

        public static IList<Enzyme> ReadProteaseList()
        {
            var list = (EnzymeList) XmlSerialization.DeserializeObject(GetConfigFile("enzymes.xml"), typeof(EnzymeList));
            Enzyme[] result = list.Enzymes ?? new Enzyme[0];
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Index = (ushort) i;
            }
            return result;
        }

        public static SequenceDatabase[] ReadDatabaseList()
        {
            var list = (SequenceDatabaseList) XmlSerialization.DeserializeObject(GetConfigFile("databases.xml"),
                typeof(SequenceDatabaseList));
            SequenceDatabase[] result = list.SequenceDatabases ?? new SequenceDatabase[0];
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Index = (ushort) i;
            }
            return result;
        }

        public static CrossLinker[] ReadCrossLinkList()
        {
            // The root is a bare array and no Index is assigned, so every cross-linker keeps Index
            // 0.
            return (CrossLinker[]) XmlSerialization.DeserializeObject(GetConfigFile("crosslinks.xml"), typeof(CrossLinker[]));
        }

        public static void ClearModifications()
        {
            lock (locker)
            {
                // modificationList and isobaricLabelModifications keep their old contents until
                // the next access rebuilds them along with this field.
                modifications = null;
            }
        }

        public static void ClearEnzymes()
        {
            lock (locker)
            {
                enzymes = null;
            }
        }

        public static void ClearDatabases()
        {
            // No lock, unlike the other two Clear methods.
            databases = null;
        }

        /// <summary>
        /// The modifications of the given names; an unknown name throws.
        /// </summary>
        public static Modification[] ToModifications(this string[] names)
        {
            var result = new Modification[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Names match case-sensitively; on a miss TryGetValue has already stored null in
                // result[i] before the throw.
                if (!Modifications.TryGetValue(names[i], out result[i]))
                {
                    throw new Exception("Unknown modification: " + names[i]);
                }
            }
            return result;
        }

        public static Modification[] ToModifications(IList<ushort> indices)
        {
            var result = new Modification[indices.Count];
            for (int i = 0; i < result.Length; i++)
            {
                // An index at or beyond the list length throws IndexOutOfRangeException.
                result[i] = ModificationList[indices[i]];
            }
            return result;
        }

        public static Modification[] FromStrings(this string[] names)
        {
            return ToModifications(names);
        }

        /// <summary>
        /// The modifications of all the name lists, one after the other.
        /// </summary>
        public static Modification[] FromStrings(string[][] names)
        {
            var result = new List<Modification>();
            foreach (string[] n in names)
            {
                // Results follow the order of the lists and their names; one unknown name makes
                // the whole call throw.
                result.AddRange(ToModifications(n));
            }
            return result.ToArray();
        }

        public static Modification[] FromIndices(ushort[] indices)
        {
            return ToModifications(indices);
        }

        public static ushort[] FromStringsToInds(string[] names)
        {
            // ToModifications returns Modification[], so this resolves to the Modification[]
            // overload of ToModificationIds rather than back to the string[] one.
            return ToModificationIds(ToModifications(names));
        }

        public static ushort[] ToModificationIds(string[] names)
        {
            return FromStringsToInds(names);
        }

        public static ushort[] ToModificationIds(Modification[] mods)
        {
            var result = new ushort[mods.Length];
            for (int i = 0; i < mods.Length; i++)
            {
                result[i] = mods[i].Index;
            }
            return result;
        }

        /// <summary>
        /// The first modification of each abbreviation (see <see cref="Modification.Abbreviation"/>), or null.
        /// </summary>
        public static Modification[] FromAbbreviation(string[] abbreviations)
        {
            var result = new Modification[abbreviations.Length];
            for (int i = 0; i < abbreviations.Length; i++)
            {
                // Scans the whole list per abbreviation; two names beginning "Ox" both abbreviate
                // to "ox", and the earlier in file order wins; no match leaves null.
                foreach (Modification mod in ModificationList)
                {
                    if (string.Equals(mod.Abbreviation, abbreviations[i], StringComparison.OrdinalIgnoreCase))
                    {
                        result[i] = mod;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The enzymes of the given names; an unknown name throws.
        /// </summary>
        public static Enzyme[] ToEnzymes(this string[] names)
        {
            // Enzyme names match case-sensitively, as the dictionary uses the default comparer.
            InitEnzymes();
            var result = new Enzyme[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!enzymes.TryGetValue(names[i], out result[i]))
                {
                    throw new Exception("Unknown enzyme: " + names[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Names of all enzymes, in file order.
        /// </summary>
        public static string[] GetEnzymes()
        {
            InitEnzymes();
            var result = new string[enzymeList.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = enzymeList[i].Name;
            }
            return result;
        }

        /// <summary>
        /// Names of the modifications of type Label (e.g. SILAC labels), in file order.
        /// </summary>
        public static string[] GetLabelModifications()
        {
            return GetModificationNames(true);
        }

        /// <summary>
        /// Names of the modifications that are no labels of any kind, in file order.
        /// </summary>
        public static string[] GetNonlabelModifications()
        {
            return GetModificationNames(false);
        }

        private static string[] GetModificationNames(bool label)
        {
            var result = new List<string>();
            foreach (Modification mod in ModificationList)
            {
                // With label false only Standard passes, so IsobaricLabel modifications are in
                // neither this list nor the Label list.
                if (label ? mod.ModificationType == ModificationType.Label : mod.ModificationType == ModificationType.Standard)
                {
                    result.Add(mod.Name);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parse rule for each FASTA file: that of its databases.xml entry (matched by file name), else
        /// the header up to the first blank.
        /// </summary>
        public static string[] GetParseRules(string[] fastaFiles)
        {
            var result = new string[fastaFiles.Length];
            for (int i = 0; i < result.Length; i++)
            {
                SequenceDatabase db = FindDatabase(fastaFiles[i]);
                // A missing entry or an empty expression falls back to the default, whose group 1
                // takes ">abc def" to "abc".
                result[i] = db != null && !string.IsNullOrEmpty(db.SearchExpression) ? db.SearchExpression : defaultParseRule;
            }
            return result;
        }

        /// <summary>
        /// Taxonomy id for each FASTA file from its databases.xml entry, "" if it has none.
        /// </summary>
        public static string[] GetTaxonomyIds(string[] fastaFiles)
        {
            var result = new string[fastaFiles.Length];
            for (int i = 0; i < result.Length; i++)
            {
                SequenceDatabase db = FindDatabase(fastaFiles[i]);
                // Both a missing entry and a null Taxid give "".
                result[i] = db?.Taxid ?? "";
            }
            return result;
        }

        private static SequenceDatabase FindDatabase(string fastaFile)
        {
            // The paths in the parameter files may be written with backslashes.
            string name = Path.GetFileName(fastaFile.Replace('\\', '/'));
            // The first access here reads databases.xml.
            foreach (SequenceDatabase db in Databases)
            {
                // Only file names are compared, ignoring case and folders, so "C:\db\Human.fasta"
                // matches an entry "/data/human.fasta"; the first matching entry wins, and an
                // entry with a null Filename makes Replace throw.
                if (string.Equals(Path.GetFileName(db.Filename.Replace('\\', '/')), name, StringComparison.OrdinalIgnoreCase))
                {
                    return db;
                }
            }
            return null;
        }
    }
}

/*
 * Holds arrays that are read from and written to one binary file at path: multiplet indices that
 * GetRowByIndex searches, several companion arrays, and peptides used for protein and gene
 * lookups. Data loads lazily on the first GetRowByIndex call or explicitly through Read. Write
 * stores it in the same order, and Dispose drops every reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.Util;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Sequence;

namespace ObdaLio.Data
{
    /// <summary>
    /// Serialized peptide information used for inference of the variable modification
    /// for non-multiplex peptides
    /// </summary>
    public class MassDiffIdentifications
    {
        private string path;
        public AndromedaPeptide[] peptide;
        /// <summary>
        /// Must be sorted in ascending order for the binary search in GetRowByIndex.
        /// </summary>
        public int[] multipletInds;
        public int[] baseInds;
        public ushort[] mods;
        public float[] deltaTs;
        public double[] deltaMass;
        public int[] baseScanNumber;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="path"></param>
        public MassDiffIdentifications(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// binary search
        /// </summary>
        /// <param name="multiInd"></param>
        /// <returns></returns>
        public int GetRowByIndex(int multiInd)
        {
            // Loads lazily on first use. If the file is absent, Read leaves the array null and the
            // second check returns -1.
            if (multipletInds == null)
            {
                Read();
            }
            if (multipletInds == null)
            {
                return -1;
            }
            // When no match is found, Array.BinarySearch returns the complement of the insertion
            // point, and this method folds that into -1. With duplicate keys, any matching
            // position may be returned.
            int result = Array.BinarySearch(multipletInds, multiInd);

            if (result >= 0)
            {
                return result;
            }
            return -1;
        }

        internal string[] GetProteinNames(CombinedData data, int ind, ProteinSet proteinSet)
        {
            // Names are collected in a HashSet, so duplicates collapse and the output order is not
            // fixed. Proteins not found in proteinSet are skipped.
            var proteinIds = GetProteinIds(data, ind, proteinSet);
            var proteinNames = new HashSet<string>();
            foreach (var annot in from protId in proteinIds
                select proteinSet.Get(protId)
                into p
                where p != null
                select new ProteinAnnotation(p.Accession, p.Description))
            {
                proteinNames.Add(annot.ProteinName);
            }
            var proteinNameList = ArrayUtils.ToArray(proteinNames);
            return proteinNameList;
        }

        internal string[] GetGeneNames(CombinedData data, int ind, ProteinSet proteinSet)
        {
            // Does the same as GetProteinNames, but collects gene names.
            var proteinIds = GetProteinIds(data, ind, proteinSet);
            var geneNames = new HashSet<string>();
            foreach (var annot in from protId in proteinIds
                select proteinSet.Get(protId)
                into p
                where p != null
                select new ProteinAnnotation(p.Accession, p.Description))
            {
                geneNames.Add(annot.GeneName);
            }
            var geneNameList = ArrayUtils.ToArray(geneNames);
            return geneNameList;
        }

        internal string[] GetProteinIds(CombinedData data, int ind, ProteinSet proteinSet)
        {
            // Only Read fills peptide, so this expects Read to have run, either directly or
            // through GetRowByIndex. ind indexes the peptide array.
            return peptide[ind].GetProteinIds(proteinSet);
        }

        /// <summary>
        /// read
        /// </summary>
        public void Read()
        {
            // If the file is missing, every array keeps its current value.
            if (!File.Exists(path))
                return;
            var reader = FileUtils.GetBinaryReader(path);
            // This field order must match Write exactly.
            multipletInds = FileUtils.ReadInt32Array(reader);
            baseInds = FileUtils.ReadInt32Array(reader);
            mods = FileUtils.ReadUshortArray(reader);
            deltaTs = FileUtils.ReadSingleArray(reader);
            deltaMass = FileUtils.ReadDoubleArray(reader);
            baseScanNumber = FileUtils.ReadInt32Array(reader);
            var numPeptides = reader.ReadInt32();
            peptide = new AndromedaPeptide[numPeptides];
            for (int i = 0; i < numPeptides; i++)
            {
                peptide[i] = new AndromedaPeptide(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// write
        /// </summary>
        public void Write()
        {
            // Any existing file is deleted before the new one is written.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            var writer = FileUtils.GetBinaryWriter(path);
            FileUtils.Write(multipletInds, writer);
            FileUtils.Write(baseInds, writer);
            FileUtils.Write(mods, writer);
            FileUtils.Write(deltaTs, writer);
            FileUtils.Write(deltaMass, writer);
            FileUtils.Write(baseScanNumber, writer);
            writer.Write(peptide.Length);
            foreach (var p in peptide)
            {
                p.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// garbage collection
        /// </summary>
        public void Dispose()
        {
            // Once path is null, File.Exists returns false, so a later Read loads nothing and
            // GetRowByIndex returns -1.
            path = null;
            multipletInds =  null;
            baseInds = null;
            mods = null;
            deltaTs = null;
            deltaMass = null;
            peptide = null;
            baseScanNumber = null;
        }
    }
}

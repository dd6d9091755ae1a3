/*
 * Run settings serialized to XML, built around the input files, whose experiment names, fraction
 * numbers and parameter-group indices sit in arrays parallel to FilePaths and indexed by file.
 * Output locations come from either the fixed folder or the first file's folder: a combined
 * folder, with proc, txt and ser folders beneath it. An optional temp folder supplies a matching
 * set of per-file and per-task paths, which are created on demand. Lookup helpers map between file
 * indices, file names without extension and experiment names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using BaseLib.Util;
using BaseLib.Param;
using MsLib;
using Filenames = MsLib.Filenames;

// this code is for processing parameters which are passed from the application to processes

namespace ObdaLio.Common
{
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute("DorleRaParams", IsNullable=false)]
	public abstract class BasicParams
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("name")]
        public string name;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("dorleRaVersion")]
        public string dorleRaVersion;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("numThreads")]
        public int numThreads = 1;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("tempFolder")]
        public string tempFolder;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("sendEmail")]
        public bool sendEmail;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("emailAddress")]
        public string emailAddress;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("smtpHost")]
        public string smtpHost;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("emailFromAddress")]
        public string emailFromAddress;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("fixedCombinedFolder")]
        public string fixedCombinedFolder;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("fullMinMz")]
        public double fullMinMz = double.MinValue;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("fullMaxMz")]
        public double fullMaxMz = double.MaxValue;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ionCountIntensities")]
        public bool ionCountIntensities;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("verboseColumnHeaders")]
        public bool verboseColumnHeaders;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("calcPeakProperties")]
        public bool calcPeakProperties;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("showCentroidMassDifferences")]
        public bool showCentroidMassDifferences;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("showIsotopeMassDifferences")]
        public bool showIsotopeMassDifferences;

        /// <summary>
        /// Static, so every instance draws its temp folder names from this one generator.
        /// </summary>
        private static Random random = new Random();

        private string[] filePathsField;

        private string[] experimentsField;

        private short[] fractionsField;

        private int[] paramGroupIndicesField;

        /// <summary>
        /// An empty string counts as no temp folder, just like null.
        /// </summary>
        public bool HasTempFolder()
        {
            return !string.IsNullOrEmpty(tempFolder);
        }

        /// <summary>
        /// Uses only the first file, so FilePaths must be set. For example, a first path of
        /// "D:\runs\a.raw" gives "D:\runs".
        /// </summary>
        public string GlobalBaseFolder
        {
            get
            {
                if (FilePaths.Length == 0)
                    return null;
                var dirName = Path.GetDirectoryName(FilePaths[0]);
                return dirName;
            }
        }
        /// <summary>
        /// A non-empty fixedCombinedFolder takes priority even when there are no files. Otherwise a
        /// first file of "D:\runs\a.raw" gives "D:\runs\combined".
        /// </summary>
        public string CombinedFolder
        {
            get
            {
                if (!string.IsNullOrEmpty(fixedCombinedFolder))
                    return Path.Combine(fixedCombinedFolder, "combined");
                if (FilePaths.Length == 0)
                    return null;
                return Path.Combine(GlobalBaseFolder, "combined");
            }
        }
        /// <summary>
        /// Returns null when there are no files, even if fixedCombinedFolder would give
        /// CombinedFolder a value. With files present the result is, for example,
        /// "D:\runs\combined\proc".
        /// </summary>
        public string ProcessFolder
        {
            get
            {
                if (FilePaths.Length == 0)
                    return null;
                return Path.Combine(CombinedFolder, "proc");
            }
        }
        /// <summary>
        /// Follows the same rule as ProcessFolder, using the "txt" subfolder.
        /// </summary>
        public string TxtFolder
        {
            get
            {
                if (FilePaths.Length == 0)
                    return null;
                return Path.Combine(CombinedFolder, "txt");
            }
        }
        public string SerFolder
        {
            get
            {
                if (FilePaths.Length == 0)
                    return null;
                return Path.Combine(CombinedFolder, "ser");
            }
        }


        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("filePaths")]
        public string[] FilePaths
        {
            get
            {
                return this.filePathsField;
            }
            set
            {
                this.filePathsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("experiments")]
        public string[] Experiments
        {
            get
            {
                return this.experimentsField;
            }
            set
            {
                this.experimentsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("fractions")]
        public short[] Fractions
        {
            get
            {
                return this.fractionsField;
            }
            set
            {
                this.fractionsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("paramGroupIndices")]
        public int[] ParamGroupIndices
        {
            get
            {
                return this.paramGroupIndicesField;
            }
            set
            {
                this.paramGroupIndicesField = value;
            }
        }

        protected BasicParams() { }

        /// <summary>
        /// Creates the folder if it is missing, so callers get back a path that exists, or null
        /// when no temp folder is configured.
        /// </summary>
        public string GetMainTempFolder()
        {
            if (!HasTempFolder()) return null;
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            return tempFolder;
        }

        /// <summary>
        /// Builds "t" plus a random non-negative integer under the main temp folder and tries again
        /// until that name is not already a directory. It then creates the folder and returns its
        /// path.
        /// </summary>
        public string GetNextTempFolder()
        {
            if (!HasTempFolder()) return null;
            // Assigns the same value back to tempFolder, and the call's real purpose is to make
            // sure the main folder exists.
            tempFolder = GetMainTempFolder();
            string ret;
            do
            {
                ret = Path.Combine(tempFolder, "t" + random.Next());
            } while (Directory.Exists(ret));
            Directory.CreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// No temp folder check is made here, so one must be configured, because Path.Combine
        /// rejects a null first part.
        /// </summary>
        public string TempTxtFolder(int taskIndex)
        {
            return Path.Combine(GetMainTempFolder(), "txt" + taskIndex);
        }

        public string TempSerFolder(int taskIndex)
        {
            return Path.Combine(GetMainTempFolder(), "ser" + taskIndex);
        }

        public string RawFilePath(int fileIndex)
        {
            return FilePaths[fileIndex];
        }

        /// <summary>
        /// ChangeExtension with null strips the extension, so "D:\runs\a.raw" becomes "D:\runs\a".
        /// </summary>
        public string BaseFolder(int fileIndex)
        {
            return Path.ChangeExtension(FilePaths[fileIndex], null);
        }

        public string IndexFilePath(int fileIndex)
        {
            // The same path as the raw file, with its extension replaced by the index suffix from
            // MsLib.
            return Path.ChangeExtension(FilePaths[fileIndex], MsLib.Filenames.Suffix.Index);
        }


        /// <summary>
        /// The raw file's name placed directly in the main temp folder. For example, "a.raw" with a
        /// temp folder of "T:\tmp" gives "T:\tmp\a.raw".
        /// </summary>
        public string TempRawFilePath(int fileIndex)
        {
            if (!HasTempFolder()) return null;
            return Path.Combine(GetMainTempFolder(), Path.GetFileName(FilePaths[fileIndex]));
        }

        public string TempBaseFolder(int fileIndex)
        {
            // Strips the extension from the temp raw path, for example giving "T:\tmp\a".
            return HasTempFolder() ? Path.ChangeExtension(TempRawFilePath(fileIndex), null) : null;
        }

        public string TempIndexFilePath(int fileIndex)
        {
            return HasTempFolder() ? Path.ChangeExtension(TempRawFilePath(fileIndex), MsLib.Filenames.Suffix.Index) : null;
        }

        public void Write(string filename)
        {
            // Serializes the whole object, including the public fields and the array properties,
            // to the given file through the shared XML helper.
            XmlSerialization.SerializeObject(this, filename);
        }

        public string GetFileNameWithoutExtension(int index)
        {
            return Path.GetFileNameWithoutExtension(FilePaths[index]);
        }

        public string GetFileNameWithExtension(int index)
        {
            return Path.GetFileName(FilePaths[index]);
        }

        /// <summary>
        /// Returns the names without folder or extension, in the same order as FilePaths.
        /// </summary>
        public string[] GetAllFileNames()
        {
            var ret = new string[FilePaths.Length];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = Path.GetFileNameWithoutExtension(FilePaths[i]);
            }
            return ret;
        }

        public Dictionary<string, int> GetFileName2Index()
        {
            var p = GetAllFileNames();
            var ret = new Dictionary<string, int>();
            for(int i=0;i<p.Length;i++)
            {
                // Dictionary.Add throws if two files share a name without extension, for example
                // "x\a.raw" and "y\a.raw".
                ret.Add(p[i], i);
            }
            return ret;
        }

        /// <summary>
        /// Entries equal to short.MaxValue are not counted. The property returns true at the first
        /// other value and false for an empty array.
        /// </summary>
        public bool HasFractions
        {
            get
            {
                foreach (var f in Fractions)
                {
                    if (f != short.MaxValue)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any experiment name is neither null nor empty.
        /// </summary>
        public bool HasExperiments
        {
            get
            {
                foreach (var f in Experiments)
                {
                    if (!string.IsNullOrEmpty(f))
                        return true;
                }
                return false;
            }
        }

        public string[] AllExperimentValues
        {
            get
            {
                return ArrayUtils.UniqueValues(Experiments);
            }
        }

        public short[] AllFractionValues
        {
            get
            {
                var p = ArrayUtils.UniqueValues(Fractions);
                // Returns the distinct fraction values with short.MaxValue taken out.
                return ArrayUtils.Remove(p, short.MaxValue);
            }
        }

        public int FileCount
        {
            get { return FilePaths.Length; }
        }

        /// <summary>
        /// Calls Equals on each entry, so Experiments must not contain null. The comparison is
        /// ordinal and case-sensitive, and matching indices are collected.
        /// </summary>
        public HashSet<int> GetFileIndices(string exp)
        {
            var indices = new HashSet<int>();
            for (int i = 0; i < Experiments.Length; i++)
            {
                if (Experiments[i].Equals(exp))
                {
                    indices.Add(i);
                }
            }
            return indices;
        }

        /// <summary>
        /// Finds index or -1 if not found
        /// </summary>
        /// <param name="rawFileName"></param>
        /// <returns></returns>
        public int GetRawFileIndex(string rawFileName)
        {
            // Compares against the name without extension, case-sensitively, so "a.raw" must be
            // looked up as "a". The first match wins.
            for (int i = 0; i < FilePaths.Length; i++)
            {
                if (GetFileNameWithoutExtension(i).Equals(rawFileName))
                    return i;
            }
            return -1;
        }

        public string[] GetExperimentValues(int[] fileIndices)
        {
            // Returns the distinct experiment names of only the given files.
            return ArrayUtils.UniqueValues(ArrayUtils.SubArray(Experiments, fileIndices));
        }
    }
}

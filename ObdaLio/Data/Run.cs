/*
 * Represents one raw data file and the objects derived from it. The constructor checks the file
 * extension against RawFiles.GetExtensions and creates a positive and a negative RunLayer. It also
 * creates a PeakList in the raw file's folder. It stores a delegate that opens the raw file only
 * when RawFile is first read. Dispose and DeepDispose release the raw file and both layers, then
 * null out the path and loader, so the Run cannot reload afterwards.
 */
using System;
using System.IO;
using BaseLib.Util;
using MsLib.Raw;

namespace ObdaLio.Data
{
    public class Run : IDisposable
    {
        private string rawFilePath;
        private RawFile rawFile;
        /// <summary>
        /// Deferred factory for the RawFile; it is set after Init succeeds and is cleared on
        /// disposal.
        /// </summary>
        private RawFileInitializer rawFileInitializer;
        private RunLayer posLayer;
        private RunLayer negLayer;
        private PeakList peakList;

        public string RawFilePath
        {
            get
            {
                return rawFilePath;
            }
            private set
            {
                rawFilePath = value;
            }
        }

        public string RawFileName
        {
            get
            {
                // File name without its extension; for example, sample1.raw gives sample1. Init
                // uses it with RawFileFolder to place the PeakList.
                return Path.GetFileNameWithoutExtension(RawFilePath);
            }
        }

        public string RawFileFolder
        {
            get
            {
                return Path.GetDirectoryName(RawFilePath);
            }
        }

        public PeakList PeakList
        {
            get
            {
                return peakList;
            }
            set
            {
                peakList = value;
            }
        }

        /// <summary>
        /// Init runs first, so an unsupported extension throws before the loader is stored. The
        /// delegate captures path and opens nothing until RawFile is read.
        /// </summary>
        public Run(string path)
        {
            Init(path);
            rawFileInitializer = new RawFileInitializer(delegate
            {
                return RawFileUtil.CreateRawFile(path);
            });
        }

        private void Init(string rawFilePath)
        {
            RawFilePath = rawFilePath;
            // A null path gives a null extension here, and ToUpper then throws.
            string ext = Path.GetExtension(RawFilePath).ToUpper();
            bool flag = false;
            foreach (var e in RawFiles.GetExtensions())
            {
                if (e.Equals(ext, StringComparison.OrdinalIgnoreCase))
                {
                    flag = true;
                    break;
                }
            }

            if (!flag)
            {
                throw new Exception("Extension of raw data file (" + rawFilePath +
                                    ") does not match the extension of any dll (.d, .mzxml, .wiff, or .raw).");
            }

            // The layers receive a reference to this Run and are created before any raw data is
            // loaded.
            posLayer = new RunLayer(this, true);
            negLayer = new RunLayer(this, false);
            PeakList = new PeakList(RawFileFolder, RawFileName);
        }


        public RunLayer GetPosLayer()
        {
            return posLayer;
        }

        public RunLayer GetLayer(bool positiveMode)
        {
            return positiveMode ? posLayer : negLayer;
        }

        /// <summary>
        /// The raw path with its extension removed; for example, data/sample1.raw gives
        /// data/sample1. This is the same as the static GetAuxDirPath.
        /// </summary>
        public string AuxDirPath
        {
            get
            {
                return Path.ChangeExtension(rawFilePath, null);
            }
        }

        public RawFile RawFile
        {
            get
            {
                // The first read calls the stored factory and caches the result. After disposal
                // the factory is null, so this call throws.
                if (rawFile == null)
                {
                    rawFile = rawFileInitializer();
                }

                return rawFile;
            }
            // Assigning null disposes the current raw file. Assigning another instance replaces
            // the cached one without disposing it.
            set
            {
                if (value == null && rawFile != null)
                {
                    rawFile.Dispose();
                }

                rawFile = value;
            }
        }

        /// <summary>
        /// Tests the field rather than the property, so checking does not trigger a load.
        /// </summary>
        public bool RawFileLoaded
        {
            get
            {
                return !(rawFile == null);
            }
        }

        public static string GetAuxDirPath(string rawFilePath)
        {
            return Path.ChangeExtension(rawFilePath, null);
        }

        public CombinedData GetCombinedData()
        {
            return new CombinedData(GetCombinedPath());
        }

        public string GetCombinedPath()
        {
            if (rawFilePath == null)
            {
                throw new Exception("Path of RawFile is null.");
            }

            // The combined folder sits beside the raw file; for example, data/sample1.raw gives
            // data/combined. After disposal the null path throws above.
            return Path.Combine(Path.GetDirectoryName(rawFilePath), "combined");
        }

        /// <summary>
        /// Disposes only the members that exist, then clears every field except peakList.
        /// </summary>
        public void Dispose()
        {
            if (rawFile != null)
            {
                rawFile.Dispose();
            }

            if (posLayer != null)
            {
                posLayer.Dispose();
            }

            if (negLayer != null)
            {
                negLayer.Dispose();
            }

            posLayer = null;
            negLayer = null;
            rawFile = null;
            rawFilePath = null;
            rawFileInitializer = null;
        }

        /// <summary>
        /// The same teardown as Dispose, except that both layers receive DeepDispose instead of
        /// Dispose.
        /// </summary>
        public void DeepDispose()
        {
            if (rawFile != null)
            {
                rawFile.Dispose();
            }

            if (posLayer != null)
            {
                posLayer.DeepDispose();
            }

            if (negLayer != null)
            {
                negLayer.DeepDispose();
            }

            posLayer = null;
            negLayer = null;
            rawFile = null;
            rawFilePath = null;
            rawFileInitializer = null;
        }
    };
}

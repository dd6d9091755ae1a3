using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseLib.Util;

namespace MsLib.Raw
{
    /// <summary>
    /// Finds the reader plug-ins (PluginRaw*.dll beside the executables) and creates readers.
    /// </summary>
    public static class RawFileUtil
    {
        private static RawFile[] prototypes;

        /// <summary>
        /// One instance of every reader class in the plug-ins, loaded once; these instances are
        /// only asked for their properties.
        /// </summary>
        private static RawFile[] Prototypes
        {
            get
            {
                if (prototypes == null)
                {
                    prototypes = Directory.GetFiles(FileUtils.executablePath, "PluginRaw*.dll")
                        .OrderBy(f => f)
                        .SelectMany(f => Assembly.LoadFrom(f).GetTypes())
                        .Where(t => t.IsSubclassOf(typeof(RawFile)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                        .Select(t => (RawFile) Activator.CreateInstance(t))
                        .ToArray();
                }
                return prototypes;
            }
        }

        public static RawFile[] GetRawFiles(bool folderBased)
        {
            return Prototypes.Where(r => r.IsFolderBased == folderBased).ToArray();
        }

        /// <summary>
        /// Null when no reader has this suffix.
        /// </summary>
        public static RawFile GetInstanceFromSuffix(string suffix)
        {
            return Prototypes.FirstOrDefault(r => r.Suffix.Equals(suffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new reader for the path, chosen by its suffix; of several readers with that suffix the
        /// one that finds the path suitable. The file itself is opened on first access.
        /// </summary>
        public static RawFile CreateRawFile(string path)
        {
            string path1 = path.TrimEnd('/', '\\');
            RawFile[] matches = Prototypes.Where(r => path1.EndsWith(r.Suffix, StringComparison.OrdinalIgnoreCase)).ToArray();
            RawFile proto = matches.FirstOrDefault(r => r.IsSuitableFile(path)) ?? matches.FirstOrDefault();
            if (proto == null)
            {
                throw new Exception("No reader for raw data " + path + " among " +
                                    string.Join(", ", RawFiles.GetExtensions()) + ".");
            }
            var rawFile = (RawFile) Activator.CreateInstance(proto.GetType());
            rawFile.Path = path;
            return rawFile;
        }

        /// <summary>
        /// Filter of an open-file dialog for the file-based formats, e.g.
        /// "Thermo raw file (*.raw)|*.raw".
        /// </summary>
        public static string GetFileDialogFilter()
        {
            return string.Join("|", GetRawFiles(false).Select(r => r.DialogName + " (*" + r.Suffix + ")|*" + r.Suffix));
        }
    }
}

/*
 * Reads spectra from a Bruker .d folder through the native baf2sql library. The numeric peak
 * arrays come from the analysis .baf storage, and per-spectrum metadata comes from the SQLite
 * cache file that the library names for that .baf. PreInit opens the storage handle, queries the
 * cache once and fills a set of parallel lists with one entry per spectrum in retention-time
 * order, so scan number n is list index n-1. Every scan accessor calls PreInit first if it has not
 * run. GetSpectrum and GetInfoForScanNumber then only index those lists and fetch arrays by id
 * through the still-open handle. Native failures surface as Baf2SqlException carrying the
 * library's last error text.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Filenames;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;

#endregion

namespace PluginRawBruker2
{
    public class BrukerRawFileSqlite : RawFile
    {
        /// 1: Abundance Cutoff [Counts]
        /// 2: Digitizer Summation [-]
        /// 3: Analyzer Used [-]
        /// 4: Injection Time [s]
        /// 5: Collision Energy [eV]
        /// 6: Precursor Charge [-]
        /// 7: Isolation Mass [Da]
        /// 8: Isolation Width [Da]

        private const int digitizerSummation = 2;
        /// <summary>
        /// Variable numbers matched against the Variable column of the cache's Variables table; the
        /// numbered list above gives the meanings of 1 through 8.
        /// </summary>
        private const int collisionEnergyAct = 5;
        private const int msmsPreCursorChargeState = 6;
        private const int msmsIsolationMassAct = 7;
        private const int quadrupoleIsolationResolutionAct = 8;
        private const int tofDeviceTempCurrentValue1 = 9;
        private const int tofDeviceTempCurrentValue2 = 10;
        private const int tofSwitchTempCompensation = 11;
        private const int tofUseOnlyOneTemperature = 12;
        private const int tofDeviceTempGradient1 = 13;
        private const int tofDeviceTempGradient2 = 14;
        private const int tofDeviceReferenceTemp1 = 15;
        private const int tofDeviceReferenceTemp2 = 16;


        /// <summary>
        /// Only these variable numbers are loaded by PreInit into addtlVariablesMap, so only they
        /// can be looked up per spectrum there; each one costs a separate query against the
        /// Variables table.
        /// </summary>
        private static readonly int[] toBeRead = new int[]
        {
            digitizerSummation,
            collisionEnergyAct,
            msmsIsolationMassAct,
            quadrupoleIsolationResolutionAct
        };

        /// <summary>
        /// Native storage handle from baf2sql_array_open_storage, where zero means the open failed.
        /// It stays open after PreInit because every later spectrum read goes through it.
        /// </summary>
        private ulong handle;
        /// <summary>
        /// Parallel per-spectrum lists filled by PreInit in Rt order, where index i holds scan
        /// number i+1. An array id of 0 stands for no data, which GetBafDoubleArray turns into an
        /// empty array.
        /// </summary>
        private List<bool> hasProfiles;
        private List<bool> hasLines;
        private List<ulong> profileMzIds;
        private List<ulong> profileIntensityIds;
        private List<ulong> lineMzIds;
        private List<ulong> lineIntensityIds;
        private List<double> rts;
        private List<bool> polarityIsPositive;
        private List<MsLevel> levels;
        private List<double> parentMzs;
        private List<double> isolationMzsMin;
        private List<double> isolationMzsMax;
        private List<float> collisionEnergies;
        private List<float> digitSummations;
        private bool hasAnyLines;
        private bool hasAnyProfiles;
        /// <summary>
        /// Mass axis of the first spectrum that has profile data, shared by every profile read so
        /// that each spectrum only fetches its intensities; stays null when no spectrum has a
        /// profile.
        /// </summary>
        private double[] profileMassTemplate;
        private List<double> sumIntensities;
        private List<double> maxIntensities;
        /// <summary>
        /// Largest per-spectrum MaxIntensity, set near the end of PreInit.
        /// </summary>
        private double maxIntensity;

        /// <summary>
        /// Mass range reported for every scan, taken from the first and last entries of
        /// profileMassTemplate; both stay 0 when there is no profile data.
        /// </summary>
        private double minMz;
        private double maxMz;

        /// <summary>
        /// Native entry points of baf2sql_c, all called with the Cdecl convention. The
        /// string-returning ones report the needed length, so callers can size the buffer and call
        /// again.
        /// </summary>
        [DllImport("baf2sql_c", EntryPoint = "baf2sql_get_sqlite_cache_filename",
            CallingConvention = CallingConvention.Cdecl)]
        public static extern uint baf2sql_get_sqlite_cache_filename (StringBuilder sqlFilenameBuf,
            uint sqlFilenameBuflen, string bafFilename);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_open_storage", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong baf2sql_array_open_storage (string filename);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_close_storage", CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_array_close_storage (ulong handle);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_get_num_elements",
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_array_get_num_elements (ulong handle, ulong id, ref ulong numElements);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_read_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_double (ulong handle, ulong id, double[] buf);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_read_float", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_float (ulong handle, ulong id, float[] buf);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_array_read_uint32", CallingConvention = CallingConvention.Cdecl)]
        public static extern int baf2sql_array_read_uint32 (ulong handle, ulong id, uint[] buf);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_get_last_error_string", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint baf2sql_get_last_error_string (StringBuilder buf, uint len);

        [DllImport("baf2sql_c", EntryPoint = "baf2sql_set_num_threads", CallingConvention = CallingConvention.Cdecl)]
        public static extern void baf2sql_set_num_threads (uint n);

        /// <summary>
        /// Returns centroid (line) or profile data for a 1-based scan number by fetching both
        /// arrays through the storage handle. Intensities are read as doubles and narrowed to
        /// floats.
        /// </summary>
        protected override void GetSpectrum (int scanNumber, bool readCentroids, out double[] masses,
            out float[] intensities)
        {
            if (!preInitialized) PreInit();
            int indexNumber = scanNumber - 1;
            if (readCentroids)
            {
                masses = GetBafDoubleArray(handle, lineMzIds[indexNumber]);
                intensities =
                    ArrayUtils.ToFloats(GetBafDoubleArray(handle, lineIntensityIds[indexNumber]));
            }
            else
            {
                // With a template, every profile spectrum reuses the same mass array. Without one
                // no spectrum had a profile, so the stored id is 0 and yields an empty array.
                masses = profileMassTemplate ?? GetBafDoubleArray(handle, profileMzIds[indexNumber]);
                intensities = ArrayUtils.ToFloats(GetBafDoubleArray(handle, profileIntensityIds[indexNumber]));
            }
        }

        /// <summary>
        /// Reads the library's last error message with the same two-call pattern as the filename
        /// query: a zero-length call reports the size, the buffer grows to hold it, and a second
        /// call fills it before the exception is thrown.
        /// </summary>
        private static void ThrowLastBaf2SqlError()
        {
            var buf = new StringBuilder("");
            var len = baf2sql_get_last_error_string(buf, 0);
            buf.EnsureCapacity((int) len + 1);
            baf2sql_get_last_error_string(buf, len);
            throw new Baf2SqlException(buf.ToString());
        }

        /// <summary>
        /// Asks baf2sql for the path of the SQLite cache that belongs to the given .baf file, which
        /// PreInit then uses as the data source. A returned length of 0 signals an error at either
        /// call.
        /// </summary>
        private static string GetSqLiteCacheFilename (string bafFilename)
        {
            // Calculate sqlite cache filename length.
            var len = 0u;
            var bafFilenameBuf = new StringBuilder("");
            len = baf2sql_get_sqlite_cache_filename(bafFilenameBuf, 0, bafFilename);

            // Adding 1 for size includes room for the terminating null char.
            if (len == 0u) ThrowLastBaf2SqlError();
            bafFilenameBuf.EnsureCapacity((int) len + 1);
            len = baf2sql_get_sqlite_cache_filename(bafFilenameBuf, len, bafFilename);
            if (len == 0u) ThrowLastBaf2SqlError();
            return bafFilenameBuf.ToString();
        }

        /// <summary>
        /// Reads one double array in two steps: it first gets the element count, then fills a
        /// buffer of exactly that size. A read result of 0 raises Baf2SqlException.
        /// </summary>
        private static double[] GetBafDoubleArray (ulong handle, ulong id)
        {
            // id=0 should return an empty array.
            if (id == 0)
                return new double[0];

            ulong numElements = 0;
            baf2sql_array_get_num_elements(handle, id, ref numElements);
            var buf = new double[numElements];
            var res = baf2sql_array_read_double(handle, id, buf);
            if (res == 0) ThrowLastBaf2SqlError();
            return buf;
        }

        /// <summary>
        /// Same count-then-read pattern for float data, without the id 0 shortcut.
        /// </summary>
        private static float[] GetBafFloatArray (ulong handle, ulong id)
        {
            ulong numElements = 0;
            baf2sql_array_get_num_elements(handle, id, ref numElements);
            var buf = new float[numElements];
            var res = baf2sql_array_read_float(handle, id, buf);
            if (res == 0) ThrowLastBaf2SqlError();
            return buf;
        }

        /// <summary>
        /// Same count-then-read pattern for unsigned 32-bit data, also without the id 0 shortcut.
        /// </summary>
        private static uint[] GetBafUInt32Array (ulong handle, ulong id)
        {
            ulong numElements = 0;
            baf2sql_array_get_num_elements(handle, id, ref numElements);
            var buf = new uint[numElements];
            var res = baf2sql_array_read_uint32(handle, id, buf);
            if (res == 0) ThrowLastBaf2SqlError();
            return buf;
        }

        /// <summary>
        /// Returns the value computed in PreInit. Unlike the scan accessors it does not trigger
        /// PreInit, so it reads 0 until PreInit has run.
        /// </summary>
        protected override float MaximumIntensity
        {
            get { return (float) maxIntensity; }
        }

        /// <summary>
        /// A folder qualifies only if it directly contains the analysis .baf file named by
        /// Suffix.AnalysisBaf.
        /// </summary>
        public override bool IsSuitableFile (string path1)
        {
            var path = System.IO.Path.Combine(
                path1, MsLib.Filenames.Suffix.AnalysisBaf);
            return File.Exists(path);
        }

        /// <summary>
        /// Builds all per-scan state in one pass, and the order matters. The handle is opened first
        /// so a failure stops before any query, the lookup maps are read before the Spectra scan
        /// that indexes them, and the profile template is fetched last because it needs both the
        /// handle and the hasProfiles list.
        /// </summary>
        protected override void PreInit()
        {
            var path = System.IO.Path.Combine(base.Path, MsLib.Filenames.Suffix.AnalysisBaf);
            handle = baf2sql_array_open_storage(path);
            if (handle == 0) ThrowLastBaf2SqlError();
            // The connection is closed once the lists are filled; later reads use only the native
            // handle.
            using (var connection = new SQLiteConnection())
            {
                connection.ConnectionString = "Data Source=" + GetSqLiteCacheFilename(path);
                connection.Open();

                var parentMassMap = ReadParentMassMap(connection);
                var acquisitionKeyMap = ReadAcquisitionKeyMap(connection);

                // Maps each variable number from toBeRead to its own map from spectrum id to that
                // variable's value.
                var addtlVariablesMap = new Dictionary<int, Dictionary<int, double>>();
                foreach (var i in toBeRead)
                {
                    addtlVariablesMap.Add(i, GetAddtlVariables(connection, i));
                }

                var command = new SQLiteCommand(connection);
                try
                {
                    // All lists are recreated here, so a repeated PreInit replaces earlier
                    // contents rather than appending to them.
                    hasProfiles = new List<bool>();
                    hasLines = new List<bool>();
                    profileMzIds = new List<ulong>();
                    profileIntensityIds = new List<ulong>();
                    lineMzIds = new List<ulong>();
                    lineIntensityIds = new List<ulong>();
                    rts = new List<double>();
                    polarityIsPositive = new List<bool>();
                    levels = new List<MsLevel>();
                    sumIntensities = new List<double>();
                    maxIntensities = new List<double>();
                    parentMzs = new List<double>();
                    isolationMzsMin = new List<double>();
                    isolationMzsMax = new List<double>();
                    collisionEnergies = new List<float>();
                    digitSummations = new List<float>();

                    hasAnyLines = false;
                    hasAnyProfiles = false;

                    // Ordering by Rt fixes the scan numbering, so the earliest spectrum becomes
                    // scan 1.
                    command.CommandText =
                        @"SELECT ProfileMzId, ProfileIntensityId, LineMzId, LineIntensityId, Rt, AcquisitionKey, SumIntensity, MaxIntensity, Id FROM Spectra ORDER BY Rt";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A profile counts only if both its mass and intensity ids are
                            // present. Otherwise both ids stay 0 and are still added, which keeps
                            // all lists aligned by index.
                            var hasProfile = !reader.IsDBNull(0) && !reader.IsDBNull(1);
                            var profileMzId = 0ul;
                            var profileIntensityId = 0ul;
                            if (hasProfile)
                            {
                                profileMzId = (ulong) reader.GetInt64(0);
                                profileIntensityId = (ulong) reader.GetInt64(1);
                                hasAnyProfiles = true;
                            }
                            hasProfiles.Add(hasProfile);
                            profileMzIds.Add(profileMzId);
                            profileIntensityIds.Add(profileIntensityId);

                            // Populate collection of Lines (centroid) data:
                            var hasLine = !reader.IsDBNull(2) && !reader.IsDBNull(3);
                            var lineMzId = 0ul;
                            var lineIntensityId = 0ul;
                            if (hasLine)
                            {
                                lineMzId = (ulong) reader.GetInt64(2);
                                lineIntensityId = (ulong) reader.GetInt64(3);
                                hasAnyLines = true;
                            }
                            hasLines.Add(hasLine);
                            lineMzIds.Add(lineMzId);
                            lineIntensityIds.Add(lineIntensityId);
                            // Division by 60 converts to minutes, e.g. 90 becomes 1.5.
                            var rt = reader.GetDouble(4)/60.0; // min.
                            rts.Add(rt);

                            // Each spectrum's AcquisitionKey must be present in the map read
                            // earlier, or the dictionary indexer throws.
                            var acquisitionKey = reader.GetInt32(5);
                            var polarity = acquisitionKeyMap[acquisitionKey].polarity;
                            var scanMode = acquisitionKeyMap[acquisitionKey].scanMode;
                            var acquisitionMode = acquisitionKeyMap[acquisitionKey].acquisitionMode;
                            var msLevel = acquisitionKeyMap[acquisitionKey].msLevel;
                            // MsLevel 0 is treated as MS1 and any other value as MS2. Polarity
                            // code 0 is recorded as positive and every other code as negative.
                            var level = msLevel == 0 ? MsLevel.Ms1 : MsLevel.Ms2;
                            polarityIsPositive.Add(polarity == 0);
                            levels.Add(level);
                            var sumIntensity = reader.GetDouble(6);
                            sumIntensities.Add(sumIntensity);
                            var maxIntensity = reader.GetDouble(7);
                            maxIntensities.Add(maxIntensity);

                            var id = reader.GetInt32(8);
                            var parentMz = 0.0;
                            var isolationMinMz = 0.0;
                            var isolationMaxMz = 0.0;
                            var collisionEnergy = 0.0F;
                            // Precursor details are filled only for MS2 spectra that have a Steps
                            // row. The parent m/z is the first Steps mass for that spectrum, and
                            // the isolation window is centred on the isolation mass, e.g. centre
                            // 500 and width 2 give 499 to 501. All other spectra keep 0 for these
                            // four values.
                            if (msLevel > 0 && parentMassMap.ContainsKey(id))
                            {
                                parentMz = parentMassMap[id][0];
                                var isolationCenter = addtlVariablesMap[msmsIsolationMassAct][id];
                                var isolationWidth = addtlVariablesMap[quadrupoleIsolationResolutionAct][id];
                                isolationMinMz = isolationCenter - isolationWidth/2;
                                isolationMaxMz = isolationCenter + isolationWidth/2;
                                collisionEnergy = (float) addtlVariablesMap[collisionEnergyAct][id];
                            }

                            var digitSummation = 0.0F;
                            // Digitizer summation is looked up only for spectra listed in the
                            // parent mass map; all others keep 0.
                            if (parentMassMap.ContainsKey(id))
                            {
                                digitSummation = (float) addtlVariablesMap[digitizerSummation][id];
                            }

                            parentMzs.Add(parentMz);
                            isolationMzsMin.Add(isolationMinMz);
                            isolationMzsMax.Add(isolationMaxMz);
                            collisionEnergies.Add(collisionEnergy);
                            digitSummations.Add(digitSummation);
                        }
                    }
                }
                finally
                {
                    command.Dispose();
                }
            }

            // Overall maximum over the per-spectrum MaxIntensity column.
            maxIntensity = ArrayUtils.Max(maxIntensities);

            // The template is read only once. If there are no profile spectra it stays null, and
            // minMz and maxMz stay 0.
            if (hasAnyProfiles)
            {
                var mzId = GetFirstProfileMzId(hasProfiles, profileMzIds);
                profileMassTemplate = GetBafDoubleArray(handle, mzId);
                minMz = profileMassTemplate[0];
                maxMz = profileMassTemplate[profileMassTemplate.Length - 1];
            }

            // Set last, so the accessors retry PreInit if any step above throws.
            preInitialized = true;
        }

        /// <summary>
        /// Reads one variable's values from the Variables table joined to Spectra, keyed by
        /// spectrum id. Rows with a null spectrum id are skipped, and a second value for the same
        /// spectrum makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<int, double> GetAddtlVariables (SQLiteConnection connection, int var)
        {
            var map = new Dictionary<int, double>();
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT s.Id, v.Value FROM Variables v "
                                      + "JOIN Spectra s ON s.Id=v.Spectrum "
                                      + "WHERE Variable=@var ORDER BY s.Rt";
                command.Parameters.AddWithValue("@var", var);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0))
                            continue;
                        var spectrumId = reader.GetInt32(0);
                        var value = reader.GetDouble(1);
                        map.Add(spectrumId, value);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Loads the AcquisitionKeys table into a map by Id. Rows with a null Id or Polarity are
        /// skipped, and when an Id repeats the first row is kept.
        /// </summary>
        private static Dictionary<int, AcquisitionKeys> ReadAcquisitionKeyMap (SQLiteConnection connection)
        {
            var map = new Dictionary<int, AcquisitionKeys>();
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText =
                    "SELECT Id, Polarity, ScanMode, AcquisitionMode, MsLevel FROM AcquisitionKeys";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var hasValues = !reader.IsDBNull(0) && !reader.IsDBNull(1);
                        if (!hasValues)
                            continue;
                        var acqKey = reader.GetInt32(0); // Id.
                        if (!map.ContainsKey(acqKey))
                        {
                            var keys = new AcquisitionKeys
                            {
                                polarity = reader.GetInt32(1),
                                scanMode = reader.GetInt32(2),
                                acquisitionMode = reader.GetInt32(3),
                                msLevel = reader.GetInt32(4)
                            };
                            map.Add(acqKey, keys);
                        }
                    }
                }
            }
            return map;
        }


        /// <summary>
        /// Groups every Steps mass by its target spectrum id, in read order. A spectrum with
        /// several steps gets several masses, of which PreInit uses only the first.
        /// </summary>
        private static Dictionary<int, List<double>> ReadParentMassMap (SQLiteConnection connection)
        {
            var map = new Dictionary<int, List<double>>();
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText =
                    @"SELECT TargetSpectrum, Mass FROM Steps";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var hasValues = !reader.IsDBNull(0) && !reader.IsDBNull(1);
                        if (!hasValues)
                            continue;
                        var spectrumId = reader.GetInt32(0);
                        var mz = reader.GetDouble(1);
                        if (!map.ContainsKey(spectrumId))
                        {
                            map.Add(spectrumId, new List<double>());
                        }
                        map[spectrumId].Add(mz);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Returns the mass-array id of the first spectrum flagged as having a profile. PreInit
        /// calls it only when hasAnyProfiles is true, so the final throw is not reached from there.
        /// </summary>
        private static ulong GetFirstProfileMzId (IList<bool> hasProfiles, IList<ulong> profileMzIds)
        {
            for (var i = 0; i < hasProfiles.Count; i++)
            {
                if (hasProfiles[i])
                    return profileMzIds[i];
            }
            throw new Exception("Never get here");
        }


        public override string Suffix
        {
            get
            {
                // “.d” is the official extension for a Bruker folder.
                return ".d";
            }
        }

        protected override string Name
        {
            get { return "Bruker folder"; }
        }

        /// <summary>
        /// Every file read by this class is reported with the Bruker TOF instrument by default.
        /// </summary>
        public override MsInstrument DefaultInstrument
        {
            get
            {
                return MsInstrument.brukerTof;
            }
        }

        /// <summary>
        /// Returns true when the needed DLL is present.
        /// </summary>
        public override bool IsInstalled
        {
            // Creating an SQLiteException forces the System.Data.SQLite assembly to load. If it
            // cannot be loaded, the exception is caught and the reader reports itself as not
            // installed.
            get
            {
                try
                {
                    // Test for System.Data.SQLite
                    new SQLiteException();
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The path handed to this reader is the .d folder, and the .baf is found inside it.
        /// </summary>
        public override bool IsFolderBased
        {
            get { return true; }
        }

        public override bool NeedsGrid
        {
            get { return false; }
        }

        /// <summary>
        /// Text shown when IsInstalled returns false.
        /// </summary>
        public override string InstallMessage
        {
            get
            {
                return
                    "SQLite appears not to be installed. " +
                    "It can be obtained here: " +
                    "http://system.data.sqlite.org/index.html/doc/trunk/www/downloads.wiki " +
                    "Setups for 64-bit Windows (.NET Framework 4.5)";
            }
        }

        /// <summary>
        /// Scan numbers start at 1. The PreInit call means that reading the first scan number alone
        /// is enough to open the data.
        /// </summary>
        public override int FirstScanNumber
        {
            get
            {
                if (!preInitialized)
                    PreInit();
                return 1;
            }
        }

        /// <summary>
        /// Equals the number of Spectra rows, since every row adds one entry to profileMzIds
        /// whether or not it has a profile.
        /// </summary>
        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized)
                    PreInit();
                return profileMzIds.Count;
            }
        }

        /// <summary>
        /// Builds scan metadata only from the lists filled in PreInit. The mass range is the shared
        /// template range for every scan, and the fields set to NaN or to fixed constants are not
        /// read from the file.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber (int scanNumber)
        {
            if (!preInitialized)
                PreInit();
            var indexNumber = scanNumber - 1;
            var d = new ScanInfo
            {
                positiveIonMode = polarityIsPositive[indexNumber],
                msLevel = levels[indexNumber],
                min = minMz,
                max = maxMz,
                ms2ParentMz = parentMzs[indexNumber],
                tic = (float) sumIntensities[indexNumber],
                // sumIntensities values don't *quite* agree with Bruker's DataAnalysis.
                // The direction is as expected, but the numerical values differ by a few%.
                rt = (float) rts[indexNumber],
                hasProfile = true,
                hasCentroid = true,
                isSim = false,
                ms2IsolationMin = isolationMzsMin[indexNumber],
                ms2IsolationMax = isolationMzsMax[indexNumber],
                analyzer = MsmsMassAnalyzerEnum.Tof,
                resolution = float.NaN,
                basepeakIntensity = (float) maxIntensities[indexNumber],
                intenseCompFactor = double.NaN,
                emIntenseComp = double.NaN,
                rawOvFtT = double.NaN,
                ms2FragType = FragmentationTypeEnum.unknown,
                summations = digitSummations[indexNumber],
                ionInjectionTime = 1.0F,
            };
            // Collision energy is set only for MS2 scans; MS1 scans keep ScanInfo's default
            // energy.
            if (d.msLevel == MsLevel.Ms2)
            {
                d.energy = collisionEnergies[indexNumber];
            }
            return d;
        }

        /// <summary>
        /// Raised whenever a baf2sql call reports failure, with the library's own error text as the
        /// message.
        /// </summary>
        [Serializable]
        public class Baf2SqlException : Exception
        {
            public Baf2SqlException()
            {
            }

            public Baf2SqlException(string message) : base(message)
            {
            }

            public Baf2SqlException(string message, Exception inner) : base(message, inner)
            {
            }

            protected Baf2SqlException(
                SerializationInfo info,
                StreamingContext context)
            {
            }
        }
    }
}

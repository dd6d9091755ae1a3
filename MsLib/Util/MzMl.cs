/*
 * Reads spectra from an indexed mzML file by random access instead of parsing the whole document.
 * The constructor reads the file backward to find the index offset, then parses the spectrum index
 * into a map from scan number to byte position. Each later request seeks the one shared
 * StreamReader to that position and collects the text of a single spectrum element. It then parses
 * that text with XmlTextReader, either for header metadata from the elements before the binary
 * arrays, or for peak arrays decoded from base64 and optionally zlib-inflated. Because every
 * request moves the same stream, concurrent calls on one instance would disturb each other's
 * position.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using BaseLib.Util;

namespace MsLib.Util
{
    public class MzMl
    {
        /// <summary>
        /// File-level metadata holder with plain get/set properties and no logic of its own.
        /// </summary>
        public class Header 
        {
            private int _scanCount;

            public int ScanCount {
                get { return _scanCount; }
                set { _scanCount = value; }
            }

            private double _startTime;

            public double StartTime {
                get { return _startTime; }
                set { _startTime = value; }
            }
            private double _endTime;

            public double EndTime {
                get { return _endTime; }
                set { _endTime = value; }
            }
            private string _parentFile;

            public string ParentFile {
                get { return _parentFile; }
                set { _parentFile = value; }
            }
            private string _parentFileSha1;

            public string ParentFileSha1 {
                get { return _parentFileSha1; }
                set { _parentFileSha1 = value; }
            }
            private string _machineModel;

            public string MachineModel {
                get { return _machineModel; }
                set { _machineModel = value; }
            }
            private string _machineManufacturer;

            public string MachineManufacturer {
                get { return _machineManufacturer; }
                set { _machineManufacturer = value; }
            }
            private int _resolution;

            public int Resolution {
                get { return _resolution; }
                set { _resolution = value; }
            }

        }

        /// <summary>
        /// Per-scan metadata that GetScanHeader fills from the cvParam and userParam elements of
        /// one spectrum; fields with no matching element keep their default values.
        /// </summary>
        public class ScanHeader
        {
            private int _msLevel;

            public int MsLevel {
                get { return _msLevel; }
                set { _msLevel = value; }
            }
            private int _scanNumber;

            public int ScanNumber {
                get { return _scanNumber; }
                set { _scanNumber = value; }
            }
            private float _retentionTime;

            public float RetentionTime {
                get { return _retentionTime; }
                set { _retentionTime = value; }
            }
            private double _lowMz;

            public double LowMz {
                get { return _lowMz; }
                set { _lowMz = value; }
            }
            private double _highMz;

            public double HighMz {
                get { return _highMz; }
                set { _highMz = value; }
            }
            private double _basePeakMz;

            public double BasePeakMz {
                get { return _basePeakMz; }
                set { _basePeakMz = value; }
            }
            private float _basePeakIntensity;

            public float BasePeakIntensity {
                get { return _basePeakIntensity; }
                set { _basePeakIntensity = value; }
            }
            private float _totalIonCurrent;

            public float TotalIonCurrent {
                get { return _totalIonCurrent; }
                set { _totalIonCurrent = value; }
            }
            private ScanType _scanType;

            public ScanType ScanType {
                get { return _scanType; }
                set { _scanType = value; }
            }
            private string _polarity;

            public string Polarity {
                get { return _polarity; }
                set { _polarity = value; }
            }
            private SignalType _signalType;

            public SignalType SignalType {
                get { return _signalType; }
                set { _signalType = value; }
            }
            private string _filterLine;

            public string FilterLine {
                get { return _filterLine; }
                set { _filterLine = value; }
            }
            private double _isolationMin;

            public double IsolationMin {
                get { return _isolationMin; }
                set { _isolationMin = value; }
            }
            private double _isolationMax;

            public double IsolationMax {
                get { return _isolationMax; }
                set { _isolationMax = value; }
            }
            private double _precursorMz;

            public double PrecursorMz {
                get { return _precursorMz; }
                set { _precursorMz = value; }
            }
            private int _precursorCharge;

            public int PrecursorCharge {
                get { return _precursorCharge; }
                set { _precursorCharge = value; }
            }
            private float _precursorIntensity;

            public float PrecursorIntensity {
                get { return _precursorIntensity; }
                set { _precursorIntensity = value; }
            }
            private float _collisionEnergy;

            public float CollisionEnergy {
                get { return _collisionEnergy; }
                set { _collisionEnergy = value; }
            }
            private MsLib.Fragment.FragmentationTypeEnum _fragmentationType;

            public MsLib.Fragment.FragmentationTypeEnum FragmentationType {
                get { return _fragmentationType; }
                set { _fragmentationType = value; }
            }
        }

        private string _filename;
        private StreamReader _stream;
        private int _minScanNumber;
        private int _maxScanNumber;
        private Header _header;
        /// <summary>
        /// Filled only by the constructor, keyed by the scan number parsed from each spectrum
        /// offset's idRef; every lookup by GetScanPeakData and GetScanHeaderData goes through it.
        /// </summary>
        private Dictionary<int, Index> _scanNumberToIndex = new Dictionary<int, Index>();

        /// <summary>
        /// Captures the first run of digits in a string; GetIndexData uses it to pull the numeric
        /// index offset out of text that may still contain tag fragments.
        /// </summary>
        private readonly Regex _regexInteger = new Regex(@"([\d]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// One entry of the spectrum index; Position is a byte offset into the file, used directly
        /// with Seek.
        /// </summary>
        private class Index
        {
            public int ScanNumber;
            public string Id;
            public long Position;
        }


        /// <summary>
        /// Builds the scan index at once, so a file without a readable index fails here rather than
        /// on first access.
        /// </summary>
        public MzMl(string filename)
        {
            _filename = filename;
            _stream = new StreamReader(_filename);
            // Min and max start at opposite extremes so the first offset sets both; with no
            // spectrum offsets they stay that way, and the range checks in the getters reject
            // every scan number.
            _minScanNumber = Int32.MaxValue;
            _maxScanNumber = Int32.MinValue;

            string indexData = GetIndexData();
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(indexData));
            bool spectrumIndexFlag = false;
            while (xmlReader.Read()) {
                xmlReader.MoveToElement();
                if (xmlReader.IsStartElement("index")) {
                    string indexName = xmlReader.GetAttribute("name");
                    // Only offsets inside the index named "spectrum" are recorded; any other index
                    // sets the flag back to false, so its offsets are skipped.
                    spectrumIndexFlag = (indexName != null && indexName == "spectrum");

                }
                else if (spectrumIndexFlag && xmlReader.IsStartElement("offset")) {
                    string id = xmlReader.GetAttribute("idRef");
                    if (id == null) {
                        continue;
                    }
                    // An idRef such as "controllerType=0 controllerNumber=1 scan=17" splits on
                    // spaces and '=' into tokens where the one after "scan" is "17"; an id without
                    // a "scan" token cannot be parsed this way.
                    string[] idsplit = id.Split(new char[] {' ', '='});
                    int scan = Int32.Parse(idsplit[ArrayUtils.IndexOf(idsplit, "scan") + 1]);
                    _minScanNumber = Math.Min(_minScanNumber, scan);
                    _maxScanNumber = Math.Max(_maxScanNumber, scan);

                    Index i = new Index();
                    i.ScanNumber = scan;
                    // Reads the element's text as the byte offset and advances the reader past the
                    // element.
                    i.Position = xmlReader.ReadElementContentAsLong();
                    // Dictionary.Add throws on a duplicate scan number, so two offsets for the
                    // same scan abort construction.
                    _scanNumberToIndex.Add(scan, i);
                }
            }
        }

        public Header GetHeader()
        {
            return _header;
        }
        public int GetNumSpectra()
        {
            return _scanNumberToIndex.Count;
        }

        public int GetFirstSpectrumNumber()
        {
            return _minScanNumber;
        }

        public int GetLastSpectrumNumber()
        {
            return _maxScanNumber;
        }

        /// <summary>
        /// Only the minimum and maximum are checked here; a number inside the range but absent from
        /// the index fails later at the dictionary lookup in GetScanHeaderData.
        /// </summary>
        public ScanHeader GetScanHeader(int scannumber)
        {
            if (scannumber < _minScanNumber || scannumber > _maxScanNumber) {
                throw new Exception("Undefined scan-number: " + scannumber + " outside (" + _minScanNumber + "," + _maxScanNumber + ")");
            }

            ScanHeader header = new ScanHeader();
            //default fragmentation type
            header.FragmentationType = Fragment.FragmentationTypeEnum.hcd;
            // The text ends before the binary arrays, so this parse never decodes peak data.
            string scanHeaderData = GetScanHeaderData(scannumber);
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(scanHeaderData));
            while (xmlReader.Read()) {
                xmlReader.MoveToElement();
                if (xmlReader.IsStartElement("spectrum")) {
                    string id = xmlReader.GetAttribute("id");

                    // Same "scan" token extraction as in the constructor, here applied to the
                    // spectrum element's own id.
                    string[] idsplit = id.Split(new char[] {' ', '='});
                    int num = Int32.Parse(idsplit[ArrayUtils.IndexOf(idsplit, "scan") + 1]);
                    header.ScanNumber = num;
                }
                else if (xmlReader.IsStartElement("cvParam")) {
                    //accessions are used because names are not exported by
                    //  the latest version of pwiz via the mzml tool.
                    string accession = xmlReader.GetAttribute("accession");
                    // Values are parsed straight from the value attribute; a missing or
                    // non-numeric value throws from Parse.
                    if (accession == "MS:1000511") {
                        header.MsLevel = int.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000127") {
                        header.SignalType = SignalType.Centroid;
                    }
                    else if (accession == "MS:1000128") {
                        header.SignalType = SignalType.Profile;
                    }
                    else if (accession == "MS:1000129") {
                        header.Polarity = "negative";
                    }
                    else if (accession == "MS:1000130") {
                        header.Polarity = "positive";
                    }
                    else if (accession == "MS:1000579") {
                        header.ScanType = ScanType.FullScan;
                    }
                    else if (accession == "MS:1000580") {
                        header.ScanType = ScanType.Ms2;
                    }
                    else if (accession == "MS:1000504") {
                        header.BasePeakMz = double.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000505") {
                        header.BasePeakIntensity = float.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000285") {
                        header.TotalIonCurrent = float.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000528") {
                        header.LowMz = double.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000527") {
                        header.HighMz = double.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000512") {
                        header.FilterLine = xmlReader.GetAttribute("value");
                    }
                    else if (accession == "MS:1000016") {
                        header.RetentionTime = float.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000744") {
                        // Both this cvParam and the Thermo userParam below write PrecursorMz, so
                        // whichever appears later in the spectrum wins.
                        header.PrecursorMz = double.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000041") {
                        header.PrecursorCharge = int.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000045") {
                        header.CollisionEnergy = float.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000133") {
                        header.FragmentationType = Fragment.FragmentationTypeEnum.cid;
                    }
                    else if (accession == "MS:1000598") {
                        header.FragmentationType = Fragment.FragmentationTypeEnum.etd;
                    }
                    else if (accession == "MS:1000794") {
                        header.IsolationMin = double.Parse(xmlReader.GetAttribute("value"));
                    }
                    else if (accession == "MS:1000793") {
                        header.IsolationMax = double.Parse(xmlReader.GetAttribute("value"));
                    }
                }
                else if (xmlReader.IsStartElement("userParam")) {
                    string name = xmlReader.GetAttribute("name");
                    if (name == "[Thermo Trailer Extra]Monoisotopic M/Z:") {
                        header.PrecursorMz = double.Parse(xmlReader.GetAttribute("value"));
                    }
                }
            }

            return header;
        }

        /// <summary>
        /// Returns the peaks reordered by ascending m/z, with each intensity kept paired to its
        /// m/z.
        /// </summary>
        public Search.Spectrum GetSpectrumFromScanNum(int scannumber)
        {
            double[,] massList = this.GetMassListFromScanNum(scannumber);
            // The list has two rows, so Length / 2 is the peak count: a 2×5 list has Length 10 and
            // yields 5 peaks.
            double[] masses = new double[massList.Length / 2];
            float[] intensities = new float[massList.Length / 2];
            for (int i = 0; i < (massList.Length / 2); i++) {
                masses[i] = massList[0, i];
                // Intensities are narrowed from double to float here.
                intensities[i] = (float) massList[1, i];
            }

            // Order gives the index sequence that sorts masses; applying the same order to both
            // arrays keeps pairs aligned, e.g. masses {300, 100} with order {1, 0} become {100,
            // 300}.
            int[] order = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, order);
            intensities = ArrayUtils.SubArray(intensities, order);

            return new Search.Spectrum(masses, intensities);
        }


        /// <summary>
        /// Row 0 of the result holds m/z values and row 1 the matching intensities.
        /// </summary>
        public double[,] GetMassListFromScanNum(int scannumber)
        {
            if (scannumber < _minScanNumber || scannumber > _maxScanNumber) {
                throw new Exception("Undefined scan-number: " + scannumber + " outside (" + _minScanNumber + "," + _maxScanNumber + ")");
            }

            // Precision, compression and array kind persist from one binary array to the next
            // within this spectrum until another cvParam changes them; once compression is
            // switched off it stays off for the rest of the call.
            bool decodeData = true; // false not compressed, true is compressed
            int value = 0;//0 for m/z, 1 for intensitiy;
            // 32-bit is assumed when no precision cvParam precedes a binary element.
            int precisionValue = 32;
            double[] mzs = null;
            double[] intensities = null;
            string scanPeakData = GetScanPeakData(scannumber);
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(scanPeakData));
            while (xmlReader.Read()) {
                xmlReader.MoveToElement();
                if (xmlReader.IsStartElement("cvParam")) {
                    string accession = xmlReader.GetAttribute("accession");
                    if (accession == "MS:1000521") {
                        //32 bit
                        precisionValue = 32;
                    }
                    else if (accession == "MS:1000523") {
                        //64 bit
                        precisionValue = 64;
                    }
                    else if (accession == "MS:1000576") {
                        decodeData = false;
                    }
                    else if (accession == "MS:1000514") {
                        value = 0;
                    }
                    else if (accession == "MS:1000515") {
                        value = 1;
                    }
                }
                else if (xmlReader.IsStartElement("binary"))
                {
                    // Each binary element is decoded with whatever settings the cvParams before it
                    // set, so those cvParams must precede their binary element in document order.
                    string data = xmlReader.ReadElementContentAsString();
                    
                    byte[] bytes = Convert.FromBase64String(data);

                    if (decodeData) {
                        bytes = Decompress(bytes);
                    }

                    // The decoded bytes are always read as little-endian values of the chosen
                    // width.
                    double[] peaks = ByteArray.ToDoubleArray(bytes, ByteArray.endianLittle, precisionValue);
                    // Any array not marked as m/z is treated as intensities, and a later array of
                    // the same kind replaces an earlier one.
                    if (value == 0) {
                        mzs = peaks;
                    }
                    else {
                        intensities = peaks;
                    }
                }
            }

            // Both an m/z array and an intensity array are required; a spectrum missing either one
            // is rejected.
            if (mzs == null || intensities == null) {
                throw new Exception("Malformed mzMl format.");
            }

            // The m/z array's length sets the peak count, so the intensity array must have at
            // least that many entries.
            double[,] list = new double[2, mzs.Length];
            for (int i = 0; i < mzs.Length; i++) {
                list[0, i] = mzs[i];
                list[1, i] = intensities[i];

            }

            return list;
        }

        /// <summary>
        /// Returns the text from the opening of indexList through its closing tag, which the
        /// constructor parses for spectrum offsets.
        /// </summary>
        private string GetIndexData()
        {
            string line = null;
            // Reading backward from the end finds the trailing index offset without scanning the
            // whole file.
            StreamBackwardReader sbr = new StreamBackwardReader(_filename);
            bool _foundLast = false;
            while (!_foundLast) {
                line = sbr.ReadLine();

                if (line.Contains("</indexedmzML>")) {
                    _foundLast = true;
                }
            }
            if (!_foundLast) {
                throw new Exception("Invalid mzML file; couldn't locate the ending </indexedmzML> tag.");
            }

            // Skips backward to the line that closes indexListOffset.
            while (!line.Contains("</indexListOffset>")) {
                line = sbr.ReadLine();
            }
            // Lines are read backward, so they are added after the text gathered so far; the regex
            // only needs the first digit run, which comes from the closing-tag line or a line just
            // before it.
            while (!line.Contains("<indexListOffset>")) {
                line = line + sbr.ReadLine();
            }

            sbr.Close();
            // Parsed as Int64 so offsets beyond 4 GB are accepted; the
            // regex takes the first run of digits in the gathered text as the offset.
            long tmp = Int64.Parse(_regexInteger.Match(line).Groups[1].ToString());
            // StreamReader keeps its own buffer, so after the Seek that buffer is discarded;
            // otherwise ReadLine would return stale text from the old position.
            _stream.BaseStream.Seek(tmp, SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            StringBuilder sb = new StringBuilder();
            do {
                line = _stream.ReadLine();
                sb.Append(line);
                // Newlines are kept so the index text stays line-structured for the XML reader.
                sb.Append("\n");
            }
            while (!line.Contains("</indexList>"));
            string data = sb.ToString();

            //start from indexlist
            int start = data.IndexOf("<indexList");
            // 12 is the length of "</indexList>", so the substring ends just after the closing
            // tag.
            return data.Substring(start, data.IndexOf("</indexList>") + 12 - start);
        }

        /// <summary>
        /// Returns one full spectrum element, including its binary data arrays.
        /// </summary>
        private string GetScanPeakData(int scannumber)
        {
            // Same seek-and-discard step as in GetIndexData, which is needed each time because the
            // stream is shared across calls.
            _stream.BaseStream.Seek(_scanNumberToIndex[scannumber].Position, System.IO.SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            string line;
            // Skips any lines before the spectrum start in case the stored offset falls before the
            // tag.
            do {
                line = _stream.ReadLine();
            }
            while (!line.Contains("<spectrum"));
            StringBuilder sb = new StringBuilder(line);
            do {
                line = _stream.ReadLine();
                // Lines are joined without separators, so the result is one long line of XML.
                sb.Append(line);
            }
            while (!line.Contains("</spectrum>"));

            string data = sb.ToString();
            int start = data.IndexOf("<spectrum");
            // 11 is the length of "</spectrum>"; text after the closing tag on the same line is
            // cut off.
            return data.Substring(start, data.IndexOf("</spectrum>") + 11 - start);
        }

        /// <summary>
        /// Collects the spectrum element only up to its binary arrays, so header parsing skips
        /// reading and decoding the peak data.
        /// </summary>
        private string GetScanHeaderData(int scannumber)
        {
            _stream.BaseStream.Seek(_scanNumberToIndex[scannumber].Position, System.IO.SeekOrigin.Begin);
            _stream.DiscardBufferedData();
            string line;

            do {
                line = _stream.ReadLine();
            }
            while (!line.Contains("<spectrum"));
            StringBuilder sb = new StringBuilder(line);
            do {
                line = _stream.ReadLine();
                sb.Append(line);
            }
            while (!line.Contains("<binaryDataArrayList"));

            string s = sb.ToString();
            int x = s.IndexOf("<spectrum");
            // The substring stops one character before "<binaryDataArrayList", and "</spectrum>"
            // is appended so the fragment ends with the spectrum element closed for the XML
            // reader.
            return s.Substring(x, s.IndexOf("<binaryDataArrayList") - 1 - x) + "</spectrum>";
        }

        /// <summary>
        /// Inflates zlib data in 1024-byte chunks and joins the chunks into one array of exactly
        /// the inflated length.
        /// </summary>
        private static byte[] Decompress(byte[] bytes)
        {
            zlib.ZStream zStream = new zlib.ZStream();
            zStream.next_in = bytes;
            zStream.next_in_index = 0;
            zStream.avail_in = bytes.Length;
            zStream.inflateInit();
            int totalLength = 0;
            List<byte[]> listOfArrays = new List<byte[]>();
            while (true) {
                zStream.next_out = new byte[1024];
                zStream.next_out_index = 0;
                zStream.avail_out = 1024;
                // The chunk is added before inflate writes into it, so the list holds every buffer
                // that received output, including the final partial one.
                listOfArrays.Add(zStream.next_out);
                int rt = zStream.inflate(0);
                // Counts only the bytes written this round; a final chunk that gets 300 bytes adds
                // 1024 - 724 = 300.
                totalLength += 1024 - zStream.avail_out;
                if (rt == zlib.zlibConst.Z_STREAM_END) {
                    break;
                }
                else if (rt != zlib.zlibConst.Z_OK) {
                    // Any status other than OK or STREAM_END raises an exception carrying zlib's
                    // message.
                    throw new zlib.ZStreamException(zStream.msg);
                }
            }
            zStream.inflateEnd();
            //vector<byte> : list<byte[]>, decompressedData: bytes[]
            byte[] decompressedData = new byte[totalLength];

            int sum = 0;
            foreach (byte[] bs in listOfArrays) {
                // All chunks but the last are full, so the copy length is capped by what remains:
                // with totalLength 1324, the first copy moves 1024 bytes and the second moves 300.
                Buffer.BlockCopy(bs, 0, decompressedData, sum, totalLength - sum > 1024 ? 1024 : totalLength - sum);
                sum += bs.Length;
            }

            return decompressedData;
        }

    }
}

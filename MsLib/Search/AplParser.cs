/*
 * Reads and writes the peak-list text format, in which each spectrum is a block between "peaklist
 * start" and "peaklist end". A block holds key=value header lines followed by tab-separated peak
 * lines. Reading is pull-based: Next scans the reader line by line and builds one AplEntry,
 * HasNext reads one entry ahead and caches it in next, and Parse drives that pair, passing each
 * entry to handleEntry until the input ends or PleaseStop is set. The static WriteBlock overloads
 * produce the same layout, and SortByMass uses both sides to rewrite a file in precursor-mass
 * order.
 */
namespace MsLib.Search
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using BaseLib.Util;
	using BaseLib.Mol;
	using MsLib.Fragment;
	using BaseLib.Parse;
	using BaseLib.Num;

	public class AplParser
	{

		Action<AplEntry> handleEntry;
		AplEntry next = null;
		/// <summary>
		/// Count of lines read so far, used only to locate a bad peak line in the error message.
		/// </summary>
		int count;
		string filename;
		StreamReader reader;
		bool pleaseStop;

		public AplParser()
		{
		}
		public AplParser(Action<AplEntry> handleEntry)
		{
			this.handleEntry = handleEntry;
		}

		public void Parse(string fname)
		{
			Reset(fname);
			while (HasNext())
			{
				handleEntry(Next());
				// The flag is checked after each handled entry, so the handler can stop parsing
				// and the file is still closed afterwards.
				if (pleaseStop)
					break;
			}
			Close();
		}


		/// <summary>
		/// Reads from the given reader without rewinding or closing it.
		/// </summary>
		public void Parse(StreamReader reader1)
		{
			reader = reader1;
			while (HasNext())
			{
				handleEntry(Next());
				if (pleaseStop)
					break;
			}
		}


		public bool PleaseStop
		{
			set { pleaseStop = value; }
		}
		public Action<AplEntry> HandleEntry
		{
			set { this.handleEntry = value; }
		}

		// writes an entry. ch can be -1, in which case 2+ and 3+ spectra will be written by default (implicitly)
		public static void WriteBlock(AplBuffer writer, double mz, FragmentationTypeEnum fragmentation, int ch, string title, MsmsSpectrum spectrum)
		{
			// A negative charge writes two blocks with the same peaks, one with charge 2 and one
			// with charge 3.
			if (ch < 0)
			{
				WriteBlock(writer, mz, fragmentation, 2, title, spectrum);
				WriteBlock(writer, mz, fragmentation, 3, title, spectrum);
			}
			else
			{
				FragmentationType oFr = FragmentationType.FromEnum(fragmentation);
				writer.AppendLine("peaklist start");
				writer.AppendLine("mz=" + mz);
				writer.AppendLine("fragmentation=" + oFr.Name.ToUpper());
				writer.AppendLine("charge=" + ch);
				writer.AppendLine("header=" + title);
				for (int i = 0; i < spectrum.Count; i++)
				{
					writer.AppendLine(spectrum.GetMass(i).RoundSignificantDigits(8) + "\t" + spectrum.GetIntensity(i));
				}
				writer.AppendLine("peaklist end");
				writer.AppendLine("");
			}
		}

		// writes an entry. ch can be -1, in which case 2+ and 3+ spectra will be written by default (implicitly)
		public static void WriteBlock(TextWriter writer, double mz, FragmentationTypeEnum fragmentation, int ch, string title, MsmsSpectrum spectrum)
		{
			if (ch < 0)
			{
				WriteBlock(writer, mz, fragmentation, 2, title, spectrum);
				WriteBlock(writer, mz, fragmentation, 3, title, spectrum);
			}
			else
			{
				FragmentationType oFr = FragmentationType.FromEnum(fragmentation);
				writer.WriteLine("peaklist start");
				writer.WriteLine("mz=" + mz);
				writer.WriteLine("fragmentation=" + oFr.Name.ToUpper());
				writer.WriteLine("charge=" + ch);
				writer.WriteLine("header=" + title);
				for (int i = 0; i < spectrum.Count; i++)
				{
					writer.WriteLine(spectrum.GetMass(i).RoundSignificantDigits(8) + "\t" + spectrum.GetIntensity(i));
				}
				writer.WriteLine("peaklist end");
				writer.WriteLine();
			}
		}

		/// <summary>
		/// entry.Fragmentation must hold a FragmentationTypeEnum member name for Enum.Parse. A
		/// negative PrecursorCharge, such as one parsed from "charge=2-", turns into the pair of
		/// blocks for charges 2 and 3.
		/// </summary>
		public static void WriteBlock(TextWriter writer, AplEntry entry)
		{
			AplParser.WriteBlock(writer, entry.Mz, (FragmentationTypeEnum)Enum.Parse(typeof(FragmentationTypeEnum), entry.Fragmentation), entry.PrecursorCharge, entry.Title, new MsmsSpectrum(entry.Masses, entry.Intensities, MsmsSpectrum.DefaultCharges(entry.Intensities.Length), "", entry.Fragmentation));
		}

		public void Reset(string fname)
		{
			count = 0;
			next = null;
			this.filename = fname;
			// A reader kept from an earlier call is rewound to the start instead of being opened
			// again.
			if (reader == null)
			{
				reader = FileUtils.GetReader(fname);
			}
			else
			{
				reader.BaseStream.Seek(0, SeekOrigin.Begin);
			}
		}
		public void Close()
		{
			if (reader != null)
			{
				reader.Close();
				reader = null;
			}
		}

		public AplEntry Next()
		{
			// Hands out the entry that HasNext read ahead, so calls to Next and HasNext can be
			// mixed without skipping an entry.
			if (next != null)
			{
				AplEntry ret = next;
				next = null;
				return ret;
			}
			else
			{
				string line;
				bool started = false;
				AplEntry entry = new AplEntry();
				while ((line = reader.ReadLine()) != null)
				{
					count++;
					line = line.Trim();
					if (line.Length == 0)
					{
						continue;
					}
					else if (line.StartsWith("peaklist start"))
					{
						started = true;
					}
					else if (line.StartsWith("mz"))
					{
						entry.Mz = double.Parse(line.Substring(line.IndexOf('=') + 1));
					}
					else if (line.StartsWith("fragmentation"))
					{
						entry.Fragmentation = line.Substring(line.IndexOf('=') + 1);
					}
					else if (line.StartsWith("charge"))
					{
						// A trailing sign is moved to the front, so "3+" reads as 3 and "2-" as
						// -2. Text that still fails to parse gives 0.
						string charge = line.Substring(line.IndexOf('=') + 1);
						if (charge.EndsWith("+"))
						{
							charge = charge.Substring(0, charge.Length - 1);
						}
						if (charge.EndsWith("-"))
						{
							charge = "-" + charge.Substring(0, charge.Length - 1);
						}
						int ch;
						bool success = int.TryParse(charge, out ch);
						if (!success)
						{
							ch = 0;
						}
						entry.PrecursorCharge = ch;
					}
					else if (line.StartsWith("header"))
					{
						entry.Title = line.Substring(line.IndexOf('=') + 1);
					}
					else if (line.StartsWith("aacounts"))
					{
						entry.Aacount = line.Substring(line.IndexOf('=') + 1);
					}
					else if (line.StartsWith("peaklist end"))
					{
						// A block end returns the entry, and an end with no start before it is a
						// format error.
						if (!started)
						{
							throw new IOException("Found the closing 'peaklist end' without the opening 'peaklist start'");
						}
						else return entry;
					}
					else // a data line
					{
						// A peak line has mass and intensity, optionally followed by weight,
						// silInds value, correlation and an aacounts string. Fields that fail to
						// parse are left as 0.
						string[] els = line.Split('\t');
						if (els.Length < 2)
						{
							throw new Exception("Error parsing line " + count + " of apl file '" + filename + "': " + line);
						}
						double m;
						double.TryParse(els[0], out m);
						double i;
						double.TryParse(els[1], out i);
						if (els.Length == 2)
						{
							entry.Add(m, i);
						}
						else
						{
							int w;
							int.TryParse(els[2], out w);
							int s;
							int.TryParse(els[3], out s);
							float c;
							float.TryParse(els[4], out c);
							string aac = els.Length > 5 ? els[5] : null;
							entry.Add(m, i, w, s, aac, c);
						}
					}
				}
				// The input has ended, so this returns null and drops any block that was opened
				// but never closed.
				return null;
			}
		}

		public bool HasNext()
		{
			if (next == null)
			{
				next = Next();
			}
			return next != null;
		}



		/// <summary>
		/// Loads every entry into memory, orders the entries by PrecursorMass through
		/// ArrayUtils.Order and writes them with WriteBlockAif. The input peaks therefore need the
		/// extended multi-column form.
		/// </summary>
		public static void SortByMass(string inFile, string outFile) {
			List<AplEntry> entries = new List<AplEntry>();
			AplParser parser = new AplParser(entries.Add);
			parser.Parse(inFile);

			double[] ms = ArrayUtils.FillArray(i => entries[i].PrecursorMass, entries.Count);
			int[] inds = ArrayUtils.Order(ms);

			StreamWriter writer = new StreamWriter(outFile);
			foreach (AplEntry entry in inds.Select(oo => entries[oo])) {
				entry.WriteBlockAif(writer);
			}
			writer.Close();
		}


	}
}

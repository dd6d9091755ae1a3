/*
 * Persists the results of an analysis folder and loads them lazily. The stored data includes
 * protein groups, peptides, a peptide index and site arrays. The peptide index links each MS/MS
 * hit to its evidence, each evidence to its modified peptide, and each modified peptide to its
 * peptide. Most properties test a backing field for null and call a matching Read method on first
 * access; when the file is absent the field stays null and the next access tries again. Each
 * output table has an array of byte offsets into a .ser file, and a row getter opens that file
 * once, seeks to a row's offset and deserializes one object[] with the shared formatter until
 * ClearRowReaders closes the streams. Write methods emit length-prefixed binary data in exactly
 * the order the Read methods consume it, and the Extract methods shrink protein groups, sites and
 * peptides, remapping the ids that point between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using BaseLib.Data;
using BaseLib.Parse.Uniprot;
using BaseLib.Util;
using ObdaLio.Basic;
using ObdaLio.Lfq;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Search;
using MsLib.Sequence;

namespace ObdaLio.Data
{
	/// <summary>
	/// Combined result store rooted at Folder, with row access to serialized tables under
	/// SerFolder.
	/// </summary>
	public class CombinedData : BasicCombinedData
	{
		/// <summary>
		/// One formatter serves every row getter; each getter seeks its own stream first, so a row
		/// read depends only on the offset it is given.
		/// </summary>
		private readonly BinaryFormatter formatter = new BinaryFormatter();

		/// <summary>
		/// Maps each protein id to the index of the protein group that contains it; built on the
		/// first GetProteinGroupIds call.
		/// </summary>
		private Dictionary<string, int> protId2Pg;

		private LabelFreeQuantResult[] labelFree;
		private IbaqResult ibaq;
		private AvalonResult avalon;

		/// <summary>
		/// Offset arrays: entry i is the byte position in the matching .ser file where row i's
		/// serialized object[] begins, so Length is the table's row count.
		/// </summary>
		private long[] proteinTableFilePos;
		private long[] peptideTableFilePos;
		private long[] modifiedPeptideTableFilePos;
		private long[] evidenceTableFilePos;
		private long[] msmsTableFilePos;
		private long[] matchedFeaturesTableFilePos;
		private long[] aifMsmsTableFilePos;
		private long[] libraryMatchTableFilePos;
		private long[] allPeptidesTableFilePos;
		private long[] simPeptidesTableFilePos;
		private long[] parametersTableFilePos;
		private long[] summaryTableFilePos;
		private long[] msScansTableFilePos;
		private long[] simScansTableFilePos;
		private long[] msmsScansTableFilePos;
		private long[] ms3ScansTableFilePos;
		private long[] mzRangeTableFilePos;
		/// <summary>
		/// Outer index is the modification index, inner index the row of that modification's site
		/// table.
		/// </summary>
		private long[][] siteTableFilePos;
		/// <summary>
		/// Row streams are opened on first use and kept open so repeated row reads only seek;
		/// ClearRowReaders closes them all.
		/// </summary>
		private FileStream allPeptideTableRowReader;
		private FileStream matchedFeaturesTableRowReader;
		private FileStream simPeptideTableRowReader;
		private FileStream proteinTableRowReader;
		private FileStream peptideTableRowReader;
		private FileStream modifiedPeptideTableRowReader;
		private FileStream evidenceTableRowReader;
		private FileStream msmsTableRowReader;
		private FileStream aifMsmsTableRowReader;
		private FileStream parametersTableRowReader;
		private FileStream summaryTableRowReader;
		private FileStream msScansTableRowReader;
		private FileStream simScansTableRowReader;
		private FileStream msmsScansTableRowReader;
		private FileStream ms3ScansTableRowReader;
		private FileStream mzRangeTableRowReader;
		private FileStream libraryMatchTableRowReader;
		private FileStream[] siteTableRowReader;

		/// <summary>
		/// Backing field of UnidentifiedPeptides; the property itself does not load, so the lazy
		/// read happens in GetUnidentifiedPeptideAt and UnidentifiedPeptideCount.
		/// </summary>
		private UnidentifiedPeptideList ju;

		/// <summary>
		/// With readFileInfo false, file info is read only when a property such as AllEnzymes first
		/// finds its field null.
		/// </summary>
		public CombinedData(string folder, bool readFileInfo)
			: base(folder)
		{
			if(readFileInfo)
				ReadFileInfo();
		}

		public CombinedData(string folder)
			: this(folder, true)
		{
		}

		/// <summary>
		/// Touching ProteinGroupCount loads all groups; the HashSet collapses feature types
		/// repeated across annotations, and the sorted array is empty when there are no groups.
		/// </summary>
		public FeatureType[] GetAllFeatureTypes()
		{
			var types = new HashSet<FeatureType>();
			for(var i = 0; i < ProteinGroupCount; i++)
			{
				var pg = GetProteinGroupAt(i);
				foreach(var type in pg.ProteinAnnotations.SelectMany(pa => pa.Features.Keys))
					types.Add(type);
			}
			var typeArray = ArrayUtils.ToArray(types);
			Array.Sort(typeArray);
			return typeArray;
		}

		/// <summary>
		/// An int cannot be null, so a null allEnzymes serves as the sign that file info has not
		/// been read yet.
		/// </summary>
		public int MaxMissedCleavages
		{
			get
			{
				if(allEnzymes == null)
					ReadFileInfo();
				return maxMissedCleavages;
			}
			set
			{
				maxMissedCleavages = value;
			}
		}

		public EquatableArray<string>[] AllEnzymes
		{
			get
			{
				if(allEnzymes == null)
					ReadFileInfo();
				return allEnzymes;
			}
			set
			{
				allEnzymes = value;
			}
		}

		/// <summary>
		/// The getter is private; MaxMultiplicity is its reader here, while the setter stays
		/// public.
		/// </summary>
		public byte[] AllMultiplicities
		{
			private get
			{
				if(allMultiplicities == null)
					ReadFileInfo();
				return allMultiplicities;
			}
			set
			{
				allMultiplicities = value;
			}
		}

		/// <summary>
		/// Largest stored multiplicity, e.g. {1, 2, 3} gives 3.
		/// </summary>
		public byte MaxMultiplicity
		{
			get
			{
				return ArrayUtils.Max(AllMultiplicities);
			}
		}

		public char[] AllAas
		{
			get
			{
				if(allAas == null)
					ReadFileInfo();
				return allAas;
			}
			set
			{
				allAas = value;
			}
		}

		public HashSet<ushort> RestrictQuantificationMods
		{
			get
			{
				if(restrictQuantificationMods == null)
					ReadFileInfo();
				return restrictQuantificationMods;
			}
			set
			{
				restrictQuantificationMods = value;
			}
		}

		/// <summary>
		/// The "proc" subfolder of Folder.
		/// </summary>
		public string InfoFolder
		{
			get
			{
				return Path.Combine(Folder, "proc");
			}
		}

		/// <summary>
		/// Stops at the first group with known mods, so the cost is only the full group count when
		/// none has them.
		/// </summary>
		public bool HasKnownMods
		{
			get
			{
				for(var i = 0; i < ProteinGroupCount; i++)
				{
					var pg = GetProteinGroupAt(i);
					if(pg.HasKnownMods)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Reverse and contaminant groups do not count: if only a contaminant group has names the
		/// result is false.
		/// </summary>
		public bool HasProteinNames
		{
			get
			{
				for(var i = 0; i < ProteinGroupCount; i++)
				{
					var pg = GetProteinGroupAt(i);
					if(pg.HasProteinNames && !pg.IsReverse && !pg.IsContaminant)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Same filter as HasProteinNames, applied to gene names.
		/// </summary>
		public bool HasGeneNames
		{
			get
			{
				for(var i = 0; i < ProteinGroupCount; i++)
				{
					var pg = GetProteinGroupAt(i);
					if(pg.HasGeneNames && !pg.IsReverse && !pg.IsContaminant)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Loops across this class use this as their bound; after the first load it is just a null
		/// check and a Length read, and 0 means no group file was read.
		/// </summary>
		public int ProteinGroupCount
		{
			get
			{
				if(proteinGroups == null)
					ReadProteinGroups();
				return proteinGroups == null ? 0 : proteinGroups.Length;
			}
		}

		/// <summary>
		/// imod indexes the per-modification site arrays; 0 is returned only when no sites are
		/// loaded at all.
		/// </summary>
		public int GetSiteCount(int imod)
		{
			if(sites == null)
				ReadSites();
			return sites == null ? 0 : sites[imod].Length;
		}

		/// <summary>
		/// Has no null guard after the read, so it needs the unidentifiedPeptides file to exist.
		/// </summary>
		public UnidentifiedPeptide GetUnidentifiedPeptideAt(int index)
		{
			if(UnidentifiedPeptides == null)
				ReadUnidentifiedPeptides();
			return UnidentifiedPeptides.Get(index);
		}

		/// <summary>
		/// Loads the identified peptide list on first use and returns its size.
		/// </summary>
		public int PeptideCount
		{
			get
			{
				if(Peptides == null)
					ReadPeptides();
				return Peptides.Count;
			}
		}

		public int UnidentifiedPeptideCount
		{
			get
			{
				if(UnidentifiedPeptides == null)
					ReadUnidentifiedPeptides();
				return UnidentifiedPeptides == null ? 0 : UnidentifiedPeptides.Count;
			}
		}

		/// <summary>
		/// The peptide index arrays share one file written by WritePeptideIndex, so a null
		/// modpepToPep stands for the whole index being unread.
		/// </summary>
		public int ModifiedPeptideCount
		{
			get
			{
				if(modpepToPep == null)
					ReadPeptideIndex();
				return modpepToPep.Length;
			}
		}

		/// <summary>
		/// Checks modpepToPep but counts evidenceToModpep, relying on the shared index file.
		/// </summary>
		public int EvidenceCount
		{
			get
			{
				if(modpepToPep == null)
					ReadPeptideIndex();
				return evidenceToModpep.Length;
			}
		}

		/// <summary>
		/// Two parallel arrays locate a hit: msmsHitToEvidence gives the evidence id and
		/// msmsHitToEvidenceImsmsHit the slot in that evidence's MsmsHits, e.g. 42 and 1 at index 7
		/// make hit 7 the second hit of evidence 42.
		/// </summary>
		public MsmsHit GetMsmsHitAt(int index)
		{
			if(modpepToPep == null)
				ReadPeptideIndex();
			return GetEvidenceAt(msmsHitToEvidence[index]).MsmsHits[msmsHitToEvidenceImsmsHit[index]];
		}

		/// <summary>
		/// Same lookup, also returning the evidence with its modified peptide and peptide through
		/// GetEvidenceAt's out overload.
		/// </summary>
		public MsmsHit GetMsmsHitAt(int index, out AbstractEvidence ae, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
		{
			if(modpepToPep == null)
				ReadPeptideIndex();
			ae = GetEvidenceAt(msmsHitToEvidence[index], out modPep, out peptide);
			return ae.MsmsHits[msmsHitToEvidenceImsmsHit[index]];
		}

		public int MsmsHitCount
		{
			get
			{
				if(modpepToPep == null)
					ReadPeptideIndex();
				return msmsHitToEvidence.Length;
			}
		}

		/// <summary>
		/// Stays null while no labelFree file exists; each get then retries the read. The setter
		/// only assigns, so WriteLabelFree must be called to persist.
		/// </summary>
		public LabelFreeQuantResult[] LabelFreeResult
		{
			get
			{
				if(labelFree == null)
					ReadLabelFree();
				return labelFree;
			}
			set
			{
				labelFree = value;
			}
		}

		/// <summary>
		/// Lazy like LabelFreeResult, backed by the "ibaq" file.
		/// </summary>
		public IbaqResult IbaqResult
		{
			get
			{
				if(ibaq == null)
					ReadIbaq();
				return ibaq;
			}
			set
			{
				ibaq = value;
			}
		}

		/// <summary>
		/// Backed by the "aquarel" file and filled through ReadAquarel.
		/// </summary>
		public AvalonResult AvalonResult
		{
			get
			{
				if(avalon == null)
					ReadAquarel();
				return avalon;
			}
			set
			{
				avalon = value;
			}
		}

		/// <summary>
		/// The getter is private and used by GetPeptideTableRow; the setter only stores, and
		/// WritePeptideTableFilePos saves.
		/// </summary>
		public long[] PeptideTableFilePos
		{
			private get
			{
				if(peptideTableFilePos == null)
					ReadPeptideTableFilePos();
				return peptideTableFilePos;
			}
			set
			{
				peptideTableFilePos = value;
			}
		}

		/// <summary>
		/// The getter is private and feeds GetSummaryTableCount and GetSummaryTableRow.
		/// </summary>
		public long[] SummaryTableFilePos
		{
			private get
			{
				if(summaryTableFilePos == null)
					ReadSummaryTableFilePos();
				return summaryTableFilePos;
			}
			set
			{
				summaryTableFilePos = value;
			}
		}

		/// <summary>
		/// Loaded from "msScansTableIndices"; the setter keeps the array in memory only, unlike
		/// SetMsScansTableFilePos which writes it out.
		/// </summary>
		public long[] MsScansTableFilePos
		{
			get
			{
				if(msScansTableFilePos == null)
					ReadMsScansTableIndices();
				return msScansTableFilePos;
			}
			set
			{
				msScansTableFilePos = value;
			}
		}

		/// <summary>
		/// Loaded from "mzRangeTableIndices" on first get.
		/// </summary>
		public long[] MzRangeTableFilePos
		{
			get
			{
				if(mzRangeTableFilePos == null)
					ReadMzRangeTableIndices();
				return mzRangeTableFilePos;
			}
			set
			{
				mzRangeTableFilePos = value;
			}
		}

		public long[] SimScansTableFilePos
		{
			get
			{
				if(simScansTableFilePos == null)
					ReadSimScansTableFilePos();
				return simScansTableFilePos;
			}
			set
			{
				simScansTableFilePos = value;
			}
		}

		/// <summary>
		/// Loaded from "msmsScansTableIndices" on first get.
		/// </summary>
		public long[] MsmsScansTableFilePos
		{
			get
			{
				if(msmsScansTableFilePos == null)
					ReadMsmsScansTableIndices();
				return msmsScansTableFilePos;
			}
			set
			{
				msmsScansTableFilePos = value;
			}
		}

		public long[] Ms3ScansTableFilePos
		{
			get
			{
				if(ms3ScansTableFilePos == null)
					ReadMs3ScansTableIndices();
				return ms3ScansTableFilePos;
			}
			set
			{
				ms3ScansTableFilePos = value;
			}
		}

		/// <summary>
		/// Loaded from "allPeptidesTableIndices"; its Length is the all-peptides row count.
		/// </summary>
		public long[] AllPeptidesTableFilePos
		{
			get
			{
				if(allPeptidesTableFilePos == null)
					ReadAllPeptidesTableIndices();
				return allPeptidesTableFilePos;
			}
			set
			{
				allPeptidesTableFilePos = value;
			}
		}

		public long[] SimPeptidesTableFilePos
		{
			get
			{
				if(simPeptidesTableFilePos == null)
					ReadSimPeptidesTableFilePos();
				return simPeptidesTableFilePos;
			}
			set
			{
				simPeptidesTableFilePos = value;
			}
		}

		public long[] ModifiedPeptideTableFilePos
		{
			get
			{
				if(modifiedPeptideTableFilePos == null)
					ReadModifiedPeptideTableFilePos();
				return modifiedPeptideTableFilePos;
			}
			set
			{
				modifiedPeptideTableFilePos = value;
			}
		}

		public long[] EvidenceTableFilePos
		{
			get
			{
				if(evidenceTableFilePos == null)
					ReadEvidenceTableFilePos();
				return evidenceTableFilePos;
			}
			set
			{
				evidenceTableFilePos = value;
			}
		}

		public long[] MsmsTableFilePos
		{
			get
			{
				if(msmsTableFilePos == null)
					ReadMsmsTableFilePos();
				return msmsTableFilePos;
			}
			set
			{
				msmsTableFilePos = value;
			}
		}

		public long[] MatchedFeaturesTableFilePos
		{
			get
			{
				if(matchedFeaturesTableFilePos == null)
					ReadMatchedFeaturesTableFilePos();
				return matchedFeaturesTableFilePos;
			}
			set
			{
				matchedFeaturesTableFilePos = value;
			}
		}

		public long[] AifMsmsTableFilePos
		{
			get
			{
				if(aifMsmsTableFilePos == null)
					ReadAifMsmsTableFilePos();
				return aifMsmsTableFilePos;
			}
			set
			{
				aifMsmsTableFilePos = value;
			}
		}

		/// <summary>
		/// Its Length gives LibraryMatchCount.
		/// </summary>
		public long[] LibraryMatchTableFilePos
		{
			get
			{
				if(libraryMatchTableFilePos == null)
					ReadLibraryMatchTableFilePos();
				return libraryMatchTableFilePos;
			}
			set
			{
				libraryMatchTableFilePos = value;
			}
		}

		public long[] ProteinTableFilePos
		{
			get
			{
				if(proteinTableFilePos == null)
					ReadProteinTableFilePos();
				return proteinTableFilePos;
			}
			set
			{
				proteinTableFilePos = value;
			}
		}

		public long[] ParametersTableFilePos
		{
			get
			{
				if(parametersTableFilePos == null)
					ReadParametersTableFilePos();
				return parametersTableFilePos;
			}
			set
			{
				parametersTableFilePos = value;
			}
		}

		/// <summary>
		/// Plain accessor with no lazy read.
		/// </summary>
		public UnidentifiedPeptideList UnidentifiedPeptides
		{
			get { return ju; }
			set { ju = value; }
		}

		/// <summary>
		/// Checks modpepToPep because aifEvidenceIndices is stored in the same peptide index file.
		/// </summary>
		public int AifEvidenceCount
		{
			get
			{
				if(modpepToPep == null)
					ReadPeptideIndex();
				return aifEvidenceIndices.Length;
			}
		}

		/// <summary>
		/// The first call sizes both the offset and reader arrays to n; later calls ignore n, so i
		/// must stay below the first call's n.
		/// </summary>
		public void SetSiteTableFilePos(long[] filePos, int i, int n)
		{
			if(siteTableFilePos == null)
			{
				siteTableFilePos = new long[n][];
				siteTableRowReader = new FileStream[n];
			}
			siteTableFilePos[i] = filePos;
		}

		/// <summary>
		/// Throws if the siteTableFilePos file is absent, since the array then stays null.
		/// </summary>
		public long[] GetSiteTableFilePos(int i)
		{
			if(siteTableFilePos == null)
				ReadSiteTableFilePos();
			return siteTableFilePos[i];
		}

		/// <summary>
		/// Writes in this order: groups, peptides, unidentified peptides (only if present), peptide
		/// index, file info, then label-free, ibaq and aquarel results, each skipped when null, and
		/// finally sites. Groups, Peptides and sites must be set.
		/// </summary>
		public void Write()
		{
			WriteProteinGroups();
			Peptides.Write();
			if(UnidentifiedPeptides != null)
				UnidentifiedPeptides.Write();
			WritePeptideIndex();
			WriteFileInfo();
			WriteLabelFree();
			WriteIbaq();
			WriteAquarel();
			WriteSites();
		}

		/// <summary>
		/// Format shared by every offset file: an Int32 count followed by one Int64 per row,
		/// matching ReadProteinTableFilePos. Folder is created if needed.
		/// </summary>
		public void WriteProteinTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "proteinTableFilePos"));
			writer.Write(proteinTableFilePos.Length);
			foreach(var m in proteinTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WritePeptideTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "peptideTableFilePos"));
			writer.Write(peptideTableFilePos.Length);
			foreach(var m in peptideTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteModifiedPeptideTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "modifiedPeptideTableFilePos"));
			writer.Write(modifiedPeptideTableFilePos.Length);
			foreach(var m in modifiedPeptideTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteEvidenceTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "evidenceTableFilePos"));
			writer.Write(evidenceTableFilePos.Length);
			foreach(var m in evidenceTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteMsmsTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsTableFilePos"));
			writer.Write(msmsTableFilePos.Length);
			foreach(var m in msmsTableFilePos)
				writer.Write(m);
			writer.Close();
		}


		public void WriteMatchedFeaturesTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "matchedFeaturesTableFilePos"));
			writer.Write(matchedFeaturesTableFilePos.Length);
			foreach(var m in matchedFeaturesTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteAifMsmsTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "aifMsmsTableFilePos"));
			writer.Write(aifMsmsTableFilePos.Length);
			foreach(var m in aifMsmsTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteLibraryMatchTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "libraryMatchTableFilePos"));
			writer.Write(libraryMatchTableFilePos.Length);
			foreach(var m in libraryMatchTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteSimPeptidesTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simPeptidesTableFilePos"));
			writer.Write(simPeptidesTableFilePos.Length);
			foreach(var m in simPeptidesTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteParametersTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "parametersTableFilePos"));
			writer.Write(parametersTableFilePos.Length);
			foreach(var m in parametersTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteSummaryTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "summaryTableFilePos"));
			writer.Write(summaryTableFilePos.Length);
			foreach(var m in summaryTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		public void WriteSimScansTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simScansTableFilePos"));
			writer.Write(simScansTableFilePos.Length);
			foreach(var m in simScansTableFilePos)
				writer.Write(m);
			writer.Close();
		}

		/// <summary>
		/// Nested format: the number of modifications, then for each one its row count and offsets.
		/// A null array is stored as zero modifications and left empty in memory.
		/// </summary>
		public void WriteSiteTableFilePos()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "siteTableFilePos"));
			if(siteTableFilePos == null)
				siteTableFilePos = new long[0][];
			writer.Write(siteTableFilePos.Length);
			foreach(var m in siteTableFilePos)
			{
				writer.Write(m.Length);
				foreach(var n in m)
					writer.Write(n);
			}
			writer.Close();
		}

		/// <summary>
		/// Same count-then-offsets format, under the "Indices" file name; SetMsmsScansTableFilePos
		/// calls it.
		/// </summary>
		internal void WriteMsmsScansTableIndices()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsScansTableIndices"));
			writer.Write(msmsScansTableFilePos.Length);
			foreach(var o in msmsScansTableFilePos)
				writer.Write(o);
			writer.Close();
		}

		internal void WriteMs3ScansTableIndices()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ms3ScansTableIndices"));
			writer.Write(ms3ScansTableFilePos.Length);
			foreach(var o in ms3ScansTableFilePos)
				writer.Write(o);
			writer.Close();
		}

		internal void WriteMsScansTableIndices()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msScansTableIndices"));
			writer.Write(msScansTableFilePos.Length);
			foreach(var o in msScansTableFilePos)
				writer.Write(o);
			writer.Close();
		}

		internal void WriteMzRangeTableIndices()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "mzRangeTableIndices"));
			writer.Write(mzRangeTableFilePos.Length);
			foreach(var o in mzRangeTableFilePos)
				writer.Write(o);
			writer.Close();
		}

		internal void WriteAllPeptidesTableIndices()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "allPeptidesTableIndices"));
			writer.Write(allPeptidesTableFilePos.Length);
			foreach(var o in allPeptidesTableFilePos)
				writer.Write(o);
			writer.Close();
		}

		/// <summary>
		/// An absent file leaves the field null, so the property tries again on its next access.
		/// </summary>
		private void ReadMsmsScansTableIndices()
		{
			var filePath = Path.Combine(Folder, "msmsScansTableIndices");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			msmsScansTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				msmsScansTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadMs3ScansTableIndices()
		{
			var filePath = Path.Combine(Folder, "ms3ScansTableIndices");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			ms3ScansTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				ms3ScansTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadMsScansTableIndices()
		{
			var filePath = Path.Combine(Folder, "msScansTableIndices");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			msScansTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				msScansTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadMzRangeTableIndices()
		{
			var filePath = Path.Combine(Folder, "mzRangeTableIndices");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			mzRangeTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				mzRangeTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		/// <summary>
		/// Deletes only the file; any array already in memory is kept.
		/// </summary>
		public void DeleteMsmsScansTableIndices()
		{
			var filePath = Path.Combine(Folder, "msmsScansTableIndices");
			if(File.Exists(filePath))
				File.Delete(filePath);
		}

		public void DeleteMzRangeTableIndices()
		{
			var filePath = Path.Combine(Folder, "mzRangeTableIndices");
			if(File.Exists(filePath))
				File.Delete(filePath);
		}

		public void DeleteMsScansTableIndices()
		{
			var filePath = Path.Combine(Folder, "msScansTableIndices");
			if(File.Exists(filePath))
				File.Delete(filePath);
		}

		public void DeleteAllPeptidesTableIndices()
		{
			var filePath = Path.Combine(Folder, "allPeptidesTableIndices");
			if(File.Exists(filePath))
				File.Delete(filePath);
		}

		private void ReadAllPeptidesTableIndices()
		{
			var filePath = Path.Combine(Folder, "allPeptidesTableIndices");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			allPeptidesTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				allPeptidesTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadProteinTableFilePos()
		{
			var filePath = Path.Combine(Folder, "proteinTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			proteinTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				proteinTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadPeptideTableFilePos()
		{
			var filePath = Path.Combine(Folder, "peptideTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			peptideTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				peptideTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadModifiedPeptideTableFilePos()
		{
			var filePath = Path.Combine(Folder, "modifiedPeptideTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			modifiedPeptideTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				modifiedPeptideTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadEvidenceTableFilePos()
		{
			var filePath = Path.Combine(Folder, "evidenceTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			evidenceTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				evidenceTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadMsmsTableFilePos()
		{
			var filePath = Path.Combine(Folder, "msmsTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			msmsTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				msmsTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadMatchedFeaturesTableFilePos()
		{
			var filePath = Path.Combine(Folder, "matchedFeaturesTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			matchedFeaturesTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				matchedFeaturesTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadAifMsmsTableFilePos()
		{
			var filePath = Path.Combine(Folder, "aifMsmsTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			aifMsmsTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				aifMsmsTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadLibraryMatchTableFilePos()
		{
			var filePath = Path.Combine(Folder, "libraryMatchTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			libraryMatchTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				libraryMatchTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadSimPeptidesTableFilePos()
		{
			var filePath = Path.Combine(Folder, "simPeptidesTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			simPeptidesTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				simPeptidesTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadParametersTableFilePos()
		{
			var filePath = Path.Combine(Folder, "parametersTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			parametersTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				parametersTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadSummaryTableFilePos()
		{
			var filePath = Path.Combine(Folder, "summaryTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			summaryTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				summaryTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		private void ReadSimScansTableFilePos()
		{
			var filePath = Path.Combine(Folder, "simScansTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			simScansTableFilePos = new long[n];
			for(var i = 0; i < n; i++)
				simScansTableFilePos[i] = reader.ReadInt64();
			reader.Close();
		}

		/// <summary>
		/// Reads the nested layout written by WriteSiteTableFilePos: an outer count, then for each
		/// modification an inner count and its offsets.
		/// </summary>
		private void ReadSiteTableFilePos()
		{
			var filePath = Path.Combine(Folder, "siteTableFilePos");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			siteTableFilePos = new long[n][];
			for(var i = 0; i < n; i++)
			{
				var d = reader.ReadInt32();
				siteTableFilePos[i] = new long[d];
				for(var j = 0; j < d; j++)
					siteTableFilePos[i][j] = reader.ReadInt64();
			}
			reader.Close();
		}

		/// <summary>
		/// The list is built from the open reader and also given the path; the reader is closed
		/// once construction returns.
		/// </summary>
		private void ReadUnidentifiedPeptides()
		{
			var filePath = Path.Combine(Folder, "unidentifiedPeptides");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			UnidentifiedPeptides = new UnidentifiedPeptideList(reader, filePath);
			reader.Close();
		}

		/// <summary>
		/// A result count, then each LabelFreeQuantResult reads its own record, in the order
		/// WriteLabelFree wrote them.
		/// </summary>
		internal void ReadLabelFree()
		{
			var filePath = Path.Combine(Folder, "labelFree");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			var n = reader.ReadInt32();
			labelFree = new LabelFreeQuantResult[n];
			for(var i = 0; i < n; i++)
				labelFree[i] = new LabelFreeQuantResult(reader);
			reader.Close();
		}

		private void ReadIbaq()
		{
			var filePath = Path.Combine(Folder, "ibaq");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			ibaq = new IbaqResult(reader);
			reader.Close();
		}

		private void ReadAquarel()
		{
			var filePath = Path.Combine(Folder, "aquarel");
			if(!File.Exists(filePath))
				return;
			var reader = FileUtils.GetBinaryReader(filePath);
			avalon = new AvalonResult(reader);
			reader.Close();
		}

		/// <summary>
		/// Per modification: the number of sites, then each Site writes itself; ReadSites must read
		/// the same layout.
		/// </summary>
		private void WriteSites()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "sites"));
			writer.Write(sites.Length);
			foreach(var site in sites)
			{
				writer.Write(site.Length);
				foreach(var s in site)
					s.Write(writer);
			}
			writer.Close();
		}

		/// <summary>
		/// Same layout as WriteSites, applied to dependentSites and written to the "dependentSites"
		/// file.
		/// </summary>
		private void WriteDependentSites()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "dependentSites"));
			writer.Write(dependentSites.Length);
			foreach(var site in dependentSites)
			{
				writer.Write(site.Length);
				foreach(var s in site)
					s.Write(writer);
			}
			writer.Close();
		}

		/// <summary>
		/// With no result in memory no file is written, and an existing labelFree file is left
		/// unchanged.
		/// </summary>
		public void WriteLabelFree()
		{
			if(labelFree == null)
				return;
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "labelFree"));
			writer.Write(labelFree.Length);
			foreach(var lf in labelFree)
				lf.Write(writer);
			writer.Close();
		}

		public void WriteIbaq()
		{
			if(ibaq == null)
				return;
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ibaq"));
			ibaq.Write(writer);
			writer.Close();
		}

		public void WriteAquarel()
		{
			if(avalon == null)
				return;
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "aquarel"));
			avalon.Write(writer);
			writer.Close();
		}

		/// <summary>
		/// A group count, then each ProteinGroup writes itself to "identifiedProteinGroups".
		/// </summary>
		private void WriteProteinGroups()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedProteinGroups"));
			writer.Write(proteinGroups.Length);
			foreach(var pg in proteinGroups)
				pg.Write(writer);
			writer.Close();
		}

		/// <summary>
		/// Layout: three blocks of (count, then interleaved target id and slot pairs) for hits,
		/// evidence and modified peptides. Next come the main and second-peptide lookups, each
		/// holding a raw file count and then, per raw file, its index, its entry count and (scan
		/// number, byte, hit id) triples. Last are the AIF evidence indices.
		/// </summary>
		private void WritePeptideIndex()
		{
			if(!Directory.Exists(Folder))
				Directory.CreateDirectory(Folder);
			var writer = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedPeptidesInd"));
			writer.Write(msmsHitToEvidence.Length);
			for(var i = 0; i < msmsHitToEvidence.Length; i++)
			{
				writer.Write(msmsHitToEvidence[i]);
				writer.Write(msmsHitToEvidenceImsmsHit[i]);
			}
			writer.Write(evidenceToModpep.Length);
			for(var i = 0; i < evidenceToModpep.Length; i++)
			{
				writer.Write(evidenceToModpep[i]);
				writer.Write(evidenceToModpepIevidence[i]);
			}
			writer.Write(modpepToPep.Length);
			for(var i = 0; i < modpepToPep.Length; i++)
			{
				writer.Write(modpepToPep[i]);
				writer.Write(modpepToPepImodpep[i]);
			}
			writer.Write(msmsHitLookup.Count);
			foreach(var rawFileIndex in ArrayUtils.GetKeys(msmsHitLookup))
			{
				var dict = msmsHitLookup[rawFileIndex];
				writer.Write(rawFileIndex);
				writer.Write(dict.Count);
				foreach(var tuple in ArrayUtils.GetKeys(dict))
				{
					writer.Write(tuple.Item1);
					writer.Write(tuple.Item2);
					writer.Write(dict[tuple]);
				}
			}
			writer.Write(msmsSecpepHitLookup.Count);
			foreach(var rawFileIndex in ArrayUtils.GetKeys(msmsSecpepHitLookup))
			{
				var dict = msmsSecpepHitLookup[rawFileIndex];
				writer.Write(rawFileIndex);
				writer.Write(dict.Count);
				foreach(var tuple in ArrayUtils.GetKeys(dict))
				{
					writer.Write(tuple.Item1);
					writer.Write(tuple.Item2);
					writer.Write(dict[tuple]);
				}
			}
			writer.Write(aifEvidenceIndices.Length);
			foreach(var j in aifEvidenceIndices)
				writer.Write(j);
			writer.Close();
		}

		/// <summary>
		/// Looks up by raw file index and then by the key (scanNumber, 0); SetData builds every key
		/// with 0 as the byte, so only the scan number varies. An unknown raw file or scan gives
		/// null.
		/// </summary>
		public MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber)
		{
			if(modpepToPep == null)
				ReadPeptideIndex();
			if(msmsHitLookup == null)
				return null;
			if(!msmsHitLookup.ContainsKey(rawFileIndex))
				return null;
			var dict = msmsHitLookup[rawFileIndex];
			var ti = new Tuple<int, byte>(scanNumber, 0);
			return dict.ContainsKey(ti) ? GetMsmsHitAt(dict[ti]) : null;
		}

		/// <summary>
		/// Same lookup in the map of hits that belong to MultipletSecpepEvidence.
		/// </summary>
		public MsmsHit GetSecondMsmsHit(int rawFileIndex, int scanNumber)
		{
			if(modpepToPep == null)
				ReadPeptideIndex();
			if(msmsSecpepHitLookup == null)
				return null;
			if(!msmsSecpepHitLookup.ContainsKey(rawFileIndex))
				return null;
			var dict = msmsSecpepHitLookup[rawFileIndex];
			var ti = new Tuple<int, byte>(scanNumber, 0);
			return dict.ContainsKey(ti) ? GetMsmsHitAt(dict[ti]) : null;
		}

		/// <summary>
		/// Turns the raw file name into its index through the parameters and delegates to the index
		/// overload.
		/// </summary>
		public MsmsHit GetMsmsHit(DorleRaParams mqpar, string rawFileName, int scanNumber)
		{
			var rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
			return GetMsmsHit(rawFileIndex, scanNumber);
		}

		public MsmsHit GetSecondMsmsHit(DorleRaParams mqpar, string rawFileName, int scanNumber)
		{
			var rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
			return GetSecondMsmsHit(rawFileIndex, scanNumber);
		}

		/// <summary>
		/// Walks hit to evidence to modified peptide to peptide through their stored ids,
		/// refetching the hit by msmsHit.Id.
		/// </summary>
		public IdentifiedPeptide GetPeptide(MsmsHit msmsHit)
		{
			if(Peptides == null)
				ReadPeptides();
			return Peptides.Get(GetModifiedPeptideAt(GetEvidenceAt(GetMsmsHitAt(msmsHit.Id).EvidenceId).ModifiedPeptideId).PeptideId);
		}

		/// <summary>
		/// Replaces the index arrays with the arguments; null protein groups or unidentified
		/// peptides keep the current ones, but peptides must not be null because its Count is read.
		/// Both scan lookups are then rebuilt from scratch.
		/// </summary>
		public void SetData(ProteinGroup[] proteinGroups1, IdentifiedPeptideList peptides, UnidentifiedPeptideList unidentifiedPeptides,
			int[] modpepToPep1, int[] modpepToPepImodpep1, int[] evidenceToModpep1, int[] evidenceToModpepIevidence1,
			int[] msmsHitToEvidence1, int[] msmsHitToEvidenceImsmsHit1, int[] aifEvidenceIndices1)
		{
			if(proteinGroups1 != null)
				proteinGroups = proteinGroups1;
			Peptides = peptides;
			if(unidentifiedPeptides != null)
				UnidentifiedPeptides = unidentifiedPeptides;
			modpepToPep = modpepToPep1;
			modpepToPepImodpep = modpepToPepImodpep1;
			evidenceToModpep = evidenceToModpep1;
			evidenceToModpepIevidence = evidenceToModpepIevidence1;
			msmsHitToEvidence = msmsHitToEvidence1;
			msmsHitToEvidenceImsmsHit = msmsHitToEvidenceImsmsHit1;
			aifEvidenceIndices = aifEvidenceIndices1;
			msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
			msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
			// Visits every MS/MS hit of every evidence of every modified peptide, so each hit id
			// can be found again from its raw file and scan number.
			for(var i = 0; i < peptides.Count; i++)
			{
				var pep = peptides.Get(i);
				foreach(var modPep in pep.ModifcationSpecificPeptides)
				{
					foreach(var ae in modPep.Evidence)
					{
						foreach(var msmsHit in ae.MsmsHits)
						{
							var ri = msmsHit.RawFileIndex;
							var sc = msmsHit.ScanNumber;
							// Hits of MultipletSecpepEvidence go to the second-peptide map and all
							// other hits to the main map; when two hits share a raw file and scan,
							// the one visited last stays.
							if(ae is MultipletSecpepEvidence)
							{
								if(!msmsSecpepHitLookup.ContainsKey(ri))
									msmsSecpepHitLookup.Add(ri, new Dictionary<Tuple<int, byte>, int>());
								var scBy = new Tuple<int, byte>(sc, 0);
								if(msmsSecpepHitLookup[ri].ContainsKey(scBy))
									msmsSecpepHitLookup[ri][scBy] = msmsHit.Id;
								else
									msmsSecpepHitLookup[ri][scBy] = msmsHit.Id;
							}
							else
							{
								if(!msmsHitLookup.ContainsKey(ri))
									msmsHitLookup.Add(ri, new Dictionary<Tuple<int, byte>, int>());
								var scBy = new Tuple<int, byte>(sc, 0);
								if(msmsHitLookup[ri].ContainsKey(scBy))
									msmsHitLookup[ri][scBy] = msmsHit.Id;
								else
									msmsHitLookup[ri].Add(scBy, msmsHit.Id);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens allPeptides.ser on first use, seeks to row i's offset and deserializes one row; an
		/// index past the offsets array throws.
		/// </summary>
		public object[] GetAllPeptideTableRow(int i)
		{
			if(allPeptideTableRowReader == null)
				allPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "allPeptides.ser"), FileMode.Open, FileAccess.Read);
			allPeptideTableRowReader.Seek(AllPeptidesTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(allPeptideTableRowReader);
		}

		public object[] GetMatchedFeaturesTableRow(int i)
		{
			if(matchedFeaturesTableRowReader == null)
				matchedFeaturesTableRowReader = new FileStream(Path.Combine(SerFolder, "matchedFeatures.ser"), FileMode.Open, FileAccess.Read);
			matchedFeaturesTableRowReader.Seek(MatchedFeaturesTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(matchedFeaturesTableRowReader);
		}

		public object[] GetSimPeptideTableRow(int i)
		{
			if(simPeptideTableRowReader == null)
				simPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "simPeptides.ser"), FileMode.Open, FileAccess.Read);
			simPeptideTableRowReader.Seek(SimPeptidesTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(simPeptideTableRowReader);
		}

		/// <summary>
		/// The row count is the number of stored offsets.
		/// </summary>
		public int GetAllPeptideCount()
		{
			return AllPeptidesTableFilePos.Length;
		}

		public int GetSimPeptideCount()
		{
			return SimPeptidesTableFilePos.Length;
		}

		public int LibraryMatchCount
		{
			get
			{
				return LibraryMatchTableFilePos.Length;
			}
		}

		/// <summary>
		/// Same seek-and-deserialize pattern on proteinGroups.ser, using ProteinTableFilePos.
		/// </summary>
		public object[] GetProteinTableRow(int i)
		{
			if(proteinTableRowReader == null)
				proteinTableRowReader = new FileStream(Path.Combine(SerFolder, "proteinGroups.ser"), FileMode.Open, FileAccess.Read);
			proteinTableRowReader.Seek(ProteinTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(proteinTableRowReader);
		}

		public object[] GetPeptideTableRow(int i)
		{
			if(peptideTableRowReader == null)
				peptideTableRowReader = new FileStream(Path.Combine(SerFolder, "peptides.ser"), FileMode.Open, FileAccess.Read);
			peptideTableRowReader.Seek(PeptideTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(peptideTableRowReader);
		}

		public object[] GetModifiedPeptideTableRow(int i)
		{
			if(modifiedPeptideTableRowReader == null)
				modifiedPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "modificationSpecificPeptides.ser"), FileMode.Open, FileAccess.Read);
			modifiedPeptideTableRowReader.Seek(ModifiedPeptideTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(modifiedPeptideTableRowReader);
		}

		public object[] GetEvidenceTableRow(int i)
		{
			if(evidenceTableRowReader == null)
				evidenceTableRowReader = new FileStream(Path.Combine(SerFolder, "evidence.ser"), FileMode.Open, FileAccess.Read);
			evidenceTableRowReader.Seek(EvidenceTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(evidenceTableRowReader);
		}

		public object[] GetMsmsTableRow(int i)
		{
			if(msmsTableRowReader == null)
				msmsTableRowReader = new FileStream(Path.Combine(SerFolder, "msms.ser"), FileMode.Open, FileAccess.Read);
			msmsTableRowReader.Seek(MsmsTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(msmsTableRowReader);
		}

		/// <summary>
		/// Stores s as modification imod, first allocating nmod slots if sites is null or empty,
		/// then gives each protein group the positions in s of the sites that list it. E.g. if
		/// sites 0 and 2 both name group 5, group 5 gets [0, 2]. Groups named by no site keep their
		/// earlier ids for imod.
		/// </summary>
		public void SetSites(Site[] s, int imod, int nmod)
		{
			if((sites == null) || (sites.Length == 0))
				sites = new Site[nmod][];
			sites[imod] = s;
			var dict = new Dictionary<int, List<int>>();
			for(var i = 0; i < s.Length; i++)
				foreach(var pgId in s[i].ProtGroupIds)
				{
					var pgIndex = pgId;
					if(!dict.ContainsKey(pgIndex))
						dict.Add(pgIndex, new List<int>());
					dict[pgIndex].Add(i);
				}
			foreach(var pgId in dict.Keys)
			{
				var pgIndex = pgId;
				proteinGroups[pgIndex].SetSiteIds(dict[pgIndex].ToArray(), imod);
			}
		}

		/// <summary>
		/// Same scheme for dependent sites, with nc slots and SetDependentSiteIds.
		/// </summary>
		public void SetDependentSites(DependentSite[] s, int imod, int nc)
		{
			if((dependentSites == null) || (dependentSites.Length == 0))
				dependentSites = new DependentSite[nc][];
			dependentSites[imod] = s;
			var dict = new Dictionary<int, List<int>>();
			for(var i = 0; i < s.Length; i++)
				foreach(var pgId in s[i].ProtGroupIds)
				{
					var pgIndex = pgId;
					if(!dict.ContainsKey(pgIndex))
						dict.Add(pgIndex, new List<int>());
					dict[pgIndex].Add(i);
				}
			foreach(var pgId in dict.Keys)
			{
				var pgIndex = pgId;
				proteinGroups[pgIndex].SetDependentSiteIds(dict[pgIndex].ToArray(), imod);
			}
		}

		/// <summary>
		/// On first use reads the site offsets and sizes the reader array by their count. The file
		/// for modification imod is the mod name, made usable as a file name, plus "Sites.ser", and
		/// each modification keeps its own stream.
		/// </summary>
		public object[] GetSiteTableRow(int row, string mod, int imod)
		{
			if(siteTableRowReader == null)
			{
				ReadSiteTableFilePos();
				siteTableRowReader = new FileStream[siteTableFilePos.Length];
			}
			if(siteTableRowReader[imod] == null)
				siteTableRowReader[imod] = new FileStream(Path.Combine(SerFolder, StringUtils.ReplaceCharactersForFilename(mod) + "Sites.ser"), FileMode.Open, FileAccess.Read);
			siteTableRowReader[imod].Seek(GetSiteTableFilePos(imod)[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(siteTableRowReader[imod]);
		}

		public int GetSummaryTableCount()
		{
			return SummaryTableFilePos.Length;
		}

		public object[] GetSummaryTableRow(int row)
		{
			if(summaryTableRowReader == null)
				summaryTableRowReader = new FileStream(Path.Combine(SerFolder, "summary.ser"), FileMode.Open, FileAccess.Read);
			summaryTableRowReader.Seek(SummaryTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(summaryTableRowReader);
		}

		public int GetMsScansTableCount()
		{
			return MsScansTableFilePos.Length;
		}

		public object[] GetMsScansTableRow(int row)
		{
			if(msScansTableRowReader == null)
				msScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msScans.ser"), FileMode.Open, FileAccess.Read);
			msScansTableRowReader.Seek(MsScansTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(msScansTableRowReader);
		}

		public int GetMzRangeTableCount()
		{
			return MzRangeTableFilePos.Length;
		}

		public object[] GetMzRangeTableRow(int row)
		{
			if(mzRangeTableRowReader == null)
				mzRangeTableRowReader = new FileStream(Path.Combine(SerFolder, "mzRange.ser"), FileMode.Open, FileAccess.Read);
			mzRangeTableRowReader.Seek(MzRangeTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(mzRangeTableRowReader);
		}

		public int GetSimScansTableCount()
		{
			return SimScansTableFilePos.Length;
		}

		public object[] GetSimScansTableRow(int row)
		{
			if(simScansTableRowReader == null)
				simScansTableRowReader = new FileStream(Path.Combine(SerFolder, "simScans.ser"), FileMode.Open, FileAccess.Read);
			simScansTableRowReader.Seek(SimScansTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(simScansTableRowReader);
		}

		/// <summary>
		/// An empty array makes the next SetSites call allocate with its own nmod.
		/// </summary>
		public void InitSites()
		{
			sites = new Site[0][];
		}

		public void InitDependentSites()
		{
			dependentSites = new DependentSite[0][];
		}

		public int GetParametersTableCount()
		{
			return ParametersTableFilePos.Length;
		}

		public object[] GetParametersTableRow(int row)
		{
			if(parametersTableRowReader == null)
				parametersTableRowReader = new FileStream(Path.Combine(SerFolder, "parameters.ser"), FileMode.Open, FileAccess.Read);
			parametersTableRowReader.Seek(ParametersTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(parametersTableRowReader);
		}

		/// <summary>
		/// Reads the field directly; the result is the same as MsmsScansTableFilePos.Length.
		/// </summary>
		public int GetMsmsScansTableCount()
		{
			if(msmsScansTableFilePos == null)
				ReadMsmsScansTableIndices();
			return msmsScansTableFilePos.Length;
		}

		public int GetMs3ScansTableCount()
		{
			if(ms3ScansTableFilePos == null)
				ReadMs3ScansTableIndices();
			return ms3ScansTableFilePos.Length;
		}

		/// <summary>
		/// A deserialization error gives an empty row instead of an exception; errors in opening
		/// the file or seeking still propagate.
		/// </summary>
		public object[] GetMsmsScansTableRow(int row)
		{
			if(msmsScansTableRowReader == null)
				msmsScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msmsScans.ser"), FileMode.Open, FileAccess.Read);
			msmsScansTableRowReader.Seek(MsmsScansTableFilePos[row], SeekOrigin.Begin);
			try
			{
				return (object[])formatter.Deserialize(msmsScansTableRowReader);
			}
			catch(Exception)
			{
				return new object[0];
			}
		}

		public object[] GetMs3ScansTableRow(int row)
		{
			if(ms3ScansTableRowReader == null)
				ms3ScansTableRowReader = new FileStream(Path.Combine(SerFolder, "ms3Scans.ser"), FileMode.Open, FileAccess.Read);
			ms3ScansTableRowReader.Seek(Ms3ScansTableFilePos[row], SeekOrigin.Begin);
			try
			{
				return (object[])formatter.Deserialize(ms3ScansTableRowReader);
			}
			catch(Exception)
			{
				return new object[0];
			}
		}

		/// <summary>
		/// Writes the offsets to disk, then clears the field so the array is not held in memory and
		/// the next access reads it back from the file.
		/// </summary>
		public void SetMsmsScansTableFilePos(long[] longs)
		{
			msmsScansTableFilePos = longs;
			WriteMsmsScansTableIndices();
			msmsScansTableFilePos = null;
		}

		public void SetMs3ScansTableFilePos(long[] longs)
		{
			ms3ScansTableFilePos = longs;
			WriteMs3ScansTableIndices();
			ms3ScansTableFilePos = null;
		}

		public void SetMzRangeTableFilePos(long[] longs)
		{
			mzRangeTableFilePos = longs;
			WriteMzRangeTableIndices();
			mzRangeTableFilePos = null;
		}

		public void SetMsScansTableFilePos(long[] longs)
		{
			msScansTableFilePos = longs;
			WriteMsScansTableIndices();
			msScansTableFilePos = null;
		}

		public void SetAllPeptidesTableFilePos(long[] longs)
		{
			allPeptidesTableFilePos = longs;
			WriteAllPeptidesTableIndices();
			allPeptidesTableFilePos = null;
		}

		/// <summary>
		/// Keeps only the sites of modification mod whose old positions are in valids, via
		/// ArrayUtils.SubArray. inverse maps old site index to new, and ids missing from it are
		/// dropped from each group. E.g. with inverse {0→0, 3→1}, a group with sites [1, 3] ends
		/// with [1].
		/// </summary>
		public void ExtractSites(int mod, int[] valids, Dictionary<int, int> inverse)
		{
			if(proteinGroups == null)
				ReadProteinGroups();
			sites[mod] = ArrayUtils.SubArray(sites[mod], valids);
			foreach(var pg in proteinGroups)
			{
				var ss = pg.GetSiteIds(mod);
				var l = new List<int>();
				foreach(var s in ss)
					if(inverse.ContainsKey(s))
						l.Add(inverse[s]);
				pg.SetSiteIds(l.ToArray(), mod);
			}
		}

		/// <summary>
		/// qvals is indexed by the new group position, so qvals[i] goes to the group now at i.
		/// </summary>
		internal void ExtractProteinGroups(int[] valids, Dictionary<int, int> inverse, float[] qvals)
		{
			proteinGroups = ArrayUtils.SubArray(proteinGroups, valids);
			for(var i = 0; i < proteinGroups.Length; i++)
			{
				var pg = proteinGroups[i];
				pg.QValue = qvals[i];
			}
			// ProtGroupIds and PosWithinProt are parallel lists, so both are filtered by the same
			// test to keep each position paired with its group.
			foreach(var ss in sites)
				foreach(var s in ss)
				{
					var pgis = s.ProtGroupIds;
					var wipIs = s.PosWithinProt;
					var validPgis = new List<int>();
					var validWipIs = new List<int>();
					for(var i = 0; i < pgis.Count; i++)
					{
						var pgi = pgis[i];
						if(inverse.ContainsKey(pgi))
						{
							validPgis.Add(inverse[pgi]);
							validWipIs.Add(wipIs[i]);
						}
					}
					s.ProtGroupIds = validPgis;
					s.PosWithinProt = validWipIs;
				}

			// Peptides with remapped group ids are built in a temporary list and replace the
			// stored list only after the old one is deleted.
			var tmpPeps = new IdentifiedPeptideList(Path.Combine(Folder, "identifiedPeptidesTmp"));
			if(Peptides == null)
				ReadPeptides();
			for(var i = 0; i < Peptides.Count; i++)
			{
				var pep = Peptides.Get(i);
				var pgis = pep.ProteinGroupIds;
				var validPgis = new List<int>();
				foreach(var pgi in pgis)
					if(inverse.ContainsKey(pgi))
						validPgis.Add(inverse[pgi]);
				pep.ProteinGroupIds = validPgis.ToArray();
				tmpPeps.Add(pep);
			}
			tmpPeps.FillingFinished();

			// Sleeps one second before each delete attempt and gives up after the 31st failure,
			// rethrowing that exception, so a held file has about half a minute to be released.
			var n = 0;
			while(true)
			{
				try
				{
					n++;
					Thread.Sleep(1000);
					Peptides.Delete();
				}
				catch(Exception)
				{
					if(n > 30)
						throw;
					continue;
				}
				break;
			}

			// Runs only after a successful delete, so the target name is free for the move.
			tmpPeps.Move(Path.Combine(Folder, "identifiedPeptides"));
			Peptides = tmpPeps;
		}

		/// <summary>
		/// inverse maps old peptide ids to new ones. Sites and protein groups drop peptides that
		/// are not in it, and each group's PeptideIds and RazorPeptide are filtered together to
		/// stay aligned.
		/// </summary>
		internal void ExtractPeptides(int[] valids, Dictionary<int, int> inverse, ProteinSet proteinSet)
		{
			foreach(var ss in sites)
				foreach(var s in ss)
				{
					var peis = s.PepIds;
					var wepIs = s.PosWithinPep;
					var validPeis = new List<int>();
					var validWepIs = new List<int>();
					for(var i = 0; i < peis.Count; i++)
					{
						var pei = peis[i];
						if(inverse.ContainsKey(pei))
						{
							validPeis.Add(inverse[pei]);
							validWepIs.Add(wepIs[i]);
						}
					}
					s.PepIds = validPeis;
					s.PosWithinPep = validWepIs;
				}
			foreach(var pg in proteinGroups)
			{
				var pepIds = pg.PeptideIds;
				var rp = pg.RazorPeptide;
				var validPeis = new List<int>();
				var validRp = new List<bool>();
				for(var i = 0; i < pepIds.Length; i++)
				{
					var pei = pepIds[i];
					if(inverse.ContainsKey(pei))
					{
						validPeis.Add(inverse[pei]);
						validRp.Add(rp[i]);
					}
				}
				pg.PeptideIds = validPeis.ToArray();
				pg.RazorPeptide = validRp.ToArray();
				// The sequences of the group's remaining peptides, used below to assign peptides
				// to each protein.
				var peps = new string[pg.PeptideIds.Length];
				for(var i = 0; i < peps.Length; i++)
				{
					var pep = GetPeptideAt(pg.PeptideIds[i]);
					peps[i] = pep.Sequence;
				}
				// Reverse is rebuilt from each protein's Decoy flag, and PeptideIdsPerProtein[i]
				// holds, in ascending order, the group peptides whose sequence occurs anywhere in
				// protein i.
				var proteins = pg.ProteinIds;
				pg.Reverse = new bool[proteins.Length];
				for(var i = 0; i < proteins.Length; i++)
				{
					var protein = proteinSet.Get(proteins[i]);
					pg.Reverse[i] = protein.Decoy;
					var proSeq = protein.Sequence;
					var validPepIds = new List<int>();
					for(var j = 0; j < peps.Length; j++)
						if(proSeq.IndexOf(peps[j], StringComparison.InvariantCulture) >= 0)
							validPepIds.Add(pg.PeptideIds[j]);
					validPepIds.Sort();
					pg.PeptideIdsPerProtein[i] = validPepIds.ToArray();
				}
			}
		}

		/// <summary>
		/// Same pattern on aifMsms.ser, using AifMsmsTableFilePos.
		/// </summary>
		public object[] GetAifMsmsTableRow(int i)
		{
			if(aifMsmsTableRowReader == null)
				aifMsmsTableRowReader = new FileStream(Path.Combine(SerFolder, "aifMsms.ser"), FileMode.Open, FileAccess.Read);
			aifMsmsTableRowReader.Seek(AifMsmsTableFilePos[i], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(aifMsmsTableRowReader);
		}

		/// <summary>
		/// Turns an AIF evidence index into a general evidence index, loading the peptide index if
		/// needed.
		/// </summary>
		public AbstractEvidence GetAifEvidenceAt(int i)
		{
			if(aifEvidenceIndices == null)
				ReadPeptideIndex();
			return GetEvidenceAt(aifEvidenceIndices[i]);
		}

		/// <summary>
		/// Any failure while reading or parsing the parameters file gives null instead of an
		/// exception.
		/// </summary>
		public DorleRaParams GetMqParams()
		{
			try
			{
				return DorleRaParams.Read(GetMqParamsFile());
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// mqpar.xml in the parent of Folder, e.g. Folder "X/combined" gives "X/mqpar.xml".
		/// </summary>
		public string GetMqParamsFile()
		{
			return Path.Combine(Path.GetDirectoryName(Folder), "mqpar.xml");
		}

		/// <summary>
		/// Ids that belong to no group are skipped, and ids from the same group give that group
		/// once.
		/// </summary>
		public int[] GetProteinGroupIds(IEnumerable<string> proteinIds)
		{
			if(protId2Pg == null)
				CreateProtId2Pg();
			var set = new HashSet<int>();
			foreach(var proteinId in proteinIds.Where(proteinId => protId2Pg.ContainsKey(proteinId)))
				set.Add(protId2Pg[proteinId]);
			return ArrayUtils.ToArray(set);
		}

		/// <summary>
		/// Dictionary.Add throws if a protein id appears in more than one group, so each id must
		/// belong to only one group.
		/// </summary>
		private void CreateProtId2Pg()
		{
			protId2Pg = new Dictionary<string, int>();
			for(var i = 0; i < ProteinGroupCount; i++)
			{
				var pg = GetProteinGroupAt(i);
				foreach(var proteinId in pg.ProteinIds)
					protId2Pg.Add(proteinId, i);
			}
		}

		/// <summary>
		/// Closes every open table stream and nulls it, so the next row request reopens its file.
		/// Nulling the site reader array also makes GetSiteTableRow read the site offsets again.
		/// </summary>
		public void ClearRowReaders()
		{
			if(allPeptideTableRowReader != null)
			{
				allPeptideTableRowReader.Close();
				allPeptideTableRowReader = null;
			}
			if(matchedFeaturesTableRowReader != null)
			{
				matchedFeaturesTableRowReader.Close();
				matchedFeaturesTableRowReader = null;
			}
			if(simPeptideTableRowReader != null)
			{
				simPeptideTableRowReader.Close();
				simPeptideTableRowReader = null;
			}
			if(proteinTableRowReader != null)
			{
				proteinTableRowReader.Close();
				proteinTableRowReader = null;
			}
			if(peptideTableRowReader != null)
			{
				peptideTableRowReader.Close();
				peptideTableRowReader = null;
			}
			if(modifiedPeptideTableRowReader != null)
			{
				modifiedPeptideTableRowReader.Close();
				modifiedPeptideTableRowReader = null;
			}
			if(evidenceTableRowReader != null)
			{
				evidenceTableRowReader.Close();
				evidenceTableRowReader = null;
			}
			if(msmsTableRowReader != null)
			{
				msmsTableRowReader.Close();
				msmsTableRowReader = null;
			}
			if(aifMsmsTableRowReader != null)
			{
				aifMsmsTableRowReader.Close();
				aifMsmsTableRowReader = null;
			}
			if(parametersTableRowReader != null)
			{
				parametersTableRowReader.Close();
				parametersTableRowReader = null;
			}
			if(summaryTableRowReader != null)
			{
				summaryTableRowReader.Close();
				summaryTableRowReader = null;
			}
			if(msScansTableRowReader != null)
			{
				msScansTableRowReader.Close();
				msScansTableRowReader = null;
			}
			if(simScansTableRowReader != null)
			{
				simScansTableRowReader.Close();
				simScansTableRowReader = null;
			}
			if(msmsScansTableRowReader != null)
			{
				msmsScansTableRowReader.Close();
				msmsScansTableRowReader = null;
			}
			if(ms3ScansTableRowReader != null)
			{
				ms3ScansTableRowReader.Close();
				ms3ScansTableRowReader = null;
			}
			if(mzRangeTableRowReader != null)
			{
				mzRangeTableRowReader.Close();
				mzRangeTableRowReader = null;
			}
			if(libraryMatchTableRowReader != null)
			{
				libraryMatchTableRowReader.Close();
				libraryMatchTableRowReader = null;
			}
			if(siteTableRowReader != null)
			{
				for(var i = 0; i < siteTableRowReader.Length; i++)
				{
					if(siteTableRowReader[i] != null)
						siteTableRowReader[i].Close();
					siteTableRowReader[i] = null;
				}
				siteTableRowReader = null;
			}
		}

		/// <summary>
		/// Same pattern on libraryMatch.ser, using LibraryMatchTableFilePos.
		/// </summary>
		public object[] GetLibraryMatchTableRow(int row)
		{
			if(libraryMatchTableRowReader == null)
				libraryMatchTableRowReader = new FileStream(Path.Combine(SerFolder, "libraryMatch.ser"), FileMode.Open, FileAccess.Read);
			libraryMatchTableRowReader.Seek(LibraryMatchTableFilePos[row], SeekOrigin.Begin);
			return (object[])formatter.Deserialize(libraryMatchTableRowReader);
		}
	}
}

/*
 * Runs peptide database searches over APL spectrum files and assembles the hits into protein
 * groups. Work lists come from tab-separated listing files that pair each APL file with its
 * parameter file. SearchFile and SecpepSearchFile stride through these lists by job index, so
 * several jobs can split one list. For each APL file, SearchAplFile builds modification, label,
 * enzyme and mass tables, then LoopDa or LoopPpm walks modified peptides and spectra together in
 * ascending mass and hands each spectrum's candidates to Score, which appends text records to a
 * result file through a line buffer. AssembleProteins later reads those result files back, groups
 * proteins with identical peptide sets and merges groups whose peptides are contained in another
 * group.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using BaseLib.Data;
using BaseLib.Mol;
using BaseLib.Num;
using BaseLib.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Util;

namespace MsLib.Search
{

public static class AndromedaAnalysis
{
	/// <summary>
	/// Compared by CheckSearchFolder with the first line of a search folder's version file; any
	/// other value gets the folder deleted.
	/// </summary>
	public static int andromedaVersion=17;
	/// <summary>
	/// Set as MaxEntries on the per-file peptide cache created in SearchAplFile.
	/// </summary>
	public static int peptideCacheSize=200000;
	/// <summary>
	/// Set as MaxEntries on the thread-safe mass list cache created in SearchAplFile.
	/// </summary>
	public static int massListCacheSize=200000;
	
	/// <summary>
	/// Searches this job's share of the listed APL files: indices jobIndex, jobIndex+jobCount and
	/// so on, so jobCount 3 with jobIndex 1 searches entries 1, 4, 7 and so on. GetAparAplFiles
	/// sorts the list deterministically, so every job sees the same order and the shares do not
	/// overlap.
	/// </summary>
	public static void SearchFile(string searchFolder,string combinedFolder, int jobIndex, int jobCount, int delay, bool firstSearch, bool externalCalculations)
	{
		EnsureFolder(searchFolder);
		
		string combinedFolder0=Path.Combine(combinedFolder,"andromeda");
		// Despite its name, this path is a tab-separated listing file, which GetAparAplFiles reads
		// line by line.
		string aplaplFolder=Path.Combine(combinedFolder0,@"aplfiles");
		string[] parFiles,aplFiles;
		GetAparAplFiles(aplaplFolder,out parFiles,out aplFiles);
		for(int aplFileInd = jobIndex;aplFileInd<aplFiles.Length;aplFileInd+=jobCount){
			// The delay is applied here before each file, and the single-file overload it calls
			// applies it a second time.
			Thread.Sleep(delay);
			SearchFile(searchFolder,parFiles[aplFileInd],aplFiles[aplFileInd],delay, firstSearch, externalCalculations);
		}
	}
	
	/// <summary>
	/// Uses the same striding as SearchFile, but over the secpepFiles listing, which is taken in
	/// file order without re-sorting. It always runs as a non-first search, so the loops do not
	/// apply their 3800 mass cutoff.
	/// </summary>
	public static void SecpepSearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, bool externalCalculations)
	{
		List<string> parFiles, aplFiles;
		ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);
		
		for(int i=jobIndex;i<aplFiles.Count;i+=jobCount){
			Thread.Sleep(delay);
			SearchFile(searchFolder, parFiles[i], aplFiles[i], delay, false, externalCalculations);
		}
	}
	
	public static void EnsureFolder(string path)
	{
		if(!Directory.Exists(path)){
			Directory.CreateDirectory(path);
		}
	}
	
	/// <summary>
	/// Loads the parameter file into AndromedaParams, then delegates to the overload below.
	/// </summary>
	public static void SearchFile(string folder, string parFile,string aplFile, int delay, bool firstSearch, bool externalCalculations)
	{
		SearchFile(folder, new AndromedaParams(parFile), aplFile, delay, firstSearch, externalCalculations);
	}
	
	public static void SearchFile(string folder, AndromedaParams param,string aplFile, int delay, bool firstSearch, bool externalCalculations)
	{
		// Validation runs before the delay, so conflicting fixed modifications fail at once.
		CheckFixedModifications(param.FixedModifications);
		if(delay>0) Thread.Sleep(delay);
		// The controller is bound to the search folder; GoProtein obtains the protein, peptide and
		// modified peptide sets from it.
		PeptideListController plc=new PeptideListController(folder);
		GoProtein(param,aplFile,plc, firstSearch, folder, externalCalculations);
	}
	
	/// <summary>
	/// Throws when two fixed modifications share an amino acid site, for example two fixed
	/// modifications that both list C. The char-keyed dictionary built from the fixed modifications
	/// in SearchAplFile holds one modification per residue.
	/// </summary>
	static void CheckFixedModifications(IEnumerable<string> fixedModifications)
	{
		var aa2mod=new Dictionary<char,Modification>();
		foreach(string fixedModification in fixedModifications){
			var mod=Tables.Modifications[fixedModification];
			foreach(var aa in mod.Sites.Select(site=>site.Aa)){
				if(aa2mod.ContainsKey(aa)) throw new Exception(
				                              "There are two fixed modifications for amino acid "+aa+", "
				                              +aa2mod[aa].Name+" and "+mod.Name+". This is not supported"
				                              );
				aa2mod.Add(aa, mod);
			}
		}
	}
	
	//=====================================================
	// For the search server
	
	public static void CheckSearchFolder(string folder)
	{
		// A missing folder needs no check. Otherwise the whole folder is removed when its version
		// file is absent or stale, so search data from another version is not reused.
		if(!Directory.Exists(folder)) return;
		string ver=Path.Combine(folder, Filenames.Suffix.Ver);
		if(!File.Exists(ver) || WrongVersion(ver)) FileUtils.Rmdir(folder);
	}
	
	static bool WrongVersion(string file)
	{
		var sr = new StreamReader(file);
		string line = sr.ReadLine();
		int ver;
		// Only the first line counts. An empty file, a non-numeric line or a number other than
		// andromedaVersion all count as wrong.
		bool result=!int.TryParse(line, out ver) || ver!=andromedaVersion;
		sr.Close();
		return result;
	}
	//=====================================================
	
	public static void GoProtein(AndromedaParams sp, string aplFileName,PeptideListController plc, bool firstSearch, string searchFolder, bool externalCalculations)
	{
		// Fetches the three data sets for these parameters, runs the search on one APL file, and
		// disposes all three sets afterwards.
		ProteinSet proteinSet;
		PeptideSet peptideSet;
		ModifiedPeptideSet modifiedPeptideSet;
		plc.GetData(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, 1, searchFolder, externalCalculations);
		SearchAplFile(aplFileName, peptideSet, modifiedPeptideSet,sp, proteinSet, firstSearch);
		proteinSet.Dispose();
		peptideSet.Dispose();
		modifiedPeptideSet.Dispose();
	}
	
	/// <summary>
	/// Appends one block per spectrum: a '&gt;' line with the entry title, then one tab-separated
	/// line per candidate with sequence, score, theoretical mass, mass error, modification state,
	/// the protein names (each quoted, joined by ;) and precursor charge. FillP2PTable reads this
	/// layout back by column position (0 sequence, 1 score, 5 proteins), so the columns must not be
	/// reordered.
	/// </summary>
	static void WriteResult(ICollection<string> buffer, AplEntry entry, IList<float> scores, IList<string> sequences, IList<double> theorMasses, 
	                        IList<PeptideModificationState> mods, IList<string[]> protNames)
	{
		buffer.Add(">"+entry.Title);
		for(int i=0;i<sequences.Count;i++){
			// Mass error is observed minus theoretical; for example, precursor 1500.010 and
			// theoretical 1500.000 give 0.01.
			float deltaMass=(float) (entry.PrecursorMass-theorMasses[i]);
			buffer.Add(sequences[i]+"\t"+scores[i]+"\t"+theorMasses[i]+"\t"+deltaMass+"\t"+mods[i]+"\t\""+StringUtils.Concat("\";\"",protNames[i])+"\"\t"+entry.PrecursorCharge);
		}
	}
	
	public static void SearchAplFile(string name, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, bool firstSearch)
	{
		// The result path is the APL path with its last extension replaced by the Res suffix, so
		// run_1.apl becomes run_1 plus that suffix. GetResFiles and GetProtein2PeptideTable derive
		// the same name, so all three must change together.
		string resultFile=name.Substring(0,name.LastIndexOf('.'))+Filenames.Suffix.Res;
		StreamWriter sw=new StreamWriter(resultFile);
		List<string> buffer=new List<string>();
		
		AplParser aplParser=null;

		bool empiricalCorrection=sp.EmpiricalCorrection;

		Random2 rand =new Random2();
		
		try{
		
		// FillP2PTable skips these two header lines with two ReadLine calls.
		sw.WriteLine("AllIonFrag="+sp.AllIonFragmentation);

		sw.WriteLine("FixedMods="+StringUtils.Concat(",",Tables.FromStringsToInds(sp.FixedModifications)));

		string[][] lstrings=sp.LabelModifications;
		
		// Holds one row per label state, each row listing that state's modifications looked up by
		// name; no labels gives an empty array.
		Modification[][] lMods=lstrings==null ? new Modification[0][] : new Modification[lstrings.Length][];
		
		for(int i=0;i<lMods.Length;i++){
			lMods[i]=new Modification[lstrings[i].Length];
			for(int j=0;j<lMods[i].Length;j++)
				lMods[i][j]=Tables.Modifications[lstrings[i][j]];
		}
		
		Dictionary<char,double>[] lmodShifts=null;
		// Built only for all-ion fragmentation with more than one label state. Each dictionary
		// maps an amino acid to the mass shift of that state's label, and Add throws if one state
		// labels the same residue twice.
		if(sp.AllIonFragmentation && lMods.Length>1){//fragments have no label, but can be heavier  than peptide because of containing other label
			lmodShifts= new Dictionary<char, double>[lMods.Length];
			for(int i=0;i<lmodShifts.Length;i++){
				lmodShifts[i]= new Dictionary<char, double>();
				foreach(Modification modification in lMods[i]){
					for(int j=0;j<modification.AaCount;j++){
						lmodShifts[i].Add(modification.GetAaAt(j), modification.DeltaMass);
					}
				}
			}
		}
		
		Modification[] vmods = Tables.FromStrings(sp.VariableModifications);
		
		bool hasDependentMods;
		Modification[][][] dependentMods=DigestionUtil.CreateDependentMods(lMods, vmods, out hasDependentMods);
		
		bool hasAddVmods=sp.HasAdditionalVariableModifications;
		Modification[] allVmods = null;
		bool hasAllDependentMods=false;
		Modification[][][] allDependentMods = null;
		// Appends the additional variable modifications after the ordinary ones and rebuilds the
		// dependent modifications for the combined list. Without additional modifications these
		// stay null and false.
		if(hasAddVmods){
			allVmods = ArrayUtils.Concat(vmods,Tables.FromStrings(sp.AdditionalVariableModifications));
			allDependentMods=DigestionUtil.CreateDependentMods(lMods, allVmods, out hasAllDependentMods);
		}
		
		Modification[] fmods = Tables.FromStrings(sp.FixedModifications);
		
		Dictionary<char, ushort> fixedAaModDictionary = Modification.ToDictionary(fmods);
		// ushort.MaxValue marks the absence of a fixed terminal modification. Each non-internal
		// fixed modification overwrites the N- or C-terminal slot, with anything not N-terminal
		// going to the C-terminal slot, so a later one wins when two share a terminus.
		ushort fixedNtermMod=ushort.MaxValue;
		ushort fixedCtermMod=ushort.MaxValue;
		foreach(var mod in fmods.Where(fx=>!fx.IsInternal)){
			if(mod.IsNterminal) fixedNtermMod=mod.Index;
			else fixedCtermMod=mod.Index;
		}
		
		ICache<MassListKey,MassListValue> massListCache=new ThreadSafeCache<MassListKey,MassListValue>();
		massListCache.MaxEntries=massListCacheSize;

		Dictionary<char, double> residualMassFixedMod2 = MolUtil.GetConflictingModMasses(sp.FixedModifications);
		// Holds the residues with conflicting fixed modification masses, sorted so that
		// fixedMassesAas and fixedMasses form parallel arrays in character order.
		char[] fixedMassesAas=ArrayUtils.GetKeys(residualMassFixedMod2);
		Array.Sort(fixedMassesAas);
		double[] fixedMasses=new double[fixedMassesAas.Length];
		for(int i=0;i<fixedMasses.Length;i++){
			fixedMasses[i]=residualMassFixedMod2[fixedMassesAas[i]];
		}
		Modification fixedNtermMod2, fixedCtermMod2;
		MolUtil.GetTerminalModifications(sp.FixedModifications, out fixedNtermMod2, out fixedCtermMod2);

		Enzyme[] enzymes=Tables.ToEnzymes(sp.Enzymes);
		
		EnzymeMode enzymeMode=sp.EnzymeModeEnum;

		aplParser=new AplParser();
		
		aplParser.Reset(name);
		
		// An APL file without entries ends here. The finally block still closes the writer,
		// leaving a result file that holds only the two header lines.
		if(!aplParser.HasNext()) return;
		
		// The loop's sliding window of modified peptides that are still within range of the
		// current spectrum.
		LinkedList<DatabaseModifiedPeptide> mps=new LinkedList<DatabaseModifiedPeptide>();
		
		Cache<long,MsLib.Data.Peptide.Peptide> peptideCache=new Cache<long,MsLib.Data.Peptide.Peptide>();
		peptideCache.MaxEntries=peptideCacheSize;
		
		// The unit comparison ignores case, and any unit other than ppm is treated as Daltons.
		// Both loops run with 2 threads and flush the buffer once it reaches 10000 lines.
		bool pmtppm=sp.PeptideMassTolUnit.ToLower().Equals("ppm");
		if(pmtppm)
			LoopPpm(aplParser, peptideSet, name, firstSearch, mps, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, 
			     hasAllDependentMods, allDependentMods, fixedAaModDictionary, fixedNtermMod, fixedCtermMod, lmodShifts, peptideCache, massListCache,
			     enzymes, enzymeMode, empiricalCorrection, rand, fixedMassesAas, fixedMasses, fixedNtermMod2, fixedCtermMod2, 2, buffer, sw, 10000);
		else
			LoopDa(aplParser, peptideSet, name, firstSearch,mps, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods,allVmods,
			     hasAllDependentMods, allDependentMods, fixedAaModDictionary, fixedNtermMod, fixedCtermMod, lmodShifts, peptideCache, massListCache,
			     enzymes, enzymeMode, empiricalCorrection, rand, fixedMassesAas, fixedMasses, fixedNtermMod2, fixedCtermMod2, 2, buffer, sw, 10000);
			
		
		// Flushes lines from the last spectra that stayed below the 10000-line flush threshold.
		WriteBuffer(sw,buffer);
		aplParser.Close();
		sw.Close();

		
		}finally{
			if(aplParser!=null) aplParser.Close();
			sw.Close();
		}
	}
	
	/// <summary>
	/// Merges two mass-ordered streams: modified peptides from modifiedPeptideSet and spectra from
	/// the APL parser, which must arrive in ascending precursor mass or an exception is thrown. The
	/// window half-width is tolerance times the largest allowed charge, so peptides are buffered
	/// for any charge. At scoring time, only peptides within tolerance times the spectrum's own
	/// charge are passed on. For example, tolerance 0.01, MaxCharge 4 and charge 2 at mass 1500
	/// buffer 1499.96 to 1500.04 but score only 1499.98 to 1500.02.
	/// </summary>
	static void LoopDa(AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch,  LinkedList<DatabaseModifiedPeptide> modifiedPeptides, 
	                      ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, 
	                      Modification[][] lMods, Modification[] vmods, bool hasDependentMods, Modification[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, 
	                      bool hasAllDependentMods, Modification[][][] allDependentMods, Dictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
	                      Dictionary<char, double>[] lmodShifts, Cache<long, MsLib.Data.Peptide.Peptide> peptideCache, ICache<MassListKey,MassListValue> massListCache, 
	                      Enzyme[] enzymes, EnzymeMode enzymeMode, bool empiricalCorrection, Random2 rand, 
	                      char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
	                      int nthreads, List<string> buffer, TextWriter writer, int maxLen)
	{
		AplEntry currentAplEntry = aplParser.Next();
		double currentAplEntryMass=currentAplEntry.PrecursorMass;
		double peptideRange = sp.PeptideMassTol*currentAplEntry.PrecursorCharge;
		double maxRange = sp.PeptideMassTol * sp.MaxCharge;

		double[] minMasses, maxMasses;
		// Merged precursor windows of the whole file, built by a separate full pass over it and
		// passed unchanged to every Score call.
		GetMassRanges(sp, name, out minMasses, out maxMasses);
		
		modifiedPeptideSet.Reset();
		modifiedPeptideSet.MoveToMass(currentAplEntryMass-maxRange);
		while(modifiedPeptideSet.HasNext()){
			DatabaseModifiedPeptide modPep = modifiedPeptideSet.Next();
			if(modPep.mass<currentAplEntryMass - maxRange) continue;
			// Both break conditions end the whole walk, which treats the peptide set as ascending
			// in mass. On a first search, nothing above 3800 is considered.
			if(firstSearch && modPep.mass>3800) break;
			if(modPep.mass>sp.MaxPeptideMass) break;
			bool hasNext=true;
			// A peptide above the current spectrum's upper bound means that spectrum has seen all
			// its candidates, so the spectrum is scored and the next one is loaded. This repeats
			// until the peptide fits under a spectrum's upper bound or the spectra run out.
			while(modPep.mass>currentAplEntryMass + maxRange){
				//score, read next entry
				List<DatabaseModifiedPeptide> selectedMps=new List<DatabaseModifiedPeptide>();
				foreach(DatabaseModifiedPeptide mp in modifiedPeptides){
					if(mp.mass>=currentAplEntryMass-peptideRange && mp.mass<=currentAplEntryMass+peptideRange){
						selectedMps.Add(mp);
					}
				}
				Score(currentAplEntry,selectedMps, peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, 
				      vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, 
				      fmods, ntermMod, ctermMod, lmodShifts, peptideCache, minMasses, maxMasses, massListCache, currentAplEntryMass, 
				      enzymes, enzymeMode, empiricalCorrection, rand, 
				      fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod,
				      nthreads, buffer);
				if(buffer.Count>=maxLen) WriteBuffer(writer,buffer);
				if(!aplParser.HasNext()){
					hasNext=false;break;
				}
				currentAplEntry=aplParser.Next();
				// The 1e-9 slack lets entries tie. A lower mass would break the window, because
				// peptides already dropped from the buffer could be needed again.
				if(currentAplEntry.PrecursorMass<currentAplEntryMass-1e-9){
					throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");
				}
				currentAplEntryMass=currentAplEntry.PrecursorMass;
				peptideRange = sp.PeptideMassTol*currentAplEntry.PrecursorCharge;
				maxRange = sp.PeptideMassTol * sp.MaxCharge;
				// Drops buffered peptides now below the lower bound. The front of the buffer holds
				// the lightest peptides, since they were appended in mass order.
				while(modifiedPeptides.Count>0 && modifiedPeptides.First.Value.mass<currentAplEntryMass-maxRange){
					modifiedPeptides.RemoveFirst();
				}
				// With an empty buffer, the set jumps ahead to the new lower bound and skips
				// peptides no spectrum can use; the peptide in hand is still tested below.
				if(modifiedPeptides.Count==0){
					modifiedPeptideSet.MoveToMass(currentAplEntryMass-maxRange);
				}
			}
			if(!hasNext) break;
			// The peptide that triggered scoring joins the buffer only if it lies at or above the
			// new lower bound.
			if(modPep.mass>=currentAplEntryMass-maxRange){
				modifiedPeptides.AddLast(modPep);
			}
		}
	}
	
	/// <summary>
	/// Performs the same two-stream walk as LoopDa, but with a relative half-width: tolerance times
	/// precursor mass times 1e-6, so 20 ppm at 1500 gives 0.03. The width does not depend on
	/// charge, so every buffered peptide goes to Score.
	/// </summary>
	static void LoopPpm(AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch,  LinkedList<DatabaseModifiedPeptide> modifiedPeptides, 
	                      ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, 
	                      Modification[][] lMods, Modification[] vmods, bool hasDependentMods, Modification[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, 
	                      bool hasAllDependentMods, Modification[][][] allDependentMods, Dictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod,
	                      Dictionary<char, double>[] lmodShifts, Cache<long, MsLib.Data.Peptide.Peptide> peptideCache, ICache<MassListKey,MassListValue> massListCache, 
	                      Enzyme[] enzymes, EnzymeMode enzymeMode, bool empiricalCorrection, Random2 rand, 
	                      char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
	                      int nthreads, List<string> buffer, TextWriter writer, int maxLen)
	{
		AplEntry currentAplEntry = aplParser.Next();
		double currentAplEntryMass=currentAplEntry.PrecursorMass;
		double maxRange = sp.PeptideMassTol * currentAplEntryMass*1e-6;
		double[] minMasses, maxMasses;
		GetMassRanges(sp, name, out minMasses, out maxMasses);
		
		modifiedPeptideSet.Reset();
		modifiedPeptideSet.MoveToMass(currentAplEntryMass - maxRange);
		while(modifiedPeptideSet.HasNext()){
			DatabaseModifiedPeptide modPep = modifiedPeptideSet.Next();
			if(modPep.mass < currentAplEntryMass - maxRange) continue;
			if(firstSearch && modPep.mass > 3800) break;
			if(modPep.mass>sp.MaxPeptideMass) break;
			
			bool hasNext=true;
			while(modPep.mass>currentAplEntryMass + maxRange){
				//score, read next entry
				int ind=0;
				// Copies the whole buffer into an array, which Score accepts as an IList.
				DatabaseModifiedPeptide[] mpsArray = new DatabaseModifiedPeptide[modifiedPeptides.Count];
				foreach(DatabaseModifiedPeptide mp in modifiedPeptides){
					mpsArray[ind++]=mp;
				}
				Score(currentAplEntry, mpsArray, peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, 
				      vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, 
				      fmods, ntermMod, ctermMod, lmodShifts, peptideCache, minMasses, maxMasses, massListCache, currentAplEntryMass, 
				      enzymes, enzymeMode, empiricalCorrection, rand, 
				      fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod,
				      nthreads, buffer);
				if(buffer.Count>=maxLen) WriteBuffer(writer,buffer);
				if(!aplParser.HasNext()){
					hasNext=false;break;
				}
				currentAplEntry=aplParser.Next();
				
				if(currentAplEntry.PrecursorMass<currentAplEntryMass-1e-9){
					throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");
				}
				currentAplEntryMass=currentAplEntry.PrecursorMass;
				maxRange = sp.PeptideMassTol * currentAplEntryMass*1e-6;
				//remove all peptides in modifiedPeptides that are even too small for the new  
				while(modifiedPeptides.Count>0 && modifiedPeptides.First.Value.mass<currentAplEntryMass-maxRange){
					modifiedPeptides.RemoveFirst();
				}
				if(modifiedPeptides.Count==0){
					modifiedPeptideSet.MoveToMass(currentAplEntryMass - maxRange);
				}
			}
			if(!hasNext) break;
			if(modPep.mass>=currentAplEntryMass-maxRange){
				modifiedPeptides.AddLast(modPep);
			}
		}
	}
	/// <summary>
	/// Turns the spectrum's amino acid count string into parallel residue and count arrays,
	/// requests sp.NumberOfCandidates candidates from AndromedaScore.GetBestN with all the prepared
	/// tables, and appends the returned lists to the buffer as one result block.
	/// </summary>
	static void Score(AplEntry currentAplEntry, IList<DatabaseModifiedPeptide> mps, PeptideSet peptideSet, 
	                             ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, 
	                             Modification[][] lMods, Modification[] vmods, bool hasDependentMods, Modification[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, 
	                             bool hasAllDependentMods, Modification[][][] allDependentMods, Dictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts,
	                             Cache<long,MsLib.Data.Peptide.Peptide> peptideCache, double[] minMasses, double[] maxMasses, 
	                             ICache<MassListKey,MassListValue> massListCache, double currentAplEntryMass , 
	                             Enzyme[] enzymes, EnzymeMode enzymeMode, bool empiricalCorrection, Random2 rand, 
	                             char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
	                             int nthreads, List<string> buffer)
	{
		float[] scores;
		string[] sequences;
		double[] theorMasses;
		PeptideModificationState[] mods;
		string[][] protNames;
		bool[] quants;
		int[] pepIdList;
		char[] counts=ToCounts(currentAplEntry.Aacount, out pepIdList);
		int[] label;
		AndromedaScore.GetBestN(mps, peptideSet, modifiedPeptideSet, proteinSet, 
		                                       sp, currentAplEntry.Masses,currentAplEntry.Intensities,currentAplEntry.Weights, 
		                                       currentAplEntry.SilInds, currentAplEntry.Aacounts,null,currentAplEntry.Correlation, currentAplEntry.PrecursorCharge,
		                                       out scores, out sequences, out theorMasses, out mods, out protNames, out quants, 
		                                       sp.NumberOfCandidates,
		                                       lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, 
		                                       counts, pepIdList, 
		                                       peptideCache, massListCache, int.MaxValue, currentAplEntryMass, out label, enzymes, enzymeMode,
		                                       hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, empiricalCorrection, AndromedaScore.Correction, minMasses, maxMasses,
		                                       fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
		                                       nthreads, rand);
		WriteResult(buffer,currentAplEntry,scores,sequences,theorMasses,mods,protNames);
	}
	
	/// <summary>
	/// Writes every buffered line and then empties the buffer, so the same list keeps collecting
	/// the next blocks.
	/// </summary>
	static void WriteBuffer(TextWriter writer, ICollection<string> buffer)
	{
		foreach(string line in buffer) writer.WriteLine(line);
		buffer.Clear();
	}
	
	/// <summary>
	/// Parses entries separated by ';', each a residue letter followed by an integer; for example,
	/// K2;R1 gives letters K,R and counts 2,1. Null or empty input gives two empty arrays, and an
	/// empty token throws.
	/// </summary>
	static char[] ToCounts(string aacount, out int[] ints)
	{
		if(string.IsNullOrEmpty(aacount)){
			ints=new int[0];
			return new char[0];
		}
		string[] tokens=aacount.Split(';');
		ints=new int[tokens.Length];
		char[] aas=new char[tokens.Length];
		for(int i=0;i<tokens.Length;i++){
			aas[i]=tokens[i][0];
			ints[i]=int.Parse(tokens[i].Substring(1));
		}
		return aas;
	}
	
	
	
	/// <summary>
	/// Reads the whole APL file a second time with a callback parser to collect each spectrum's
	/// window m ± deltaM, where deltaM comes from sp.GetPeptideDeltaM. It then sorts the windows by
	/// lower bound and merges overlaps into disjoint ranges; for example, [100,102], [101,101.5]
	/// and [105,106] give [100,102] and [105,106].
	/// </summary>
	static void GetMassRanges(AndromedaParams sp, string name, out double[] min, out double[] max)
	{
		AplParser aplParser=new AplParser();
		List<double> min2=new List<double>();
		List<double> max2=new List<double>();
		aplParser.HandleEntry=entry=>{
			double m = entry.PrecursorMass;
			double deltaM=sp.GetPeptideDeltaM(m, entry.PrecursorCharge);
			min2.Add(m-deltaM);
			max2.Add(m+deltaM);
		};
		
		var sr=new StreamReader(name);
		aplParser.Parse(sr);
		sr.Close();
		
		//sort
		int[] o = ArrayUtils.Order(min2);
		min2=ArrayUtils.SubList(min2,o);
		max2=ArrayUtils.SubList(max2,o);
		
		//extend max masses that they are larger or equal to next one
		if(max2.Count>0){
			double lastMax=max2[0];
			for(int i=1;i<max2.Count;i++){//start with 1, because "lastMax" must be set
				if(max2[i]<lastMax) max2[i]=lastMax;
				lastMax=max2[i];
			}
		}
		
		List<double> reducedMin, reducedMax;
		ReduceMinMax(min2,max2,out reducedMin, out reducedMax);
		min=reducedMin.ToArray();
		max=reducedMax.ToArray();

		//sort them by min mass
		int[] o2=ArrayUtils.Order(min);
		min=ArrayUtils.SubArray(min,o2);
		max=ArrayUtils.SubArray(max,o2);
	}
	
	/// <summary>
	/// Makes a single pass over ranges sorted by min: a range starting at or before the open
	/// range's max extends it, otherwise a new range starts. Replacing the max instead of taking
	/// the larger one requires non-decreasing maxes, as GetMassRanges prepares. Empty input gives
	/// empty lists.
	/// </summary>
	static void ReduceMinMax(IList<double> min1, IList<double> max1, out List<double> resultMin, out List<double> resultMax)
	{
		resultMin=new List<double>();
		resultMax=new List<double>();
		if(min1.Count<1) return;
		resultMin.Add(min1[0]);
		resultMax.Add(max1[0]);
		for(int i=1;i<min1.Count;i++){
			double nextMin = min1[i], nextMax=max1[i];
			if(nextMin<=resultMax[resultMax.Count-1]){
				resultMax[resultMax.Count-1]=nextMax;
			}else{
				resultMin.Add(nextMin);
				resultMax.Add(nextMax);
			}
		}
	}
	
	/// <summary>
	/// Each line holds an APL path, a tab, then a parameter path; a line without a tab throws on
	/// tokens[1]. Both arrays are reordered with the same permutation from SortAplFiles, so the
	/// pairs stay aligned.
	/// </summary>
	public static void GetAparAplFiles(string filename, out string[] par, out string[] apl)
	{
		var sr=new StreamReader(filename);
		//suffixes 0 and 1 could be mixed up randomly in this file
		//therefore sort by filename again
		string line;
		List<string> aplFiles=new List<string>();
		List<string> parFiles=new List<string>();
		while((line=sr.ReadLine())!=null){
			var tokens=line.Split('\t');//apl first
			aplFiles.Add(tokens[0]);
			parFiles.Add(tokens[1]);
		}
		sr.Close();
		
		par=parFiles.ToArray();
		apl=aplFiles.ToArray();
		
		int[] o=SortAplFiles(apl);
		par=ArrayUtils.SubArray(par,o);
		apl=ArrayUtils.SubArray(apl,o);
	}
	
	/// <summary>
	/// Returns a permutation that places indices of paths containing iso_ first and the rest after
	/// them, each group ordered by OrderByNumbers.
	/// </summary>
	public static int[] SortAplFiles(string[] apl)
	{
		//isolation files have to be in a separate group and are sorted by charge
		var isoInds=new List<int>();
		var rest=new List<int>();
		for(int i=0;i<apl.Length;i++){
			if(apl[i].Contains("iso_")){
				isoInds.Add(i);
			}else{
				rest.Add(i);
			}
		}
		//sort iso and rest
		int[] o1=isoInds.ToArray();
		int[] o2=rest.ToArray();
		o1=ArrayUtils.SubArray(o1, OrderByNumbers(ArrayUtils.SubArray(apl, o1)));
		o2=ArrayUtils.SubArray(o2, OrderByNumbers(ArrayUtils.SubArray(apl, o2)));
		
		//combine
		return ArrayUtils.Concat(o1,o2);
	}
	
	/// <summary>
	/// Builds a sort key per path: minus the integer between the last '_' and the next '.', minus
	/// 10000 per comma anywhere in the path. For example, run_3.apl gives -3 and a,b_2.apl gives
	/// -10002. The comma term outweighs the number while the numbers stay below 10000, and a path
	/// with no '.' after its last '_' throws.
	/// </summary>
	static int[] OrderByNumbers(IList<string> x)
	{
		int[] o=new int[x.Count];
		for(int i=0;i<x.Count;i++){
			int numParts=StringUtils.AllIndicesOf(x[i], ",").Length;
			string part=x[i].Substring(x[i].LastIndexOf('_')+1);
			part = part.Substring(0, part.IndexOf('.'));
			o[i] = -int.Parse(part) - 10000*numParts;
		}
		return ArrayUtils.Order(o);
	}
	
	/// <summary>
	/// Scans a directory for .apl and .apar files, matching extensions case-insensitively, and
	/// pairs each APL file through GetSuitableParFile. The parameter entry is null when nothing
	/// matches, and no sorting is applied.
	/// </summary>
	public static void GetAparAplFilesOld(string path, out string[] par, out string[] apl)
	{
		List<string> apls=new List<string>();
		List<string> pars=new List<string>();
		foreach(string file in  Directory.GetFiles(path)){
			if(file.ToLower().EndsWith(".apl")) apls.Add(file);
			if(file.ToLower().EndsWith(".apar")) pars.Add(file);
		}
		List<string> pars2=new List<string>();
		List<string> apls2=new List<string>();
		foreach(string aplFile in apls){
			string matchingParFile=GetSuitableParFile(pars,aplFile);
			pars2.Add(matchingParFile);
			apls2.Add(aplFile);
		}
		par=pars2.ToArray();
		apl=apls2.ToArray();
	}
	
	static string GetSuitableParFile(IEnumerable<string> parFiles, string aplFile)
	{
		// The key is the APL path up to its last '_', or full when it has none. The first
		// parameter path containing the key as a substring is returned, in the order the directory
		// listing gave.
		int i=aplFile.LastIndexOf('_');
		string aplFileBasis = i>=0 ? aplFile.Substring(0,i) : "full";
		
		foreach(string parFile in parFiles){
			if(parFile.Contains(aplFileBasis)) return parFile;
		}
		return null;
	}
	
	/// <summary>
	/// Groups proteins whose sorted peptide arrays are equal, optionally also requiring the same
	/// taxonomy id, by comparing each ungrouped protein with all later ones. Each group's names
	/// come out sorted, and its peptides are those of the member with the lowest id. For example,
	/// P1 {A,B}, P2 {B,A} and P3 {A} give groups [P1,P2] with A,B and [P3] with A.
	/// </summary>
	public static void CreateProteinAndPeptideLists(Dictionary<string, HashSet<string> > protein2Pep, out string[][] proteinNames, out string[][] peptideSequences, bool splitTaxonomy, ProteinSet proteinSet)
	{
		string[] proteinKeys = ArrayUtils.GetKeys(protein2Pep);
		string[][] pepLists = new string[protein2Pep.Count][];		
		for(int i=0;i<proteinKeys.Length;i++){
			pepLists[i]=ArrayUtils.ToArray(protein2Pep[proteinKeys[i]]);
			Array.Sort(pepLists[i]);
		}
		string[] taxis = null;
		if(splitTaxonomy){
			taxis=new string[proteinKeys.Length];
			for(int i=0;i<taxis.Length;i++){
				taxis[i]=proteinSet.Get(proteinKeys[i]).TaxonomyId;
			}
		}
		bool[] handled = new bool[proteinKeys.Length];//proteins already put in a group are not handled again
		List<int[]> groups=new List<int[]>();
		for(int i=0;i<handled.Length;i++){
			if(handled[i]) continue;
			List<int> thisGroup=new List<int>{i};
			handled[i]=true;//necessary for inner loop as well
			for(int j=i+1;j<handled.Length;j++){
				if(handled[j]) continue;
				if(!ArrayUtils.EqualArrays(pepLists[i],pepLists[j])) continue;
				// With taxonomy splitting, equal peptide sets from different taxonomies stay in
				// separate groups; taxis is filled only in that case.
				if(!splitTaxonomy || taxis[i].Equals(taxis[j])){
					thisGroup.Add(j);
					handled[j]=true;
				}
			}
			groups.Add(thisGroup.ToArray());
		}
		int[][] eqProts = groups.ToArray();
		//order by proteinId
		for(int i=0;i<eqProts.Length;i++){
			string[] protIds=ArrayUtils.SubArray(proteinKeys,eqProts[i]);
			int[] o=ArrayUtils.Order(protIds);
			eqProts[i]=ArrayUtils.SubArray(eqProts[i],o);
		}
		proteinNames=new string[eqProts.Length][];
		for(int i=0;i<proteinNames.Length;i++){
			proteinNames[i]=ArrayUtils.SubArray(proteinKeys,eqProts[i]);
			Array.Sort(proteinNames[i]);
		}
		peptideSequences=new string[eqProts.Length][];
		for(int i=0;i<proteinNames.Length;i++){
			// All members share the same peptide contents, and after the reordering above this
			// member has the lowest id.
			peptideSequences[i] = pepLists[eqProts[i][0]];
			Array.Sort(peptideSequences[i]);
		}
	}
	
	/// <summary>
	/// Merges a protein group into another group whose peptides include all of its own, appending
	/// the absorbed ids to the container and emptying the absorbed group. Passes repeat until one
	/// merges nothing, and the empty groups are then removed. The lowest-index container wins: with
	/// A {x,y,z}, B {x,y} and C {x} in that order, B merges into A and then C merges into A.
	/// </summary>
	public static void ClusterProteins(ref string[][] proteinIds, ref string[][] pepSeqs, bool splitTaxonomy, ProteinSet proteinSet)
	{
		int length=proteinIds.Length;
		string[] taxis=null;
		if(splitTaxonomy){
			taxis=new string[proteinIds.Length];
			for(int i=0;i<taxis.Length;i++){
				taxis[i]=proteinSet.Get(proteinIds[i][0]).TaxonomyId;
			}
		}
		for(int i=0;i<length;i++){
			// Contains runs a binary search on its first argument, so these arrays must be sorted.
			Array.Sort(pepSeqs[i]);
		}
		
		// contains[i,j] is true when group i holds every peptide of group j and, with taxonomy
		// splitting, both groups share a taxonomy id; the diagonal stays false.
		var contains=new IndexedBitMatrix(length,length);
		for(int i=0;i<length;i++){
			for(int j=0;j<length;j++){
				if(i==j) continue;
				contains.Set(i, j, (!splitTaxonomy || taxis[i].Equals(taxis[j])) && Contains(pepSeqs[i],pepSeqs[j]));
			}
		}

		while(true){
			int removed=0;
			// Each pass searches upward from i for the first group that has a container, absorbs
			// it, then continues after it, so each group is absorbed at most once per pass.
			for(int i=0;;){
				int container=-1,l=-1;
				for(int j=i;j<proteinIds.Length;j++){
					container=GetContainer(j,contains);
					if(container!=-1){
						l=j;break;
					}
				}
				if(container==-1) break;
				// Clearing the absorbed group's row and column stops it from being chosen as a
				// container or absorbed again. Groups it contained must then find another
				// container.
				for(int j=0;j<length;j++){
					contains.Set(j,l,false);
					contains.Set(l,j,false);
				}
				// Emptying its peptides marks the group for removal after the passes.
				pepSeqs[l]=new string[0];
				proteinIds[container]=ArrayUtils.Concat(proteinIds[container],proteinIds[l]);
				proteinIds[l]=new string[0];
				i=l+1;
				removed++;
			}
			if(removed==0) break;
		}
		//remove empty groups
		var l2=new List<int>();
		for(int i=0;i<length;i++){
			if(pepSeqs[i].Length>0) l2.Add(i);
		}
		int[] inds=l2.ToArray();
		proteinIds=ArrayUtils.SubArray(proteinIds,inds);
		pepSeqs=ArrayUtils.SubArray(pepSeqs,inds);
	}
	
	/// <summary>
	/// Returns the lowest row index i for which contains[i, contained] is set, or -1 when there is
	/// none.
	/// </summary>
	static int GetContainer(int contained, IndexedBitMatrix contains)
	{
		int length=contains.RowCount;
		for(int i=0;i<length;i++){
			if(contains.Get(i, contained)) return i;
		}
		return -1;
	}
	
	/// <summary>
	/// Returns true when binary search finds every sequence of p2 in p1, so p1 must be sorted. A p2
	/// longer than p1 returns false early, and an empty p2 counts as contained.
	/// </summary>
	static bool Contains(string[] p1, ICollection<string> p2)
	{
		if(p2.Count>p1.Length) return false;
		foreach(string seq in p2){
			int ind=Array.BinarySearch(p1,seq);
			if(ind<0) return false;
		}
		return true;
	}
	
	/// <summary>
	/// Collects peptides scoring at least scoreThreshold from the result files of the given APL
	/// files and then groups and clusters the proteins without taxonomy splitting. It writes
	/// proteinSummary.txt in the folder, with quoted protein names, a summed score, the peptide
	/// count and the peptides.
	/// </summary>
	public static void AssembleProteins(string folder, IList<string> aplFiles, double scoreThreshold)
	{
		string[][] proteinNames;
		string[][] peptideSequences;
		Dictionary<string, float> pep2Score;
		Dictionary<string,HashSet<string>> protein2Pep = GetProtein2PeptideTable(aplFiles,scoreThreshold, out pep2Score);
		CreateProteinAndPeptideLists(protein2Pep, out proteinNames, out peptideSequences, false, null);
		ClusterProteins(ref proteinNames, ref peptideSequences, false, null);
		var sw=new StreamWriter(folder+"\\proteinSummary.txt");
		sw.WriteLine("Proteins\tScore\tPeptide count\tPeptides");
		for(int i=0;i<proteinNames.Length;i++){
			sw.WriteLine("\""+StringUtils.Concat("\";\"",proteinNames[i])+"\"\t"+CalcScore(peptideSequences[i], pep2Score)+"\t"+peptideSequences[i].Length+"\t"+StringUtils.Concat(";",peptideSequences[i]));
		}
		sw.Close();
	}
	
	/// <summary>
	/// Sums each peptide's best score. Every peptide must be a key of pep2Score, which holds for
	/// peptides from GetProtein2PeptideTable because both maps are filled together.
	/// </summary>
	static float CalcScore(IEnumerable<string> peptides, IDictionary<string,float> pep2Score)
	{
		float score=0;
		foreach(string pep in peptides){
			score+=pep2Score[pep];
		}
		return score;
	}

	/// <summary>
	/// Derives the result file names with the same extension replacement that SearchAplFile uses.
	/// </summary>
	static Dictionary<string,HashSet<string>> GetProtein2PeptideTable(IEnumerable<string> aplFiles, double scoreThreshold, out Dictionary<string,float> pep2Score)
	{
		var protein2Pep=new Dictionary<string, HashSet<string>>();
		pep2Score=new Dictionary<string, float>();
		foreach(string res in aplFiles.Select(aplFile => aplFile.Substring(0,aplFile.LastIndexOf('.'))+Filenames.Suffix.Res)){
			FillP2PTable(res, protein2Pep, pep2Score, scoreThreshold);
		}
		return protein2Pep;
	}
	
	/// <summary>
	/// Reads one result file: '&gt;' title lines are skipped, and a candidate line is kept only if
	/// its score reaches the threshold. pep2Score keeps the highest score seen for a peptide across
	/// all files, and each protein in the quoted list gains the peptide in its set, with duplicates
	/// collapsing in the HashSet.
	/// </summary>
	static void FillP2PTable(string resFile, IDictionary<string, HashSet<string>> protein2Pep, IDictionary<string,float> pep2Score, double scoreThreshold)
	{
		var sr=new StreamReader(resFile);
		sr.ReadLine(); // skip the AllIonFrag= and FixedMods= lines written by SearchAplFile
		sr.ReadLine();
		string line;
		while((line=sr.ReadLine())!=null){
			if(line.StartsWith(">")) continue;
			string[] tokens=line.Split('\t');
			double score=double.Parse(tokens[1]);
			if(score<scoreThreshold) continue;
			string peptide=tokens[0];
			if(!pep2Score.ContainsKey(peptide)){
				pep2Score.Add(peptide, (float) score);
			}else{
				if(score>pep2Score[peptide]) pep2Score[peptide]=(float) score;
			}
			// Strips the outer quotes and splits on the quote-semicolon-quote separator, so
			// "P1";"P2" becomes P1 and P2.
			string[] proteinNames=tokens[5].Substring(1,tokens[5].Length-2).Split(new string[]{"\";\""}, StringSplitOptions.None);
			foreach(string proteinName in proteinNames){
				if(!protein2Pep.ContainsKey(proteinName))
					protein2Pep.Add(proteinName, new HashSet<string>());
				protein2Pep[proteinName].Add(peptide);
			}
		}
		sr.Close();
	}

	/// <summary>
	/// Lists the result file paths for all entries of the andromeda aplfiles listing, in the sorted
	/// order the search used; a missing listing gives an empty list.
	/// </summary>
	public static IEnumerable<string> GetResFiles(string combinedFolder)
	{
		IList<string> result = new List<string>();
		string combinedFolder0=Path.Combine(combinedFolder,"andromeda");
		string aplaplFolder=Path.Combine(combinedFolder0,@"aplfiles");
		if(File.Exists(aplaplFolder)){
			string[] parFiles,aplFiles;
			GetAparAplFiles(aplaplFolder,out parFiles,out aplFiles);
			foreach(string aplFile in aplFiles){
				result.Add(aplFile.Substring(0,aplFile.LastIndexOf('.'))+Filenames.Suffix.Res);
			}
		}
		return result;
	}
	
	/// <summary>
	/// Reads the secpepFiles listing in the andromeda folder, which has the same APL-tab-parameter
	/// layout as the main listing, into fresh lists in file order.
	/// </summary>
	public static void ReadSecpepAplFiles(string combinedFolder, out List<string> aplFiles, out List<string> parFiles)
	{
		aplFiles=new List<string>();
		parFiles=new List<string>();
		string combinedFolder0=Path.Combine(combinedFolder,"andromeda");
		string secpepAplFilesFile=combinedFolder0+"\\secpepFiles";
		var sr=new StreamReader(secpepAplFilesFile);
		string line;
		while((line=sr.ReadLine())!=null){
			string[] tokens=line.Split('\t');
			aplFiles.Add(tokens[0]);
			parFiles.Add(tokens[1]);
		}
		sr.Close();
	}
}
}

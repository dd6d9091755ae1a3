/*
 * Lets the user pick three UniProt FASTA files, count the proteins per species from the "OS="
 * field of each header, and write the sequences of chosen species to new FASTA files. The species
 * counts are cached in a tab-separated file under the conf folder next to the executable. The
 * constructor and UpdateList load that file into the table through CreateTable and FillTable.
 * "Update table" and "Create fasta files" each run on a background thread that reads control
 * values through Invoke, while Disable and Enable lock the inputs for the duration and Cancel
 * aborts either thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Help;
using BaseLib.Forms.Table;
using BaseLib.Util;
using System.IO;
using System.Text;
using Utils.Parser.Misc;
using System.Threading;

namespace ObdaLio.Forms {
	public class UniprotSequenceExtractionForm : Form{
		/// <summary>
		/// Both thread fields are kept so CancelButtonClick can abort them. They stay assigned
		/// after their thread ends, and each new run replaces them.
		/// </summary>
		private Thread workThread;
        private Thread updateThread;
        private TextBox spTextBox;
        private Button spButton;
        private Label label1;
        private TextBox trTextBox;
        private TextBox spliceTextBox;
        private Button trButton;
        private Button spliceButton;
        private Label label2;
        private Label label3;
        private Button selectFolderButton;
        private Button updateSpeciesButton;
        private Button startButton;
        private TableView tableView1;
        private Button selectOutputFolderButton;
        private TextBox outputFolderTextBox;
        private Label label4;
        private HelpCheckBox singleFileCheckBox;
        private Button cancelButton;


		/// <summary>
		/// The table gets a fresh model filled from the cached species file, if one exists. Cancel
		/// starts disabled because no background work is running yet.
		/// </summary>
		public UniprotSequenceExtractionForm(){
			InitializeComponent();

			tableView1.TableModel = CreateTable();
            FillTable((IDataTable) tableView1.TableModel);
            cancelButton.Enabled = false;
		}

        /// <summary>
        /// The first line is skipped as a header, and empty lines are skipped. Every other line
        /// needs at least five tab-separated fields with integers in fields two to five, otherwise
        /// indexing or Int32.Parse throws. A missing file leaves the table empty.
        /// </summary>
        static void FillTable(IDataTable ft) {
            string speciesFile = FileUtils.executablePath + @"\conf\spSpecies.txt";
            if (!File.Exists(speciesFile)) {
                return;
            }
            StreamReader sr = new StreamReader(speciesFile);
            sr.ReadLine();
            string s;
            while ((s = sr.ReadLine()) != null) {
                if (s.Length == 0) {
                    continue;
                }
                string[] r = s.Split('\t');
                DataRow2 row = ft.NewRow();
                row["Species"] = r[0];
                row["Swiss-Prot"] = Int32.Parse(r[1]);
                row["TrEMBL"] = Int32.Parse(r[2]);
                row["Splice variants"] = Int32.Parse(r[3]);
                row["Total"] = Int32.Parse(r[4]);
                ft.AddRow(row);
            }
            sr.Close();
        }

        /// <summary>
        /// These column names must match the keys FillTable assigns and the "Species" lookup in
        /// DoWork.
        /// </summary>
        static ITableModel CreateTable() {
            DataTable2 table = new DataTable2("Species", "List of species for which at least one protein sequence is present in the uniprot fasta files.");
            table.AddColumn("Species", 160, ColumnType.String, "File path of the raw file.", System.Windows.Visibility.Visible);
            table.AddColumn("Swiss-Prot", 80, ColumnType.Integer, "Number of proteins in Swiss-Prot.", System.Windows.Visibility.Visible);
            table.AddColumn("TrEMBL", 80, ColumnType.Integer, "Number of proteins in TrEMBL.", System.Windows.Visibility.Visible);
            table.AddColumn("Splice variants", 80, ColumnType.Integer, "Number of splice variants.", System.Windows.Visibility.Visible);
            table.AddColumn("Total", 80, ColumnType.Integer, "Total number of proteins.", System.Windows.Visibility.Visible);
            return table;
        }

	    /// <summary>
	    /// Cancelling the close and hiding instead keeps this instance, its paths and its table
	    /// alive so the form can be shown again.
	    /// </summary>
	    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			e.Cancel = true;
			Visible = false;
		}

        /// <summary>
        /// The three file pickers differ only in which text box receives the chosen path.
        /// Cancelling the dialog leaves the box unchanged.
        /// </summary>
        private void SpButtonClick(object sender, EventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            if (dialog.ShowDialog() == DialogResult.OK) {
                spTextBox.Text = dialog.FileName;
            }
        }

        private void TrButtonClick(object sender, EventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            if (dialog.ShowDialog() == DialogResult.OK) {
                trTextBox.Text = dialog.FileName;
            }
        }

        private void SpliceButtonClick(object sender, EventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            if (dialog.ShowDialog() == DialogResult.OK) {
                spliceTextBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Besides setting the output folder, this fills the three input boxes from file names in
        /// the chosen folder, compared in lower case. Each name must contain ".fas". If several
        /// files match one box, the last one in GetFiles order wins.
        /// </summary>
        private void SelectFolderButtonClick(object sender, EventArgs e) {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK) {
                string folder = dialog.SelectedPath;
                outputFolderTextBox.Text = folder;
                string[] localDatabases = Directory.GetFiles(folder);
                foreach (string db in localDatabases) {
                    string dbLower = db.ToLower();
                    // Excluding "varsplic" means a name containing both "uniprot_sprot" and
                    // "varsplic" fills only the splice box.
                    if (dbLower.Contains(".fas") && dbLower.Contains("uniprot_sprot") && !dbLower.Contains("varsplic")) {
                        spTextBox.Text = db;
                    }
                    if (dbLower.Contains(".fas") && dbLower.Contains("uniprot_trembl")) {
                        trTextBox.Text = db;
                    }
                    if (dbLower.Contains(".fas") && dbLower.Contains("varsplic")) {
                        spliceTextBox.Text = db;
                    }
                }
            }
        }

        

        /// <summary>
        /// Controls are disabled before the thread starts, so inputs cannot change and no second
        /// run can start while it works.
        /// </summary>
        private void UpdateSpeciesButtonClick(object sender, EventArgs e) {
            Disable();
            updateThread = new Thread(UpdateList);
            updateThread.Start();
        }

        private void UpdateList() {
            // The text boxes belong to the UI thread, so their values are copied once through
            // Invoke before any file work begins.
            string[] inputs = (string[]) Invoke(new Func<string[]>(() => new[] { spTextBox.Text, trTextBox.Text, spliceTextBox.Text }));
            try {
            var spSpecies = GetSpeciesMap(inputs[0]);
            var trSpecies = GetSpeciesMap(inputs[1]);
            var spliceSpecies = GetSpeciesMap(inputs[2]);

            // The keys of all three maps are joined, then sorted and deduplicated, so each species
            // gets exactly one line in alphabetical order.
            var allSpecies = ArrayUtils.Concat(ArrayUtils.Concat(ArrayUtils.GetKeys(spSpecies), ArrayUtils.GetKeys(trSpecies)), ArrayUtils.GetKeys(spliceSpecies));

            allSpecies = ArrayUtils.UniqueValuesSorted(allSpecies);

            // The cache file is rebuilt from scratch on every update rather than merged.
            string speciesFile = FileUtils.executablePath + @"\conf\spSpecies.txt";

            if (File.Exists(speciesFile)) {
                File.Delete(speciesFile);
            }

            StreamWriter writer = new StreamWriter(speciesFile);
            writer.WriteLine("Species\tSwiss-Prot\tTrEMBL\tSplice var\tTotal");
            foreach (var species in allSpecies) {
				// Absent species count as zero. Example: 3 in Swiss-Prot, none in TrEMBL and 2
				// splice variants give "name\t3\t0\t2\t5".
				int total = 0;
	            var sb = new StringBuilder(species + "\t");
                int n = spSpecies.ContainsKey(species) ? spSpecies[species] : 0;
                sb.Append(n);
	            total += n;
				sb.Append("\t");
                n = trSpecies.ContainsKey(species) ? trSpecies[species] : 0;
                sb.Append(n);
				total += n;
				sb.Append("\t");
                n = spliceSpecies.ContainsKey(species) ? spliceSpecies[species] : 0;
                sb.Append(n);
				total += n;
				sb.Append("\t");
				sb.Append(total);
				writer.WriteLine(sb);
            }
            writer.Close();

	        // These calls are marshalled to the UI thread because this method runs on a worker
	        // thread.
	        Invoke(new Action(() => {
		        // The table is rebuilt from the file just written, so it shows exactly what
		        // FillTable will load on the next start.
		        tableView1.TableModel = CreateTable();
		        FillTable((IDataTable) tableView1.TableModel);
	        }));
	        Invoke(new Action(() => MessageBox.Show("Done.")));
            } catch (ThreadAbortException) {
            } catch (Exception ex) {
                Invoke(new Action(() => MessageBox.Show(ex.Message)));
            } finally {
                // Runs after success, failure or abort, so the inputs are always re-enabled.
                Invoke(new Action(Enable));
            }
        }

        /// <summary>
        /// The species is the text after "OS=" up to three characters before the next "=". Example:
        /// "…OS=Homo sapiens OX=9606" yields "Homo sapiens", since "=" sits at index 15 of the
        /// remainder and 15 - 3 = 12. With no later "=", the whole remainder is used.
        /// </summary>
        private static Dictionary<string, int> GetSpeciesMap(string s) {
            var map = new Dictionary<string, int>();
			var fp = new FastaParser(s, delegate(string header, string sequence){
                int pos1 = header.IndexOf("OS=", StringComparison.InvariantCulture) + 3;
                string speciesFull = header.Substring(pos1);
                int pos2 = speciesFull.IndexOf("=", StringComparison.InvariantCulture) - 3;
                string species = pos2 >= 0 ? speciesFull.Substring(0, pos2) : speciesFull;
                // The map counts records per species string, so every header adds one to exactly
                // one key.
                if (!map.ContainsKey(species)) {
                    map.Add(species, 0);
                }
                map[species] = map[species] + 1;

			});
	        fp.Parse();
            return map;
        }

        /// <summary>
        /// Without at least one selected row there is nothing to extract, so no thread is started.
        /// </summary>
        private void StartButtonClick(object sender, EventArgs e) {
            var selection = tableView1.GetSelectedRows();
            if (selection.Length == 0) {
                MessageBox.Show("Please selecct at least one row in the table");
                return;
            }
            Disable();
            workThread = new Thread(DoWork);
            workThread.Start();
        }

        private  void DoWork() {
			int[] selection = (int[]) Invoke(new Func<int[]>(() => tableView1.GetSelectedRows()));
			string[] selSpecies = new string[selection.Length];
	        ITableModel tm = (ITableModel) Invoke(new Func<ITableModel>(() => tableView1.TableModel));
			int speciesCol = tm.GetColumnIndex("Species");
			for (int i = 0; i < selection.Length; i++) {
	            selSpecies[i] = (string)tm.GetEntry(selection[i], speciesCol);
			}
            // Sorting is required because ParseFile finds species by binary search, and in
            // multi-file mode writer i is paired with selSpecies[i] in this sorted order.
            Array.Sort(selSpecies);
			// get output name and open writer
            string folder = (string) Invoke(new Func<string>(() => outputFolderTextBox.Text));
	        bool singleFile = (bool) Invoke(new Func<bool>(() => singleFileCheckBox.Checked));
	        string[] inputs = (string[]) Invoke(new Func<string[]>(() => new[] { spTextBox.Text, trTextBox.Text, spliceTextBox.Text }));
            StreamWriter[] writers = null;
            try {
	        // Single-file mode opens one writer for Uniprot.combined.fasta. Otherwise each species
	        // gets Uniprot.<name>.fasta, with the name passed through
	        // StringUtils.ReplaceCharactersForFilename.
	        if (singleFile) {
		        writers = new StreamWriter[1];
		        string filename =  folder + @"\Uniprot.combined.fasta";
		        writers[0] = new StreamWriter(filename);
		        // Every output file starts with this same '#'-prefixed line before any record.
		        writers[0].WriteLine("#>.*\\|(.*)\\|");
	        } else {
		        writers = new StreamWriter[selSpecies.Length];
		        for (int i = 0; i < writers.Length; i++) {
			        string filename =  folder + @"\Uniprot." + StringUtils.ReplaceCharactersForFilename(selSpecies[i]) + ".fasta";
			        writers[i] = new StreamWriter(filename);
			        writers[i].WriteLine("#>.*\\|(.*)\\|");
		        }
	        }
			// Inputs are read in order Swiss-Prot, TrEMBL, splice variants, so within each output
			// file the records follow that order.
			ParseFile(inputs[0], writers, selSpecies, singleFile);
			ParseFile(inputs[1], writers, selSpecies, singleFile);
			ParseFile(inputs[2], writers, selSpecies, singleFile);
	        foreach (var writer in writers) {
				writer.Close();
			}
            Invoke(new Action(()=>MessageBox.Show("Done.")));
            } catch (ThreadAbortException) {
            } catch (Exception ex) {
                Invoke(new Action(() => MessageBox.Show(ex.Message)));
            } finally {
                // Writers are closed here as well, so files opened before an exception or abort
                // are released. Entries are null-checked because an exception can stop the array
                // from being fully filled.
                if (writers != null) {
                    foreach (var writer in writers) {
                        if (writer != null) {
                            writer.Close();
                        }
                    }
                }
                Invoke(new Action(Enable));
            }
        }

        /// <summary>
        /// Disable and Enable are mirror images. While a thread runs, Cancel is the only active
        /// control.
        /// </summary>
        private void Disable() {
            cancelButton.Enabled = true;
            spTextBox.Enabled = false;
            trTextBox.Enabled = false;
            spliceButton.Enabled = false;
            spButton.Enabled = false;
            label1.Enabled = false;
            spliceTextBox.Enabled = false;
            trButton.Enabled = false;
            label2.Enabled = false;
            label3.Enabled = false;
            selectFolderButton.Enabled = false;
            updateSpeciesButton.Enabled = false;
            startButton.Enabled = false;
            tableView1.Enabled = false;
            selectOutputFolderButton.Enabled = false;
            outputFolderTextBox.Enabled = false;
            label4.Enabled = false;
            singleFileCheckBox.Enabled = false;
        }

        private void Enable() {
            cancelButton.Enabled = false;
            spTextBox.Enabled = true;
            trTextBox.Enabled = true;
            spliceButton.Enabled = true;
            spButton.Enabled = true;
            label1.Enabled = true;
            spliceTextBox.Enabled = true;
            trButton.Enabled = true;
            label2.Enabled = true;
            label3.Enabled = true;
            selectFolderButton.Enabled = true;
            updateSpeciesButton.Enabled = true;
            startButton.Enabled = true;
            tableView1.Enabled = true;
            selectOutputFolderButton.Enabled = true;
            outputFolderTextBox.Enabled = true;
            label4.Enabled = true;
            singleFileCheckBox.Enabled = true;
        }


        /// <summary>
        /// The species is extracted as in GetSpeciesMap. Records whose species is not found in the
        /// sorted selSpecies are skipped. The binary-search position selects the writer unless
        /// everything goes to writers[0]. The header is written back with its "&gt;" prefix, and
        /// the sequence is passed to StringUtils.Split with 80, writing each piece on its own line.
        /// </summary>
        private static void ParseFile(string s, IList<StreamWriter> writer, string[] selSpecies, bool singleFile) {
            var fp = new FastaParser(s, delegate(string header, string sequence) {
	            int pos1 = header.IndexOf("OS=", StringComparison.InvariantCulture) + 3;
	            string speciesFull = header.Substring(pos1);
                int pos2 = speciesFull.IndexOf("=", StringComparison.InvariantCulture) - 3;
	            string species = pos2 >= 0 ? speciesFull.Substring(0, pos2) : speciesFull;
                int pos = Array.BinarySearch(selSpecies, species);
				if (pos < 0) {
                    return;
                }
                StreamWriter writ = singleFile ? writer[0] : writer[pos];
                writ.WriteLine(">" + header);
                string[] parts = StringUtils.Split(sequence, 80);
                foreach (string part in parts) {
                    writ.WriteLine(part);
                }
            });
            fp.Parse();
        }

        /// <summary>
        /// Unlike SelectFolderButtonClick, this sets only the output folder and leaves the input
        /// paths alone.
        /// </summary>
        private void SelectOutputFolderButtonClick(object sender, EventArgs e) {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK) {
                string folder = dialog.SelectedPath;
                outputFolderTextBox.Text = folder;
            }
        }

        /// <summary>
        /// Abort raises ThreadAbortException in the worker, which DoWork and UpdateList catch
        /// silently before their finally blocks. Enable is also called here directly, so the
        /// controls come back even before the worker unwinds.
        /// </summary>
        private void CancelButtonClick(object sender, EventArgs e) {
            if (workThread != null) {
            	workThread.Abort();
                Invoke(new Action(Enable));
            }
            if (updateThread != null) {
            	updateThread.Abort();
                Invoke(new Action(Enable));
            }
        }


        /// <summary>
        /// Releases the designer component container before the base form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing){
		    if (disposing && (components != null)){
			    components.Dispose();
		    }
		    base.Dispose( disposing );
	    }

	    /// <summary>
	    /// Holds the components the designer code registers, so Dispose can release them together.
	    /// </summary>
	    private System.ComponentModel.IContainer components = null;

	    /// <summary>
	    /// Creates, positions and anchors every control and attaches the click handlers. The table
	    /// model is left null here, and the constructor replaces it right after this call.
	    /// </summary>
	    private void InitializeComponent(){
            this.components = new System.ComponentModel.Container();
		    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UniprotSequenceExtractionForm));
            this.spTextBox = new System.Windows.Forms.TextBox();
            this.spButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.trTextBox = new System.Windows.Forms.TextBox();
            this.spliceTextBox = new System.Windows.Forms.TextBox();
            this.trButton = new System.Windows.Forms.Button();
            this.spliceButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.selectFolderButton = new System.Windows.Forms.Button();
            this.updateSpeciesButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.selectOutputFolderButton = new System.Windows.Forms.Button();
            this.outputFolderTextBox = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tableView1 = new BaseLib.Forms.Table.TableView();
            this.singleFileCheckBox = new BaseLib.Forms.Help.HelpCheckBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // spTextBox
            // 
            this.spTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.spTextBox.Location = new System.Drawing.Point(136, 12);
            this.spTextBox.Name = "spTextBox";
            this.spTextBox.Size = new System.Drawing.Size(352, 20);
            this.spTextBox.TabIndex = 0;
            // 
            // spButton
            // 
            this.spButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.spButton.Location = new System.Drawing.Point(494, 10);
            this.spButton.Name = "spButton";
            this.spButton.Size = new System.Drawing.Size(75, 23);
            this.spButton.TabIndex = 1;
            this.spButton.Text = "Select";
            this.spButton.UseVisualStyleBackColor = true;
            this.spButton.Click += new System.EventHandler(this.SpButtonClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Swiss-Prot fasta file";
            // 
            // trTextBox
            // 
            this.trTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.trTextBox.Location = new System.Drawing.Point(136, 38);
            this.trTextBox.Name = "trTextBox";
            this.trTextBox.Size = new System.Drawing.Size(352, 20);
            this.trTextBox.TabIndex = 3;
            // 
            // spliceTextBox
            // 
            this.spliceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.spliceTextBox.Location = new System.Drawing.Point(136, 64);
            this.spliceTextBox.Name = "spliceTextBox";
            this.spliceTextBox.Size = new System.Drawing.Size(352, 20);
            this.spliceTextBox.TabIndex = 4;
            // 
            // trButton
            // 
            this.trButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.trButton.Location = new System.Drawing.Point(494, 36);
            this.trButton.Name = "trButton";
            this.trButton.Size = new System.Drawing.Size(75, 23);
            this.trButton.TabIndex = 5;
            this.trButton.Text = "Select";
            this.trButton.UseVisualStyleBackColor = true;
            this.trButton.Click += new System.EventHandler(this.TrButtonClick);
            // 
            // spliceButton
            // 
            this.spliceButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.spliceButton.Location = new System.Drawing.Point(494, 62);
            this.spliceButton.Name = "spliceButton";
            this.spliceButton.Size = new System.Drawing.Size(75, 23);
            this.spliceButton.TabIndex = 6;
            this.spliceButton.Text = "Select";
            this.spliceButton.UseVisualStyleBackColor = true;
            this.spliceButton.Click += new System.EventHandler(this.SpliceButtonClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(88, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "TrEMBL fasta file";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 68);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(118, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Splice variants fasta file";
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectFolderButton.Location = new System.Drawing.Point(471, 121);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(98, 23);
            this.selectFolderButton.TabIndex = 9;
            this.selectFolderButton.Text = "Select folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            this.selectFolderButton.Click += new System.EventHandler(this.SelectFolderButtonClick);
            // 
            // updateSpeciesButton
            // 
            this.updateSpeciesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.updateSpeciesButton.Location = new System.Drawing.Point(366, 121);
            this.updateSpeciesButton.Name = "updateSpeciesButton";
            this.updateSpeciesButton.Size = new System.Drawing.Size(99, 23);
            this.updateSpeciesButton.TabIndex = 10;
            this.updateSpeciesButton.Text = "Update table";
            this.updateSpeciesButton.UseVisualStyleBackColor = true;
            this.updateSpeciesButton.Click += new System.EventHandler(this.UpdateSpeciesButtonClick);
            // 
            // startButton
            // 
            this.startButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.startButton.Location = new System.Drawing.Point(256, 121);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(104, 23);
            this.startButton.TabIndex = 11;
            this.startButton.Text = "Create fasta files";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.StartButtonClick);
            // 
            // selectOutputFolderButton
            // 
            this.selectOutputFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectOutputFolderButton.Location = new System.Drawing.Point(494, 90);
            this.selectOutputFolderButton.Name = "selectOutputFolderButton";
            this.selectOutputFolderButton.Size = new System.Drawing.Size(75, 23);
            this.selectOutputFolderButton.TabIndex = 13;
            this.selectOutputFolderButton.Text = "Select";
            this.selectOutputFolderButton.UseVisualStyleBackColor = true;
            this.selectOutputFolderButton.Click += new System.EventHandler(this.SelectOutputFolderButtonClick);
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.outputFolderTextBox.Location = new System.Drawing.Point(136, 92);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(352, 20);
            this.outputFolderTextBox.TabIndex = 14;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 95);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(68, 13);
            this.label4.TabIndex = 15;
            this.label4.Text = "Output folder";
            // 
            // tableView1
            // 
            this.tableView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableView1.ColumnHeaderHeight = 26;
            this.tableView1.HasHelp = true;
            this.tableView1.Location = new System.Drawing.Point(0, 160);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(581, 455);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 12;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // singleFileCheckBox
            // 
            this.singleFileCheckBox.Checked = false;
            this.singleFileCheckBox.HelpText = "When checked, the protein sequences from all selected species will be combined in" +
                "to one single fasta file.";
            this.singleFileCheckBox.Location = new System.Drawing.Point(12, 122);
            this.singleFileCheckBox.Name = "singleFileCheckBox";
            this.singleFileCheckBox.Size = new System.Drawing.Size(126, 21);
            this.singleFileCheckBox.TabIndex = 16;
            this.singleFileCheckBox.Text = "Single output file";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(146, 121);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(104, 23);
            this.cancelButton.TabIndex = 17;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // UniprotSequenceExtractionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(581, 614);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.singleFileCheckBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.outputFolderTextBox);
            this.Controls.Add(this.selectOutputFolderButton);
            this.Controls.Add(this.tableView1);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.updateSpeciesButton);
            this.Controls.Add(this.selectFolderButton);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.spliceButton);
            this.Controls.Add(this.trButton);
            this.Controls.Add(this.spliceTextBox);
            this.Controls.Add(this.trTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.spButton);
            this.Controls.Add(this.spTextBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UniprotSequenceExtractionForm";
            this.Text = "Uniprot sequence extractor";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
	}
}

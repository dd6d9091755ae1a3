/*
 * Builds a per-species protein table from Swiss-Prot and TrEMBL XML files and writes a
 * tab-separated annotation file for the species the user selects. "Update table" runs one UniProt
 * pass through HandleUniprot, which counts entries per organism name into spCount and trCount; the
 * counts are saved to uniprotSpecies.txt in the conf folder and loaded back into the table.
 * "Create protein description file" first fills pfamPositionMap from the Pfam file through
 * HandlePfam, then opens annotWriter, writes the header and collects the sorted selectedSpecies. A
 * second UniProt pass then writes one row per matching entry through HandleUniprot2, so both the
 * map and the sorted array must be ready before that pass starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Parse.Uniprot;
using BaseLib.Util;
using Utils.Parser.Misc;

namespace ObdaLio.Forms
{
    public class UniprotDorleRaAnnotationForm : Form
    {
        /// <summary>
        /// Sets default input paths, loads the species table from the conf file if one exists, and
        /// preselects the default species rows.
        /// </summary>
        public UniprotDorleRaAnnotationForm()
        {
            InitializeComponent();
            spTextBox.Text = @"M:\AnnotationData\uniprot\uniprot_sprot.xml";
            trTextBox.Text = @"M:\AnnotationData\uniprot\uniprot_trembl.xml";
            pfamTextBox.Text = @"M:\AnnotationData\pfam\Pfam-A.full";
            // The default output folder is the same conf folder that holds uniprotSpecies.txt.
            outputFolderTextBox.Text = FileUtils.executablePath + @"\conf";
            tableView1.TableModel = CreateTable();
            FillTable((IDataTable)tableView1.TableModel);
            SetDefaultSelection();
        }

        /// <summary>
        /// Maps each organism name to its counter for Swiss-Prot entries; it and trCount are
        /// replaced with new dictionaries on every table update.
        /// </summary>
        private Dictionary<string, UniprotCounter> spCount;

        private Dictionary<string, UniprotCounter> trCount;

        /// <summary>
        /// Keyed by UniProt accession; each value is a ';'-separated list of comma-separated Pfam
        /// records for that accession. It is cleared before each Pfam parse.
        /// </summary>
        readonly Dictionary<string, string> pfamPositionMap = new Dictionary<string, string>();

        /// <summary>
        /// Each element of entry.Uniprots must hold at least three ';'-separated fields: the
        /// accession, then two values appended as the last two fields of the record. Semicolons and
        /// commas in the identifier, name and description become '|' because those characters
        /// separate records and fields. For example, identifier "PF1;a", name "N", description
        /// "x,y" and element "P12345;10;200" give "PF1|a,N,x|y,10,200".
        /// </summary>
        public void HandlePfam(PfamEntry entry)
        {
            foreach (var x in entry.Uniprots)
            {
                var ss = x.Split(';');
                var uniprot = ss[0];
                var idString = entry.Identifier;
                idString = idString.Replace(';', '|');
                idString = idString.Replace(',', '|');
                var name = entry.Name;
                name = name.Replace(';', '|');
                name = name.Replace(',', '|');
                var description = entry.Description;
                description = description.Replace(';', '|');
                description = description.Replace(',', '|');

                // A second Pfam entry for the same accession is appended after ';', so the value
                // grows to "rec1;rec2".
                if (pfamPositionMap.ContainsKey(uniprot))
                {
                    pfamPositionMap[uniprot] = pfamPositionMap[uniprot]
                                               + ";" + idString + "," + name + "," + description + "," + ss[1] + "," + ss[2];
                }
                else
                {
                    pfamPositionMap[uniprot]
                        = idString + "," + name + "," + description + "," + ss[1] + "," + ss[2];
                }
            }
        }

        /// <summary>
        /// These names are matched as case-insensitive substrings. A table entry such as "Homo
        /// sapiens (Human)" or any strain name containing "Escherichia coli" is therefore
        /// preselected.
        /// </summary>
        private static readonly HashSet<string> defaultSelection = new HashSet<string>(new[] { "Homo sapiens", "Mus musculus", "Saccharomyces cerevisiae", "Drosophila melanogaster", "Rattus norvegicus", "Escherichia coli", "Bacillus subtilis", "Caenorhabditis elegans", "Macaca mulatta", "Plasmodium falciparum", "Xenopus laevis", "Danio rerio", "Schizosaccharomyces pombe", "Arabidopsis thaliana", "Xenopus tropicalis" });

        /// <summary>
        /// Builds one flag per table row and applies them all in a single selection call; rows not
        /// matched stay unselected.
        /// </summary>
        private void SetDefaultSelection()
        {
            var tm = tableView1.TableModel;
            var b = new bool[tm.RowCount];
            var speciesColumn = tm.GetColumnIndex("Species");
            for (var i = 0; i < tm.RowCount; i++)
            {
                var species = (string)tm.GetEntry(i, speciesColumn);
                if (PleaseSelect(species))
                {
                    b[i] = true;
                }
            }
            tableView1.SetSetection(b);
        }

        /// <summary>
        /// Lowercases both sides and returns true at the first default name contained in s.
        /// </summary>
        private static bool PleaseSelect(string s)
        {
            foreach (var x in defaultSelection)
            {
                if (s.ToLower().Contains(x.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the gzipped file over the plain one; if neither exists the table stays empty.
        /// Each line needs four tab-separated fields: species, total, Swiss-Prot and TrEMBL.
        /// int.Parse throws on a non-numeric count.
        /// </summary>
        private static void FillTable(IDataTable ft)
        {
            var f = FileUtils.executablePath + @"\conf\uniprotSpecies.txt";
            StreamReader r;
            if (File.Exists(f + ".gz"))
                r = FileUtils.GetReader(f + ".gz");
            else if (File.Exists(f))
                r = new StreamReader(f);
            else return;
            // Skips the header line that UpdateSpeciesButtonClick writes.
            r.ReadLine();
            string st;
            while ((st = r.ReadLine()) != null)
            {
                if (st.Length == 0)
                {
                    continue;
                }
                var ss = st.Split('\t');
                var dr = ft.NewRow();
                dr["Species"] = ss[0];
                dr["Total"] = int.Parse(ss[1]);
                dr["Swiss-Prot"] = int.Parse(ss[2]);
                dr["TrEMBL"] = int.Parse(ss[3]);
                ft.AddRow(dr);
            }
            r.Close();
        }

        private static ITableModel CreateTable()
        {
            var ft = new DataTable2("Species", "List of species for which at least one protein sequence is present in the uniprot cml files.");
            ft.AddColumn("Species", 160, ColumnType.String, "The species name as it appears in the xml file.", System.Windows.Visibility.Visible);
            ft.AddColumn("Total", 80, ColumnType.Integer, "Total number of proteins.", System.Windows.Visibility.Visible);
            ft.AddColumn("Swiss-Prot", 80, ColumnType.Integer, "Number of proteins in Swiss-Prot.", System.Windows.Visibility.Visible);
            ft.AddColumn("TrEMBL", 80, ColumnType.Integer, "Number of proteins in TrEMBL.", System.Windows.Visibility.Visible);
            return ft;
        }

        /// <summary>
        /// Don't destroy the window, instead hide it!
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Hiding instead of closing keeps the form and its settings for the next time it is
            // shown.
            e.Cancel = true;
            this.Visible = false;
        }

        private void SpButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = @"XML file (*.xml)|*.xml" };
            if (ofd.ShowDialog() == DialogResult.OK)
                spTextBox.Text = ofd.FileName;
        }

        private void TrButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = @"XML file (*.xml)|*.xml" };
            if (ofd.ShowDialog() == DialogResult.OK)
                trTextBox.Text = ofd.FileName;
        }

        private void SelectOutputFolderButtonClick(object sender, EventArgs e)
        {
            var ofd = new FolderBrowserDialog();
            if (ofd.ShowDialog() == DialogResult.OK)
                outputFolderTextBox.Text = ofd.SelectedPath;
        }

        /// <summary>
        /// Scans only the chosen folder, not its subfolders. A full path containing ".xml" plus
        /// "uniprot_sprot" or "uniprot_trembl" fills the matching box, and ".xml.gz" names also
        /// pass that test. If several files match, the last one in Directory.GetFiles order wins.
        /// </summary>
        private void SelectFolderButtonClick(object sender, EventArgs e)
        {
            var ofd = new FolderBrowserDialog();
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                var folder = ofd.SelectedPath;
                var ff = Directory.GetFiles(folder);
                foreach (var f in ff)
                {
                    if (f.ToLower().Contains(".xml") && f.ToLower().Contains("uniprot_sprot"))
                    {
                        spTextBox.Text = f;
                    }
                    if (f.ToLower().Contains(".xml") && f.ToLower().Contains("uniprot_trembl"))
                    {
                        trTextBox.Text = f;
                    }
                }
            }
        }

        /// <summary>
        /// The counts are read right after the parser is constructed, so both dictionaries are
        /// expected to be filled by then.
        /// </summary>
        private void UpdateSpeciesButtonClick(object sender, EventArgs e)
        {
            spCount = new Dictionary<string, UniprotCounter>();
            trCount = new Dictionary<string, UniprotCounter>();
            new UniprotParser(spTextBox.Text, trTextBox.Text, true, HandleUniprot);
            // Joins the species names from both sources and reduces them to a sorted list with no
            // duplicates.
            var species = ArrayUtils.Concat(ArrayUtils.GetKeys(spCount), ArrayUtils.GetKeys(trCount));
            species = ArrayUtils.UniqueValuesSorted(species);
            // This always writes to the executable's conf folder, not the chosen output folder.
            // FillTable reads a ".gz" version first if one exists there.
            var outFile = FileUtils.executablePath + @"\conf\uniprotSpecies.txt";
            var w = new StreamWriter(outFile);
            w.WriteLine("Species\tTotal\tSwiss-prot\tTrEMBL");
            foreach (var s in species)
            {
                var sb = new StringBuilder();
                sb.Append(s);
                // A species missing from one source counts 0 there. For example, 5 TrEMBL entries
                // and none in Swiss-Prot give "name\t5\t0\t5".
                var swissProt = spCount.ContainsKey(s) ? spCount[s].count : 0;
                var trEmbl = trCount.ContainsKey(s) ? trCount[s].count : 0;
                sb.Append("\t" + (swissProt + trEmbl) + "\t" + swissProt + "\t" + trEmbl);
                w.WriteLine(sb);
            }
            w.Close();
            tableView1.TableModel = CreateTable();
            FillTable((IDataTable)tableView1.TableModel);
            SetDefaultSelection();
        }

        private void HandleUniprot(UniprotEntry entry)
        {
            // Routes each entry to the TrEMBL or Swiss-Prot counts by its IsTrembl flag.
            Count(entry, entry.IsTrembl ? trCount : spCount);
        }

        /// <summary>
        /// Adds one count per organism name of the entry, so an entry with two organism names
        /// raises both counters.
        /// </summary>
        private static void Count(UniprotEntry entry, IDictionary<string, UniprotCounter> dic)
        {
            foreach (var scientificName in entry.OrganismNames)
            {
                if (!dic.ContainsKey(scientificName))
                {
                    dic.Add(scientificName, new UniprotCounter());
                }
                dic[scientificName].Add(false, false, false, false);
            }
        }

        /// <summary>
        /// Kept sorted so TaxonomyMatch can use a binary search on it.
        /// </summary>
        private string[] selectedSpecies;

        private StreamWriter annotWriter;

        /// <summary>
        /// The order matters. The Pfam map must be filled and the species sorted before the UniProt
        /// pass, because HandleUniprot2 reads both for every entry. The writer opens before that
        /// pass and closes after it.
        /// </summary>
        private void CreateAnnotations(object sender, EventArgs e)
        {
            var selectedRows = tableView1.GetSelectedRows();
            if (selectedRows.Length == 0)
            {
                MessageBox.Show("Please selecct at least one row in the table");
            }
            else
            {
                var pfamFilename = pfamTextBox.Text;
                pfamPositionMap.Clear();
                new PfamParser(pfamFilename, HandlePfam);
                
                // output folder
                var outFolder = outputFolderTextBox.Text;
                CreateWriters(outFolder);
                WriteFirstLine();

                // write data
                selectedSpecies = new string[selectedRows.Length];
                var tm = tableView1.TableModel;
                var speciesColumn = tm.GetColumnIndex("Species");
                for (var i = 0; i < selectedRows.Length; i++)
                {
                    selectedSpecies[i] = (string)tm.GetEntry(selectedRows[i], speciesColumn);
                }
                // Array.Sort and the Array.BinarySearch in TaxonomyMatch both use the default
                // string comparer, so the sort order and the search agree.
                Array.Sort(selectedSpecies);
                new UniprotParser(spTextBox.Text, trTextBox.Text, true, HandleUniprot2);

                // close
                CloseWriters();
            }
        }

        /// <summary>
        /// Creates the output folder when it does not exist.
        /// </summary>
        private void CreateWriters(string outFolder)
        {
            if (!Directory.Exists(outFolder))
                Directory.CreateDirectory(outFolder);
            // An existing dorleraAnnot.txt in the folder is overwritten.
            annotWriter = new StreamWriter(Path.Combine(outFolder, "dorleraAnnot.txt"));
        }

        /// <summary>
        /// Writes five fixed columns, then one column per feature type in allFeatureTypes order.
        /// HandleUniprot2 writes its feature values in that same order, so the columns line up.
        /// </summary>
        private void WriteFirstLine()
        {
            annotWriter.Write("Uniprot\tGene name\tProtein name\tPfam\tPDB");
            foreach (var ft in FeatureType.allFeatureTypes)
            {
                annotWriter.Write("\tUniprotFeature:" + ft.UniprotName);
            }
            annotWriter.WriteLine();
        }

        private void CloseWriters()
        {
            annotWriter.Close();
        }

        /// <summary>
        /// Skips entries whose organisms are not selected. Each remaining entry becomes one row:
        /// accessions, protein names and PDB ids are each joined with ';', followed by one feature
        /// column per type.
        /// </summary>
        public void HandleUniprot2(UniprotEntry entry)
        {
            if (!TaxonomyMatch(entry.OrganismNames))
                return;
            var accessions = entry.Accessions;
            var protName = entry.ProteinNames;
            var pdb = entry.Get(DbReferenceType.pdb);

            var geneName = entry.GeneName;
            // Stays empty when none of the entry's accessions has Pfam data. Otherwise the records
            // of the first accession found in the map are used, and the rest are ignored.
            string pfams = "";
            foreach (var accession in accessions)
            {
                if (pfamPositionMap.ContainsKey(accession))
                {
                    pfams = pfamPositionMap[accession];
                    break;
                }
            }
            var acc = StringUtils.Concat<string>(";", accessions);
            var pr = protName.Length > 0 ? StringUtils.Concat<string>(";", protName) : "";
            var pb = pdb.Length > 0 ? StringUtils.Concat<string>(";", pdb) : "";
            annotWriter.Write(acc + "\t" + geneName + "\t" + pr + "\t" + pfams + "\t" + pb);
            foreach (var ft in FeatureType.allFeatureTypes)
            {
                var ff = entry.GetFeatures(ft);
                var fs = GetFeatureString(ff);
                annotWriter.Write("\t" + fs);
            }
            annotWriter.WriteLine();
        }

        /// <summary>
        /// Joins the ToString form of each feature with ';' into one cell.
        /// </summary>
        private static string GetFeatureString(IList<UniprotFeature> ut)
        {
            var ss = new string[ut.Count];
            for (var i = 0; i < ss.Length; i++)
                ss[i] = ut[i].ToString();
            return StringUtils.Concat<string>(";", ss);
        }

        /// <summary>
        /// Needs an exact match of an organism name, unlike the substring test used for the default
        /// selection. One matching name is enough.
        /// </summary>
        private bool TaxonomyMatch(IEnumerable<string> organismNames)
        {
            foreach (var x in organismNames)
            {
                if (Array.BinarySearch(selectedSpecies, x) >= 0)
                    return true;
            }
            return false;
        }

        private void PfamButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = @"Pfam file (*.full)|*.full" };
            if (ofd.ShowDialog() == DialogResult.OK)
                pfamTextBox.Text = ofd.FileName;
        }

        private void PhosphoSiteButtonClick(object sender, EventArgs e)
        {
            var ofd = new FolderBrowserDialog();
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                var folder = ofd.SelectedPath;

            }
        }

        private IContainer components = null;

        private Label label4;
        private TextBox outputFolderTextBox;
        private Button selectOutputFolderButton;
        private Button startButton;
        private Button updateSpeciesButton;
        private Button selectFolderButton;
        private Label label2;
        private Button trButton;
        private TextBox trTextBox;
        private Label label1;
        private Button spButton;
        private TextBox spTextBox;
        private TableView tableView1;
        private Label label3;
        private TextBox pfamTextBox;
        private Button pfamButton;
        private Button phosphoSiteButton;
        private Label label5;

        /// <summary>
        /// Disposes the designer-created components when the form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls and connects each button's Click event to its handler;
        /// the start button runs CreateAnnotations.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.label4 = new Label();
            this.outputFolderTextBox = new TextBox();
            this.selectOutputFolderButton = new Button();
            this.startButton = new Button();
            this.updateSpeciesButton = new Button();
            this.selectFolderButton = new Button();
            this.label2 = new Label();
            this.trButton = new Button();
            this.trTextBox = new TextBox();
            this.label1 = new Label();
            this.spButton = new Button();
            this.spTextBox = new TextBox();
            this.tableView1 = new TableView();
            this.label3 = new Label();
            this.pfamTextBox = new TextBox();
            this.pfamButton = new Button();
            this.phosphoSiteButton = new Button();
            this.label5 = new Label();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 135);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(68, 13);
            this.label4.TabIndex = 27;
            this.label4.Text = "Output folder";
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.outputFolderTextBox.Location = new System.Drawing.Point(136, 132);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(428, 20);
            this.outputFolderTextBox.TabIndex = 26;
            // 
            // selectOutputFolderButton
            // 
            this.selectOutputFolderButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.selectOutputFolderButton.Location = new System.Drawing.Point(570, 130);
            this.selectOutputFolderButton.Name = "selectOutputFolderButton";
            this.selectOutputFolderButton.Size = new System.Drawing.Size(75, 23);
            this.selectOutputFolderButton.TabIndex = 25;
            this.selectOutputFolderButton.Text = "Select";
            this.selectOutputFolderButton.UseVisualStyleBackColor = true;
            this.selectOutputFolderButton.Click += new EventHandler(this.SelectOutputFolderButtonClick);
            // 
            // startButton
            // 
            this.startButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.startButton.Location = new System.Drawing.Point(273, 161);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(163, 23);
            this.startButton.TabIndex = 24;
            this.startButton.Text = "Create protein description file";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new EventHandler(this.CreateAnnotations);
            // 
            // updateSpeciesButton
            // 
            this.updateSpeciesButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.updateSpeciesButton.Location = new System.Drawing.Point(442, 161);
            this.updateSpeciesButton.Name = "updateSpeciesButton";
            this.updateSpeciesButton.Size = new System.Drawing.Size(99, 23);
            this.updateSpeciesButton.TabIndex = 23;
            this.updateSpeciesButton.Text = "Update table";
            this.updateSpeciesButton.UseVisualStyleBackColor = true;
            this.updateSpeciesButton.Click += new EventHandler(this.UpdateSpeciesButtonClick);
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.selectFolderButton.Location = new System.Drawing.Point(547, 161);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(98, 23);
            this.selectFolderButton.TabIndex = 22;
            this.selectFolderButton.Text = "Select folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            this.selectFolderButton.Click += new EventHandler(this.SelectFolderButtonClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 13);
            this.label2.TabIndex = 21;
            this.label2.Text = "TrEMBL xml file";
            // 
            // trButton
            // 
            this.trButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.trButton.Location = new System.Drawing.Point(570, 36);
            this.trButton.Name = "trButton";
            this.trButton.Size = new System.Drawing.Size(75, 23);
            this.trButton.TabIndex = 20;
            this.trButton.Text = "Select";
            this.trButton.UseVisualStyleBackColor = true;
            this.trButton.Click += new EventHandler(this.TrButtonClick);
            // 
            // trTextBox
            // 
            this.trTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.trTextBox.Location = new System.Drawing.Point(136, 38);
            this.trTextBox.Name = "trTextBox";
            this.trTextBox.Size = new System.Drawing.Size(428, 20);
            this.trTextBox.TabIndex = 19;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(90, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Swiss-Prot xml file";
            // 
            // spButton
            // 
            this.spButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.spButton.Location = new System.Drawing.Point(570, 10);
            this.spButton.Name = "spButton";
            this.spButton.Size = new System.Drawing.Size(75, 23);
            this.spButton.TabIndex = 17;
            this.spButton.Text = "Select";
            this.spButton.UseVisualStyleBackColor = true;
            this.spButton.Click += new EventHandler(this.SpButtonClick);
            // 
            // spTextBox
            // 
            this.spTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.spTextBox.Location = new System.Drawing.Point(136, 12);
            this.spTextBox.Name = "spTextBox";
            this.spTextBox.Size = new System.Drawing.Size(428, 20);
            this.spTextBox.TabIndex = 16;
            // 
            // tableView1
            // 
            this.tableView1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.tableView1.ColumnHeaderHeight = 40;
            this.tableView1.HasHelp = true;
            this.tableView1.Location = new System.Drawing.Point(0, 192);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(657, 491);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 28;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 69);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 13);
            this.label3.TabIndex = 29;
            this.label3.Text = "Pfam file";
            // 
            // pfamTextBox
            // 
            this.pfamTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.pfamTextBox.Location = new System.Drawing.Point(136, 64);
            this.pfamTextBox.Name = "pfamTextBox";
            this.pfamTextBox.Size = new System.Drawing.Size(428, 20);
            this.pfamTextBox.TabIndex = 30;
            // 
            // pfamButton
            // 
            this.pfamButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.pfamButton.Location = new System.Drawing.Point(570, 62);
            this.pfamButton.Name = "pfamButton";
            this.pfamButton.Size = new System.Drawing.Size(75, 23);
            this.pfamButton.TabIndex = 31;
            this.pfamButton.Text = "Select";
            this.pfamButton.UseVisualStyleBackColor = true;
            this.pfamButton.Click += new EventHandler(this.PfamButtonClick);
            // 
            // phosphoSiteButton
            // 
            this.phosphoSiteButton.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
            this.phosphoSiteButton.Location = new System.Drawing.Point(570, 88);
            this.phosphoSiteButton.Name = "phosphoSiteButton";
            this.phosphoSiteButton.Size = new System.Drawing.Size(75, 23);
            this.phosphoSiteButton.TabIndex = 34;
            this.phosphoSiteButton.Text = "Select";
            this.phosphoSiteButton.UseVisualStyleBackColor = true;
            this.phosphoSiteButton.Click += new EventHandler(this.PhosphoSiteButtonClick);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(13, 95);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(116, 13);
            this.label5.TabIndex = 32;
            this.label5.Text = "PhosphoSitePlus folder";
            // 
            // UniprotDorleRaAnnotationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(657, 682);
            this.Controls.Add(this.phosphoSiteButton);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.pfamButton);
            this.Controls.Add(this.pfamTextBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tableView1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.outputFolderTextBox);
            this.Controls.Add(this.selectOutputFolderButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.updateSpeciesButton);
            this.Controls.Add(this.selectFolderButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.trButton);
            this.Controls.Add(this.trTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.spButton);
            this.Controls.Add(this.spTextBox);
            this.Name = "UniprotDorleRaAnnotationForm";
            this.Text = "Uniprot annotation";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

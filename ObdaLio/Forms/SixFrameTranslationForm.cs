/*
 * A Windows Forms dialog collects a reading-frame choice, a genetic code, a minimum peptide length
 * and input and output FASTA paths, then runs a six-frame translation of the DNA entries into
 * peptide FASTA records. StartButtonClick disables the controls, copies their values, and
 * constructs SixFrameTranslator, which does all its work in its constructor. The parser calls
 * HandleDnaFastaEntry once per entry. That method walks the chosen forward and reverse frames,
 * cuts peptides at stop or unknown codons and passes each one to Process, which filters by length
 * and writes the record. The file also holds a strip of link buttons and a simple annotation tally
 * class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using BaseLib.Genome;
using BaseLib.Util;

namespace ObdaLio.Forms {
    public class SixFrameTranslationForm : Form {
        private ComboBox frameComboBox;
        private Label label1;
        private ComboBox geneticCodeComboBox;
        private Label label2;
        private TextBox inputFileTextBox;
        private Button inputFileButton;
        private TextBox outputFileTextBox;
        private Button outputFileButton;
        private Label label3;
        private Label label4;
        private NumericUpDown minLengthNumericUpDown;
        private Label label5;
        private Button startButton;
        private IContainer components = null;

        public SixFrameTranslationForm() {
            InitializeComponent();
            // Index 8 is "All" in the item list set in InitializeComponent; the item order there
            // must match the frameIndex numbering that SixFrameTranslator tests.
            frameComboBox.SelectedIndex = 8;
            // StartButtonClick uses the selected index directly into GeneticCode.Codes, so this
            // list must stay in the same order as CodeNames.
            geneticCodeComboBox.Items.AddRange(GeneticCode.CodeNames);
            geneticCodeComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Cancelling the close and hiding the form keeps this instance and the values entered in
        /// it, so it can be shown again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            e.Cancel = true;
            Visible = false;
        }

        private void StartButtonClick(object sender, EventArgs e) {
            Disable();
            GeneticCode code = null;
            int minLen = Int32.MaxValue;
            String inFile = null;
            String outFile = null;
            int frameIndex = Int32.MaxValue;
            // The values are copied into locals inside the delegate, so the translator receives
            // plain values rather than the controls.
            Invoke(new Action(delegate {
                code = GeneticCode.Codes[geneticCodeComboBox.SelectedIndex];
                minLen = (int) minLengthNumericUpDown.Value;
                inFile = inputFileTextBox.Text;
                outFile = outputFileTextBox.Text;
                frameIndex = frameComboBox.SelectedIndex;
            }));

            // Concerning frame-Index:
            // 0: reading frame from 0 to n
            // 1: reading frame from 1 to n-1
            // 2: reading frame from 2 to n-2
            // 3: all forward frames
            // 4: reverse 0-frame
            // 5: reverse 1-frame
            // 6: reverse 2-frame
            // 7: all reverse frames
            // 8: all frames
            try {
                // The translator runs to completion inside its constructor. If it throws, Enable
                // still runs, the exception leaves this handler and the message below is skipped.
                new SixFrameTranslator(inFile, outFile, code, minLen, frameIndex);
            } finally {
                // Translation runs synchronously inside this handler, so the controls come back only
                // after translation has finished or failed.
                Enable();
            }
            MessageBox.Show("Done with six-frame translation.");
        }

        private void Disable() {
            frameComboBox.Enabled = false;
            geneticCodeComboBox.Enabled = false;
            minLengthNumericUpDown.Enabled = false;
            inputFileTextBox.Enabled = false;
            inputFileButton.Enabled = false;
            outputFileTextBox.Enabled = false;
            outputFileButton.Enabled = false;
            startButton.Enabled = false;
            label1.Enabled = false;
            label2.Enabled = false;
            label3.Enabled = false;
            label4.Enabled = false;
            label5.Enabled = false;
        }

        private void Enable() {
            frameComboBox.Enabled = true;
            geneticCodeComboBox.Enabled = true;
            minLengthNumericUpDown.Enabled = true;
            inputFileTextBox.Enabled = true;
            inputFileButton.Enabled = true;
            outputFileTextBox.Enabled = true;
            outputFileButton.Enabled = true;
            startButton.Enabled = true;
            label1.Enabled = true;
            label2.Enabled = true;
            label3.Enabled = true;
            label4.Enabled = true;
            label5.Enabled = true;
        }

        private void InputFileButtonClick(object sender, EventArgs e) {
            OpenFileDialog dlg = new OpenFileDialog {Filter = FileUtils.fastaFilter};
            if (dlg.ShowDialog() == DialogResult.OK) {
                string name = dlg.FileName;
                inputFileTextBox.Text = name;
                // The output path replaces the text after the last dot, so "C:\data\genome.fa"
                // becomes "C:\data\genome.out.fasta".
                outputFileTextBox.Text = name.Substring(0, name.LastIndexOf('.')) + ".out.fasta";
            }
        }

        private void OutputFileButtonClick(object sender, EventArgs e) {
            SaveFileDialog dlg = new SaveFileDialog {Filter = FileUtils.fastaFilter};
            if (dlg.ShowDialog() == DialogResult.OK) {
                outputFileTextBox.Text = dlg.FileName;
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SixFrameTranslationForm));
            frameComboBox = new ComboBox();
            label1 = new Label();
            geneticCodeComboBox = new ComboBox();
            label2 = new Label();
            inputFileTextBox = new TextBox();
            inputFileButton = new Button();
            outputFileTextBox = new TextBox();
            outputFileButton = new Button();
            label3 = new Label();
            label4 = new Label();
            minLengthNumericUpDown = new NumericUpDown();
            label5 = new Label();
            startButton = new Button();
            ((ISupportInitialize) minLengthNumericUpDown).BeginInit();
            SuspendLayout();
            // 
            // frameComboBox
            // 
            frameComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            frameComboBox.FormattingEnabled = true;
            frameComboBox.Items.AddRange(new object[] {"1", "2", "3", "Forward", "-1", "-2", "-3", "Reverse", "All"});
            frameComboBox.Location = new Point(76, 9);
            frameComboBox.Name = "frameComboBox";
            frameComboBox.Size = new Size(144, 21);
            frameComboBox.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(3, 12);
            label1.Name = "label1";
            label1.Size = new Size(36, 13);
            label1.TabIndex = 1;
            label1.Text = "Frame";
            // 
            // geneticCodeComboBox
            // 
            geneticCodeComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            geneticCodeComboBox.FormattingEnabled = true;
            geneticCodeComboBox.Location = new Point(76, 36);
            geneticCodeComboBox.Name = "geneticCodeComboBox";
            geneticCodeComboBox.Size = new Size(401, 21);
            geneticCodeComboBox.TabIndex = 2;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(3, 39);
            label2.Name = "label2";
            label2.Size = new Size(71, 13);
            label2.TabIndex = 3;
            label2.Text = "Genetic code";
            // 
            // inputFileTextBox
            // 
            inputFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            inputFileTextBox.Location = new Point(76, 64);
            inputFileTextBox.Name = "inputFileTextBox";
            inputFileTextBox.Size = new Size(320, 20);
            inputFileTextBox.TabIndex = 4;
            // 
            // inputFileButton
            // 
            inputFileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            inputFileButton.Location = new Point(402, 63);
            inputFileButton.Name = "inputFileButton";
            inputFileButton.Size = new Size(75, 23);
            inputFileButton.TabIndex = 5;
            inputFileButton.Text = "Select";
            inputFileButton.UseVisualStyleBackColor = true;
            inputFileButton.Click += InputFileButtonClick;
            // 
            // outputFileTextBox
            // 
            outputFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            outputFileTextBox.Location = new Point(76, 90);
            outputFileTextBox.Name = "outputFileTextBox";
            outputFileTextBox.Size = new Size(320, 20);
            outputFileTextBox.TabIndex = 6;
            // 
            // outputFileButton
            // 
            outputFileButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            outputFileButton.Location = new Point(402, 88);
            outputFileButton.Name = "outputFileButton";
            outputFileButton.Size = new Size(75, 23);
            outputFileButton.TabIndex = 7;
            outputFileButton.Text = "Select";
            outputFileButton.UseVisualStyleBackColor = true;
            outputFileButton.Click += OutputFileButtonClick;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(3, 67);
            label3.Name = "label3";
            label3.Size = new Size(47, 13);
            label3.TabIndex = 8;
            label3.Text = "Input file";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(3, 93);
            label4.Name = "label4";
            label4.Size = new Size(55, 13);
            label4.TabIndex = 9;
            label4.Text = "Output file";
            // 
            // minLengthNumericUpDown
            // 
            minLengthNumericUpDown.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minLengthNumericUpDown.Location = new Point(357, 9);
            minLengthNumericUpDown.Maximum = new decimal(new int[] {100000, 0, 0, 0});
            minLengthNumericUpDown.Name = "minLengthNumericUpDown";
            minLengthNumericUpDown.Size = new Size(120, 20);
            minLengthNumericUpDown.TabIndex = 10;
            minLengthNumericUpDown.Value = new decimal(new int[] {20, 0, 0, 0});
            // 
            // label5
            // 
            label5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label5.AutoSize = true;
            label5.Location = new Point(265, 12);
            label5.Name = "label5";
            label5.Size = new Size(87, 13);
            label5.TabIndex = 11;
            label5.Text = "Min. length [AAs]";
            // 
            // startButton
            // 
            startButton.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            startButton.Location = new Point(6, 116);
            startButton.Name = "startButton";
            startButton.Size = new Size(471, 23);
            startButton.TabIndex = 12;
            startButton.Text = "Start";
            startButton.UseVisualStyleBackColor = true;
            startButton.Click += StartButtonClick;
            // 
            // SixFrameTranslationForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(489, 142);
            Controls.Add(startButton);
            Controls.Add(label5);
            Controls.Add(minLengthNumericUpDown);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(outputFileButton);
            Controls.Add(outputFileTextBox);
            Controls.Add(inputFileButton);
            Controls.Add(inputFileTextBox);
            Controls.Add(label2);
            Controls.Add(geneticCodeComboBox);
            Controls.Add(label1);
            Controls.Add(frameComboBox);
            Icon = (Icon) resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MaximumSize = new Size(10000, 180);
            MinimizeBox = false;
            MinimumSize = new Size(497, 180);
            Name = "SixFrameTranslationForm";
            Text = "Six-frame translation";
            ((ISupportInitialize) minLengthNumericUpDown).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>
    /// Turns each DNA FASTA entry into peptide records for the selected frames and writes them to
    /// one output file.
    /// </summary>
    public class SixFrameTranslator {
        private readonly System.IO.StreamWriter writer;
        private readonly GeneticCode code;
        private readonly int minLen;
        private readonly int frameIndex;

        /// <summary>
        /// The output file is opened before parsing starts. Each parsed entry arrives through the
        /// HandleDnaFastaEntry callback, and the writer is closed once Parse returns.
        /// </summary>
        public SixFrameTranslator(string inFilename, string outFilename, GeneticCode code, int minLen, int frameIndex) {
            writer = new System.IO.StreamWriter(outFilename);
            this.code = code;
            this.minLen = minLen;
            this.frameIndex = frameIndex;
            DnaFastaParser parser = new DnaFastaParser(inFilename, HandleDnaFastaEntry);
            parser.Parse();
            writer.Close();
        }

        private void HandleDnaFastaEntry(string header, DnaSequence sequence) {
            // A sequence with fewer than minLen*3 nucleotides cannot hold a peptide of minLen
            // residues; for example, minLen 20 needs at least 60.
            if (sequence.Length < minLen*3) {
                return;
            }
            // forward
            for (int frame = 0; frame < 3; frame++) {
                // Forward frame f runs when frameIndex equals f, 3 (all forward) or 8 (all).
                if (!(frameIndex == frame || frameIndex == 3 || frameIndex == 8)) {
                    continue;
                }
                bool inOrf = false;
                StringBuilder builder = null;
                int orfStart = -1;
                // The bound keeps a full codon at i..i+2. For length 10 and frame 1, i takes the
                // values 1, 4 and 7, and the last codon ends at 9.
                for (int i = frame; i < sequence.Length - 2; i += 3) {
                    String codon = sequence.GetCodonAt(i);
                    // A codon containing X becomes the residue X, which ends or prevents a peptide
                    // just as a stop codon does.
                    char aa = codon.Contains("X") ? 'X' : code.GetAa(codon);
                    if (inOrf) {
                        // A stop ends the peptide without adding '*'. An X ends it with the X kept
                        // as its last residue.
                        if (aa == '*' | aa == 'X') {
                            // Write orf
                            if (aa == 'X') {
                                // Don't change this line unless you change the peptide id coding in Peptide.cs
                                builder.Append("X");
                            }
                            Process(builder.ToString(), header, true, orfStart);
                            inOrf = false;
                        } else {
                            builder.Append(aa);
                        }
                    } else {
                        // A peptide starts at any codon that is neither stop nor X, not only at a
                        // start codon. orfStart records the nucleotide index of that first codon.
                        if (aa != '*' & aa != 'X') {
                            // Start orf
                            builder = new StringBuilder();
                            builder.Append(aa);
                            inOrf = true;
                            orfStart = i;
                        }
                    }
                }
                // Write last orf, if orf reaches end of sequence
                if (inOrf && builder.Length > 0) {
                    Process(builder.ToString(), header, true, orfStart);
                }
            }
            // reverse
            for (int frame = 0; frame < 3; frame++) {
                // Reverse frame f runs when frameIndex equals f+4, 7 (all reverse) or 8 (all).
                if (!(frameIndex == frame + 4 || frameIndex == 7 || frameIndex == 8)) {
                    continue;
                }
                bool inOrf = false;
                StringBuilder builder = null;
                int orfStart = -1;
                // Reverse frames step down from the end. For length 10, frame 0 visits 9, 6 and 3,
                // and frame 2 visits 7 and 4, because the loop stops once i would fall below 2.
                for (int i = sequence.Length - 1 - frame; i > 1; i -= 3) {
                    String codon = sequence.GetComplementCodonAt(i);
                    char aa = codon.Contains("X") ? 'X' : code.GetAa(codon);
                    if (inOrf) {
                        if (aa == '*' | aa == 'X') {
                            // write orf
                            if (aa == 'X') {
                                // Don't change this line unless you change the peptide id coding in Peptide.cs
                                builder.Append("X");
                            }
                            Process(builder.ToString(), header, false, orfStart);
                            inOrf = false;
                        } else {
                            builder.Append(aa);
                        }
                    } else {
                        if (aa != '*' & aa != 'X') {
                            // start orf
                            builder = new StringBuilder();
                            builder.Append(aa);
                            inOrf = true;
                            // On the reverse strand the recorded position is the highest index i
                            // of the first codon, counted from the start of the forward sequence.
                            orfStart = i;
                        }
                    }
                }
                // Write last orf, if orf reaches end of sequence
                if (inOrf && builder.Length > 0) {
                    // write orf
                    Process(builder.ToString(), header, false, orfStart);
                }
            }
        }

        /// <summary>
        /// The length check counts a trailing X, so a peptide of minLen-1 residues ending in X
        /// still passes.
        /// </summary>
        private void Process(string seq, string header, bool posStrand, int position) {
            if (seq.Length < minLen) {
                return;
            }

            int index = header.IndexOf(' ');
            string name = index >= 0 ? header.Substring(0, index) : header;
            // The name is the header up to its first space, followed by the strand as a bool
            // string and the position. For example, "chr1 desc" on the forward strand at 12 gives
            // ">chr1:True:12".
            string newHeader = name + ":" + posStrand + ":" + position;
            writer.WriteLine(">" + newHeader);
            // The peptide is broken by StringUtils.Split with width 80, and each piece is written
            // on its own line.
            string[] lines = StringUtils.Split(seq, 80);
            foreach (String line in lines) {
                writer.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// A row of six fixed-size image buttons, each opening a fixed web address when clicked, with a
    /// tooltip for each.
    /// </summary>
    public class SocialMediaPanel : UserControl {
        private Button homepageButton;
        private Button twitterButton;
        private Button rssButton;
        private Button facebookButton;
        private Button linkedinButton;
        private Button googleButton;
        private ToolTip toolTip1;
        private IContainer components = null;

        public SocialMediaPanel() {
            InitializeComponent();
        }

        private static void OpenPage(String url) {
            // Passing a web address to Process.Start hands it to the system's default handler,
            // normally the browser.
            System.Diagnostics.Process.Start(url);
        }

        private void HomepageButtonClick(object sender, EventArgs e) {
            OpenPage("http://www.dorlera.example");
        }

        private void TwitterButtonClick(object sender, EventArgs e) {
            OpenPage("http://twitter.example/dorlera");
        }

        private void RssButtonClick(object sender, EventArgs e) {
            OpenPage("http://www.dorlera.example/rss.xml");
        }

        private void FacebookButtonClick(object sender, EventArgs e) {
            OpenPage("http://facebook.example/group.php?gid=000000000000000");
        }

        private void LinkedinButtonClick(object sender, EventArgs e) {
            OpenPage("http://linkedin.example/groups?gid=0000000");
        }

        private void GoogleButtonClick(object sender, EventArgs e) {
            OpenPage("http://groups.google.example/group/dorlera-list");
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SocialMediaPanel));
            homepageButton = new Button();
            twitterButton = new Button();
            rssButton = new Button();
            facebookButton = new Button();
            linkedinButton = new Button();
            googleButton = new Button();
            toolTip1 = new ToolTip(components);
            SuspendLayout();
            // 
            // homepageButton
            // 
            homepageButton.BackgroundImage = (Image) resources.GetObject("homepageButton.BackgroundImage");
            homepageButton.BackgroundImageLayout = ImageLayout.Stretch;
            homepageButton.Location = new Point(0, 0);
            homepageButton.Margin = new Padding(0);
            homepageButton.Name = "homepageButton";
            homepageButton.Size = new Size(24, 24);
            homepageButton.TabIndex = 0;
            toolTip1.SetToolTip(homepageButton, "DorleRa Homepage");
            homepageButton.UseVisualStyleBackColor = true;
            homepageButton.Click += HomepageButtonClick;
            // 
            // twitterButton
            // 
            twitterButton.BackgroundImage = (Image) resources.GetObject("twitterButton.BackgroundImage");
            twitterButton.BackgroundImageLayout = ImageLayout.None;
            twitterButton.Location = new Point(23, 0);
            twitterButton.Margin = new Padding(0);
            twitterButton.Name = "twitterButton";
            twitterButton.Size = new Size(24, 24);
            twitterButton.TabIndex = 1;
            toolTip1.SetToolTip(twitterButton, "DorleRa on Twitter");
            twitterButton.UseVisualStyleBackColor = true;
            twitterButton.Click += TwitterButtonClick;
            // 
            // rssButton
            // 
            rssButton.BackgroundImage = (Image) resources.GetObject("rssButton.BackgroundImage");
            rssButton.BackgroundImageLayout = ImageLayout.None;
            rssButton.Location = new Point(46, 0);
            rssButton.Name = "rssButton";
            rssButton.Size = new Size(24, 24);
            rssButton.TabIndex = 2;
            toolTip1.SetToolTip(rssButton, "DorleRa (RSS)");
            rssButton.UseVisualStyleBackColor = true;
            rssButton.Click += RssButtonClick;
            // 
            // facebookButton
            // 
            facebookButton.BackgroundImage = (Image) resources.GetObject("facebookButton.BackgroundImage");
            facebookButton.BackgroundImageLayout = ImageLayout.None;
            facebookButton.Location = new Point(69, 0);
            facebookButton.Name = "facebookButton";
            facebookButton.Size = new Size(24, 24);
            facebookButton.TabIndex = 3;
            toolTip1.SetToolTip(facebookButton, "DorleRa on Facebook");
            facebookButton.UseVisualStyleBackColor = true;
            facebookButton.Click += FacebookButtonClick;
            // 
            // linkedinButton
            // 
            linkedinButton.BackgroundImage = (Image) resources.GetObject("linkedinButton.BackgroundImage");
            linkedinButton.BackgroundImageLayout = ImageLayout.None;
            linkedinButton.Location = new Point(92, 0);
            linkedinButton.Name = "linkedinButton";
            linkedinButton.Size = new Size(24, 24);
            linkedinButton.TabIndex = 4;
            toolTip1.SetToolTip(linkedinButton, "DorleRa on LinkedIn");
            linkedinButton.UseVisualStyleBackColor = true;
            linkedinButton.Click += LinkedinButtonClick;
            // 
            // googleButton
            // 
            googleButton.BackgroundImage = (Image) resources.GetObject("googleButton.BackgroundImage");
            googleButton.BackgroundImageLayout = ImageLayout.None;
            googleButton.Location = new Point(115, 0);
            googleButton.Name = "googleButton";
            googleButton.Size = new Size(24, 24);
            googleButton.TabIndex = 5;
            toolTip1.SetToolTip(googleButton, "DorleRa Google Group");
            googleButton.UseVisualStyleBackColor = true;
            googleButton.Click += GoogleButtonClick;
            // 
            // SocialMediaPanel
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackgroundImageLayout = ImageLayout.Stretch;
            Controls.Add(googleButton);
            Controls.Add(linkedinButton);
            Controls.Add(facebookButton);
            Controls.Add(rssButton);
            Controls.Add(twitterButton);
            Controls.Add(homepageButton);
            Name = "SocialMediaPanel";
            Size = new Size(140, 24);
            ResumeLayout(false);
        }
    }

    /// <summary>
    /// Tallies entries and how many of them carry each of four annotation kinds.
    /// </summary>
    public class UniprotCounter {
        public int count;
        public int goccCount;
        public int gobpCount;
        public int gomfCount;
        public int keggCount;

        /// <summary>
        /// count grows on every call and each other counter grows only for its own flag, so no
        /// counter can exceed count.
        /// </summary>
        public void Add(bool hasGocc, bool hasGobp, bool hasGomf, bool hasKegg) {
            count++;
            if (hasGobp) {
                gobpCount++;
            }
            if (hasGocc) {
                goccCount++;
            }
            if (hasGomf) {
                gomfCount++;
            }
            if (hasKegg) {
                keggCount++;
            }
        }
    }
}

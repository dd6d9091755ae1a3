/*
 * Draws the best-hit peptide sequence as a grid of cells, one per residue plus a "-" cell at each
 * terminus, and wraps the cells into rows that fit the control width. SetData stores the spectrum
 * info and annotation list and invalidates the control. OnPaint then runs DoPaint, which builds a
 * modification label per cell, picks at most one N-terminal and one C-terminal fragment annotation
 * per cell and kind, and calls DrawCell row by row. PeptideControl supplies the cell width, so it
 * must be set before the control is painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Mol;
using MsLib.Data.Peptide;
using BaseLib.Graphic;
using MsLib.Annot.Ions;
using MsLib.Annot;
using Utils.Util;

namespace ObdaLio.Viewer.Msms {
    public class PeptidePlot : BaseDrawControl {
        /// <summary>
        /// Null until SetData is called; while it is null, DoPaint draws nothing.
        /// </summary>
        SpectrumInfo spectrumInfo;
        List<Annotation> annotations;
        private PeptideControl peptideControl;
        internal PeptideControl PeptideControl
        {
            get { return peptideControl; }
            set { peptideControl = value; }
        }

        /// <summary>
        /// Centers every string both horizontally and vertically inside the rectangle DrawCell
        /// gives it.
        /// </summary>
        readonly StringFormat centerFormat = new StringFormat {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        private System.ComponentModel.IContainer components = null;

        public PeptidePlot() {
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Wraps the GDI+ Graphics in CGraphics. Any exception during drawing, such as a null
            // PeptideControl, is swallowed, so that paint just leaves the control partly drawn.
            try {
                DoPaint(new CGraphics(e.Graphics));
            } catch (Exception) {
                //ignore this
            }
        }

        public override void DoPaint(IGraphics g) {
            if (spectrumInfo == null) {
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            string sequence = spectrumInfo.BestHit.Sequence;
            // Pads the sequence with a "-" at each end so that index 0 and the last index stand
            // for the N and C termini. Residue i then sits at padded index i + 1, and every
            // per-cell array below uses this padded indexing.
            string peptideSequence = "-" + sequence + "-";

            // variable modifications
            string[] modificationString = new string[peptideSequence.Length];
            PeptideModificationState varMods = spectrumInfo.BestHit.VarMods;
            if (varMods != null) {
                ushort mod;
                // ushort.MaxValue marks "no modification". A modification id with no entry in
                // Tables.ModificationList is shown as "?".
                if ((mod = varMods.NTermModification) != ushort.MaxValue) {
                    modificationString[0] = (Tables.ModificationList[mod] != null
                                                 ? Tables.ModificationList[mod].Abbreviation
                                                 : "?");
                }
                for (int i = 0; i < sequence.Length; i++) {
                    if ((mod = varMods.GetModificationAt(i)) != ushort.MaxValue) {
                        modificationString[i + 1] = (Tables.ModificationList[mod] != null
                                                         ? Tables.ModificationList[mod].Abbreviation
                                                         : "?");
                    }
                }
                if ((mod = varMods.CTermModification) != ushort.MaxValue) {
                    modificationString[peptideSequence.Length - 1] = (Tables.ModificationList[mod] != null
                                                                          ? Tables.ModificationList[mod].Abbreviation
                                                                          : "?");
                }
            }

            // fragments
            Annotation[][] nTermFragments = new Annotation[2][];
            // Row 0 of each array holds plain MsmsPeakAnnotation fragments and row 1 holds
            // LossPeakAnnotation fragments, one slot per padded cell.
            nTermFragments[0] = new Annotation[peptideSequence.Length];
            nTermFragments[1] = new Annotation[peptideSequence.Length];
            Annotation[][] cTermFragments = new Annotation[2][];
            cTermFragments[0] = new Annotation[peptideSequence.Length];
            cTermFragments[1] = new Annotation[peptideSequence.Length];
            if (annotations != null) {
                // Null annotations and annotations with no ion type are dropped. These queries are
                // lazy and are re-run by each Where and Count that uses them.
                IEnumerable<Annotation> nTermAnnotations = annotations.Where(x => x != null && x.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsNTerminal);
                IEnumerable<Annotation> cTermAnnotations = annotations.Where(x => x != null && x.PeakAnnotation.IonType != null && x.PeakAnnotation.IonType.IsCTerminal);
                // Fragment index i selects the annotations for the fragment that is i residues
                // long. Copying the loop variable into temp gives the lambdas a fixed value to
                // compare against.
                for (int i = 1; i <= peptideSequence.Length; i++) {
                    int temp = i;
                    IEnumerable<Annotation> n0 = nTermAnnotations.Where(x => x.PeakAnnotation.Index == temp && x.PeakAnnotation is MsmsPeakAnnotation);
                    IEnumerable<Annotation> n1 = nTermAnnotations.Where(x => x.PeakAnnotation.Index == temp && x.PeakAnnotation is LossPeakAnnotation);
                    SetNtermFragment(i, 0, n0, nTermFragments);
                    SetNtermFragment(i, 1, n1, nTermFragments);

                    temp = i;
                    IEnumerable<Annotation> c0 = cTermAnnotations.Where(x => x.PeakAnnotation.Index == temp && x.PeakAnnotation is MsmsPeakAnnotation);
                    IEnumerable<Annotation> c1 = cTermAnnotations.Where(x => x.PeakAnnotation.Index == temp && x.PeakAnnotation is LossPeakAnnotation);
                    SetCtermFragment(i, 0, c0, cTermFragments);
                    SetCtermFragment(i, 1, c1, cTermFragments);
                }
            }

            // results
            int cellWidth = PeptideControl.CellWidth;
            // For example, a cell width of 30 gives a cell height of round(51.0) = 51, and rows
            // are spaced 53 pixels apart.
            int cellHeight = (int)Math.Round(cellWidth * 1.7f);
            var peptideFont = new Font("Arial", cellWidth * 0.4f, FontStyle.Regular);
            var modificationFont = new Font("Arial", cellWidth * 0.33f, FontStyle.Regular);
            var annotationFont = new Font("Lucida Sans Unicode", cellWidth * 0.31f, FontStyle.Regular);
            int l1 = sequence.Length + 2; // including - at both ends
            // This is the number of whole cells that fit after leaving a 3-pixel margin on each
            // side.
            int w1 = (Width - 6) / PeptideControl.CellWidth;
            int nperrow = Math.Min(w1, l1);
            // Worked example for the sequence PEPTIDE: l1 = 9. With Width 126 and cell width 30,
            // w1 = 4, nperrow = 4, nlines = 8/4 + 1 = 3 and nrem = 9 - 8 = 1. That gives two full
            // rows of 4 cells and a last row holding only the final "-".
            int nlines = (l1 - 1) / nperrow + 1;
            int nrem = l1 - (nlines - 1) * nperrow;
            int k = 0;
            // Only the full rows are drawn here. k carries the padded index across rows so that
            // the last row continues where these stop.
            for (int i = 0; i < nlines - 1; i++) {
                int y1 = 3 + i * (cellHeight + 2);
                for (int j = 0; j < nperrow; j++) {
                    int x1 = 3 + j * cellWidth;
                    DrawCell(
                        g, x1, y1, cellWidth, cellHeight,
                        peptideSequence[k], peptideFont,
                        modificationString[k], modificationFont,
                        nTermFragments[0][k], nTermFragments[1][k],
                        cTermFragments[0][k], cTermFragments[1][k], annotationFont);
                    k++;
                }
            }
            // The last row always holds between 1 and nperrow cells.
            int y = 3 + (nlines - 1) * (cellHeight + 2);
            for (int j = 0; j < nrem; j++) {
                int x1 = 3 + j * cellWidth;
                DrawCell(
                    g, x1, y, cellWidth, cellHeight,
                    peptideSequence[k], peptideFont,
                    modificationString[k], modificationFont,
                    nTermFragments[0][k], nTermFragments[1][k],
                    cTermFragments[0][k], cTermFragments[1][k], annotationFont);
                k++;
            }
        }

        /// <summary>
        /// Narrows the candidates step by step: first to y ions, then to charge 1, then to
        /// annotations with no neutral loss. Each step is applied only if at least one candidate
        /// matches it, so the choice is a preference order and never ends up empty. The first
        /// remaining annotation is copied into the slot.
        /// </summary>
        private static void SetCtermFragment(int i, int n, IEnumerable<Annotation> temp, IList<Annotation[]> cTermFragments) {
            if (temp.Any()) {
                if (temp.Count(x => x.PeakAnnotation.IonType.Equals(IonType.Y)) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation.IonType.Equals(IonType.Y));
                }
                if (temp.Count(x => x.Charge == 1) > 0) {
                    temp = temp.Where(x => x.Charge == 1);
                }
                if (temp.Count(x => x.PeakAnnotation.NeutralLossLevel == 0) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation.NeutralLossLevel == 0);
                }
                if (temp.Any() && temp.First() != null) {
                    // C-terminal fragments are counted from the far end. For PEPTIDE, the padded
                    // length is 9, so index 1 lands in slot 7 (the final E) and index 2 lands in
                    // slot 6 (D). Each fragment is placed on the cell of its first residue.
                    cTermFragments[n][cTermFragments[n].Length - i - 1] = temp.First().Copy();
                }
            }
        }

        /// <summary>
        /// Uses the same preference cascade as SetCtermFragment, but prefers b ions. It also ranks
        /// loss annotations by neutral loss level: level 0 first, then 1, then 2. Fragment index i
        /// is stored directly in slot i, so b1 lands on the first residue.
        /// </summary>
        private static void SetNtermFragment(int i, int n, IEnumerable<Annotation> temp, IList<Annotation[]> nTermFragments) {
            if (temp.Any()) {
                if (temp.Count(x => x.PeakAnnotation.IonType.Equals(IonType.B)) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation.IonType.Equals(IonType.B));
                }
                if (temp.Count(x => x.Charge == 1) > 0) {
                    temp = temp.Where(x => x.Charge == 1);
                }
                if (temp.Count(x => x.PeakAnnotation.NeutralLossLevel == 0) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation.NeutralLossLevel == 0);
                }
                // This step and the next one only take effect when no level-0 candidate survived
                // the step above.
                if (temp.Count(x => x.PeakAnnotation is LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 1) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation is LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 1);
                }
                if (temp.Count(x => x.PeakAnnotation is LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 2) > 0) {
                    temp = temp.Where(x => x.PeakAnnotation is LossPeakAnnotation && x.PeakAnnotation.NeutralLossLevel == 2);
                }

                if (temp.Any() && temp.First() != null) {
                    nTermFragments[n][i] = temp.First().Copy();
                }
            }
        }

        /// <summary>
        /// Splits the cell vertically into four overlapping bands, from top to bottom: the
        /// C-terminal label, the modification, the residue and the N-terminal label.
        /// </summary>
        private void DrawCell(IGraphics g, int x1, int y1, int cellWidth, int cellHeight, char aa, Font sequenceFont, string modification, Font modificationFont, Annotation n0, Annotation n1, Annotation c0, Annotation c1, Font annotationFont) {
            // Appending an empty string turns the residue char into a string for DrawString.
            g.DrawString(aa + "", sequenceFont, Brushes.Black, new RectangleF(x1, y1 + 0.45f * cellHeight, cellWidth, cellHeight * 0.33f), centerFormat);
            if (!String.IsNullOrEmpty(modification)) {
                g.DrawString(modification, modificationFont, Brushes.Black, new RectangleF(x1, y1 + 0.22f * cellHeight, cellWidth, cellHeight * 0.29f), centerFormat);
            }

            if (c0 != null) {
                g.DrawString(c0.RichText, annotationFont, Brushes.Red, new RectangleF(x1, y1 + 0.02f * cellHeight, cellWidth, cellHeight * 0.29f), centerFormat);
                // Draws a red bracket that runs up the left edge from mid-height, then along the
                // top to 85% of the width. It marks the cleavage before this residue for a
                // C-terminal fragment.
                PointF[] p = {new PointF(x1, y1 + cellHeight / 2f), new PointF(x1, y1), new PointF(x1 + cellWidth * 0.85f, y1)};
                g.DrawLines(Pens.Red, p);
            }
            if (n0 != null) {
                g.DrawString(n0.RichText, annotationFont, Brushes.Blue, new RectangleF(x1, y1 + 0.73f * cellHeight, cellWidth, cellHeight * 0.29f), centerFormat);
                // Draws a blue bracket that runs down the right edge from mid-height, then along
                // the bottom back to 15% of the width. It marks the cleavage after this residue
                // for an N-terminal fragment.
                PointF[] p = { new PointF(x1 + cellWidth, y1 + cellHeight / 2f), new PointF(x1 + cellWidth, y1 + cellHeight), new PointF(x1 + cellWidth * 0.15f, y1 + cellHeight) };
                g.DrawLines(Pens.Blue, p);
            }
        }

        internal void SetData(SpectrumInfo spectrumInfo1, List<Annotation> annotations1) {
            spectrumInfo = spectrumInfo1;
            annotations = annotations1;
            // Passing true also invalidates child controls, so the whole plot repaints with the
            // new data.
            Invalidate(true);
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base control disposes
        /// itself.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
        }
    }
}

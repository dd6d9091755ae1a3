/*
 * Shows a spectrum's header as a strip of label/value fields, with the best hit's data, painted
 * over a filled and bordered background. Setting SpectrumInfo runs Init, which builds a two-slot
 * control grid for each field that has a value and then sizes and positions those controls. The
 * resize handler re-runs the layout, and the paint handlers draw the grid on top of the
 * background. InvalidateData and OnChanged drop the grid, so nothing is drawn until SpectrumInfo
 * is set again. StringObject is a separate helper that draws one centered string with its pen's
 * color.
 */
namespace ObdaLio.Viewer.Msms {
    using BaseLib.Forms.Base;
    using BaseLib.Graphic;
    using Utils.Util;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Forms;

    public class SpectrumHeader : BaseDrawControl
    {
        /// <summary>
        /// Source of every value shown; read only inside Init.
        /// </summary>
        private SpectrumInfo spectrumInfo;
        /// <summary>
        /// Indexed [field, slot]: slot 0 holds the bold caption and slot 1 the value. Null until
        /// Init runs, and null again after InvalidateData.
        /// </summary>
        private Control[,] matrix;

        public event LegendDataNeedHandler2 Changed;

        public SpectrumHeader()
            : base()
        {
            InitializeComponent();
        }

        private float borderWidth;

        /// <summary>
        /// The getter is private, so callers can only set it. It is read when the background is
        /// painted.
        /// </summary>
        public float BorderWidth
        {
            private get { return borderWidth; }
            set { borderWidth = value; }
        }

        private Color borderColor;

        public Color BorderColor
        {
            private get { return borderColor; }
            set { borderColor = value; }
        }

        private Color fillColor;

        public Color FillColor
        {
            private get { return fillColor; }
            set { fillColor = value; }
        }

        /// <summary>
        /// Write-only; each assignment rebuilds the whole grid, and a null value gives an empty
        /// grid.
        /// </summary>
        internal SpectrumInfo SpectrumInfo
        {
            set
            {
                spectrumInfo = value;
                Init();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Draws nothing while the grid is null, so a cleared header paints only its background.
        /// </summary>
        public override void DoPaint(IGraphics g)
        {
            if (matrix != null)
                DrawControlMatrix(g, matrix);
        }

        /// <summary>
        /// Layout always starts at the control's top-left corner.
        /// </summary>
        private void ResizeMatrix()
        {
            int x = 0, y = 0;
            if (matrix != null) ResizeControlMatrix(matrix, ref x, ref y);
        }

        /// <summary>
        /// Adds up the label heights in field 0 (its caption and its value) to get the height of
        /// both lines, and hands each cell to ExportGraphics to draw. If the control is taller than
        /// those lines, it caps the height; a width of 0 in MaximumSize leaves the width unbounded.
        /// </summary>
        private void DrawControlMatrix(IGraphics g, Control[,] matrix1)
        {
            int maxHeight = 0;
            for (int j = 0; j < matrix1.GetLength(1); j++)
                for (int i = 0; i < matrix1.GetLength(0); i++)
                {
                    if (matrix1[i, j] == null) continue;
                    if (i == 0 && matrix1[i, j] is Label)
                        maxHeight += (matrix1[i, j] as Label).Height;
                    ExportGraphics.DoPaint(g, matrix1[i, j] as Label);
                }

            if (Height > maxHeight)
                MaximumSize = new Size(0, maxHeight); 
        }

        /// <summary>
        /// Lays fields out as columns, with captions on the first line and values on the second.
        /// Each column is as wide as its widest text, and every line uses the tallest text height
        /// measured. Afterwards x and y hold the end position.
        /// </summary>
        private void ResizeControlMatrix(Control[,] m, ref int x, ref int y)
        {
            int maxHeight = 0;
            int[] widthA = new int[m.GetLength(0)];
            for (int j = 0; j < m.GetLength(1); j++)
                for (int i = 0; i < m.GetLength(0); i++)
                {
                    if (m[i, j] != null)
                    {
                        maxHeight = Math.Max(maxHeight, TextRenderer.MeasureText(m[i, j].Text, m[i, j].Font).Height);
                        widthA[i] = Math.Max(widthA[i], TextRenderer.MeasureText(m[i, j].Text, m[i, j].Font).Width);
                    }
                }

            int sumWidth = widthA.Sum();
            // If the widths plus a 10% margin do not fit, they are scaled to share Width. For
            // example, with widths 100 and 200 and Width 250, 330 > 250, so they become 83 and
            // 166. With Width 500, each instead grows by 10%, to 110 and 220.
            if (sumWidth * 1.1 > Width)
            {
                for (int i = 0; i < widthA.Length; i++)
                    widthA[i] = (int)(widthA[i] / (double)sumWidth * Width);
            }
            else
            {
                for (int i = 0; i < widthA.Length; i++) widthA[i] = (int)(widthA[i] * 1.1);
            }

            for (int j = 0; j < m.GetLength(1); j++)
            {
                for (int i = 0; i < m.GetLength(0); i++)
                {
                    if (m[i, j] != null)
                    {
                        // The outer loop walks the lines and the inner loop the fields, so x moves
                        // across the fields and y drops one line height per slot.
                        m[i, j].Location = new Point(x, y);
                        m[i, j].Size = new Size(widthA[i], maxHeight);
                        x += widthA[i];
                    }
                }

                y += maxHeight;
                x = 0;
            }

            // Keeps the control at least as wide as the laid-out fields and tall enough for both
            // lines.
            MinimumSize = new Size(Math.Max(Width, widthA.Sum()), m.GetLength(1) * maxHeight);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ResizeMatrix();
            // Passing true also repaints the child controls.
            Invalidate(true);
        }

        public override void DoPaintBackground(IGraphics g)
        {

            // The rectangle starts at the top-left margin. Its size removes margin and padding on
            // both sides, so padding shrinks it without moving its corner.
            Point p = new Point(Margin.Left, Margin.Top);
            Size s = new Size(Width - Margin.Left - Padding.Left - Margin.Right - Padding.Right, Height - Margin.Top - Padding.Top - Margin.Bottom - Padding.Bottom);
            g.FillRectangle(new SolidBrush(FillColor), p.X, p.Y, s.Width, s.Height);
            g.DrawRectangle(new Pen(BorderColor, BorderWidth), p.X, p.Y, s.Width, s.Height);

        }

        /// <summary>
        /// Once this clears the grid, the header stays blank until SpectrumInfo is assigned again.
        /// </summary>
        public void InvalidateData()
        {
            this.matrix = null;
        } 

        /// <summary>
        /// Both fonts are static and shared by every label the class creates.
        /// </summary>
        private static readonly Font defaultFont = new Font("Lucida Sans Unicode", 8, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
        private static readonly Font boldFont = new Font("Lucida Sans Unicode", 8, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));

        /// <summary>
        /// Returns a transparent-backed Label, so the filled background shows through it; captions
        /// use the bold font.
        /// </summary>
        private static Control CreateControl(string text, ContentAlignment align, bool bold)
        {

            Label label = new Label
            {
                Anchor = AnchorStyles.Left,
                Text = text,
                TextAlign = align,
                Font = bold ? boldFont : defaultFont,
                BackColor = Color.Transparent
            };
            return label;
        }

        private void Init()
        {
            // Maps each caption to its value controls. A caption is added only when it got a
            // value, so a null spectrumInfo gives an empty grid and a missing value drops that
            // field entirely.
            Dictionary<Control, List<Control>> dic = new Dictionary<Control, List<Control>>();
            Control label = CreateControl("Raw file", ContentAlignment.MiddleRight, true);
            List<Control> values = new List<Control>();
            if (spectrumInfo != null)
            {
                values.Add(CreateControl(spectrumInfo.RawFileName, ContentAlignment.MiddleLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("Scan", ContentAlignment.MiddleRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                string scanNumber = spectrumInfo.ScanNumber.ToString(CultureInfo.InvariantCulture);
                values.Add(CreateControl(scanNumber, ContentAlignment.MiddleLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("Method", ContentAlignment.MiddleRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                MsLib.Fragment.FragmentationType ftype = spectrumInfo.FragmentationType;
                // Gives "analyzer; fragmentation name" when a fragmentation type is set, otherwise
                // just the analyzer.
                string methodDescription = ftype != null ? spectrumInfo.MassAnalyzer + "; " + ftype.Name : spectrumInfo.MassAnalyzer.ToString();
                values.Add(CreateControl(methodDescription, ContentAlignment.MiddleLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("Score", ContentAlignment.TopRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                var bestHit = spectrumInfo.BestHit;
                // Rounded to two decimals and formatted with the invariant culture, so 123.456
                // shows as "123.46" whatever the locale.
                string score = Math.Round(bestHit.Score, 2).ToString(CultureInfo.InvariantCulture);
                values.Add(CreateControl(score, ContentAlignment.TopLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("m/z", ContentAlignment.TopRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                var bestHit = spectrumInfo.BestHit;
                string mz = Math.Round(bestHit.Mz, 2).ToString(CultureInfo.InvariantCulture);
                values.Add(CreateControl(mz, ContentAlignment.TopLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("Gene names", ContentAlignment.TopRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                var bestHit = spectrumInfo.BestHit;
                // A missing or empty array leaves the list empty, so the field is left out;
                // otherwise names are joined with ";".
                if (bestHit.GeneNames != null && bestHit.GeneNames.Length > 0)
                    values.Add(CreateControl(BaseLib.Util.StringUtils.Concat(";", bestHit.GeneNames), ContentAlignment.TopLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            label = CreateControl("Uniprot", ContentAlignment.TopRight, true);
            values = new List<Control>();
            if (spectrumInfo != null)
            {
                var bestHit = spectrumInfo.BestHit;
                if (bestHit.Uniprots != null && bestHit.Uniprots.Length > 0)
                    values.Add(CreateControl(BaseLib.Util.StringUtils.Concat(";", bestHit.Uniprots), ContentAlignment.TopLeft, false));
            }
            if (values.Count > 0) dic.Add(label, values);

            int rowCount = dic.Keys.Count;
            // One row per field that has a value, with two slots each.
            matrix = new Control[rowCount,2];
            int r = 0;
            int c = 0;
            foreach (Control key in dic.Keys)
            {
                // The caption goes in slot 0, and c then points at slot 1.
                matrix[r, c++] = key;

                if (dic.ContainsKey(key) && dic[key] != null)
                {
                    foreach (Control val in dic[key])
                    {
                        matrix[r, c] = val;
                        // c never goes past 1, so any further value would overwrite slot 1; each
                        // list built here holds at most one.
                        if (c < 1) c++;
                    }
                }
                r++;
                c = 0;
            }
            dic.Clear();
            // Controls are positioned right away, without waiting for a resize.
            ResizeMatrix();
        }

        /// <summary>
        /// Does nothing unless a handler is attached. When one is, the grid is cleared and a
        /// repaint is requested before handlers are called.
        /// </summary>
        internal void OnChanged(EventArgs e)
        {
            if (Changed != null)
            {
                InvalidateData();
                Invalidate(true);

                Changed(this, e);
            }
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SpectrumHeader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "SpectrumHeader";
            this.Size = new System.Drawing.Size(772, 41);
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components = null;
    }

    public class StringObject : GraphicObject
    {
        /// <summary>
        /// Centers the text both across and down inside the rectangle given to Draw.
        /// </summary>
        private readonly StringFormat centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        /// <summary>
        /// The pen takes the static color as it is when the object is created, so later changes to
        /// color affect only objects created afterwards.
        /// </summary>
        public StringObject(string text)
            : base(new Pen(color))
        {
            Text = text;
        }

        public StringObject(char character)
            : base(new Pen(color))
        {
            Text = character.ToString(CultureInfo.InvariantCulture);
        }

        private string text;

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public void Draw(IGraphics g, Font font, RectangleF location)
        {
            // The brush uses the pen's color, not the static field, so each object keeps the color
            // it was created with.
            g.DrawString(Text, font, new SolidBrush(Pen.Color), location, centerFormat);
        }

        /// <summary>
        /// Public and mutable; it sets the default color for every StringObject created after a
        /// change.
        /// </summary>
        public static Color color = Color.Black;
    }
}

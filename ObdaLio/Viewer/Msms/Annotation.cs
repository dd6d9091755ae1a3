using System.Drawing;
using System.Globalization;
using BaseLib.Graphic;
using MsLib.Annot;
using MsLib.Util;

namespace ObdaLio.Viewer.Msms
{
    /// <summary>
    /// Label of one theoretical fragment in the MS/MS plot: the fragment, the peak it was matched
    /// to with its mass deviation, and where and in which colour the label is drawn.
    /// </summary>
    public class Annotation : GraphicObject
    {
        private static readonly Font nameFont = new Font("Arial", 9F, FontStyle.Bold);
        private static readonly Font descFont = new Font("Arial", 7F);

        public Annotation(PeakAnnotation peakAnnotation)
            : base(new Pen(Color.Black))
        {
            PeakAnnotation = peakAnnotation;
            Deviation = double.NaN;
            PeakId = -1;
            Color = GetColor(this);
        }

        public PeakAnnotation PeakAnnotation { get; }
        public double Mz => PeakAnnotation.Mz;
        public int Charge => PeakAnnotation.Charge;

        /// <summary>Index of the matched peak in the graph, -1 while unmatched.</summary>
        public int PeakId { get; set; }
        public bool Expert { get; set; }
        public double Deviation { get; set; }
        public Unit DeviationUnit { get; set; }
        public RectangleF Location { get; set; }
        public Color Color { get; set; }

        /// <summary>Short label, e.g. y5 or b3(2+).</summary>
        public string RichText => PeakAnnotation.ToString();

        /// <summary>
        /// The label and, once the annotation is matched, its deviation (e.g. "1.25 ppm") as second line.
        /// </summary>
        public void GetText(out string name, out string description, out Font nameFont1, out Font descFont1)
        {
            name = RichText;
            description = double.IsNaN(Deviation) ? null :
                Deviation.ToString(DeviationUnit == Unit.Ppm ? "0.00" : "0.0000", CultureInfo.InvariantCulture) +
                (DeviationUnit == Unit.Ppm ? " ppm" : " Da");
            nameFont1 = nameFont;
            descFont1 = descFont;
        }

        public void Draw(IGraphics g)
        {
            GetText(out string name, out string description, out Font f1, out Font f2);
            using (SolidBrush brush = new SolidBrush(Pen != null ? Pen.Color : Color))
            {
                float h1 = g.MeasureString(name, f1).Height * 0.9f;
                StringFormat format = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString(name, f1, brush, new RectangleF(Location.X, Location.Y, Location.Width, h1), format);
                if (description != null)
                {
                    g.DrawString(description, f2, brush,
                        new RectangleF(Location.X, Location.Y + h1, Location.Width, Location.Height - h1), format);
                }
            }
        }

        public Annotation Copy()
        {
            return new Annotation(PeakAnnotation)
            {
                PeakId = PeakId, Expert = Expert, Deviation = Deviation, DeviationUnit = DeviationUnit,
                Location = Location, Color = Color, Pen = Pen
            };
        }

        /// <summary>
        /// N-terminal fragments blue, C-terminal ones red, all others (precursor, immonium,
        /// internal, diagnostic ions) dark green; ions with neutral losses in a lighter shade.
        /// </summary>
        public static Color GetColor(Annotation annotation)
        {
            PeakAnnotation a = annotation.PeakAnnotation;
            bool loss = a.NeutralLossLevel > 0;
            if (a.IsNTerminal)
            {
                return loss ? Color.CornflowerBlue : Color.Blue;
            }
            if (a.IsCTerminal)
            {
                return loss ? Color.Salmon : Color.Red;
            }
            return loss ? Color.MediumSeaGreen : Color.DarkGreen;
        }

        public override string ToString()
        {
            return RichText + " (" + Mz.ToString("0.0000", CultureInfo.InvariantCulture) + ")";
        }
    }
}

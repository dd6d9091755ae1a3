// Stand-in for iTextSharp 5.x: only the API that ObdaLio's TableUtils calls to write tables.pdf
// and Utils' ExportGraphics calls to write a drawing as a PDF page.
// It lays paragraphs out as wrapped lines (left or justified) and each PdfPTable as rows of
// bordered cells with wrapped text, on pages of 36 pt margins, breaking pages when one is full and
// on NewPage, draws each Image at its absolute position, and writes a PDF 1.4 file with the
// standard Type1 fonts Helvetica and Helvetica-Bold (not embedded) on Close. Sizes follow
// iTextSharp's defaults: paragraph leading 1.5 x font size, tables 80 % of the text width and
// centred, cell padding 2 pt, cell leading 1 x font size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public interface IElement
    {
    }

    public interface IElementListener
    {
        bool Add(IElement element);
    }

    public class Element
    {
        public const int ALIGN_LEFT = 0;
        public const int ALIGN_JUSTIFIED = 3;
    }

    public class Rectangle
    {
        public Rectangle(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public class Font
    {
        public enum FontFamily
        {
            HELVETICA
        }

        public const int BOLD = 1;

        // Glyph widths (1/1000 em) of the characters 32..126 in WinAnsiEncoding.
        private static readonly int[] widths =
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556,
            556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722,
            722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722,
            667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556,
            556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500,
            500, 334, 260, 334, 584
        };
        private static readonly int[] boldWidths =
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556,
            556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611, 975, 722, 722, 722,
            722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722,
            667, 944, 667, 667, 611, 333, 278, 333, 584, 556, 333, 556, 611, 556, 611, 556, 333, 611,
            611, 278, 278, 556, 278, 889, 611, 611, 611, 611, 389, 556, 333, 611, 556, 778, 556, 556,
            500, 389, 280, 389, 584
        };

        public Font(FontFamily family, float size) : this(family, size, 0)
        {
        }

        public Font(FontFamily family, float size, int style)
        {
            Size = size;
            Style = style;
        }

        public float Size { get; set; }
        public int Style { get; }
        internal bool Bold => (Style & BOLD) != 0;

        /// <summary>Width of s in points.</summary>
        internal float Width(string s)
        {
            int[] w = Bold ? boldWidths : widths;
            float sum = 0;
            foreach (char c in s)
                sum += c >= 32 && c <= 126 ? w[c - 32] : 556;
            return sum * Size / 1000;
        }
    }

    public class Phrase : IElement
    {
        internal readonly string text;

        public Phrase(string text, Font font)
        {
            this.text = text ?? "";
            Font = font;
        }

        public Font Font { get; }

        /// <summary>
        /// Splits the text into lines no wider than width: at spaces, at line breaks and inside
        /// words wider than a line. Last marks the final line of each line-break-separated part.
        /// </summary>
        internal List<(string Text, bool Last)> Wrap(float width)
        {
            var lines = new List<(string, bool)>();
            foreach (string part in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string w = word;
                    string joined = line.Length == 0 ? w : line + " " + w;
                    if (Font.Width(joined) <= width)
                    {
                        line = joined;
                        continue;
                    }
                    if (line.Length > 0)
                        lines.Add((line, false));
                    while (w.Length > 1 && Font.Width(w) > width)
                    {
                        int n = 1;
                        while (n < w.Length - 1 && Font.Width(w.Substring(0, n + 1)) <= width)
                            n++;
                        lines.Add((w.Substring(0, n), false));
                        w = w.Substring(n);
                    }
                    line = w;
                }
                lines.Add((line, true));
            }
            return lines;
        }
    }

    public class Paragraph : Phrase
    {
        public Paragraph(string text) : base(text, new Font(Font.FontFamily.HELVETICA, 12))
        {
        }

        public float IndentationLeft { get; set; }
        public int Alignment { get; set; }
    }

    public class Document : IElementListener
    {
        private const float margin = 36;
        private const float cellPadding = 2;
        private readonly Rectangle pageSize;
        internal readonly List<StringBuilder> pages = new List<StringBuilder>();
        internal readonly List<string> info = new List<string>();
        internal readonly List<Image> images = new List<Image>();
        internal PdfWriter writer;
        private float y;
        private bool pageEmpty;

        public Document(Rectangle pageSize) => this.pageSize = pageSize;

        internal Rectangle PageSize => pageSize;
        private StringBuilder Page => pages[pages.Count - 1];

        public void AddAuthor(string author) => info.Add("/Author " + PdfWriter.Str(author));

        public void AddSubject(string subject) => info.Add("/Subject " + PdfWriter.Str(subject));

        public void Open() => StartPage();

        /// <summary>Starts a new page unless the current one is still empty.</summary>
        public void NewPage()
        {
            if (!pageEmpty)
                StartPage();
        }

        public bool Add(IElement element)
        {
            if (element is Paragraph paragraph)
                AddParagraph(paragraph);
            else if (element is Image image)
                AddImage(image);
            else
                AddTable((PdfPTable)element);
            return true;
        }

        /// <summary>Writes the PDF file (without a last page left empty) and closes its stream.</summary>
        public void Close()
        {
            if (pageEmpty && pages.Count > 1)
                pages.RemoveAt(pages.Count - 1);
            writer.Write(this);
        }

        private void StartPage()
        {
            pages.Add(new StringBuilder());
            y = pageSize.Height - margin;
            pageEmpty = true;
        }

        // Reserves height on the page (on a new page if the rest of this one is too short) and
        // returns the top of the reserved band.
        private float Take(float height)
        {
            if (y - height < margin && !pageEmpty)
                StartPage();
            float top = y;
            y -= height;
            pageEmpty = false;
            return top;
        }

        private void AddParagraph(Paragraph p)
        {
            float x = margin + p.IndentationLeft;
            float width = pageSize.Width - margin - x;
            float leading = 1.5f * p.Font.Size;
            foreach ((string line, bool last) in p.Wrap(width))
            {
                float baseline = Take(leading) - leading;
                int spaces = line.Split(' ').Length - 1;
                float wordSpacing = p.Alignment == Element.ALIGN_JUSTIFIED && !last && spaces > 0
                    ? (width - p.Font.Width(line)) / spaces : 0;
                PdfWriter.Text(Page, p.Font, x, baseline, line, wordSpacing);
            }
        }

        private void AddImage(Image image)
        {
            images.Add(image);
            Page.Append("q ").Append(image.width).Append(" 0 0 ").Append(image.height).Append(' ')
                .Append(PdfWriter.N(image.absoluteX)).Append(' ').Append(PdfWriter.N(image.absoluteY))
                .Append(" cm /Im").Append(images.Count).Append(" Do Q\n");
            pageEmpty = false;
        }

        private void AddTable(PdfPTable table)
        {
            table.TotalWidth = (pageSize.Width - 2 * margin) * 0.8f;
            float left = (pageSize.Width - table.TotalWidth) / 2;
            float sum = table.widths.Sum();
            int ncols = table.widths.Length;
            float[] colWidths = Array.ConvertAll(table.widths, w => w / sum * table.TotalWidth);
            for (int r = 0; r + ncols <= table.cells.Count; r += ncols)
            {
                var lines = new List<(string Text, bool Last)>[ncols];
                float height = 0;
                for (int c = 0; c < ncols; c++)
                {
                    Phrase phrase = table.cells[r + c].phrase;
                    lines[c] = phrase.Wrap(colWidths[c] - 2 * cellPadding);
                    height = Math.Max(height, (lines[c].Count + 0.21f) * phrase.Font.Size + 2 * cellPadding);
                }
                float top = Take(height);
                float x = left;
                for (int c = 0; c < ncols; c++)
                {
                    Font font = table.cells[r + c].phrase.Font;
                    PdfWriter.Box(Page, x, top - height, colWidths[c], height);
                    for (int k = 0; k < lines[c].Count; k++)
                    {
                        PdfWriter.Text(Page, font, x + cellPadding, top - cellPadding - (k + 1) * font.Size,
                            lines[c][k].Text, 0);
                    }
                    x += colWidths[c];
                }
            }
        }
    }
}

// Stand-in for iTextSharp 5.x (see Document.cs): the table types and the PDF 1.4 file writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// Holds table cells in the order they are added and writes a Document out as a PDF 1.4 file.
    /// GetInstance attaches the writer, and the document's Close calls Write, which numbers the
    /// objects, records each object's byte offset as it is written, and ends with the
    /// cross-reference table and trailer before closing the stream.
    /// </summary>
    public class PdfPCell
    {
        internal readonly Phrase phrase;

        public PdfPCell(Phrase phrase) => this.phrase = phrase;
    }

    public class PdfPTable : IElement
    {
        internal readonly List<PdfPCell> cells = new List<PdfPCell>();
        internal float[] widths;

        public PdfPTable(int numColumns) => widths = Enumerable.Repeat(1f, numColumns).ToArray();

        /// <summary>
        /// As in iTextSharp without a locked width, adding the table to a document sets this to
        /// 80 % of the text width.
        /// </summary>
        public float TotalWidth { get; set; }

        /// <summary>Relative column widths.</summary>
        public void SetWidths(float[] relativeWidths) => widths = relativeWidths;

        /// <summary>Adds a cell; every numColumns cells make a row.</summary>
        public void AddCell(PdfPCell cell) => cells.Add(cell);
    }

    public class PdfWriter
    {
        private readonly Stream stream;

        private PdfWriter(Stream stream) => this.stream = stream;

        /// <summary>Attaches a writer to the document: its Close writes the PDF to os.</summary>
        public static PdfWriter GetInstance(Document document, Stream os)
        {
            document.writer = new PdfWriter(os);
            return document.writer;
        }

        internal static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>A PDF string literal of s in WinAnsiEncoding ('?' for characters beyond it).</summary>
        internal static string Str(string s)
        {
            var sb = new StringBuilder("(");
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c >= 32 && c < 127)
                    sb.Append(c);
                else
                    sb.Append('\\').Append(Convert.ToString(c < 256 ? c : '?', 8).PadLeft(3, '0'));
            }
            return sb.Append(')').ToString();
        }

        internal static void Text(StringBuilder page, Font font, float x, float y, string s, float wordSpacing)
        {
            page.Append("BT /F").Append(font.Bold ? 2 : 1).Append(' ').Append(N(font.Size)).Append(" Tf ")
                .Append(N(wordSpacing)).Append(" Tw ").Append(N(x)).Append(' ').Append(N(y)).Append(" Td ")
                .Append(Str(s)).Append(" Tj ET\n");
        }

        internal static void Box(StringBuilder page, float x, float y, float width, float height)
        {
            page.Append("0.5 w ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(width)).Append(' ')
                .Append(N(height)).Append(" re S\n");
        }

        // Objects: 1 catalog, 2 page tree, 3-4 fonts, 5 info, then page and content per page,
        // then the images.
        internal void Write(Document doc)
        {
            int npages = doc.pages.Count;
            int firstImage = 6 + 2 * npages;
            long[] offsets = new long[firstImage + doc.images.Count];
            long pos = 0;
            void Put(string s)
            {
                byte[] bytes = new byte[s.Length];
                for (int i = 0; i < s.Length; i++)
                    bytes[i] = (byte)s[i];
                stream.Write(bytes, 0, bytes.Length);
                pos += bytes.Length;
            }
            void Obj(int n, string s)
            {
                offsets[n] = pos;
                Put(n + " 0 obj\n" + s + "\nendobj\n");
            }
            Put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            var kids = new StringBuilder();
            for (int i = 0; i < npages; i++)
                kids.Append(6 + 2 * i).Append(" 0 R ");
            Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
            Obj(2, "<< /Type /Pages /Kids [ " + kids + "] /Count " + npages + " >>");
            Obj(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            Obj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            Obj(5, "<< " + string.Join(" ", doc.info) + " >>");
            string mediaBox = "[0 0 " + N(doc.PageSize.Width) + " " + N(doc.PageSize.Height) + "]";
            var xObjects = new StringBuilder();
            for (int k = 0; k < doc.images.Count; k++)
                xObjects.Append("/Im").Append(k + 1).Append(' ').Append(firstImage + k).Append(" 0 R ");
            for (int i = 0; i < npages; i++)
            {
                string content = doc.pages[i].ToString();
                Obj(6 + 2 * i, "<< /Type /Page /Parent 2 0 R /MediaBox " + mediaBox +
                    " /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << " + xObjects + ">> >> /Contents " +
                    (7 + 2 * i) + " 0 R >>");
                // Content streams are written uncompressed, and Length counts characters that Put
                // writes one byte each. iTextSharp, by default, Flate-compresses page content.
                Obj(7 + 2 * i, "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            for (int k = 0; k < doc.images.Count; k++)
            {
                Image image = doc.images[k];
                Obj(firstImage + k, "<< /Type /XObject /Subtype /Image /Width " + image.width + " /Height " + image.height +
                    " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " + image.samples.Length +
                    " >>\nstream\n" + new string(Array.ConvertAll(image.samples, b => (char)b)) + "\nendstream");
            }
            long xref = pos;
            var sb = new StringBuilder("xref\n0 " + offsets.Length + "\n0000000000 65535 f \n");
            for (int n = 1; n < offsets.Length; n++)
                sb.Append(offsets[n].ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size " + offsets.Length + " /Root 1 0 R /Info 5 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Put(sb.ToString());
            stream.Close();
        }
    }
}

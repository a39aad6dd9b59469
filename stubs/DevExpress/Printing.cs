// A stand-in for DevExpress XtraPrinting (DevExpress.XtraPrinting, .Native, .Preview), the members that 012
// calls: a printing system keeps the pages that XtraReport.CreateDocument builds and its print events, and writes
// its pages' texts to a plain PDF file. No preview window or printer is rebuilt.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraBars;

namespace DevExpress.XtraPrinting
{
    [Flags]
    public enum BorderSide { None = 0, Left = 1, Top = 2, Right = 4, Bottom = 8, All = Left | Top | Right | Bottom }

    public enum TextAlignment
    {
        TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
        TopJustify, MiddleJustify, BottomJustify
    }

    public enum XlsxExportMode { SingleFile, SingleFilePageByPage, DifferentFiles }

    public enum PrintingSystemCommand { ExportPdf, ExportHtm, ExportMht, ExportRtf, ExportXls, ExportXlsx }

    public class XlsxExportOptions
    {
        public XlsxExportMode ExportMode { get; set; } = XlsxExportMode.SingleFile;
    }

    public class ExportOptions
    {
        public XlsxExportOptions Xlsx { get; } = new XlsxExportOptions();
    }

    public interface IPrintControl { }

    public interface ICommandHandler
    {
        bool CanHandleCommand(PrintingSystemCommand command, IPrintControl control);
        void HandleCommand(PrintingSystemCommand command, object[] args, IPrintControl control, ref bool handled);
    }

    public class PrintDocumentEventArgs : EventArgs
    {
        public PrintDocumentEventArgs(PrintDocument printDocument)
        {
            PrintDocument = printDocument;
        }

        public PrintDocument PrintDocument { get; }
    }

    public delegate void PrintDocumentEventHandler(object sender, PrintDocumentEventArgs e);

    public class Brick
    {
        public PointF Location { get; set; }
        public SizeF Size { get; set; }
        public List<Brick> InnerBricks { get; } = new List<Brick>();
    }

    public class VisualBrick : Brick { }

    public class TextBrick : VisualBrick
    {
        public string Text { get; set; } = "";
    }

    /// <summary>A page is the brick that holds the bricks printed on it.</summary>
    public class Page : Brick { }

    public class PageList : List<Page> { }

    public class PrintingSystem
    {
        public PageList Pages { get; } = new PageList();
        public Drawing.Watermark Watermark { get; } = new Drawing.Watermark();

        public event PrintDocumentEventHandler StartPrint;
        public event PrintDocumentEventHandler EndPrint;

        /// <summary>No preview window sends commands, so the handler is not kept.</summary>
        public void AddCommandHandler(ICommandHandler handler) { }

        internal void RaisePrint()
        {
            using (PrintDocument document = new PrintDocument())
            {
                StartPrint?.Invoke(this, new PrintDocumentEventArgs(document));
                EndPrint?.Invoke(this, new PrintDocumentEventArgs(document));
            }
        }

        /// <summary>Writes one PDF page per page, with the text of each text brick at its place (Helvetica; what
        /// is not ASCII shows as '?').</summary>
        public void ExportToPdf(string path)
        {
            const float pt = 0.72f; // points per hundredth of an inch
            List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            StringBuilder kids = new StringBuilder();
            foreach (Page page in Pages)
            {
                StringBuilder content = new StringBuilder();
                foreach (Brick brick in new Native.NestedBrickIterator(page.InnerBricks).All())
                    if (brick is TextBrick tb)
                        content.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "BT /F1 8 Tf {0:0.##} {1:0.##} Td ({2}) Tj ET\n",
                            tb.Location.X * pt, (page.Size.Height - tb.Location.Y - tb.Size.Height) * pt, PdfText(tb.Text));
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
                objects.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    page.Size.Width * pt, page.Size.Height * pt, objects.Count));
                kids.Append(objects.Count).Append(" 0 R ");
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + Pages.Count + " >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private static string PdfText(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in text)
            {
                if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\').Append(ch);
                else sb.Append(ch >= ' ' && ch < 127 ? ch : '?');
            }
            return sb.ToString();
        }
    }
}

namespace DevExpress.XtraPrinting.Drawing
{
    /// <summary>The text a printing system puts on every page; it is kept, not drawn.</summary>
    public class Watermark
    {
        public string Text { get; set; } = "";
    }
}

namespace DevExpress.XtraPrinting.Native
{
    /// <summary>Walks the given bricks and, depth-first, the bricks inside each.</summary>
    public class NestedBrickIterator
    {
        private readonly IEnumerator<Brick> bricks;

        public NestedBrickIterator(IEnumerable<Brick> bricks)
        {
            this.bricks = Walk(bricks).GetEnumerator();
        }

        public Brick CurrentBrick => bricks.Current;

        public bool MoveNext() => bricks.MoveNext();

        internal IEnumerable<Brick> All()
        {
            while (MoveNext()) yield return CurrentBrick;
        }

        private static IEnumerable<Brick> Walk(IEnumerable<Brick> list)
        {
            foreach (Brick brick in list)
            {
                yield return brick;
                foreach (Brick inner in Walk(brick.InnerBricks)) yield return inner;
            }
        }
    }
}

namespace DevExpress.XtraPrinting.Preview
{
    /// <summary>The preview's toolbar manager, with its one toolbar.</summary>
    public class PrintBarManager : BarManager
    {
        public PrintBarManager()
        {
            Bars.Add(new Bar());
        }
    }

    /// <summary>A plain form that stands for the preview window; it shows no document.</summary>
    public class PrintPreviewFormEx : Form
    {
        public PrintBarManager PrintBarManager { get; } = new PrintBarManager();
    }
}

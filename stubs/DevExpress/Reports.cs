// A stand-in for DevExpress XtraReports (DevExpress.XtraReports.UI), the members that 007, 012 and 043 call.
// Reports, bands and controls only keep what is set on them; the layout goes to and from a plain XML file and
// CreateDocument lays the bands out on pages (see ReportLayout.cs and ReportDocument.cs). No preview window,
// designer or printer is rebuilt.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI
{
    public class XRControl : Component
    {
        internal float left, top, width = 100f, height = 25f;

        public XRControl()
        {
            Controls = new XRControlCollection(this);
        }

        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public bool Visible { get; set; } = true;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.TopLeft;
        public Font Font { get; set; }
        public float Dpi { get; set; } = 100f;
        public XRControl Parent { get; internal set; }
        public XRControlCollection Controls { get; }
        public XRBindingCollection DataBindings { get; } = new XRBindingCollection();

        public int Left { get => (int)Math.Round(left); set => left = value; }
        public int Top { get => (int)Math.Round(top); set => top = value; }
        public int Width { get => (int)Math.Round(width); set => width = value; }
        public float TopF { get => top; set => top = value; }
        public float HeightF { get => height; set => height = value; }
        public PointF LocationF { get => new PointF(left, top); set { left = value.X; top = value.Y; } }

        public event PrintEventHandler BeforePrint;

        internal bool OnBeforePrint()
        {
            PrintEventArgs e = new PrintEventArgs();
            BeforePrint?.Invoke(this, e);
            return !e.Cancel;
        }
    }

    public class XRControlCollection : Collection<XRControl>
    {
        private readonly XRControl owner;

        public XRControlCollection(XRControl owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, XRControl item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class XRLabel : XRControl { }
    public class XRTableCell : XRLabel { }
    public class XRTableRow : XRControl { }
    public class XRTable : XRControl { }
    public class XRLine : XRControl { }
    public class XRCheckBox : XRControl { }
    public class XRRichText : XRControl { }

    public class XRSubreport : XRControl
    {
        private XtraReport reportSource;

        public string ReportSourceUrl { get; set; }

        /// <summary>The report set on it, else the layout that ReportSourceUrl names, loaded on first use.</summary>
        public XtraReport ReportSource
        {
            get
            {
                if (reportSource == null && !string.IsNullOrEmpty(ReportSourceUrl) && System.IO.File.Exists(ReportSourceUrl))
                {
                    reportSource = new XtraReport();
                    reportSource.LoadLayout(ReportSourceUrl);
                }
                return reportSource;
            }
            set => reportSource = value;
        }
    }

    public class Band : XRControl { }

    /// <summary>The band that is printed once for every data row.</summary>
    public class DetailBand : Band { }

    public class XRBinding
    {
        public XRBinding(string propertyName, object dataSource, string dataMember, string formatString)
        {
            PropertyName = propertyName;
            DataSource = dataSource;
            DataMember = dataMember;
            FormatString = formatString;
        }

        public string PropertyName { get; }
        public object DataSource { get; }
        public string DataMember { get; }
        public string FormatString { get; }
    }

    public class XRBindingCollection : List<XRBinding> { }

    public class CalculatedField
    {
        public string Name { get; set; } = "";
        public string Expression { get; set; } = "";
    }

    public class CalculatedFieldCollection : Collection<CalculatedField> { }

    public class PrintOnPageEventArgs : EventArgs
    {
        public PrintOnPageEventArgs(int pageIndex, int pageCount)
        {
            PageIndex = pageIndex;
            PageCount = pageCount;
        }

        public int PageIndex { get; }
        public int PageCount { get; }
    }

    public partial class XtraReport : Band
    {
        private PrintingSystem printingSystem;

        public object DataSource { get; set; }
        public string DataMember { get; set; } = "";
        public object DataAdapter { get; set; }
        public string[] ScriptReferences { get; set; } = new string[0];
        public bool RequestParameters { get; set; } = true;
        public bool ShowPrintMarginsWarning { get; set; } = true;
        public ExportOptions ExportOptions { get; } = new ExportOptions();
        public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
        public ParameterCollection Parameters { get; } = new ParameterCollection();

        /// <summary>The report's bands: the controls placed directly on it.</summary>
        public XRControlCollection Bands => Controls;

        public PrintingSystem PrintingSystem => printingSystem ?? (printingSystem = new PrintingSystem());
        public PageList Pages => PrintingSystem.Pages;

        public void CreateDocument() => CreateDocument(false);

        /// <summary>Builds the pages at once; the argument (build in background) is kept for the callers' form.</summary>
        public void CreateDocument(bool buildPagesInBackground) => BuildPages();

        /// <summary>Stops nothing: the pages are always built at once.</summary>
        public void StopPageBuilding() { }

        /// <summary>Builds the document if needed and raises StartPrint and EndPrint; nothing reaches a printer.</summary>
        public void Print()
        {
            if (Pages.Count == 0) CreateDocument();
            PrintingSystem.RaisePrint();
        }

        public void PrintDialog() => Print();

        /// <summary>Builds the document if needed; no preview window is shown.</summary>
        public void ShowPreview()
        {
            if (Pages.Count == 0) CreateDocument();
        }

        public void ClosePreview() { }

        public void ExportToPdf(string path)
        {
            if (Pages.Count == 0) CreateDocument();
            PrintingSystem.ExportToPdf(path);
        }
    }

    public class ReportPrintTool : IDisposable
    {
        private PrintPreviewFormEx previewForm;

        public ReportPrintTool(XtraReport report)
        {
            Report = report;
        }

        public XtraReport Report { get; }
        public PrintingSystem PrintingSystem => Report.PrintingSystem;
        public PrintPreviewFormEx PreviewForm => previewForm ?? (previewForm = new PrintPreviewFormEx());

        /// <summary>Builds the document if needed and shows the preview form, so the handlers set on it run.</summary>
        public void ShowPreview()
        {
            Report.ShowPreview();
            PreviewForm.Show();
        }

        public void Dispose()
        {
            previewForm?.Dispose();
            previewForm = null;
        }
    }
}

namespace DevExpress.XtraReports.Parameters
{
    public class Parameter
    {
        public string Name { get; set; } = "";
        public object Value { get; set; }
    }

    public class ParameterCollection : System.Collections.ObjectModel.Collection<Parameter> { }
}

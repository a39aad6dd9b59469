// A stand-in for DevExpress XtraReports' end-user designer (DevExpress.XtraReports.UserDesigner, .Native),
// the members that 012 calls: the design form holds one design panel that keeps the opened report and
// file name and hands out its property grid. No designer is rebuilt; the form shows nothing of the report.
using System;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner.Native;
using DevExpress.XtraVerticalGrid;

namespace DevExpress.XtraReports.UserDesigner
{
    public class XRDesignPanel : Control
    {
        private readonly PropertyGridService propertyGridService = new PropertyGridService();

        public XtraReport Report { get; internal set; }

        public new object GetService(Type serviceType) =>
            serviceType == typeof(PropertyGridService) ? propertyGridService : base.GetService(serviceType);
    }

    public class XRDesignFormEx : Form
    {
        private readonly XRDesignPanel designPanel = new XRDesignPanel();

        public XRDesignFormEx()
        {
            Controls.Add(designPanel);
        }

        public string FileName { get; set; }

        public void OpenReport(XtraReport report) => designPanel.Report = report;
    }
}

namespace DevExpress.XtraReports.UserDesigner.Native
{
    public class PropertyGridService
    {
        public PropertyGridControl PropertyGrid { get; } = new PropertyGridControl();
    }
}

// A stand-in for DevExpress XtraReports' layout files, as 007, 012 and 043 use them: a report's bands, controls,
// bindings, calculated fields and parameters go to and from a plain XML file.
using System;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI
{
    public partial class XtraReport
    {
        public void SaveLayout(string fileName)
        {
            XElement root = new XElement("XtraReport",
                new XAttribute("Name", Name ?? ""),
                new XAttribute("DataMember", DataMember ?? ""),
                CalculatedFields.Select(f => new XElement("CalculatedField",
                    new XAttribute("Name", f.Name ?? ""), new XAttribute("Expression", f.Expression ?? ""))),
                Parameters.Select(p => new XElement("Parameter",
                    new XAttribute("Name", p.Name ?? ""), new XAttribute("Value", Convert.ToString(p.Value) ?? ""))),
                Controls.Select(SaveControl));
            root.Save(fileName);
        }

        /// <summary>Replaces the bands, calculated fields and parameters with those of the file.</summary>
        public void LoadLayout(string fileName)
        {
            XElement root = XElement.Load(fileName);
            Name = (string)root.Attribute("Name") ?? "";
            DataMember = (string)root.Attribute("DataMember") ?? "";
            CalculatedFields.Clear();
            foreach (XElement e in root.Elements("CalculatedField"))
                CalculatedFields.Add(new CalculatedField { Name = (string)e.Attribute("Name"), Expression = (string)e.Attribute("Expression") });
            Parameters.Clear();
            foreach (XElement e in root.Elements("Parameter"))
                Parameters.Add(new Parameter { Name = (string)e.Attribute("Name"), Value = (string)e.Attribute("Value") });
            Controls.Clear();
            foreach (XElement e in root.Elements("Control"))
                Controls.Add(LoadControl(e));
        }

        private static XElement SaveControl(XRControl c)
        {
            XElement e = new XElement("Control",
                new XAttribute("Type", c.GetType().FullName),
                new XAttribute("Name", c.Name ?? ""),
                new XAttribute("Text", c.Text ?? ""),
                new XAttribute("Visible", c.Visible),
                new XAttribute("TextAlignment", c.TextAlignment),
                new XAttribute("Dpi", c.Dpi),
                new XAttribute("Left", c.left),
                new XAttribute("Top", c.top),
                new XAttribute("Width", c.width),
                new XAttribute("Height", c.height),
                c.DataBindings.Select(b => new XElement("Binding",
                    new XAttribute("PropertyName", b.PropertyName ?? ""),
                    new XAttribute("DataMember", b.DataMember ?? ""),
                    new XAttribute("FormatString", b.FormatString ?? ""))),
                c.Controls.Select(SaveControl));
            if (c is XRSubreport sub && sub.ReportSourceUrl != null)
                e.Add(new XAttribute("ReportSourceUrl", sub.ReportSourceUrl));
            return e;
        }

        private static XRControl LoadControl(XElement e)
        {
            string typeName = (string)e.Attribute("Type");
            Type type = typeof(XRControl).Assembly.GetType(typeName) ?? Type.GetType(typeName, true);
            XRControl c = (XRControl)Activator.CreateInstance(type);
            c.Name = (string)e.Attribute("Name");
            c.Text = (string)e.Attribute("Text");
            c.Visible = (bool)e.Attribute("Visible");
            c.TextAlignment = (TextAlignment)Enum.Parse(typeof(TextAlignment), (string)e.Attribute("TextAlignment"));
            c.Dpi = (float)e.Attribute("Dpi");
            c.left = (float)e.Attribute("Left");
            c.top = (float)e.Attribute("Top");
            c.width = (float)e.Attribute("Width");
            c.height = (float)e.Attribute("Height");
            foreach (XElement b in e.Elements("Binding"))
                c.DataBindings.Add(new XRBinding((string)b.Attribute("PropertyName"), null, (string)b.Attribute("DataMember"), (string)b.Attribute("FormatString")));
            foreach (XElement child in e.Elements("Control"))
                c.Controls.Add(LoadControl(child));
            if (c is XRSubreport sub)
                sub.ReportSourceUrl = (string)e.Attribute("ReportSourceUrl");
            return c;
        }
    }
}

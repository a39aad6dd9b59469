// A stand-in for DevExpress XtraReports' document building, as 012 calls it: CreateDocument lays the report's
// visible bands out on fixed Letter pages, in their order, a DetailBand once for every data row, each printed
// control as a brick (its text taken from its Text binding: in the detail band from the row, in the other bands
// from the first row of the table it names). Nothing is drawn.
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports.UI
{
    public partial class XtraReport
    {
        // Letter paper less one-inch margins, in hundredths of an inch.
        private const float PageWidth = 850f, PageHeight = 1100f, Margin = 100f;

        private Page page;
        private float pageY;

        private void BuildPages()
        {
            Pages.Clear();
            page = null;
            foreach (XRControl band in Bands)
            {
                if (!band.Visible) continue;
                if (band is DetailBand)
                {
                    foreach (object row in DataRows())
                        PlaceBand(band, row as DataRow);
                }
                else
                    PlaceBand(band, null);
            }
            if (Pages.Count == 0) NewPage();
        }

        /// <summary>The rows of the DataMember table (else the first table) of a DataSet, a DataTable's rows, a
        /// list's items, or one empty row when there is no data source.</summary>
        private IEnumerable DataRows()
        {
            switch (DataSource)
            {
                case null:
                    return new object[] { null };
                case DataSet ds:
                    DataTable table = !string.IsNullOrEmpty(DataMember) && ds.Tables.Contains(DataMember) ? ds.Tables[DataMember]
                        : ds.Tables.Count > 0 ? ds.Tables[0] : null;
                    return table == null ? (IEnumerable)new object[0] : table.Rows;
                case DataTable dt:
                    return dt.Rows;
                case IEnumerable list:
                    return list;
                default:
                    return new object[] { DataSource };
            }
        }

        private void NewPage()
        {
            page = new Page { Size = new SizeF(PageWidth, PageHeight) };
            Pages.Add(page);
            pageY = Margin;
        }

        private void PlaceBand(XRControl band, DataRow row)
        {
            if (!band.OnBeforePrint()) return;
            // A band that does not fit in the rest of the page starts a new one, unless the page is still empty.
            if (page == null || (pageY + band.height > PageHeight - Margin && pageY > Margin)) NewPage();
            foreach (XRControl c in band.Controls)
                PlaceControl(c, row, page, new PointF(Margin, pageY));
            pageY += band.height;
        }

        private void PlaceControl(XRControl c, DataRow row, Brick parent, PointF origin)
        {
            if (!c.Visible || !c.OnBeforePrint()) return;
            string text = TextOf(c, row);
            VisualBrick brick = text.Length > 0 ? new TextBrick { Text = text } : new VisualBrick();
            brick.Location = new PointF(origin.X + c.left, origin.Y + c.top);
            brick.Size = new SizeF(c.width, c.height);
            parent.InnerBricks.Add(brick);
            foreach (XRControl child in c.Controls)
                PlaceControl(child, row, brick, brick.Location);
        }

        /// <summary>The value of the column that a Text binding names ("Table.Column" or "Column") in the row (outside
        /// the detail band, the first row of the data set's table that it names), formatted by the binding's format
        /// string; else the control's own text.</summary>
        private string TextOf(XRControl c, DataRow row)
        {
            foreach (XRBinding b in c.DataBindings)
            {
                if (b.PropertyName != "Text" || string.IsNullOrEmpty(b.DataMember)) continue;
                int dot = b.DataMember.LastIndexOf('.');
                DataRow source = row ?? FirstRow(dot < 0 ? "" : b.DataMember.Substring(0, dot));
                string column = b.DataMember.Substring(dot + 1);
                if (source == null || !source.Table.Columns.Contains(column)) continue;
                object value = source[column];
                return string.IsNullOrEmpty(b.FormatString) ? Convert.ToString(value) : string.Format(b.FormatString, value);
            }
            return c.Text ?? "";
        }

        private DataRow FirstRow(string tableName) =>
            DataSource is DataSet ds && ds.Tables.Contains(tableName) && ds.Tables[tableName].Rows.Count > 0 ? ds.Tables[tableName].Rows[0] : null;
    }
}

/*
 * Lets the user export the browse grid to an Excel file. A save dialog is filled with a name built
 * from the form title and today's date. The chosen path then goes either to subscribers of
 * CustomizeExportExcel or to the default GridViewExporter2.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using DalnoLio;
using GarriLio.SM.SMFormBrowse2;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GarriLio.SM.FormBrowse2
{
    public partial class FormBrowse2
    {
        #region Variables
        public delegate void CustomizeExportExcelHandler(object sender, CusExcelEventArgs e);
        /// <summary>
        /// Subscribing replaces the default export: the handler receives both grids, the relation
        /// key and the dialog itself, and must write the file.
        /// </summary>
        public event CustomizeExportExcelHandler CustomizeExportExcel;
        #endregion
        #region Functions

        private void ExportToExcel()
        {
            if (this.PrepareExportExcel != null) this.PrepareExportExcel(this, new EventArgs());

            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            string FileName = SysFunc.Cat_Dau(this.frmBrw.Title.Trim()).Replace(':', '_').Replace('/', '_');
            // Dots are replaced too, so that part of the title cannot be read as the file
            // extension.
            FileName = FileName.Replace('"', '_').Replace(".", "_");

            // Slashes from the culture's short date pattern would act as path separators, so they
            // become dashes.
            FileName = FileName + " (" + DateTime.Now.Date.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-") + ")";

            dialog.FileName = FileName;

            // Past the .xls limits of 65536 rows or 256 columns, only .xlsx is offered.
            if ((this.frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (this.frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256) dialog.Filter = "Excel 2007|*.xlsx";
            else dialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dialog.Title = "Save a file";
            if (!dialog.ValidateNames) dialog.FileName = "";
            // Cancelling or leaving an empty name ends the export without writing anything.
            if (dialog.ShowDialog() != true) return;
            if (string.IsNullOrEmpty(dialog.FileName))
            {
                return;
            }

            if (this.CustomizeExportExcel != null)
            {
                this.CustomizeExportExcel(this, new CusExcelEventArgs(this.frmBrw.oBrowse, this.frmBrw.oBrowseCt, sRelationKey, dialog));
            }
            else
            {
                var exView = new GridViewExporter2();
                exView.Export(this.frmBrw.oBrowse, this.frmBrw.oBrowseCt, sRelationKey, dialog.FileName, false);
            }
        }
        #endregion
    }
}

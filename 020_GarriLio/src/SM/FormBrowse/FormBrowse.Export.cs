/*
 * Builds a browse form over a DataView and exports its grid to an Excel file. The constructor
 * stores the view, field list and extra parameters, initialises the form against the view's table,
 * then hooks the load and data-source-change events. ExportToExcel derives a file name from the
 * form title, offers only the Excel formats the data fits, and hands the grid and the chosen path
 * to GridViewExporter.
 */
using System;
using System.Data;
using System.Windows;
using DalnoLio;
using System.Windows.Media;
using System.Linq;
using GarviDor;
using System.Windows.Input;
using GarriLio.SM.SMFormBrowse;
using Infragistics.Windows.DataPresenter;
using static DalnoLio.Sys;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Markup;
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using Infragistics.Windows.DataPresenter.Events;
using System.Windows.Threading;
using Infragistics.Windows.Editors;
using System.Windows.Data;
using System.Data.SqlClient;

namespace GarriLio.SM.FormBrowse
{
    public partial class FormBrowse
    {
        public FormBrowse(DataView dv, string strBrowse, params string[] AddParams)
        {
            VisibleMaNt0 = false;
            ObrowseView = dv;
            BrowseFields = strBrowse;
            // AddParams is stored before InitFormBrowse runs, and ExportToExcel later reads its
            // first two entries as a find/replace pair for the title.
            frmBrw.AddParams = AddParams;
            InitFormBrowse(ref frmBrw, strBrowse, dv.Table);
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.DataSourceChanged += FormBrowse_DataSourceChanged;
         }

        private void ExportToExcel()
        {
            var dialog = new SaveFileDialog();
            string strFileName = frmBrw.Title.Trim();
            if (frmBrw.AddParams != null)
                strFileName = strFileName.Replace(frmBrw.AddParams[0], frmBrw.AddParams[1]);
            // Colons, slashes, double quotes and dots become underscores so the title is usable as
            // a file name.
            strFileName = SysFunc.Cat_Dau(strFileName).Replace(':', '_').Replace('/', '_');
            strFileName = strFileName.Replace('"', '_').Replace(".", "_");
            // The date uses the culture's short pattern with slashes turned into hyphens, so it
            // adds no path separators.
            strFileName = strFileName +
                     " (" +
                DateTime.Now.Date.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern).Replace("/", "-")
                + ")";
            dialog.FileName = strFileName;
            // An .xls sheet holds at most 65536 rows and 256 columns, so a view with 70000 rows,
            // or with 300 columns, is offered only .xlsx.
            if ((frmBrw.oBrowse.DataSource is DataView) && ((frmBrw.oBrowse.DataSource as DataView).Count > 65536 || (frmBrw.oBrowse.DataSource as DataView).Table.Columns.Count > 256))            // > 65536 dong xls file
                dialog.Filter = "Excel 2007|*.xlsx";
            else
                dialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx";
            dialog.Title = "Save a file";
            if (!dialog.ValidateNames)
                dialog.FileName = "";
            // A null dialog result counts as cancel.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                if (!string.IsNullOrEmpty(dialog.FileName))
                {
                    GridViewExporter ee = new GridViewExporter();
                    ee.Export(frmBrw.oBrowse, dialog.FileName, false);
                }
            }
            // The file dialog can change the process working directory, so it is reset to the
            // application path.
            Directory.SetCurrentDirectory(Env.AppPath);
            SetActiveRecord();
        }
    }
}

/*
 * Merges a shared set of script references into a report, and provides two form event handlers
 * that bring a form to the front and maximize it.
 */
using System;
using DalnoLio;
using GarviDor;

using System.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using DevExpress.XtraBars;
using System.Windows;
using SysLib;
using App.Instances;

namespace SysReport
{
    public partial class ClsReport : System.MarshalByRefObject
    {

        static private void MergeSharedFilters(DevExpress.XtraReports.UI.XtraReport prupRprt)
        {
            // A report with no references takes the sharedFilters array itself; otherwise shared
            // entries come first, then the report's, with duplicates dropped, so shared {a,b} and
            // report {b,c} give {a,b,c}.
            if (prupRprt.ScriptReferences == null || prupRprt.ScriptReferences.Length == 0)
                prupRprt.ScriptReferences = sharedFilters;
            else
                prupRprt.ScriptReferences = sharedFilters.Concat(prupRprt.ScriptReferences).Distinct().ToArray();
        }

        static private void MaximizeOnShown(System.Object sender, System.EventArgs e)
        {
            var _frm = sender as System.Windows.Forms.Form;

            // TopMost is set before maximizing so the form comes up in front; nothing clears it.
            if (_frm.WindowState != System.Windows.Forms.FormWindowState.Maximized) _frm.TopMost = true;            
            _frm.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        }

        /// <summary>
        /// Same steps as MaximizeOnShown, for the Load event; a form that is already maximized
        /// keeps its existing TopMost value.
        /// </summary>
        static private void MaximizeOnLoad(System.Object sender, System.EventArgs e)
        {
            var _frm = sender as System.Windows.Forms.Form;
            
            if (_frm.WindowState != System.Windows.Forms.FormWindowState.Maximized) _frm.TopMost = true;
            _frm.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        }

    }
}

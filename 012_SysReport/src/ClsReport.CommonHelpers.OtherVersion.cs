// Methods of ClsReport.CommonHelpers from another version, kept out of the build (see SysReport.csproj): they read
// SysObject members of that version (DB: Access/Oracle connection strings, LCF: current language, WA: window
// state, __CheckMark) that this version's SysObject does not have, and nothing in this version calls them.
using System;
using App.Instances;

namespace SysReport
{
    public partial class ClsReport : System.MarshalByRefObject
    {
        private static string ResolvePath(string prupConnectionString, bool pIsAccessDB)
        {
            // A null or empty input comes back unchanged; it is never decrypted or matched.
            if (SysLib.Asys.IsNullOrEmpty(prupConnectionString)) return prupConnectionString;
            prupConnectionString = SysLib.Asys.Decrypt(prupConnectionString);

            var _db = DalnoLio.StartupBase.SysObj.DB;
            string _path;
            // The decrypted value is a key naming one of the stored connection strings in the
            // current database setup. An unknown key is returned decrypted but without the prefix
            // and suffix.
            if (prupConnectionString == ResourceStringReader.ReadCompressedString(3930))
                _path = _db.SqlString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3933))
                _path = _db.AccessString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3938))
                _path = _db.OracleString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3943))
                _path = _db.OdbcString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3948))
                _path = _db.OracleProvString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3953))
                _path = _db.OracleDriverString;
            else
                return prupConnectionString;

            // Only for this language setting, the second ';'-separated part holds an encrypted
            // password after a one-character marker. The marker is dropped, the rest is decrypted
            // and wrapped again.
            if (_db.Lang == ResourceStringReader.ReadCompressedString(810))
            {
                var _parts = _path.Split(new char[] { ';' });
                // A path with no ';' has no second part, so the password step is skipped.
                if (_parts.Length > 1)
                    if (_parts[1].StartsWith(ResourceStringReader.ReadCompressedString(3956)))
                        _parts[1] = string.Concat(ResourceStringReader.ReadCompressedString(3959), SysLib.Asys.Decrypt(_parts[1].Substring(1)), ResourceStringReader.ReadCompressedString(3962));
                _path = string.Join(ResourceStringReader.ReadCompressedString(3965), _parts);
            }

            // Access and other databases differ only in the trailing text added to the same
            // prefix.
            if (pIsAccessDB)
                return string.Concat(ResourceStringReader.ReadCompressedString(3968), _path, ResourceStringReader.ReadCompressedString(3975));
            return string.Concat(ResourceStringReader.ReadCompressedString(3968), _path, ResourceStringReader.ReadCompressedString(3982));
        }

        private static string ResolvePathOrDefault(string prupConnectionString, bool pIsAccessDB, string prupConnectionString_AddPass)
        {
            // Unlike ResolvePath, an empty or unknown key falls back to the given alternate string
            // rather than the input.
            if (SysLib.Asys.IsNullOrEmpty(prupConnectionString)) return prupConnectionString_AddPass;
            prupConnectionString = SysLib.Asys.Decrypt(prupConnectionString);

            var _db = DalnoLio.StartupBase.SysObj.DB;
            string _path;
            if (prupConnectionString == ResourceStringReader.ReadCompressedString(3930))
                _path = _db.SqlString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3933))
                _path = _db.AccessString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3938))
                _path = _db.OracleString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3943))
                _path = _db.OdbcString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3948))
                _path = _db.OracleProvString;
            else if (prupConnectionString == ResourceStringReader.ReadCompressedString(3953))
                _path = _db.OracleDriverString;
            else
                return prupConnectionString_AddPass;

            var _parts = _path.Split(new char[] { ';' });
            // The first part always gets extra text appended here, whatever the language setting.
            _parts[0] = string.Concat(_parts[0], ResourceStringReader.ReadCompressedString(3985));
            // The length check must come first; on a path without ';' the index 1 would throw.
            if (_parts.Length > 1 && _db.Lang == ResourceStringReader.ReadCompressedString(810))
            {
                if (_parts[1].StartsWith(ResourceStringReader.ReadCompressedString(3956)))
                    _parts[1] = string.Concat(ResourceStringReader.ReadCompressedString(3959), SysLib.Asys.Decrypt(_parts[1].Substring(1)), ResourceStringReader.ReadCompressedString(3962));
            }
            _path = string.Join(ResourceStringReader.ReadCompressedString(3965), _parts);

            // Only Access paths get a suffix here; other paths come back without prefix or suffix.
            if (pIsAccessDB)
                return string.Concat(_path, ResourceStringReader.ReadCompressedString(3990));
            return _path;
        }

        /// <summary>
        /// Warms up report printing once the UI is idle, so startup is not held up. Every failure,
        /// from creating the folder to loading the layout or printing, is swallowed and leaves
        /// startup running.
        /// </summary>
        private void StartPrintOnDispatcher()
        {
            var _dispatcher = ownerWindow.Dispatcher;
            _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Action)(() =>
            {
                try
                {
                    System.IO.Directory.CreateDirectory(ResourceStringReader.ReadCompressedString(5519));
                }
                catch (System.Exception) { }

                // This runs before the existence check below, so it can act on the same file name.
                DalnoLio.StartupBase.SysObj.__CheckMark(ResourceStringReader.ReadCompressedString(5683), ResourceStringReader.ReadCompressedString(5686));

                var _fileName = ResourceStringReader.ReadCompressedString(5686);
                if (System.IO.File.Exists(_fileName))
                {
                    try
                    {
                        var _Rprt = new DevExpress.XtraReports.UI.XtraReport();
                        _Rprt.LoadLayout(_fileName);

                        var _RprtToolInit = new DevExpress.XtraReports.UI.ReportPrintTool(_Rprt);

                        // The preview is kept minimized and not topmost, so the warm-up print does
                        // not cover the user's windows.
                        _RprtToolInit.PreviewForm.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                        _RprtToolInit.PreviewForm.TopMost = false;
                        _RprtToolInit.PreviewForm.Activated += OnFormActivated;

                        _RprtToolInit.ShowPreview();
                        _RprtToolInit.Print();
                        _RprtToolInit.ClosePreview();

                        // Only the report is disposed; the print tool is just released.
                        _RprtToolInit = null;
                        _Rprt.Dispose();
                        _Rprt = null;
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }));
        }

        static private void OnFormActivated(System.Object sender, System.EventArgs e)
        {
            var _frm = sender as System.Windows.Forms.Form;
            
            // TopMost is cleared only once the window is already maximized. Until then it keeps
            // the flag set by the shown or load handlers.
            if (DalnoLio.StartupBase.SysObj.WA.IsWindowMaximized(_frm)) _frm.TopMost = false;
        }

        static private void FillPageLabel(System.Object sender, DevExpress.XtraReports.UI.PrintOnPageEventArgs e)
        {            
            var _xrl = sender as DevExpress.XtraReports.UI.XRLabel;
            var _text = "";
            
            // PageIndex is zero-based, so the first page shows 1. Example: the third of 10 pages
            // shows 3 and 10 between the label texts.
            if (DalnoLio.StartupBase.SysObj.LCF.CurrLang == ResourceStringReader.ReadCompressedString(807))
            {
                _text = string.Concat(ResourceStringReader.ReadCompressedString(5711), (e.PageIndex + 1).ToString(), ResourceStringReader.ReadCompressedString(4437), e.PageCount.ToString());
            }
            else if (DalnoLio.StartupBase.SysObj.LCF.CurrLang == ResourceStringReader.ReadCompressedString(810))
            {
                // This language adds today's date, using only the date part of the current time.
                _text = System.String.Concat(new string[]
                {
                    ResourceStringReader.ReadCompressedString(5711), (e.PageIndex + 1).ToString(),
                    ResourceStringReader.ReadCompressedString(4437), e.PageCount.ToString(),
                    ResourceStringReader.ReadCompressedString(5726), System.DateTime.Now.Date.ToString(ResourceStringReader.ReadCompressedString(5731))
                });
            }
            else if (DalnoLio.StartupBase.SysObj.LCF.CurrLang == ResourceStringReader.ReadCompressedString(813))
            {
                // This language adds both the date and the current time.
                _text = System.String.Concat(new string[]
                {
                    ResourceStringReader.ReadCompressedString(5711), (e.PageIndex + 1).ToString(),
                    ResourceStringReader.ReadCompressedString(4437), e.PageCount.ToString(),
                    ResourceStringReader.ReadCompressedString(5726), System.DateTime.Now.Date.ToString(ResourceStringReader.ReadCompressedString(5731)),
                    ResourceStringReader.ReadCompressedString(5726), System.DateTime.Now.ToString(ResourceStringReader.ReadCompressedString(5752))
                });
            }
            // For any other language the label is set to an empty string.
            _xrl.Text = _text;
        }
    }
}

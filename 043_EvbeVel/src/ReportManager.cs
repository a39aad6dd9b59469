/*
 * Loads, edits and locates report templates for one report group, and keeps the results in static
 * state that every instance and static caller shares. A constructor or CreateReportManager first
 * sets SqlTableObjectMa_File and then calls LoadReportTemplate. That fills dt with the group's
 * template rows and dtdmbcuser with the current user's saved choice. The insert, modify and delete
 * methods call stored procedures and then reload the same group, so SqlTableObjectMa_File must
 * already be set before they run. Preview and InitDataReportManager store the report data through
 * the DataSetReport property, which adds the TableSysObject table. GetSignature writes into that
 * table, so report data must be assigned before a signature is requested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarviDor;
using GarriLio;
using EvbeVel;
using SysLib;

namespace EvbeVel
{
    /// <summary>
    /// Nearly all members are static, so creating a second ReportManager overwrites the group,
    /// template tables and report data seen by the first one and by every static caller.
    /// </summary>
    public class ReportManager
    {
        public static string sqlTableName = "dmbc";
        /// <summary>
        /// LoadReportTemplate and CheckExistsReport read from this view; the write paths go through
        /// stored procedures or name their table literally.
        /// </summary>
        public static string sqlViewName = "v_dmbc";

        /// <summary>
        /// LoadReportTemplate puts this list straight into its SELECT, so it sets the columns of dt
        /// that the path helpers and default selection read. The name default is bracketed because
        /// it is a T-SQL keyword.
        /// </summary>
        public static string SqlTableObjectName = "id,stt,ma_file,nhom_bc,mau,lan,report,caption,caption2,title,status,[default],subreport,hidden,refreport,so_lien,sl_dong,pre_show,is_hddt,mau_ttqd,tt68, is_signature,rpt_inlt,is_rptlt,is_gopvt";
        /// <summary>
        /// Holds the group key for the last load. It is reused when templates are reloaded after an
        /// insert, modify or delete, and by UpdateDmbcuser and setActiveReportUNC.
        /// </summary>
        public static string SqlTableObjectMa_File;
        /// <summary>
        /// Backing field for DataSetReport; code should assign the property, not this field, so
        /// that the TableSysObject table gets added.
        /// </summary>
        private static DataSet _DataSetReport;

        /// <summary>
        /// Latch set by GetSignature when the certificate picker returns nothing; once it is true,
        /// GetSignature returns false at once and never clears it.
        /// </summary>
        public static bool isSignatureCancel = false;
        public static string Root = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// dt receives the template rows and dtdmbcuser the per-user rows; each LoadReportTemplate
        /// call replaces both tables.
        /// </summary>
        public static DataTable dt = new DataTable();
        public static DataTable dtdmbcuser = new DataTable();
        public static string reportfilter = "";
        /// <summary>
        /// Starts at -1. The constructors only accept 0 to 2, so any other argument leaves whatever
        /// an earlier instance stored.
        /// </summary>
        public static int KindStyleReport = -1;
        public static string nh_bc = string.Empty;
        public static string _mau_ttqd = string.Empty;
        public static ReportDrive Drive = new ReportDrive();

        /// <summary>
        /// The report ids are kept as text. setActiveReportUNC parses them with int.TryParse, so an
        /// empty or non-numeric value is sent as 0.
        /// </summary>
        public static string _idreport_v = string.Empty;
        public static string _idreport_e = string.Empty;
        public static string _idreport_b = string.Empty;

        public static bool isActiveReportUNC = false;


        /// <summary>
        /// Assigning this property also runs SetStructTblSysObject on the new DataSet, which adds
        /// or extends TableSysObject in that same object; assigning null throws inside that call.
        /// </summary>
        public static DataSet DataSetReport
        {
            get { return _DataSetReport; }
            set
            {
                _DataSetReport = value;
                SetStructTblSysObject(_DataSetReport);
            }
        }
        /// <summary>
        /// Caches the CN text from the last chosen certificate, so later GetSignature calls reuse
        /// it without showing the picker again.
        /// </summary>
        public static string stringSignature;

        public static SqlDataAdapter DataAdapterReport;
        public static ReportObject ReportObj;
        /// <summary>
        /// Each instance owns its own form; Preview shows it modally, and the form reads the shared
        /// static data.
        /// </summary>
        public FrmManageReport _frm;
        public static DataTable _dtReportUNC;
        /// <summary>
        /// The remote report object is initialised before the group key is stored and the templates
        /// loaded; any failure is logged and leaves the instance with its form but possibly stale
        /// static tables.
        /// </summary>
        public ReportManager(string ReportGroupName)
        {
            _frm = new FrmManageReport();
            try
            {
                RemotingClient.InitClientRemoteReportObject(ref ReportObj);
                SqlTableObjectMa_File = ReportGroupName;
                LoadReportTemplate(ReportGroupName);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Same sequence as the single-argument constructor, but here a failure is swallowed
        /// without logging.
        /// </summary>
        public ReportManager(string ReportGroupName, int _KindStyleReport)
        {
            _frm = new FrmManageReport();
            try
            {
                RemotingClient.InitClientRemoteReportObject(ref ReportObj);
                SqlTableObjectMa_File = ReportGroupName;
                if (_KindStyleReport >= 0 && _KindStyleReport <= 2)
                    KindStyleReport = _KindStyleReport;
                LoadReportTemplate(ReportGroupName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Su dung ham nay voi ba_nho
        /// </summary>
        /// <param name="ReportGroupName"></param>
        /// <param name="_KindStyleReport"></param>
        /// <param name="nhom_bc"></param>
        public ReportManager(string ReportGroupName, int _KindStyleReport, string nhom_bc)
        {
            // nh_bc is static, so the group name given here stays in effect for later instances
            // that do not set it.
            _frm = new FrmManageReport();
            try
            {
                RemotingClient.InitClientRemoteReportObject(ref ReportObj);
                ReportManager.nh_bc = nhom_bc;
                SqlTableObjectMa_File = ReportGroupName;
                if (_KindStyleReport >= 0 && _KindStyleReport <= 2)
                    KindStyleReport = _KindStyleReport;
                LoadReportTemplate(ReportGroupName);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Use to read template in Preview2
        /// </summary>
        /// <param name="ReportGroupName"></param>
        public static void CreateReportManager(string ReportGroupName)
        {
            // Static form of the constructor sequence with no form attached; it refreshes the
            // shared template tables for the group.
            try
            {
                RemotingClient.InitClientRemoteReportObject(ref ReportObj);
                SqlTableObjectMa_File = ReportGroupName;
                LoadReportTemplate(ReportGroupName);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// Load Data into Report from Wall
        /// </summary>
        /// <param name="LocalDataSet"></param>
        public static void InitDataReportManager(DataSet LocalDataSet)
        {
            try
            {
                // Clone copies only the schema, including relations and constraints, and no rows,
                // so the tables can be refilled from filtered views below.
                DataSet NewLocalDataSet = LocalDataSet.Clone();
                DataRelation[] TblRelation = null;
                if (LocalDataSet.Relations.Count > 0)
                {
                    // The array is sized from the clone's relations, which match the source's
                    // because Clone copies them.
                    TblRelation = new DataRelation[NewLocalDataSet.Relations.Count];
                    NewLocalDataSet.Relations.CopyTo(TblRelation, 0);
                }
                // Relations are detached while tables are merged one at a time, so child rows are
                // not rejected while their parent table is still empty.
                NewLocalDataSet.Relations.Clear();

                for (int i = 0; i < LocalDataSet.Tables.Count; i++)
                {
                    // The locale is set before the merge, so culture-dependent comparisons and
                    // formatting in each table use the current thread's culture.
                    NewLocalDataSet.Tables[i].Locale = Thread.CurrentThread.CurrentCulture;
                    // DefaultView.ToTable copies only the rows that pass the view's current
                    // RowFilter, in its sort order. For example, a view filtered to 3 of 10 rows
                    // contributes just those 3.
                    DataTable tblRoot = LocalDataSet.Tables[i].DefaultView.ToTable();
                    NewLocalDataSet.Tables[i].Merge(tblRoot);
                }
                // Relations are restored only after all data is present. If the merged rows break
                // a relation, AddRange throws, the catch logs it, and DataSetReport keeps its
                // previous value.
                if (TblRelation != null) NewLocalDataSet.Relations.AddRange(TblRelation);

                // Goes through the property, so the copy also gets TableSysObject.
                DataSetReport = NewLocalDataSet;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// method updated, mac dinh la VND
        /// </summary>
        /// <param name="DataSetMain"></param>
        /// <returns></returns>
        public static DataSet ChangeMa_nt0DataReportManager(DataSet DataSetMain)
        {
            try
            {
                // Copy duplicates schema and rows, so the caller's DataSet is left unchanged and
                // only the returned copy is modified.
                DataSet DataSetReportChange = DataSetMain.Copy();
                for (int i = 0; i < DataSetReportChange.Tables.Count; i++)
                {
                    // Only tables with a ma_nt column are touched; ty_gia is cleared as well only
                    // when that column also exists.
                    if (DataSetReportChange.Tables[i].Columns.Contains("ma_nt"))
                    {
                        bool IsTy_giaExist = DataSetReportChange.Tables[i].Columns.Contains("ty_gia");
                        for (int j = 0; j < DataSetReportChange.Tables[i].Rows.Count; j++)
                        {
                            // The comparison is exact and case-sensitive with no trimming. If
                            // StartupBase.M_MA_NT0 is "VND", a row with ma_nt "VND" gets ma_nt and
                            // ty_gia set to DBNull, while "vnd" or "VND " is left as it is.
                            if (DataSetReportChange.Tables[i].Rows[j]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0))
                            {
                                DataSetReportChange.Tables[i].Rows[j]["ma_nt"] = DBNull.Value;
                                if (IsTy_giaExist) DataSetReportChange.Tables[i].Rows[j]["ty_gia"] = DBNull.Value;
                            }
                        }
                    }
                }
                // On any exception the error is logged and the method returns null instead of a
                // copy.
                return DataSetReportChange;
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return null;
        }


        public void Preview(DataSet LocalDataSet)
        {
            // Clearing the adapter tells the form that this data has no adapter to work with; the
            // call blocks until the form closes.
            DataSetReport = LocalDataSet;
            DataAdapterReport = null;
            _frm.ShowDialog();
        }

        public void Preview(DataSet LocalDataSet, SqlDataAdapter LocalDataAdapter)
        {
            // Keeps the caller's adapter in the shared static field so the form can use it while
            // open.
            DataSetReport = LocalDataSet;
            DataAdapterReport = LocalDataAdapter;
            _frm.ShowDialog();
        }


        public static string GetPathTemplateReport(DataRecord currentRecord)
        {
            // The folder comes from Drive using the row behind the grid record. Names are appended
            // by plain concatenation, so that folder has to end with a separator.
            string FolderReportPath = Drive.GetPath(currentRecord.DataItem as DataRowView);
            string mau = currentRecord.Cells["mau"].Value.ToString().Trim();
            string lan = currentRecord.Cells["lan"].Value.ToString().Trim();
            string rpt = currentRecord.Cells["report"].Value.ToString().Trim();
            string[] subRpt = null;
            //Fix lỗi nếu (null) trên subreport , subreport = "" => khi split sẽ dính null thì In sẽ lỗi
            if (currentRecord.Cells["subreport"].Value != DBNull.Value && !string.IsNullOrEmpty(currentRecord.Cells["subreport"].Value.ToString().Trim())) subRpt = currentRecord.Cells["subreport"].Value.ToString().Trim().Split('|');

            // Each subreport path uses the base folder, saved here before the main report name is
            // appended.
            string FolderSubReportPath = FolderReportPath;

            // Returns an empty string unless mau, lan and report are all non-empty. Example:
            // folder "C:\R\", report "A" and subreport "B|C" give
            // "C:\R\A.repx|C:\R\B.repx|C:\R\C.repx".
            if (!string.IsNullOrEmpty(lan) && !string.IsNullOrEmpty(mau) && !string.IsNullOrEmpty(rpt))
            {
                // Insert at the string's length just appends ".repx".
                FolderReportPath += rpt.Insert(rpt.Length, ".repx");
                if (subRpt != null)
                {
                    for (int i = 0; i < subRpt.Length; i++)
                        FolderReportPath += "|" + FolderSubReportPath + subRpt[i].Insert(subRpt[i].Length, ".repx");
                }
                return FolderReportPath;
            }
            return "";
        }


        public static string GetPathTemplateReport(DataRow currentRecord)
        {
            // Same building rules as the grid-record overload, but the folder comes from the raw
            // mau and lan values of a DataRow.
            string FolderReportPath = Drive.GetPath(currentRecord["mau"].ToString(), currentRecord["lan"].ToString());
            string mau = currentRecord["mau"].ToString().Trim();
            string lan = currentRecord["lan"].ToString().Trim();
            string rpt = currentRecord["report"].ToString().Trim();
            string[] subRpt = null;
            //Fix lỗi nếu (null) trên subreport , subreport = "" => khi split sẽ dính null thì In sẽ lỗi
            if (currentRecord["subreport"] != DBNull.Value && !string.IsNullOrEmpty(currentRecord["subreport"].ToString().Trim())) subRpt = currentRecord["subreport"].ToString().Trim().Split('|');

            string FolderSubReportPath = FolderReportPath;

            // An empty or DBNull mau, lan or report makes the result an empty string; a null
            // subreport leaves only the main file in the result.
            if (!string.IsNullOrEmpty(lan) && !string.IsNullOrEmpty(mau) && !string.IsNullOrEmpty(rpt))
            {
                FolderReportPath += rpt.Insert(rpt.Length, ".repx");
                if (subRpt != null)
                {
                    for (int i = 0; i < subRpt.Length; i++)
                        FolderReportPath += "|" + FolderSubReportPath + subRpt[i].Insert(subRpt[i].Length, ".repx");
                }
                return FolderReportPath;
            }
            return "";
        }

        /// <summary>
        /// Lay thuong muc Report dung xem truoc lien tuc
        /// INTHUE/.../DTDG007.repx khi không xem lien tục
        /// INTHUE/.../PREVIEW_LT.repx
        /// </summary>
        /// <param name="currentRecord"></param>
        /// <returns></returns>
        public static string GetPathTemplateRpt_PreviewLT(DataRecord currentRecord)
        {
            // The grid record must be bound to a DataRowView, otherwise drv is null and the column
            // reads below throw.
            DataRowView drv = currentRecord.DataItem as DataRowView;
            string path = Drive.GetPath(drv);
            string ma_file = drv["ma_file"].ToString().Trim();

            // For groups where ReportLib.IsCtXemLT is true, the normal report name is joined with
            // Path.Combine and the mau and lan checks are skipped.
            if (ReportLib.IsCtXemLT(ma_file)) return Path.Combine(path, string.Format("{0}.repx", drv["report"].ToString().Trim()));

            string mau = currentRecord.Cells["mau"].Value.ToString().Trim();

            string lan = currentRecord.Cells["lan"].Value.ToString().Trim();

            // Other groups take the file name from rpt_inlt and append it directly to the folder,
            // which therefore needs a trailing separator.
            string irptlt = drv["rpt_inlt"].ToString().Trim();

            // An empty rpt_inlt, mau or lan gives an empty string.
            if (!string.IsNullOrEmpty(lan) && !string.IsNullOrEmpty(mau) && !string.IsNullOrEmpty(irptlt))
            {
                path += irptlt.Insert(irptlt.Length, ".repx");
                return path;
            }
            return "";
        }

        /// <summary>
        /// Kiểm tra mẫu in đã tồn tại hay chưa, để thêm báo cáo hay chưa
        /// </summary>
        /// <param name="template"></param>
        /// <param name="tb"></param>
        /// <returns></returns>
        public static bool CheckExistsReport(TemplateReport template, DataTable tb)
        {
            bool IsExistReport = false;
            // The values are matched with LIKE, so % or _ inside mau, lan or report act as
            // wildcards rather than literal characters.
            SqlCommand cmd = new SqlCommand(" Select COUNT(*) From " + sqlViewName + " where mau LIKE @mau AND lan LIKE @lan AND report LIKE @report");
            cmd.Parameters.AddWithValue("@mau", (object)template.mau ?? string.Empty);
            cmd.Parameters.AddWithValue("@lan", (object)template.lan ?? string.Empty);
            cmd.Parameters.AddWithValue("@report", (object)template.report ?? string.Empty);
            // COUNT(*) returns an int, so the unboxing cast matches; any row found makes the
            // result true.
            int Count = (int)Sql.ExcuteScalar(cmd);
            if (Count > 0) IsExistReport = true;
            return IsExistReport;

        }

        /// <summary>
        /// Thêm mẫu in mới
        /// </summary>
        /// <param name="newTemplate">Thông tin mẫu in mới</param>
        /// <returns>Id mẫu báo cáo mới</returns>
        public static string InsertTemplateReport(TemplateReport newTemplate)
        {

            try
            {
                // The display text is turned into codes: "VND" gives mau 0 and "Ngoại tệ" gives 1;
                // "Việt" gives lan 0, "Anh" gives 1, and " Việt - Anh" (leading space included)
                // gives 2. Any other text leaves the code at 0.
                int mau = 0;
                int lan = 0;

                if (newTemplate.mau == "VND") mau = 0;
                else if (newTemplate.mau == "Ngoại tệ") mau = 1;

                if (newTemplate.lan == "Việt") lan = 0;
                else if (newTemplate.lan == "Anh") lan = 1;
                else if (newTemplate.lan == " Việt - Anh") lan = 2;

                // The stored procedure has to return a result set whose first cell is the new id,
                // read below.
                SqlCommand cmd = new SqlCommand("Proc_InsertDmbc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_file", newTemplate.ma_file));
                cmd.Parameters.Add(new SqlParameter("@mau", mau));
                cmd.Parameters.Add(new SqlParameter("@nhom_bc", newTemplate.nhom_bc));
                cmd.Parameters.Add(new SqlParameter("@lan", lan));
                cmd.Parameters.Add(new SqlParameter("@report", newTemplate.report));
                cmd.Parameters.Add(new SqlParameter("@caption", newTemplate.caption));
                cmd.Parameters.Add(new SqlParameter("@caption2", newTemplate.caption2));
                cmd.Parameters.Add(new SqlParameter("@title", newTemplate.title));
                cmd.Parameters.Add(new SqlParameter("@status", newTemplate.status));
                cmd.Parameters.Add(new SqlParameter("@default", newTemplate.def));
                cmd.Parameters.Add(new SqlParameter("@subreport", newTemplate.subreport));
                cmd.Parameters.Add(new SqlParameter("@refreport", newTemplate.refreport));
                cmd.Parameters.Add(new SqlParameter("@hidden", newTemplate.hidden));
                cmd.Parameters.Add(new SqlParameter("@so_lien", newTemplate.so_lien));
                cmd.Parameters.Add(new SqlParameter("@stt", newTemplate.stt));
                cmd.Parameters.Add(new SqlParameter("@sl_dong", newTemplate.sl_dong));
                cmd.Parameters.Add(new SqlParameter("@pre_show", newTemplate.pre_show));


                cmd.Parameters.Add(new SqlParameter("@is_signature", newTemplate.is_signature));
                cmd.Parameters.Add(new SqlParameter("@Inlt", newTemplate.inlt));
                cmd.Parameters.Add(new SqlParameter("@is_gopvt", newTemplate.is_gopvt));


                // If the procedure returns no table or no rows, the indexing throws, and the catch
                // turns that into a return of "0".
                DataTable tb = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];

                string newId = tb.Rows[0][0].ToString();
                // "0" means nothing was inserted. Any other id causes a reload so dt shows the new
                // row.
                if (!newId.Equals("0"))
                {
                    // The reload uses the group key from the last load, not the inserted
                    // template's ma_file.
                    LoadReportTemplate(ReportManager.SqlTableObjectMa_File);
                    return newId;
                }

            }
            catch (Exception ex)
            {

                // Errors are only written to debug output; callers see just the "0" return.
                Debug.WriteLine(ex.Message);
            }

            return "0";
        }

        public static string InsertTemplateReport(DataRow newTemplate)
        {

            try
            {
                int mau = 0;
                int lan = 0;

                if (newTemplate["mau"].ToString() == "VND") mau = 0;
                else if (newTemplate["mau"].ToString() == "Ngoại tệ") mau = 1;

                if (newTemplate["lan"].ToString() == "Việt") lan = 0;
                else if (newTemplate["lan"].ToString() == "Anh") lan = 1;
                else if (newTemplate["lan"].ToString() == " Việt - Anh") lan = 2;

                // The same procedure and the same mau and lan text codes as the TemplateReport
                // overload.
                SqlCommand cmd = new SqlCommand("Proc_InsertDmbc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_file", newTemplate["ma_file"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@mau", mau));
                cmd.Parameters.Add(new SqlParameter("@nhom_bc", newTemplate["nhom_bc"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@lan", lan));
                cmd.Parameters.Add(new SqlParameter("@report", newTemplate["report"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@caption", newTemplate["caption"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@caption2", newTemplate["caption2"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@title", newTemplate["title"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@status", newTemplate["status"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@default", newTemplate["default"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@subreport", newTemplate["subreport"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@refreport", newTemplate["refreport"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@hidden", newTemplate["hidden"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@so_lien", newTemplate["so_lien"].ToString()));
                cmd.Parameters.Add(new SqlParameter("@stt", newTemplate["stt"]));
                cmd.Parameters.Add(new SqlParameter("@sl_dong", newTemplate["sl_dong"]));
                cmd.Parameters.Add(new SqlParameter("@pre_show", newTemplate["pre_show"]));
                cmd.Parameters.Add(new SqlParameter("@is_signature", newTemplate["is_signature"]));
                cmd.Parameters.Add(new SqlParameter("@Inlt", newTemplate["is_rptlt"]));

                DataTable tb = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];

                // The same result rule: "0" means the insert failed, any other value is the new id
                // and triggers a reload.
                string newId = tb.Rows[0][0].ToString();
                if (!newId.Equals("0"))
                {
                    LoadReportTemplate(ReportManager.SqlTableObjectMa_File);
                    return newId;
                }

            }
            catch (Exception ex)
            {

                Debug.WriteLine(ex.Message);
            }

            return "0";
        }
        /// <summary>
        /// Sửa thông tin của mẫu In
        /// </summary>
        /// <param name="newTemplate"></param>
        /// <returns></returns>
        public static bool ModifyTemplateReport(TemplateReport newTemplate)
        {
            try
            {

                // The mau and lan codes come from the same text rules as the insert.
                int mau = 0;
                int lan = 0;

                if (newTemplate.mau == "VND") mau = 0;
                else if (newTemplate.mau == "Ngoại tệ") mau = 1;

                if (newTemplate.lan == "Việt") lan = 0;
                else if (newTemplate.lan == "Anh") lan = 1;
                else if (newTemplate.lan == " Việt - Anh") lan = 2;

                // Unlike the insert, this call also sends mau_ttqd.
                SqlCommand cmd = new SqlCommand("Proc_ModifyDmbc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_file", newTemplate.ma_file));
                cmd.Parameters.Add(new SqlParameter("@mau", mau));
                cmd.Parameters.Add(new SqlParameter("@nhom_bc", newTemplate.nhom_bc));
                cmd.Parameters.Add(new SqlParameter("@lan", lan));
                cmd.Parameters.Add(new SqlParameter("@report", newTemplate.report));
                cmd.Parameters.Add(new SqlParameter("@caption", newTemplate.caption));
                cmd.Parameters.Add(new SqlParameter("@caption2", newTemplate.caption2));
                cmd.Parameters.Add(new SqlParameter("@title", newTemplate.title));
                cmd.Parameters.Add(new SqlParameter("@status", newTemplate.status));
                cmd.Parameters.Add(new SqlParameter("@default", newTemplate.def));
                cmd.Parameters.Add(new SqlParameter("@mau_ttqd", newTemplate.mau_ttqd));
                cmd.Parameters.Add(new SqlParameter("@subreport", newTemplate.subreport));
                cmd.Parameters.Add(new SqlParameter("@refreport", newTemplate.refreport));
                cmd.Parameters.Add(new SqlParameter("@hidden", newTemplate.hidden));
                cmd.Parameters.Add(new SqlParameter("@so_lien", newTemplate.so_lien));
                cmd.Parameters.Add(new SqlParameter("@stt", newTemplate.stt));
                cmd.Parameters.Add(new SqlParameter("@sl_dong", newTemplate.sl_dong));
                cmd.Parameters.Add(new SqlParameter("@pre_show", newTemplate.pre_show));
                cmd.Parameters.Add(new SqlParameter("@is_signature", newTemplate.is_signature));

                cmd.Parameters.Add(new SqlParameter("@Inlt", newTemplate.inlt));

                cmd.Parameters.Add(new SqlParameter("@is_gopvt", newTemplate.is_gopvt));

                DataTable tb = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];

                string newId = tb.Rows[0][0].ToString();
                // The procedure signals success with "1" in its first cell; any other value, or an
                // exception, returns false without reloading.
                if (newId.Equals("1"))
                {
                    LoadReportTemplate(ReportManager.SqlTableObjectMa_File);
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        public static bool DeleteTemplateReport(TemplateReport newTemplate)
        {
            try
            {

                int mau = 0;
                int lan = 0;

                if (newTemplate.mau == "VND") mau = 0;
                else if (newTemplate.mau == "Ngoại tệ") mau = 1;

                if (newTemplate.lan == "Việt") lan = 0;
                else if (newTemplate.lan == "Anh") lan = 1;
                else if (newTemplate.lan == " Việt - Anh") lan = 2;

                // Only ma_file, mau code, lan code and report are sent; the procedure finds the
                // row to delete from these.
                SqlCommand cmd = new SqlCommand("Proc_DeleteDmbc");
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ma_file", newTemplate.ma_file));
                cmd.Parameters.Add(new SqlParameter("@mau", mau));
                cmd.Parameters.Add(new SqlParameter("@lan", lan));
                cmd.Parameters.Add(new SqlParameter("@report", newTemplate.report));

                DataTable tb = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];

                string newId = tb.Rows[0][0].ToString();
                // "1" means the row was deleted and the templates are reloaded; anything else
                // returns false.
                if (newId.Equals("1"))
                {
                    LoadReportTemplate(ReportManager.SqlTableObjectMa_File);
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }



        /// <summary>
        /// Trả về đối tượng đang dùng theo nhóm  đổi mới 
        /// </summary>
        /// <returns></returns>
        public static bool GetMode()
        {
            // Reflection over the public members of BasicGridView; the result is true exactly when
            // one of them is named AllowDrillDown.
            var qq = typeof(DalnoLio.BasicGridView).GetMembers();
            if (qq.Any(x => x.Name == "AllowDrillDown")) return true;
            else return false;
        }


        public static bool UpdateDmbcuser(int id, string printer)
        {
            try
            {
                // Saves the chosen template id and printer for the current user within the group
                // from the last load.
                SqlCommand cmd = new SqlCommand("[Proc_UpdateDmbcuser]");
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add(new SqlParameter("@ma_file", SqlTableObjectMa_File));
                cmd.Parameters.Add(new SqlParameter("@user_name", Sys.User.M_User_Name));
                cmd.Parameters.Add(new SqlParameter("@id", id));
                cmd.Parameters.Add(new SqlParameter("@printer", printer));
                // Success means only that no exception was raised; the number of affected rows is
                // not checked.
                Sql.ExcuteNonQuery(cmd);
                return true;
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }

            return false;
        }

        private static string GetMD5HashFromFile(string fileName)
        {
            // Reads the file a second time, separately from ReadBinFileToBytes; if it cannot be
            // opened, the exception goes to the caller.
            FileStream file = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();

            StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < retVal.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte, so byte 0x0A becomes "0a" and a
                // 16-byte MD5 hash becomes 32 characters.
                sb.Append(retVal[i].ToString("x2"));
            }
            return sb.ToString();
        }

        private static byte[] ReadBinFileToBytes(string BinFilePathOut)
        {
            byte[] bytes = null;
            try
            {
                FileStream fs = new FileStream(BinFilePathOut, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fs);
                // The whole file is read in one call, with the length cast to int; on failure the
                // error is logged and null is returned.
                bytes = reader.ReadBytes((int)fs.Length);
                reader.Close();
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }
            return bytes;
        }


        public static int CopyReport(string id, string filename)
        {
            try
            {
                // If the file cannot be read, rpt_data is null and the hash step then throws, so
                // the method returns -1.
                byte[] rpt_data = ReadBinFileToBytes(filename);
                string hash_code = ReportManager.GetMD5HashFromFile(filename);

                SqlCommand cmd = new SqlCommand();
                // The update only matches a row whose rpt_data is already non-null, so a row that
                // has never stored report data is left alone and the result is 0.
                cmd.CommandText = "UPDATE dmbc SET rpt_data = @rpt_data, hash_code = @hash_code, host = @host  WHERE id = @id AND rpt_data IS NOT NULL";
                cmd.Parameters.Add("@rpt_data", SqlDbType.Image).Value = rpt_data;
                cmd.Parameters.Add("@hash_code", SqlDbType.VarChar).Value = hash_code;
                cmd.Parameters.Add("@host", SqlDbType.VarChar).Value = Environment.MachineName;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                // Returns the affected row count, normally 1 or 0, or -1 when an exception was
                // logged.
                return Sql.ExcuteNonQuery(cmd);
            }
            catch (Exception ex)
            {
                GarviDor.ErrorLog.CatchMessage(ex);
            }
            return -1;
        }

        public static void setActiveReportUNC()
        {
            string ma_file = SqlTableObjectMa_File.Trim();
            string user_name = Sys.User.M_User_Name;
            int id_v = 0;
            int id_e = 0;
            int id_b = 0;
            // A failed parse leaves the id at 0, and 0 is what gets sent to the procedure.
            int.TryParse(_idreport_v.Trim(), out id_v);
            int.TryParse(_idreport_e.Trim(), out id_e);
            int.TryParse(_idreport_b.Trim(), out id_b);
            SqlCommand cmd = new SqlCommand("[GetReportUNC]");
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@ma_file", ma_file));
            cmd.Parameters.Add(new SqlParameter("@user_name", user_name));
            cmd.Parameters.Add(new SqlParameter("@id_v", id_v));
            cmd.Parameters.Add(new SqlParameter("@id_e", id_e));
            cmd.Parameters.Add(new SqlParameter("@id_b", id_b));
            // The procedure's first result set holds the user's rows and the next one holds the
            // report data for the UNC view.
            DataSet ds = Sql.ExcuteReader(cmd);
            DataTable _dt = ds.Tables[0];//_userid 
            bool _isRemoved = false;
            // When user rows exist, their table is removed from the DataSet, so index 0 then
            // points at the report table. Example: tables [user (2 rows), reports] become
            // [reports], while an empty user table leaves the reports at index 1.
            if (_dt.Rows.Count > 0)
            {
                ds.Tables.Remove(_dt);
                _isRemoved = true;
                // Replaces the locally loaded user selection with the rows from the server; an
                // empty result keeps the earlier dtdmbcuser.
                dtdmbcuser = _dt;//gán dữ liệu load local winform
            }
            _dtReportUNC = new DataTable();
            _dtReportUNC = _isRemoved == true ? ds.Tables[0] : ds.Tables[1];

        }


        private static void SetStructTblSysObject(DataSet ds)
        {
            // A missing table is created with exactly one row: null SysObject, ViewTimes 1 and an
            // empty Signature. GetSignature writes to that first row.
            if (ds.Tables.IndexOf("TableSysObject") == -1)
            {
                DataTable tb_SysObject = new DataTable("TableSysObject");
                tb_SysObject.Columns.Add("SysObject", typeof(object));
                tb_SysObject.Columns.Add("ViewTimes", typeof(int));
                tb_SysObject.Columns.Add("Signature", typeof(string));
                tb_SysObject.Rows.Add(new object[] { null, 1, string.Empty });
                ds.Tables.Add(tb_SysObject);
            }
            else
            {
                // An existing table only gets the Signature column if it lacks one; its rows are
                // not changed.
                if (!ds.Tables["TableSysObject"].Columns.Contains("Signature"))
                    ds.Tables["TableSysObject"].Columns.Add("Signature", typeof(string));
            }
        }

        public static bool GetSignature()
        {
            // The checks run in order: the cancel latch, then the cached name, then the
            // certificate picker, so the picker appears at most once until a name is cached.
            if (isSignatureCancel) return false;
            if (!string.IsNullOrEmpty(stringSignature))
            {
                // The cached name is written into the current DataSetReport, which must already
                // contain TableSysObject with at least one row.
                DataSetReport.Tables["TableSysObject"].Rows[0]["Signature"] = stringSignature;
                return true;
            }

            X509Certificate2 c = GetCertificate();
            if (c != null)
            {
                DateTime nb = c.NotBefore;
                DateTime na = c.NotAfter;
                // The certificate is accepted only within its NotBefore to NotAfter window,
                // compared against local time; outside it, a message is shown and false is
                // returned without caching anything.
                if (DateTime.Now < nb)
                {
                    ExMessageBox.Show(-2021042701, "Chứng thư chưa đến hạn sử dụng!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
                if (DateTime.Now > na)
                {
                    ExMessageBox.Show(-2021042702, "Chứng thư quá hạn sử dụng!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return false;
                }
                List<string> LstSubject = new List<string>();
                // The subject is split on commas and the part whose key is CN is taken. For
                // example, "CN=Example, O=Org" gives "Example". The value ends at the next '=' or
                // ',', so a CN containing a comma is cut short.
                LstSubject = c.Subject.Split(',').ToList();
                if (LstSubject.Any(x => x.Contains("=") && x.Trim().Split('=')[0].Equals("CN")))
                {
                    string SubjectCN = LstSubject.SingleOrDefault(x => x.Contains("=") && x.Trim().Split('=')[0].Equals("CN"));
                    // The name is cached in stringSignature before it is written, so later calls
                    // skip the picker.
                    stringSignature = SubjectCN.Split('=')[1];
                    DataSetReport.Tables["TableSysObject"].Rows[0]["Signature"] = stringSignature;
                    return true;

                }
                else return false;
            }
            else
            {
                // A null certificate, meaning the picker was closed or nothing was selected, sets
                // the latch, so later calls return false without showing the picker.
                isSignatureCancel = true;
            }

            return false;
        }

        private static X509Certificate2 GetCertificate()
        {
            // Uses the current user's personal certificate store, opened read-only.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection fcollection = store.Certificates;

            X509Certificate2 retCerti = null;
            string caption = string.Empty;
            string message = string.Empty;
            // The picker text is Vietnamese when StartupBase.M_LAN equals "V" and English for
            // every other value.
            if (StartupBase.M_LAN.Equals("V")) { caption = "Danh sách chữ ký số"; message = "Hãy chọn một chứng thư số"; } else { caption = "List of digital certificate"; message = "Please choose a digital certificate"; }
            // Single selection, so at most one certificate comes back; an empty result leaves the
            // return value null.
            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(fcollection, caption, message, X509SelectionFlag.SingleSelection);
            if (scollection.Count > 0)
            {
                X509Certificate2Enumerator x = scollection.GetEnumerator();
                x.MoveNext();
                retCerti = x.Current;
            }
            store.Close();
            return retCerti;
        }


        /// <summary>
        /// Hamf khoi tao doi tuong Report
        /// </summary>
        /// <param name="ma_file"></param>
        internal static void LoadReportTemplate(string ma_file)
        {
            try
            {
                string ma_dvcs = StartupBase.Ma_ct;
                // Builds the template SELECT. The ma_file condition is wrapped in parentheses so
                // that the optional OR clause below is a full alternative to it.
                string cmdText = " Select " + SqlTableObjectName + " From " + sqlViewName + " where (ma_file = @ma_file";
                // Groups not covered by ReportLib.IsCtXemLT only get rows whose is_rptlt is 0 or
                // null; covered groups get every row for the group.
                if (!ReportLib.IsCtXemLT(ma_file)) cmdText += " and ISNULL(is_rptlt, 0) = 0)";
                else cmdText += ")";

                // them dieu kien ma HD in custom neu M_MAU_IN_HDDT = 1
                if (Sys.Option["M_MAU_IN_HDDT"].ToString().Trim().Equals("1"))
                {
                    // When the option is "1" and the code is non-empty, rows whose ma_file or
                    // report contains that code and whose nhom_bc contains CUST are also included,
                    // whatever their ma_file.
                    if (!string.IsNullOrEmpty(ma_dvcs))
                        cmdText += " OR ((ma_file LIKE '%' + @ma_dvcs + '%' OR report LIKE '%' + @ma_dvcs + '%') AND ISNULL(nhom_bc, '') LIKE '%CUST%')";
                }

                // This sort order fixes which row is dt.Rows[0], and that row becomes the fallback
                // default below.
                cmdText += " ORDER BY lan,mau,is_rptlt,stt;";

                SqlCommand cmd = new SqlCommand(cmdText);
                // A second statement in the same batch loads the user's saved rows, so
                // ds.Tables[0] holds the templates and ds.Tables[1] the user rows.
                cmd.CommandText += " SELECT * FROM dmbcuser WHERE ma_file LIKE @ma_file AND user_name = @user_name";
                cmd.Parameters.AddWithValue("@ma_file", (object)ma_file ?? string.Empty);
                cmd.Parameters.AddWithValue("@ma_dvcs", (object)ma_dvcs ?? string.Empty);
                cmd.Parameters.AddWithValue("@user_name", (object)Sys.User.M_User_Name ?? string.Empty);
                DataSet ds = Sql.ExcuteReader(cmd);

                dt = ds.Tables[0];
                // dt is passed to QuickReport.AddQuickReport before the per-user default is chosen
                // below.
                QuickReport.AddQuickReport(dt, SqlTableObjectMa_File);
                dtdmbcuser = ds.Tables[1];
                // If templates exist but the user has no saved row, a row is added to dtdmbcuser
                // in memory only, not saved to the database. It takes the id of the first row with
                // default equal to 1, or else the first row in sort order.
                if (dt.Rows.Count > 0)
                    if (dtdmbcuser.Rows.Count == 0)
                    {
                        DataRow[] vrr = dt.Select("[default] = 1");
                        if (vrr.Length > 0)
                        {
                            DataRow newdrv = dtdmbcuser.NewRow();
                            newdrv["ma_file"] = ma_file;
                            newdrv["user_name"] = Sys.User.M_User_Name;
                            newdrv["id"] = vrr[0]["id"];
                            dtdmbcuser.Rows.Add(newdrv);
                        }
                        else
                        {
                            DataRow newdrv = dtdmbcuser.NewRow();
                            newdrv["ma_file"] = ma_file;
                            newdrv["user_name"] = Sys.User.M_User_Name;
                            newdrv["id"] = dt.Rows[0]["id"];
                            dtdmbcuser.Rows.Add(newdrv);
                        }
                    }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

    }
}

namespace SysLib {
    public class ReportObject : SysReport.ClsReport {
        public ReportObject(System.Windows.Window form) : base(form) { }
    }
}

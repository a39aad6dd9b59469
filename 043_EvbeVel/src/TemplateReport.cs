/*
 * A plain data holder for one report template's settings, with public fields and no behaviour. Its
 * mau, lan and report fields have the same names as the row columns that ReportDrive reads to find
 * a template file.
 */
namespace EvbeVel
{
    public class TemplateReport
    {
        public string ma_file;
        public string mau;
        public string nhom_bc;
        public string lan;
        public string report;
        public string caption;
        public string caption2;
        public string title;
        public string subreport;
        public string refreport;
        public int status;
        public int def;
        public string mau_ttqd;
        public int hidden;
        public decimal so_lien;
        public decimal stt;
        public decimal sl_dong;
        public int pre_show;
        public int is_signature;
        public int inlt;
        public bool is_gopvt;
    }
}

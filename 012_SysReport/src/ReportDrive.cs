// The report-folder map of 012, kept out of the build (see SysReport.csproj): EvbeVel.ReportDrive (043) is the
// one copy that ReportManager uses, and nothing calls this one. Its DataDrive and TrimR are not in the build.
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using App.Instances;

namespace SysReport
{
    public class ReportDrive 
    {
        private Dictionary<string, string> DicRepForm = new Dictionary<string, string>();
        public ReportDrive()
        {
            // Each form code maps to a folder under the data drive. Duplicate codes would throw in
            // Add.
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4129), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4146)));
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4173), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4188)));
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4215), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4244)));
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4271), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4298)));
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4323), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4348)));
            DicRepForm.Add(ResourceStringReader.ReadCompressedString(4373), Path.Combine(DataDrive.Drive, ResourceStringReader.ReadCompressedString(4412)));
        }

        public string this[string mau] => GetPath(mau);

        public string this[DataRowView r] => GetPath(r);

        /// <summary>
        /// Unknown lan values fall back to the same suffix as lan 0. Any mau other than 0 takes the
        /// second prefix.
        /// </summary>
        public string GetPath(int mau, int lan)
        {
            string  strMau = mau == 0 ? ResourceStringReader.ReadCompressedString(3516) : ResourceStringReader.ReadCompressedString(3523);
            switch (lan)
            {
                case 0:
                    return strMau + ResourceStringReader.ReadCompressedString(4083);
                case 1:
                    return strMau + ResourceStringReader.ReadCompressedString(4094);
                case 2:
                    return strMau + ResourceStringReader.ReadCompressedString(4103);
                default:
                    return strMau + ResourceStringReader.ReadCompressedString(4083);
            }
        }

        public string GetPath(string mau, string lan)
        {
            // The composite key is the form code, a separator and the language code. An unmapped
            // key yields "".
            string strTemp = mau.ToDr() + ResourceStringReader.ReadCompressedString(4126) + lan.ToDr();
            return this[strTemp];
        }

        public string GetPath(DataRowView r) => GetPath(r["IDForm"].TrimR(), r["MauKhac"].TrimR());

        public string GetPath(string mau)
        {
            // Returns "" for an unmapped code instead of throwing.
            if (DicRepForm.Any(def => def.Key == mau)) return DicRepForm[mau];
            else return "";
        }

        public string GetFile(DataRowView r)
        {
            // If the form is unmapped, GetPath returns "" and the combined result is just the file
            // name.
            string strFile = Path.Combine(GetPath(r), r[ResourceStringReader.ReadCompressedString(3607)].TrimR().ToDr() + ResourceStringReader.ReadCompressedString(3639));
            return strFile;
        }
    }
}

/*
 * Resolves report template files from a row's currency ("mau"), language ("lan") and report name.
 * The constructor maps six "currency\language" keys to folders under the Report directory next to
 * ReportManager.Root. GetPath(string) looks a key up in that map, and GetFile adds "<report>.repx"
 * to the folder found.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.IO;

namespace EvbeVel
{
    public class ReportDrive
    {      
        private Dictionary<string, string> Paths = new Dictionary<string, string>();

        public ReportDrive()
        {            
            string fullPath = Path.GetDirectoryName(ReportManager.Root);
            Paths.Add("VND\\Việt", Path.Combine(fullPath, "Report\\VND\\V\\"));
            Paths.Add("VND\\Anh", Path.Combine(fullPath, "Report\\VND\\E\\"));
            Paths.Add("VND\\Việt - Anh", Path.Combine(fullPath, "Report\\VND\\B\\"));
            Paths.Add("Ngoại tệ\\Việt", Path.Combine(fullPath, "Report\\NT\\V\\"));
            Paths.Add("Ngoại tệ\\Anh", Path.Combine(fullPath, "Report\\NT\\E\\"));
            Paths.Add("Ngoại tệ\\Việt - Anh", Path.Combine(fullPath, "Report\\NT\\B\\"));
           
        }
        /// <summary>
        /// Takes a combined key such as "VND\Anh", not a bare currency name.
        /// </summary>
        public string this[string mau]
        {
            get { return GetPath(mau); }
        }

        public string this[DataRowView r]
        {
            get { return GetPath(r); }
        }

        /// <summary>
        /// Builds a key, not a path: mau 0 gives "VND", any other value "Ngoại tệ"; an unknown lan falls
        /// back to Vietnamese, e.g. (1, 7) gives "Ngoại tệ\Việt".
        /// </summary>
        public string GetPath(int mau, int lan)
        {
            string path = mau == 0 ? "VND" : "Ngoại tệ";
            switch (lan)
            {
                case 0: return path + "\\Việt"; 
                case 1: return path + "\\Anh"; 
                case 2: return path + "\\Việt - Anh"; 
                default: return path + "\\Việt";
            }
        }
        public string GetPath(string mau, string lan)
        {
            // Both parts are trimmed before joining, so " VND " and "Anh " still form the key
            // "VND\Anh".
            string kmau = mau.Trim() + "\\" + lan.Trim();
            return GetPath(kmau);
        }
        public string GetPath(DataRowView r)
        {
            return GetPath(r["mau"].ToString(), r["lan"].ToString());
        }

        /// <summary>
        /// An unknown key gives "", in which case GetFile returns just the file name with no
        /// folder.
        /// </summary>
        public string GetPath(string mau)
        {
            if (Paths.Any(x => x.Key == mau))
                return Paths[mau];

            return "";
        }
        
        /// <summary>
        /// Example: mau "VND", lan "Anh", report "abc" gives &lt;root
        /// folder&gt;\Report\VND\E\abc.repx.
        /// </summary>
        public string GetFile(DataRowView r)
        {
            string file = Path.Combine(GetPath(r), r["report"].ToString().Trim() + ".repx");
            return file;
        }
    }
}

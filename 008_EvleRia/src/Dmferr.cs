using System;
using System.Data;
using System.Linq;
using DalnoLio;

namespace EvleRia
{
    /// <summary>
    /// Một số lỗi có thể phát sinh trong quá trình chuyển đổi, sử dụng bảng dmferr này để giải thích (tương tự FA9 thay vì vaoview())
    /// </summary>
    public sealed class Dmferr
    {
        static private DataTable dic;
        static private DataTable Dic
        {
            get
            {
                if (dic != null) return dic;

                var ds = Sql.ExcuteReader("SELECT RTRIM(code) as code, messagetext, messagetext2 FROM dmferr a ORDER BY a.code");
                dic = ds.Tables[0];
                dic.DefaultView.Sort = "code";

                return dic;
            }
        }

        public static string GetMessage(string code, string defmsg)
        {
            if (string.IsNullOrEmpty(code)) return defmsg;
            code = code.Trim();

            var drv = Dic.DefaultView.Cast<DataRowView>().FirstOrDefault(x => (x["code"].ToString().Trim() == code));
            if (drv == null) return defmsg;

            if (StartupBase.IsVie)  return drv["messagetext"].ToString().Trim();
            else                    return drv["messagetext2"].ToString().Trim();
        }
    }
}

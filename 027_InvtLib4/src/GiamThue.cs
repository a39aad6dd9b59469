/*
 * Keeps an item's VAT code in line with its VAT-reduction flag. CheckTs compares the flag with the
 * current code and asks the user, in Vietnamese or English, whether to switch between codes "08"
 * and "10". CheckGiamTs then writes an accepted change to the dmvt row.
 */
using DalnoLio;
using System.Windows;
using System.Data.SqlClient;
using System.Data;

namespace InvtLib4
{
    public sealed class Giamthue
    {
        /// <summary>
        /// Returns whatever CheckTs returns. The dmvt update runs only for a new code and a
        /// non-empty ma_vt, and it stores giam_ck as its decimal text, so 1 becomes "1".
        /// </summary>
        public static string CheckGiamTs(int giam_ck, string ma_thue, string ma_vt)
        {
            string newMaThue = CheckTs(giam_ck, ma_thue);
            if (newMaThue != "" && newMaThue != "#NO" && !string.IsNullOrEmpty(ma_vt))
            {
                SqlCommand cmd = new SqlCommand("UPDATE dmvt SET giam_thue = @Giam_thue, ma_thue = @Ma_thue WHERE ma_vt = @Ma_vt");
                cmd.Parameters.Add("@Giam_thue", SqlDbType.VarChar).Value = giam_ck.ToString();
                cmd.Parameters.Add("@Ma_thue", SqlDbType.VarChar).Value = newMaThue;
                cmd.Parameters.Add("@Ma_vt", SqlDbType.VarChar).Value = ma_vt;
                DalnoLio.Sql.ExcuteNonQuery(cmd);
            }
            return newMaThue;
        }

        /// <summary>
        /// Returns "" when the code and flag already agree, "#NO" when the user declines, and
        /// otherwise the new code. A giam_ck of 0 with code "08" proposes "10"; any nonzero giam_ck
        /// with a code other than "08" proposes "08". Codes are compared as exact strings.
        /// </summary>
        public static string CheckTs(int giam_ck, string ma_thue)
        {
            string message = "";
            string newMaThue = "";
            if (giam_ck == 0)
            {
                if (ma_thue != "08")
                {
                    return "";
                }
                newMaThue = "10";

                message = "Mã vật tư đang được chọn là Không giảm thuế gtgt theo NQ142/2023/QH15 " +
                    "\nnhưng t.suất thuế gtgt đang là 8%. " +
                    "\nCó cập nhật mã t.suất thuế gtgt ngầm định là 10% hay không?";
                // M_LAN "V" keeps the Vietnamese text; any other value switches to English.
                if (DalnoLio.StartupBase.M_LAN != "V")
                {
                    message = "The selected material code is No VAT reduction according to NQ142/2023/QH15 but the VAT rate is 8%. " +
                    "\nIs the default VAT rate 10% updated?";
                }
                var answer = Show(message, 440, 50);
                if (answer != MessageBoxResult.Yes)
                {
                    return "#NO";
                }
            }
            else
            {
                if (ma_thue == "08")
                {
                    return "";
                }
                newMaThue = "08";

                message = "Mã vật tư đang được chọn có giảm thuế gtgt theo NQ142/2023/QH15. " +
                    "\nCó cập nhật mã t.suất thuế gtgt ngầm định là 8% hay không?";
                if (DalnoLio.StartupBase.M_LAN != "V")
                {
                    message = "Code of materials being selected has VAT reduction according to NQ142/2023/QH15. " +
                    "\nIs there a code to update the default VAT rate of 8%?";
                }
                var answer = Show(message,400,50);
                if (answer != MessageBoxResult.Yes)
                {
                    return "#NO";
                }
            }
            return newMaThue;
        }

		/// <summary>
		/// Shows a modal Yes/No warning dialog with Yes preselected and button captions in the
		/// M_LAN language, then returns the button pressed.
		/// </summary>
		private static MessageBoxResult Show(string msg, double width, double height)
        {
            MsgDialog dialog = new MsgDialog(msg, DalnoLio.Sys.Var.M_FAST_VER);
            dialog.SetMessageIcon(MessageBoxImage.Warning);
            dialog.SetMessageButton(MessageBoxButton.YesNo, StartupBase.M_LAN);
            dialog.SetMessageDefaultButton(MessageBoxResult.Yes);
            dialog.SetSize(width, height);
            dialog.ShowDialog();
            return dialog.ButtonResult;
        }
	}
}

/*
 * Publishes a batch of e-invoices through ProcessEInvoice. When the run fails and the partner and
 * reUpdateNgayHT settings call for it, each header row's stored e-invoice fields are reset through
 * the Update_hddt stored procedure. The two shorter overloads pass default package and error
 * arguments. Only the middle overload does the reset; it reads the shared static InvData2.TablePH,
 * VoucherCode and M_DATE_PH_HDDT rather than daFastSource.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : DalnoLio.StartupBase
    {
        private static void PublishInvoices(DataTable daFastSource, int st, X509Certificate2 chung_thuc)
        {
            bool tempVar = false;
            // Non-package call; the error flag is thrown away, so callers cannot see a reset
            // failure.
            PublishInvoices(daFastSource, st, chung_thuc, false, ref tempVar);
        }

        private static void PublishInvoices(DataTable daFastSource, int st, X509Certificate2 chung_thuc, bool _is_package, ref bool _is_error)
        {
            bool isSuccess = false;
            ProcessEInvoice(daFastSource, st, chung_thuc, out isSuccess, _is_package, ref _is_error);
            // The reset runs only when all three hold: the run failed, the partner code is 4 and
            // reUpdateNgayHT is 1. Any other failed run leaves the rows as they are.
            if (!isSuccess && EvleRia.EInfo.Partner == 4 && reUpdateNgayHT == 1)//Update if Error
            {
                try
                {
                    for (int i = 0, loopTo = InvData2.TablePH.Rows.Count; i < loopTo; i++)
                    {
                        // A fresh command is built for each row because parameters are added anew
                        // on every pass; reusing one would repeat the parameter names.
                        cmd = new SqlCommand();
                        cmd.CommandText = "Update_hddt";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
                        // Empty template, series and number, with @isNotSuccess set to true, tell
                        // the procedure this row's publish did not succeed.
                        cmd.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = string.Empty;
                        cmd.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = string.Empty;
                        cmd.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = string.Empty;
                        cmd.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
                        cmd.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value = M_DATE_PH_HDDT.ToString("yyyyMMdd");
                        cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                        cmd.Parameters.Add("@Sl_in", SqlDbType.Int).Value = 1;
                        cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
                        cmd.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int).Value = 1;
                        cmd.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EvleRia.EInfo.Partner;
                        if (EvleRia.EInfo.Partner == 7)
                            cmd.Parameters.Add("@isUpdate_dmqs", SqlDbType.Int).Value = 0;
                        cmd.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = string.Empty;
                        cmd.Parameters.Add("@isNotSuccess", SqlDbType.Bit).Value = true;
                        // Sent only if the column exists; true only when the trimmed text is
                        // exactly "1".
                        if (InvData2.TablePH.Columns.Contains("drd_hddt"))
                            cmd.Parameters.Add("@drd_hddt", SqlDbType.Bit).Value = InvData2.TablePH.Rows[i]["drd_hddt"].ToString().Trim() == "1";
                        DalnoLio.Sql.ExcuteNonQuery(cmd);
                    }
                }
                catch
                {
                    // The first exception ends the loop, but rows already updated stay updated.
                    // The failure is reported through _is_error, not rethrown.
                    _is_error = true;
                }
            }
        }

        private static void PublishInvoices(DataTable daFastSource, int st, X509Certificate2 chung_thuc, out bool isSuccess)
        {
            bool tempVar = false;
            // isSuccess goes back to the caller, but no reset step runs on failure here.
            ProcessEInvoice(daFastSource, st, chung_thuc, out isSuccess, false, ref tempVar);
        }

    }
}

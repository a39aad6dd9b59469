/*
 * Sends the vouchers prepared in InvData2 to the configured e-invoice provider through EInvoice,
 * with st choosing the call: EIImportAndPublish or EIImportInv for 2, EIAdjustment for 3,
 * EIReplace for 4 and EIDestroy for 9. The method first checks the account settings, then builds
 * InvData2 from a copy of DsTrans and lets GetDataFromPartner reshape it before any provider call.
 * Rejections and exceptions restore the voucher rows through updateCho2 or updateCho3, release the
 * tag lock where shown and raise _is_error. Success writes the returned XML, hash and ma_hddt
 * back. It also leaves the shared static chekacc true, which lets the closing loop run
 * Update_hddt, the per-st follow-up updates and Post2 for each voucher. Other static state is read
 * and rewritten along the way, including VoucherCode, VoucherTable, sttDieuChinh and phDieuChinh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using EvleRia;
using DalnoLio;
using GarviDor;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace SMPHHD
{
	public partial class EInvoiceProcessor : StartupBase
	{
		/// <summary>
		/// isSuccess becomes true only when the closing Update_hddt loop is entered. _is_error is
		/// only ever set to true here, never cleared, so a caller can pass the same flag through
		/// several calls and check it once at the end.
		/// </summary>
		private static void ProcessEInvoice(DataTable daFastSource, int st, X509Certificate2 chung_thuc, out bool isSuccess, bool _is_package, ref bool _is_error)
		{
			// isSuccess is an out parameter, so it has to be assigned before the first of the many
			// early returns below.
			isSuccess = false;
			try
			{
				SqlCommand sqlCommand = null;
				DataSet dataSet = new DataSet();
				DataTable dataTable = new DataTable();
				// With no account information loaded, the method releases the tag lock and stops
				// without showing any message.
				if (EInfo.dsInfor.Tables.Count == 0)
				{
					Unlock_Released(getTagHDDT);
					chekacc = false;
					_is_error = true;
					return;
				}
				// The method needs both connection URLs. If either one is empty, it stops before
				// any voucher data is prepared.
				if (EInfo.urlVNPT_Business == string.Empty || EInfo.urlFastService == string.Empty)
				{
					Unlock_Released(getTagHDDT);
					Msg.Show(4133, "Kiểm tra lại khai báo tài khoản kết nối hóa đơn điện tử!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					chekacc = false;
					_is_error = true;
					return;
				}
				string value = string.Empty;
				int statusCode = 0;
				// CreateStruct runs before PrepareData because PrepareData fills the structure for
				// this st. PrepareData gets DsTrans.Copy(), not DsTrans itself.
				InvData2.CreateStruct(st);
				InvData2.PrepareData(DsTrans.Copy(), st);
				// For st 3 the key comes from the shared sttDieuChinh field. Every other st takes
				// the first visible TablePH row's stt_rec.
				value = ((st == 3) ? sttDieuChinh : InvData2.TablePH.DefaultView[0]["stt_rec"].ToString().Trim());
				string mauHD_HDDT = string.Empty;
				string seriHD_HDDT = string.Empty;
				string soHD_HDDT = string.Empty;
				string stt_rec = InvData2.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
				string so_ct = InvData2.TablePH.DefaultView[0]["so_ct"].ToString().Trim();
				// ds and dt feed Update_hddt later as @tinh_trang_hddt (for st 2 and 9) and
				// @Sl_in. Case 9 resets ds to st after a successful cancel.
				int ds = st;
				int dt = 1;
				// tinh_trang_hddt_old holds the current e-invoice state and status_old the voucher
				// status. Both are used to restore the rows when the provider rejects the invoice.
				int tinh_trang_hddt_old = Convert.ToInt32(InvData2.TablePH.Rows[0]["tinh_trang_hddt"].ToString().Trim());
				int status_old = Convert.ToInt32(InvData2.TablePH.Rows[0]["status"].ToString().Trim());
				// The partner-specific DataSet returned here replaces InvData2.data. The option
				// check and every provider call below read this version.
				InvData2.data = GetDataFromPartner(EInfo.Partner, st, InvData2.data);
				// Only an ISSUE run with at least one option row whose first value is blank is
				// stopped. An empty option table passes this check.
				if (Type_HD.Equals("ISSUE") && 
					InvData2.data.Tables["option"].Rows.Count > 0 &&
					string.IsNullOrEmpty(InvData2.data.Tables["option"].Rows[0]["value"].ToString().Trim()))
				{
					Unlock_Released(getTagHDDT);
					Msg.Show(46952, "Khai báo loại hóa đơn trên portal không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					chekacc = false;
					_is_error = true;
					return;
				}
				switch (st)
				{
				// M_IMPORT_HDDT selects the provider call. Case 0 goes through EIImportAndPublish
				// with pattern, serial and the certificate, and case 1 goes through EIImportInv.
				case 2:
					switch (M_IMPORT_HDDT)
					{
					case 0:
					{
						// The vouchers are marked with state 1 and their old status before the
						// call. Each failure branch below then writes a state back with the same
						// status_old.
						updateCho2(InvData2.TablePH, 1, status_old);
						try
						{
							int newstatus = 0;
							// The token flag here is true whenever M_SD_TOKEN is anything but "0".
							// The EIImportInv branch below is stricter and needs exactly "1".
							dataSet = EInvoice.EIImportAndPublish(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, chung_thuc, InvData2.data, newstatus, statusCode, !M_SD_TOKEN.Equals("0"), EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, Type_HD);
						}
						catch (Exception ex)
						{
							Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
							// A thrown exception always restores the vouchers with state 1,
							// whatever errCodeNotInList holds.
							tinh_trang_hddt_old = 1;
							updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
							chekacc = false;
							Unlock_Released(getTagHDDT);
							_is_error = true;
							return;
						}
						// Table 0 of the response is the error table: column 0 holds the code and
						// column 1 the message. Any row in it means the call was rejected, and
						// Table 1 holds the per-invoice results only on success.
						if (dataSet.Tables[0].Rows.Count > 0)
						{
							Msg.Show(dataSet.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
							string errCode = dataSet.Tables[0].Rows[0][0].ToString().Trim();
							// A code found in errCodeNotInList keeps the voucher's original
							// state in tinh_trang_hddt_old. Any other code resets it to 1.
							if (!errCodeNotInList.Any((string x) => x == errCode))
							{
								tinh_trang_hddt_old = 1;
							}
							updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
							chekacc = false;
						}
						else if (EInfo.IsPreview == 1)
						{
							updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
							chekacc = false;
						}
						else
						{
							// After the switch, dataTable is copied and its row count sets how
							// many vouchers the closing loop finalizes for st 2, 3 and 4.
							dataTable = dataSet.Tables[1];
							if (dataTable.Columns.Contains("xml_inv"))
							{
								// Only the first result row's XML is stored. It goes with the
								// first voucher's ma_ct, ma_qs and ngay_ct, and its so_ct_hddt is
								// left-padded to the so_ct column width; for example, "123" with a
								// width of 10 becomes seven spaces followed by "123".
								string hash_code = GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString());
								UpdateXML("", dataTable.Rows[0]["xml_inv"].ToString(), hash_code, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dataTable.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
							}
							// Result row i is paired with TablePH row i by position, so the
							// provider has to return results in voucher order. The table name
							// comes from each voucher's m_phdbf and is pasted into the SQL text,
							// while the values go in as parameters.
							for (int i = 0; i < dataTable.Rows.Count; i++)
							{
								if (dataTable.Columns.Contains("ma_hddt"))
								{
									string updateSql = $"update {InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
									SqlCommand updateCommand = new SqlCommand(updateSql);
									updateCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dataTable.Rows[i]["ma_hddt"].ToString().Trim();
									updateCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
									Sql.ExcuteNonQuery(updateCommand);
								}
								// Every voucher's log entry gets the hash of the first result
								// row's XML, not a per-row hash.
								UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString()));
							}
							chekacc = true;
						}
						break;
					}
					case 1:
					{
						// The service account is passed twice, once as the service credentials and
						// once as the user credentials, instead of EInfo.username and
						// EInfo.password.
						string userName = string.Empty;
						string password = string.Empty;
						userName = EInfo.serviceUser;
						password = EInfo.servicePass;
						try
						{
							dataSet = EInvoice.EIImportInv(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.serviceUser, EInfo.servicePass, userName, password, InvData2.data, statusCode, M_SD_TOKEN.Equals("1"), Type_HD);
						}
						catch (Exception ex)
						{
							Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
							tinh_trang_hddt_old = 1;
							updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
							chekacc = false;
							Unlock_Released(getTagHDDT);
							_is_error = true;
							return;
						}
						// Any failure while reading the error row or restoring the vouchers is
						// swallowed here with chekacc false. The final else still raises
						// _is_error.
						if (dataSet.Tables[0].Rows.Count > 0)
						{
							try
							{
								Msg.Show(dataSet.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
								string errCode = dataSet.Tables[0].Rows[0][0].ToString().Trim();
								if (!errCodeNotInList.Any((string x) => x == errCode))
								{
									tinh_trang_hddt_old = 1;
								}
								updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
								chekacc = false;
							}
							catch
							{
								chekacc = false;
							}
						}
						else
						{
							dataTable = dataSet.Tables[1];
							if (dataTable.Columns.Contains("xml_inv"))
							{
								string hash_code = GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString());
								UpdateXML("", dataTable.Rows[0]["xml_inv"].ToString(), hash_code, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dataTable.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
							}
							for (int i = 0; i < dataTable.Rows.Count; i++)
							{
								// In this branch the log is written before the ma_hddt update, the
								// reverse of the publish branch above.
								UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString()));
								if (dataTable.Columns.Contains("ma_hddt"))
								{
									// In the import path, each pass updates voucher i with
									// row i's ma_hddt.
									string updateSql = $"update {InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
									SqlCommand updateCommand = new SqlCommand(updateSql);
									updateCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dataTable.Rows[i]["ma_hddt"].ToString().Trim();
									updateCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
									Sql.ExcuteNonQuery(updateCommand);
								}
							}
							chekacc = true;
						}
						break;
					}
					}
					break;
				// Unlike st 2, no updateCho2 runs before or after this call, so a rejected
				// adjustment leaves the voucher state as it was.
				case 3:
					try
					{
						// Partner 4 outside preview gets an empty originalInvoice option plus an
						// adjustmentType chosen from VoucherCode. For example, HD3 gives "1" and
						// HDR gives "2". HD7 or PX7 gives "2" when is_dc_tang is "1", otherwise
						// "1" when is_dc_giam is "1", and otherwise "3". Any other code adds no
						// adjustmentType.
						if (EInfo.Partner == 4 && EInfo.IsPreview != 1)
						{
							InvData2.TableOption.Rows.Add("originalInvoice", "");
							switch (VoucherCode)
							{
							case "HD3":
							case "HD4":
							case "PNF":
							case "HD5":
								InvData2.TableOption.Rows.Add("adjustmentType", "1");
								break;
							case "HD8":
							case "HDR":
								InvData2.TableOption.Rows.Add("adjustmentType", "2");
								break;
							case "HD7":
							case "PX7":
								if (InvData2.TablePH.Columns.Contains("is_dc_tang") && InvData2.TablePH.Columns.Contains("is_dc_giam"))
								{
									if (InvData2.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
									{
										InvData2.TableOption.Rows.Add("adjustmentType", "2");
									}
									else if (InvData2.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
									{
										InvData2.TableOption.Rows.Add("adjustmentType", "1");
									}
									else
									{
										InvData2.TableOption.Rows.Add("adjustmentType", "3");
									}
								}
								else
								{
									InvData2.TableOption.Rows.Add("adjustmentType", "3");
								}
								break;
							}
						}
						dataSet = EInvoice.EIAdjustment(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, "", chung_thuc, InvData2.data, 0, statusCode, !M_SD_TOKEN.Equals("0"), EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, "", true);
					}
					catch (Exception ex)
					{
						Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
						chekacc = false;
						Unlock_Released(getTagHDDT);
						_is_error = true;
						return;
					}
					// A rejected adjustment releases the lock and returns at once, without
					// restoring any voucher state.
					if (dataSet.Tables[0].Rows.Count > 0)
					{
						Unlock_Released(getTagHDDT);
						Msg.Show(dataSet.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						chekacc = false;
						_is_error = true;
						return;
					}
					if (EInfo.IsPreview == 1)
					{
						chekacc = false;
						_is_error = true;
						return;
					}
					dataTable = dataSet.Tables[1];
					if (dataTable.Columns.Contains("xml_inv"))
					{
						string hash_code = GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString());
						UpdateXML("", dataTable.Rows[0]["xml_inv"].ToString(), hash_code, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dataTable.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
					}
					// Result row i is paired with voucher row i. The mau, seri and so values are
					// overwritten on each pass.
					for (int i = 0; i < dataTable.Rows.Count; i++)
					{
						mauHD_HDDT = dataTable.Rows[i]["mau_hddt"].ToString().Trim();
						seriHD_HDDT = dataTable.Rows[i]["so_seri_hddt"].ToString().Trim();
						soHD_HDDT = dataTable.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"));
						stt_rec = InvData2.TablePH.DefaultView[i]["stt_rec"].ToString().Trim();
						ds = st;
						dt = 1;
						if (dataTable.Columns.Contains("ma_hddt"))
						{
							string updateSql = $"update {InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
							SqlCommand updateCommand = new SqlCommand(updateSql);
							updateCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dataTable.Rows[i]["ma_hddt"].ToString().Trim();
							updateCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
							Sql.ExcuteNonQuery(updateCommand);
						}
						UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString()));
					}
					chekacc = true;
					break;
				case 4:
				{
					// isTT 1 is passed to EIReplace as its status argument, and value is cleared
					// before being passed on.
					int isTT = 1;
					value = string.Empty;
					DataTable ReplaceInfo_OLD = new DataTable();
					// RecList is the comma-joined list of distinct stt_rec values from tagged
					// DsTrans rows, for example "A,B". The old-invoice rows it returns are also
					// kept in VoucherTable for the follow-up update in the closing loop.
					SqlCommand cmdOldInfo = new SqlCommand("GetHdInforTT @RecList");
					cmdOldInfo.Parameters.Add("@RecList", SqlDbType.VarChar).Value = string.Join(",", DsTrans.Tables[0].DefaultView.Cast<DataRowView>().Where((DataRowView x) => DalnoLio.Sys.Data.ToBool(x["tag"])).Select((DataRowView x) => x["stt_rec"].ToString().Trim()).Distinct().ToArray());
					ReplaceInfo_OLD = Sql.ExcuteReader(cmdOldInfo).Tables[0];
					VoucherTable = ReplaceInfo_OLD;
					// If any invoice being replaced has CheckPhanBo equal to 1, the whole batch
					// stops before the provider is called.
					foreach (DataRowView oldRow in ReplaceInfo_OLD.DefaultView)
					{
						if (CheckPhanBo(oldRow["stt_rec0"].ToString().Trim()) == 1)
						{
							Unlock_Released(getTagHDDT);
							Msg.Show(1124, "Không thể thay thế, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
							chekacc = false;
							_is_error = true;
							return;
						}
					}
					// Each master row is matched to the old invoice whose stt_rec1 equals its
					// stt_rec, and the first match fills the *00 fields. In a custom format string
					// "/" is the culture's date separator, so Replace turns output such as
					// dd-MM-yyyy back into dd/MM/yyyy.
					for (int i = 0; i < InvData2.data.Tables["Master"].Rows.Count; i++)
					{
						DataRow[] oldRows = (from x in ReplaceInfo_OLD.Rows.Cast<DataRow>()
							where x["stt_rec1"].ToString().Trim() == InvData2.data.Tables["Master"].Rows[i]["stt_rec"].ToString().Trim()
							select x).ToArray();
						if (oldRows.Length != 0)
						{
							InvData2.data.Tables["Master"].Rows[i]["so_seri_hddt00"] = oldRows[0]["so_seri_hddt"].ToString().Trim();
							InvData2.data.Tables["Master"].Rows[i]["mau_hddt00"] = oldRows[0]["mau_hddt"].ToString().Trim();
							InvData2.data.Tables["Master"].Rows[i]["so_ct_hddt00"] = oldRows[0]["so_ct_hddt"].ToString().Trim();
							InvData2.data.Tables["Master"].Rows[i]["ngay_hddt00"] = DateTime.Parse(oldRows[0]["ngay_ct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
						}
					}
					// For partner 4 a replacement always sends adjustmentType "4", whatever the
					// voucher code.
					if (EInfo.Partner == 4)
					{
						InvData2.TableOption.Rows.Add("originalInvoice", "");
						InvData2.TableOption.Rows.Add("adjustmentType", "4");
					}
					chekacc = false;
					try
					{
						dataSet = EInvoice.EIReplace(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, "", chung_thuc, InvData2.data, isTT, statusCode, !M_SD_TOKEN.Equals("0"), EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, value, "", Type_HD, true);
					}
					catch (Exception ex)
					{
						Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
						chekacc = false;
						Unlock_Released(getTagHDDT);
						_is_error = true;
						return;
					}
					// The lock is released before the vouchers are restored. The return skips the
					// closing loop, so no Update_hddt runs for a rejected replacement.
					if (dataSet.Tables[0].Rows.Count > 0)
					{
						Unlock_Released(getTagHDDT);
						Msg.Show(dataSet.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
						string errCode = string.Empty;
						// Only partner 4 can reset the state to 1 after a rejected replacement.
						// Other partners restore tinh_trang_hddt_old unchanged.
						if (EInfo.Partner.Equals(4))
						{
							errCode = dataSet.Tables[0].Rows[0][0].ToString().Trim();
							if (!errCodeNotInList.Any((string x) => x == errCode))
							{
								tinh_trang_hddt_old = 1;
							}
						}
						updateCho2(InvData2.TablePH, tinh_trang_hddt_old, status_old);
						chekacc = false;
						_is_error = true;
						return;
					}
					if (EInfo.IsPreview == 1)
					{
						chekacc = false;
						_is_error = true;
						return;
					}
					dataTable = dataSet.Tables[1];
					if (dataTable.Columns.Contains("xml_inv"))
					{
						UpdateXML("", dataTable.Rows[0]["xml_inv"].ToString(), GetHashFromString(dataTable.Rows[0]["xml_inv"].ToString()), InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dataTable.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
					}
					for (int i = 0; i < dataTable.Rows.Count; i++)
					{
						if (dataTable.Columns.Contains("ma_hddt"))
						{
							string updateSql = $"update {InvData2.TablePH.Rows[0]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
							SqlCommand updateCommand = new SqlCommand(updateSql);
							updateCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dataTable.Rows[0]["ma_hddt"].ToString().Trim();
							updateCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[0]["stt_rec"].ToString().Trim();
							Sql.ExcuteNonQuery(updateCommand);
						}
					}
					chekacc = true;
					// After a successful replacement, each old invoice gets status 3 and is
					// re-posted. When TablePH has isdelete_voucher, this only happens to old
					// invoices whose replacing voucher (matched on stt_rec1) has that flag set.
					// Without the column, every old invoice is updated.
					foreach (DataRowView oldRow in ReplaceInfo_OLD.DefaultView)
					{
						if (InvData2.TablePH.Columns.Contains("isdelete_voucher"))
						{
							if (InvData2.TablePH.Rows.Cast<DataRow>().Any((DataRow x) => x["stt_rec"].ToString().Trim() == oldRow["stt_rec1"].ToString().Trim() && DalnoLio.Sys.Data.ToBool(x["isdelete_voucher"])))
							{
								sqlCommand = new SqlCommand("UPDATE  " + oldRow["m_phdbf"].ToString().Trim() + " set [status] = 3 WHERE stt_rec = @stt_rec");
								sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = oldRow["stt_rec0"].ToString().Trim();
								Sql.ExcuteNonQuery(sqlCommand);
								Post(0, oldRow["ma_ct"].ToString().Trim(), oldRow["stt_rec0"].ToString().Trim());
							}
						}
						else
						{
							sqlCommand = new SqlCommand("UPDATE  " + oldRow["m_phdbf"].ToString().Trim() + " set [status] = 3 WHERE stt_rec = @stt_rec");
							sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = oldRow["stt_rec0"].ToString().Trim();
							Sql.ExcuteNonQuery(sqlCommand);
							Post(0, oldRow["ma_ct"].ToString().Trim(), oldRow["stt_rec0"].ToString().Trim());
						}
					}
					break;
				}
				case 9:
				{
					bool qsInvalid = false;
					isHuyHDDT = true;
					// When the book passes CheckND51, it is validated against the earliest voucher
					// date first. If CheckQS returns neither 1 nor 2 and the dates differ, the
					// latest date is checked as well. The yyyyMMdd strings are fixed-width, so Min
					// and Max on them follow calendar order.
					if (CheckND51(InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim()) && InvData2.TablePH.Rows[0]["ma_qs"].ToString() != null && InvData2.TablePH.Rows[0]["ngay_ct"].ToString() != null)
					{
						string pMin = InvData2.TablePH.Rows.Cast<DataRow>().Min((DataRow x) => DateTime.Parse(x["ngay_ct"].ToString()).ToString("yyyyMMdd"));
						int qsCheck = CheckQS(InvData2.TablePH.Rows[0]["ma_qs"].ToString(), pMin, Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString()));
						if (qsCheck != 1 && qsCheck != 2)
						{
							string pMax = InvData2.TablePH.Rows.Cast<DataRow>().Max((DataRow x) => DateTime.Parse(x["ngay_ct"].ToString()).ToString("yyyyMMdd"));
							if (pMin != pMax)
							{
								qsCheck = CheckQS(InvData2.TablePH.Rows[0]["ma_qs"].ToString(), pMax, Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString()));
							}
						}
						if (qsCheck == 1)
						{
							Msg.Show(460, "Ngày bắt đầu sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
							qsInvalid = true;
						}
						else if (qsCheck == 2)
						{
							Msg.Show(465, "Quyền sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
							qsInvalid = true;
						}
					}
					// An invalid book only breaks out of the switch. chekacc false then sends
					// control to the final else, which raises _is_error, with no restore or unlock
					// needed because nothing has been changed yet.
					if (qsInvalid)
					{
						chekacc = false;
						break;
					}
					// This snapshot of stt_rec, m_phdbf, tinh_trang_hddt and status is taken
					// before any local change. Every updateCho3 call below uses it to put the
					// vouchers back.
					List<object[]> tagSttRecList = InvData2.TablePH.Rows.Cast<DataRow>().Select((DataRow x) => new object[4] { x["stt_rec"], x["m_phdbf"], x["tinh_trang_hddt"], x["status"] }).ToList();
					bool enableScreen = true;
					try
					{
						bool isHD_HY = false;
						if (InvData2.TablePH.Columns.Contains("isdelete_voucher"))
						{
							isHD_HY = true;
						}
						// Each voucher is moved to state 8 and re-posted. The new status is 3
						// unless the isdelete_voucher column exists and is false for that row; in
						// that case the current status is kept, and int.TryParse yields 0 if it
						// can't parse it.
						foreach (DataRow row in InvData2.TablePH.Rows)
						{
							int newstatus = 3;
							if (isHD_HY && !(bool)row["isdelete_voucher"])
							{
								int.TryParse(row["status"].ToString().Trim(), out newstatus);
							}
							updateCho(row["stt_rec"].ToString().Trim(), row["m_phdbf"].ToString().Trim(), 8, newstatus);
							Post(0, row["ma_ct"].ToString().Trim(), row["stt_rec"].ToString().Trim());
							chekacc = true;
							if (isHD_HY)
							{
								string isdelete_voucher = "0";
								if ((bool)row["isdelete_voucher"])
								{
									isdelete_voucher = "1";
								}
								InsertDelVoucher(row["stt_rec"].ToString().Trim(), isdelete_voucher);
							}
						}
					}
					catch (Exception ex)
					{
						chekacc = false;
						updateCho3(tagSttRecList);
						Unlock_Released(getTagHDDT);
						ErrorLog.CatchMessage(ex);
					}
					// UpdateDestroyInfoHL is called with true before the provider call. Both the
					// exception path and the rejection path undo it with false.
					if (chekacc)
					{
						UpdateDestroyInfoHL(InvData2.TablePH, true);
					}
					if (chekacc)
					{
						string isReplaceNhap = string.Empty;
						try
						{
							dataSet = EInvoice.EIDestroy(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, InvData2.data, 9, !M_SD_TOKEN.Equals("0"), EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, "", Type_HD, chung_thuc);
						}
						catch (Exception ex)
						{
							Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
							chekacc = false;
							updateCho3(tagSttRecList);
							foreach (DataRow row in InvData2.TablePH.Rows) Post(0, row["ma_ct"].ToString().Trim(), row["stt_rec"].ToString().Trim());
							Unlock_Released(getTagHDDT);
							UpdateDestroyInfoHL(InvData2.TablePH, false);
							_is_error = true;
							return;
						}
						// For partner 4 with a code not in errCodeNotInList, updateCho3 gets 8, so
						// the vouchers keep state 8. Otherwise the snapshot values are restored.
						// The break leads to the final else, which raises _is_error again.
						if (dataSet.Tables[0].Rows.Count > 0)
						{
							Msg.Show(dataSet.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
							string errCode = string.Empty;
							bool toState8 = false;
							if (EInfo.Partner.Equals(4))
							{
								errCode = dataSet.Tables[0].Rows[0][0].ToString().Trim();
								if (!errCodeNotInList.Any((string x) => x == errCode))
								{
									tinh_trang_hddt_old = 8;
									toState8 = true;
								}
							}
							if (toState8)
							{
								updateCho3(tagSttRecList, tinh_trang_hddt_old);
							}
							else
							{
								updateCho3(tagSttRecList);
							}
							foreach (DataRow row in InvData2.TablePH.Rows) Post(0, row["ma_ct"].ToString().Trim(), row["stt_rec"].ToString().Trim());
							chekacc = false;
							UpdateDestroyInfoHL(InvData2.TablePH, false);
							_is_error = true;
							break;
						}
						// Each XML row returned by the cancel call is stored with its own key,
						// unlike the other cases, which pass an empty key.
						if (dataSet.Tables[1].Columns.Contains("xml_inv"))
						{
							foreach (DataRow xmlRow in dataSet.Tables[1].Rows)
							{
								// The cancel response can carry one XML per invoice, keyed by
								// xmlRow["key"]. Each one is stored against the first voucher's
								// code, book and date.
								UpdateXML(xmlRow["key"].ToString(), xmlRow["xml_inv"].ToString(), GetHashFromString(xmlRow["xml_inv"].ToString()), InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), xmlRow["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
							}
						}
						chekacc = true;
						ds = st;
					}
					else
					{
						chekacc = false;
					}
					break;
				}
				}
				// For st 9, dataTable is still the empty table created at the start, so the loop
				// counts TablePH rows and reads the invoice fields from TablePH instead of from
				// the provider result.
				if (chekacc)
				{
					DataTable resultTable = dataTable.Copy();
					int rowCount = resultTable.Rows.Count;
					if (st == 9)
					{
						rowCount = InvData2.TablePH.Rows.Count;
					}
					isSuccess = true;
					List<string> UpdatedMactList = new List<string>();
					for (int i = 0; i < rowCount; i++)
					{
						string mauHD;
						string seriHD;
						string soHD;
						string ngayHD;
						if (st == 9)
						{
							mauHD = InvData2.TablePH.Rows[i]["mau_hd"].ToString().Trim();
							seriHD = InvData2.TablePH.Rows[i]["so_seri_hddt"].ToString().Trim();
							soHD = InvData2.TablePH.Rows[i]["so_ct_hddt"].ToString().Trim();
							ngayHD = InvData2.TablePH.Rows[i]["ngay_hddt"].ToString().Trim();
						}
						else
						{
							mauHD = resultTable.Rows[i]["mau_hddt"].ToString().Trim();
							seriHD = resultTable.Rows[i]["so_seri_hddt"].ToString().Trim();
							soHD = resultTable.Rows[i]["so_ct_hddt"].ToString().Trim();
							ngayHD = resultTable.Rows[i]["ngay_hddt"].ToString().Trim();
						}
						// Update_hddt runs once per voucher. @tinh_trang_hddt is 2 for st 3 and 4
						// and ds otherwise, so st 2 writes 2 and st 9 writes 9. @isUpdate_dmqs is
						// added only for partner 7, and @drd_hddt only when TablePH has that
						// column.
						sqlCommand = new SqlCommand
						{
							CommandText = "Update_hddt",
							CommandType = CommandType.StoredProcedure
						};
						// The shared VoucherCode field is overwritten with each voucher's ma_ct,
						// and the follow-up cases below read it.
						VoucherCode = InvData2.TablePH.Rows[i]["ma_ct"].ToString().Trim();
						sqlCommand.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
						sqlCommand.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = mauHD;
						sqlCommand.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = seriHD;
						sqlCommand.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = soHD.PadLeft(SysObj.GetDatabaseFieldLength("so_ct"));
						sqlCommand.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
						sqlCommand.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value = M_DATE_PH_HDDT.ToString("yyyyMMdd");
						sqlCommand.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
						sqlCommand.Parameters.Add("@Sl_in", SqlDbType.Int).Value = dt;
						sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
						sqlCommand.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int).Value = ((st == 3 || st == 4) ? 2 : ds);
						sqlCommand.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EInfo.Partner;
						if (EInfo.Partner == 7)
						{
							sqlCommand.Parameters.Add("@isUpdate_dmqs", SqlDbType.Int).Value = 0;
						}
						sqlCommand.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = ngayHD;
						sqlCommand.Parameters.Add("@isNotSuccess", SqlDbType.Bit).Value = false;
						if (InvData2.TablePH.Columns.Contains("drd_hddt"))
						{
							sqlCommand.Parameters.Add("@drd_hddt", SqlDbType.Bit).Value = InvData2.TablePH.Rows[i]["drd_hddt"].ToString().Trim() == "1";
						}
						Sql.ExcuteNonQuery(sqlCommand);
						switch (st)
						{
						case 3:
						{
							// _rec_list is built with ToArray before VoucherCode is added to
							// UpdatedMactList, so the first voucher of each code still gets its
							// list. Later vouchers of the same code get an empty list, which means
							// each code's adjusted invoices are updated once per call.
							RecordFilter recordFilter = new RecordFilter
							{
								_rec_list = (from y in DieuChinhInfo.Rows.Cast<DataRow>()
									where y["ma_ct_hd"].ToString().Trim() == VoucherCode && !UpdatedMactList.Contains(VoucherCode)
									select y["stt_rec_dc"].ToString()).ToArray()
							};
							IEnumerable<string[]> phGroups = from x in VoucherTable.Rows.Cast<DataRow>().Where(recordFilter.ContainsRecord).GroupBy((DataRow x) => x["m_phdbf"].ToString())
								select new string[2]
								{
									x.Key,
									string.Join(",", x.Select((DataRow y) => y["stt_rec"].ToString()).Distinct().ToArray())
								};
							string updateSql = "";
							List<string> recLists = new List<string>();
							if (!UpdatedMactList.Contains(VoucherCode))
							{
								UpdatedMactList.Add(VoucherCode);
							}
							// One batch is built: each group appends an UPDATE bound to its own
							// @rec_list0, @rec_list1 and so on, which dbo.Split turns back into
							// rows. The command is rebuilt with every parameter so far on each
							// pass. The table is the group's m_phdbf for HD7 and PX7, PH81 for
							// HD3, HD8 and PNF, and PH21 for every other code.
							foreach (string[] phGroup in phGroups)
							{
								phDieuChinh = phGroup[0].ToString().Trim();
								sttDieuChinh = phGroup[1].ToString().Trim();
								if (!string.IsNullOrEmpty(sttDieuChinh))
								{
									string recParam = "@rec_list" + recLists.Count;
									recLists.Add(sttDieuChinh);
									switch (VoucherCode)
									{
									case "HD7":
									case "PX7":
										updateSql = updateSql + "UPDATE  " + phDieuChinh + " set tinh_trang_hddt = LTRIM(STR(" + ds + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID + ") WHERE stt_rec IN(SELECT items FROM dbo.Split(" + recParam + ", ','));";
										break;
									case "HD3":
									case "HD8":
									case "PNF":
										updateSql = updateSql + "UPDATE  PH81 set tinh_trang_hddt = LTRIM(STR(" + ds + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID + ") WHERE stt_rec IN(SELECT items FROM dbo.Split(" + recParam + ", ','));";
										break;
									case "HD4":
									case "HD5":
									case "HDR":
										updateSql = updateSql + "UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + ds + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID + ") WHERE stt_rec IN(SELECT items FROM dbo.Split(" + recParam + ", ','));";
										break;
									default:
										updateSql = updateSql + "UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + ds + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID + ") WHERE stt_rec IN(SELECT items FROM dbo.Split(" + recParam + ", ','));";
										break;
									}
									sqlCommand = new SqlCommand(updateSql);
									for (int k = 0; k < recLists.Count; k++)
									{
										sqlCommand.Parameters.Add("@rec_list" + k, SqlDbType.VarChar).Value = recLists[k];
									}
								}
							}
							Sql.ExcuteNonQuery(sqlCommand);
							break;
						}
						case 4:
						{
							// ToArray runs the filter before VoucherCode is added to
							// UpdatedMactList, so only the first voucher of each code collects the
							// old invoices' stt_rec0 lists, grouped by their table.
							string[][] phGroups = (from x in VoucherTable.Rows.Cast<DataRow>().Where((DataRow x) => x["ma_ct_hd"].ToString().Trim() == VoucherCode && !UpdatedMactList.Contains(VoucherCode)).GroupBy((DataRow x) => x["m_phdbf"].ToString())
								select new string[2]
								{
									x.Key,
									string.Join(",", x.Select((DataRow y) => y["stt_rec0"].ToString()).Distinct().ToArray())
								}).ToArray();
							string updateSql = "";
							List<string> recLists = new List<string>();
							if (!UpdatedMactList.Contains(VoucherCode))
							{
								UpdatedMactList.Add(VoucherCode);
							}
							foreach (string[] phGroup in phGroups)
							{
								updateSql = updateSql + "UPDATE  " + phGroup[0] + " set tinh_trang_hddt = LTRIM(STR(" + ds + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID + ") WHERE stt_rec IN(SELECT items FROM dbo.Split(@rec_list" + recLists.Count + ", ','));";
								recLists.Add(phGroup[1]);
							}
							sqlCommand = new SqlCommand(updateSql);
							for (int k = 0; k < recLists.Count; k++)
							{
								sqlCommand.Parameters.Add("@rec_list" + k, SqlDbType.VarChar).Value = recLists[k];
							}
							// The batch is executed only when at least one group was found. A
							// repeated voucher code produces no statements.
							if (recLists.Count > 0)
							{
								Sql.ExcuteNonQuery(sqlCommand);
							}
							break;
						}
						// For partner 4, Update_hdb gets the cancelled voucher's reference
						// invoice. HD7 and PX7 take it from stt_rec_dc and ma_ct_dc and look up
						// its table through GetHdInfor. HD3, HD8 and PNF take the first detail
						// row's stt_rec_hdb with HDA and ph81, and HD4, HD5 and HDR take it with
						// HD1 and ph21. Any other code passes empty strings.
						case 9:
							if (EInfo.Partner == 4)
							{
								string refID = "";
								string refType = "";
								string tableMaster = "";
								switch (VoucherCode)
								{
								case "HD7":
								case "PX7":
									refID = InvData2.TablePH.Rows[i]["stt_rec_dc"].ToString().Trim();
									refType = InvData2.TablePH.Rows[i]["ma_ct_dc"].ToString().Trim();
									VoucherTable = new DataTable();
									{
										SqlCommand cmdInfo = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
										cmdInfo.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = refType;
										cmdInfo.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = refID;
										DataSet dsInfo = Sql.ExcuteReader(cmdInfo);
										if (dsInfo.Tables[0].Rows.Count > 0)
										{
											tableMaster = dsInfo.Tables[0].Rows[0]["ph"].ToString();
										}
										break;
									}
								case "HD3":
								case "HD8":
								case "PNF":
									refID = InvData2.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
									refType = "HDA";
									tableMaster = "ph81";
									break;
								case "HD4":
								case "HD5":
								case "HDR":
									refID = InvData2.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
									refType = "HD1";
									tableMaster = "ph21";
									break;
								}
								Update_hdb(refID, refType, tableMaster);
							}
							break;
						}
						// For the non-cancel runs, Post2 gets the provider's invoice number,
						// left-padded to the so_ct width like everywhere else.
						if (st != 9)
						{
							Post2(resultTable.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct")), InvData2.TablePH.Rows[i]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim());
						}
					}
				}
				else
				{
					_is_error = true;
				}
			}
			catch (Exception ex)
			{
				chekacc = false;
				_is_error = true;
				Unlock_Released(getTagHDDT);
				ErrorLog.CatchMessage(ex);
			}
		}
	}
}

/*
 * Sends electronic-invoice operations (issue, adjust, replace, cancel, pre-import, download,
 * status lookup and customer update) to one of several provider integrations, chosen by an integer
 * partner code. Each public method first builds a result DataSet with InvoiceFunc.DataResStruct,
 * where Tables[0] collects error rows (error_code, mess_text) and Tables[1] collects key/xml_inv
 * rows. It then decrypts the passwords it was given through CheckPass and returns early if that
 * step added an error row. Next, it generates the invoice XML where the partner needs it, switches
 * on the partner code to call the matching provider class, and turns any exception into an error
 * row with code -10, or into the message text for methods that return a string. The static Type_HD
 * field and the static credential properties of the partner 2 and partner 6 classes are shared
 * state written just before provider calls, so a provider sees whatever the most recent call
 * wrote.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace EvleRia
{
    /// <summary>
    /// All operations are static and get every credential and endpoint as parameters; the only
    /// state kept between calls is the static Type_HD field and the static properties this class
    /// writes on other classes.
    /// </summary>
    public class EInvoice
    {

        #region Update Customer
        /// <summary>
        /// Sends customer data to the provider for partner codes 1 (without token), 3 and 4. For
        /// partner 1 with a token, and for partners 2 and 5, it records success without any
        /// provider call. Success is a Tables[1] row with key 0 and xml_inv "OK", and failure is
        /// one or more Tables[0] rows. Partner 4, partner 6 and unknown codes can return the
        /// structure with no rows at all, so callers must treat "no error row" and "an OK row" as
        /// separate outcomes.
        /// </summary>
        public static DataSet EIUpdateCustomer(int Partner, string proxyServer, string url1, string url2, string url3, string Account, string ACpass, string username, string pass, DataSet data, int convertType, string language, bool IsToken, string urlFastService, string CustomerID, string networkKey)
        {
            DataSet _dsResult = new DataSet();
            // The code below indexes both Tables[0] and Tables[1], so the structure from
            // DataResStruct must supply both tables before anything else runs.
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);
            string result = string.Empty;

            // Partner code 4 skips CheckPass, so its passwords reach the provider exactly as
            // passed in. Every other code has ACpass and pass replaced, through ref, by their
            // decrypted form.
            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }
            // A CheckPass failure leaves an error row in Tables[0]. Returning here keeps the
            // provider from being called with a password that could not be decrypted.
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // With a token, partner 1 makes no server-side customer call, and success
                        // is written directly.
                        if (IsToken)
                        {
                            DataRow drxml = _dsResult.Tables[1].NewRow();
                            drxml["key"] = 0;
                            drxml["xml_inv"] = "OK";
                            _dsResult.Tables[1].Rows.Add(drxml);
                        }
                        else
                        {
                            string result_hsm = string.Empty;
                            try
                            {
                                // An exception here is recorded as an error row, and execution
                                // then continues to the reply check below with result_hsm still
                                // empty.
                                result_hsm = VNPT_HSM_TT78.UpdateCustomer(url1, username, pass, data);
                            }
                            catch (Exception ex)
                            {
                                DataRow dr = _dsResult.Tables[0].NewRow();
                                dr["error_code"] = -10;
                                dr["mess_text"] = ex.Message;
                                _dsResult.Tables[0].Rows.Add(dr);
                            }

                            // Success is any reply whose first colon-separated field is OK in any
                            // letter case, for example "ok:done". Any other reply is an error
                            // whose message is the third field, so a reply "E:12:bad data" gives
                            // the message "bad data".
                            if (result_hsm.Split(':')[0].ToUpper().Equals("OK"))
                            {
                                DataRow drxml = _dsResult.Tables[1].NewRow();
                                drxml["key"] = 0;
                                drxml["xml_inv"] = "OK";
                                _dsResult.Tables[1].Rows.Add(drxml);
                            }
                            else
                            {
                                DataRow dr = _dsResult.Tables[0].NewRow();
                                dr["error_code"] = -10;
                                dr["mess_text"] = result_hsm.Split(':')[2];
                                _dsResult.Tables[0].Rows.Add(dr);
                            }
                        }
                        break;
                    //---------- NCC Thái Sơn            
                    case 2:
                        // Partner 2 needs no customer update call. An OK row is written so callers
                        // see the same success shape as the other partners.
                        DataRow dr_update1 = _dsResult.Tables[1].NewRow();
                        dr_update1["key"] = 0;
                        dr_update1["xml_inv"] = "OK";
                        _dsResult.Tables[1].Rows.Add(dr_update1);
                        break;
                    //---------- NCC M-Invoice           
                    case 3:
                        // Replaces the whole result DataSet with the one the provider returns, so
                        // the caller gets whatever layout that call builds.
                        _dsResult = MInvoice.UpdateCustomer(proxyServer, url1, Account, ACpass, data.Tables[0]);
                        break;
                    //---------- NCC Fast           
                    case 4:
                        // Nothing from this call is stored in _dsResult, so partner 4 returns the
                        // structure built above with no rows.
                        FInvoice.EIUpdateCustomer();
                        break;
                    //---------- NCC M-Invoice  TT78          
                    case 5:
                        // Partner 5 also records success without contacting the provider.
                        DataRow dr_update5 = _dsResult.Tables[1].NewRow();
                        dr_update5["key"] = 0;
                        dr_update5["xml_inv"] = "OK";
                        _dsResult.Tables[1].Rows.Add(dr_update5);
                        break;
                    //---------- NCC Thái Sơn  TT78         
                    case 6:
                        // Partner 6 and unknown codes leave both tables empty.
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the switch becomes an error row with code -10 and the
                // exception text. Failures inside the provider calls are therefore reported in the
                // DataSet rather than thrown; only CheckPass runs outside this try.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            #endregion

            return _dsResult;
        }
        #endregion


        #region EIImportAndPublish
        /// <summary>
        /// Creates and issues a new invoice from data, whose first row in Tables[0] describes the
        /// document and must carry stt_rec. It sets the shared Type_HD, decrypts the passwords,
        /// stores credentials for partners 2 and 6, builds the XML where the partner needs it, and
        /// calls that partner's issue method. The generated XML is handed to InvoiceFunc.GetXml
        /// together with the result before returning.
        /// </summary>
        public static DataSet EIImportAndPublish(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string _type_hd)
        {
            DataSet _dsResult = new DataSet();
            // Defaulted to "INVOICES" when _type_hd is null or empty. Because the field is static,
            // the value stays for later calls that do not set it, such as CheckDup.
            Type_HD = _type_hd;
            if (string.IsNullOrEmpty(Type_HD)) Type_HD = "INVOICES";
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);
            string xml = string.Empty;
            // Read before any try block, so an empty Tables[0] or a missing stt_rec column throws
            // to the caller instead of becoming an error row.
            string stt_rec = data.Tables[0].Rows[0]["stt_rec"].ToString();

            if (!Partner.Equals(4))
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            // Blanks the invoice number in the caller's own DataSet, which changes the input,
            // before the XML is generated from it.
            if (data.Tables[0].Columns.Contains("so_ct_hddt"))
                data.Tables[0].Rows[0]["so_ct_hddt"] = string.Empty;

            // Partners 2 and 6 get the decrypted service password and the account stored in static
            // properties of their classes before the provider call. Because those properties are
            // static, the last call to set them decides what any later call sees.
            switch (Partner)
            {
                case 2:
                    ThaiSon.Password = ACpass;
                    ThaiSon.UserName = Account;
                    break;
                case 6:
                    ThaiSon2.Password = ACpass;
                    ThaiSon2.UserName = Account;
                    break;
                default:
                    break;
            }

            #region thực thi lệnh xuống dịch vụ

            try
            {
                // No XML is built for partner 5, whose call takes the DataSet directly, or for
                // partner 1 without a token, where the empty statement after the condition leaves
                // xml empty. Every other code, unknown ones included, gets XML from
                // GenerateInvoicesXML.
                if (Partner == 5)
                {
                    // M-Invoice_TT78 :
                }
                else
                if (Partner == PartnerCode.VNPT && !IsToken);
                else xml = InvoiceFunc.GenerateInvoicesXML(Partner, data, true, type, _type_hd);

                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        if (IsToken)
                        {
                            // In preview mode the token call takes the extra url2 and url3
                            // endpoints; otherwise the shorter overload is used.
                            if (EInfo.IsPreview == 1)
                                _dsResult = VNPT.PublishInvWithToken(proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, chung_thuc, xml, stt_rec, type, convert);
                            else _dsResult = VNPT.PublishInvWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, serial, chung_thuc, xml, stt_rec, type, convert);
                        }
                        else
                        {
                            // Without a token, preview mode makes no provider call, so the result
                            // keeps only what DataResStruct and GetXml put in it.
                            if (!(EInfo.IsPreview == 1))
                            {
                                // Passes the raw DataSet rather than XML, since no XML was
                                // generated for this path.
                                _dsResult = VNPT_HSM_TT78.ImportAndPublishInv(data, proxyServer, url, Account, ACpass, username, pass, pattern, serial, stt_rec, type, convert, _type_hd);
                            }
                        }
                        break;
                    //---------- NCC Thái Sơn            
                    case 2:
                        _dsResult = ThaiSon.XuatHoaDonDienTu(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC M-Invoice           
                    case 3:
                        _dsResult = MInvoice.AddIssuingInvoices(proxyServer, url, Account, ACpass, xml, username, pass, string.Empty, pattern, serial, stt_rec);
                        break;
                    //---------- NCC Fast           
                    case 4:
                        // Partner 4 signs with the supplied certificate when a token is used and
                        // takes the non-certificate call otherwise. Neither call receives the XML
                        // built above; both work from the DataSet.
                        if (IsToken)
                            _dsResult = FInvoice.EIImportAndPublish(data, chung_thuc);
                        else _dsResult = FInvoice.EIImportAndPublishHsm(data);
                        break;
                    //---------- NCC M-Invoice  TT78          
                    case 5:
                        // Partner 5 sends the DataSet and record id; xml stays empty for it.
                        _dsResult = MInvoice_TT78.CreateInvoice(url, Account, ACpass, data, stt_rec);
                        break;
                    //---------- NCC Thái Sơn  TT78           
                    case 6:
                        _dsResult = ThaiSon2.XuatHoaDonDienTu(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 also issues from the DataSet and ignores the generated XML.
                        _dsResult = SInvoice.CreateInvoice(url, data, Account, ACpass, stt_rec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Provider exceptions become a -10 error row. Execution then still reaches GetXml
                // below.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            // Placed after the try/catch, so the XML, empty on paths that skip generation, is
            // passed along even when the provider call failed.
            InvoiceFunc.GetXml(xml, ref _dsResult);
            #endregion

            return _dsResult;
        }
        #endregion
        #region EIConvertInv
        /// <summary>
        /// Asks the provider for a converted copy of an invoice and returns a string instead of a
        /// DataSet. Only partner code 4 does any work; every other code returns an empty string.
        /// Password failures and exceptions come back as their message text, so an error and a
        /// result share the same return value.
        /// </summary>
        public static string EIConvertInv(int Partner, string proxyServer, string url1, string url2, string url3, DataSet ds, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string _type_hd)
        {
            string result = string.Empty;
            Type_HD = _type_hd;
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref userPass);
            }
            // Only the first error row's message, trimmed, is returned to the caller.
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult.Tables[0].Rows[0]["mess_text"].ToString().Trim();

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        break;
                    //---------- NCC Fast            
                    case 4:
                        // The file name and the invoice DataSet go to the partner 4 conversion,
                        // and its string result is returned unchanged.
                        result = FInvoice.EIConvertInv(ds, file_name);
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception's trimmed message is returned in place of the result.
                result = ex.Message.Trim();
            }
            #endregion

            return result;
        }
        #endregion
        #region EIAdjustment (non_hsm , hsm)
        /// <summary>
        /// Forwards with isLT false, so partner 4 uses the standard adjustment call.
        /// </summary>
        public static DataSet EIAdjustment(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey, string _type_hd)
        {
            return EIAdjustment(Partner, proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, data, type, convert, IsToken, urlFastService, CustomerID, networkKey, language, fkey, _type_hd, false);
        }
        /// <summary>
        /// Sets the shared Type_HD before forwarding. Unlike EIImportAndPublish it applies no
        /// "INVOICES" default, so an empty _type_hd is stored as given.
        /// </summary>
        public static DataSet EIAdjustment(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey, string _type_hd, bool isLT)
        {
            Type_HD = _type_hd;
            return EIAdjustment(Partner, proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, data, type, convert, IsToken,urlFastService,CustomerID,networkKey,language,fkey,isLT);
        }
        /// <summary>
        /// Forwards with isLT false without touching Type_HD, so the adjustment runs with whatever
        /// Type_HD a previous call left.
        /// </summary>
        public static DataSet EIAdjustment(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey)
        {
            return EIAdjustment(Partner, proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, data, type, convert, IsToken, urlFastService, CustomerID, networkKey, language, fkey,false);
        }
        /// <summary>
        /// Issues an adjustment to an existing invoice, identified by pattern, serial and invNo, or
        /// by fkey on the partner 1 non-token path. Steps match EIImportAndPublish: decrypt, store
        /// partner 2/6 credentials, build XML, dispatch, then GetXml. The differences are that the
        /// XML and the preview token call carry the operation value 3, and that adjustment methods
        /// are called. EIReplace follows the same steps with value 4.
        /// </summary>
        public static DataSet EIAdjustment(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey, bool isLT)
        {
            DataSet _dsResult = new DataSet();
            string xml = string.Empty;
            // Trimmed here, unlike in EIImportAndPublish. It is still read before the try, so a
            // missing row or column throws to the caller.
            string stt_rec = data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }

            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            switch (Partner)
            {
                case 2:
                    ThaiSon.Password = ACpass;
                    ThaiSon.UserName = Account;
                    break;
                case 6:
                    ThaiSon2.Password = ACpass;
                    ThaiSon2.UserName = Account;
                    break;
                default:
                    break;
            }

            #region thực thi lệnh xuống dịch vụ
            try
            {
                // Partner 4 and partner 1 without a token work from the DataSet, so no XML is
                // built for them; the semicolon is an empty statement that leaves xml empty.
                if (Partner == 4 || (!IsToken && Partner == PartnerCode.VNPT)) ;
                else xml = InvoiceFunc.GenerateInvoicesXML(Partner, data, true, type, "", 3);

                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:

                        if (IsToken)
                        {
                            // The preview variant also needs the record id of the document being
                            // adjusted, from the stt_rec_dc column, plus the operation value 3.
                            // That column must exist whenever preview mode is on with a token.
                            if (EInfo.IsPreview == 1)
                                _dsResult = VNPT.AdjustReplaceInvWithToken(proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, xml, type, convert, stt_rec, data.Tables[0].Rows[0]["stt_rec_dc"].ToString().Trim(), 3);
                            else _dsResult = VNPT.AdjustReplaceInvWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, xml, type, convert, stt_rec);
                        }
                        else
                        {
                            if (!(EInfo.IsPreview == 1))
                            {
                                // Uses url3 and fkey to find the invoice being adjusted, not
                                // invNo, and passes an empty string where the replace path passes
                                // _type_hd.
                                _dsResult = VNPT_HSM_TT78.AdjustInvoiceAction(data, proxyServer, url3, Account, ACpass, username, pass, pattern, serial, fkey, type, convert, "");
                            }
                        }
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        _dsResult = ThaiSon.DieuChinhHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        // Partner 3 uses the same update call with the same arguments for
                        // adjustments and replacements. Only the XML, built with value 3 here and
                        // 4 in EIReplace, tells them apart.
                        _dsResult = MInvoice.UpdateIssuingInvoices(proxyServer, url, Account, ACpass, xml, username, pass, string.Empty, type, pattern, serial, invNo, stt_rec);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        if (IsToken)
                        {
                            // isLT chooses the LT variant and only matters for partner 4 with a
                            // token. The non-token path ignores it.
                            if (isLT)
                                _dsResult = FInvoice.EIAdjustmentLT(data, chung_thuc);
                            else
                                _dsResult = FInvoice.EIAdjustment(data, chung_thuc);
                        }
                        else _dsResult = FInvoice.EIAdjustmentHsm(data);
                        break;
                    //---------- NCC M-Invoice TT78            
                    case 5:
                        _dsResult = MInvoice_TT78.AdjustInvoice(url, Account, ACpass, data, stt_rec);
                        break;
                    //---------- NCC Thái Sơn TT78            
                    case 6:
                        _dsResult = ThaiSon2.DieuChinhHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 sends adjustments through the same CreateInvoice call used for
                        // new invoices, passing the DataSet.
                        _dsResult = SInvoice.CreateInvoice(url, data, Account, ACpass, stt_rec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any provider exception becomes a -10 error row rather than being thrown.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            // Runs after the catch, so the XML is passed on even when the adjustment failed.
            InvoiceFunc.GetXml(xml, ref _dsResult);
            #endregion

            return _dsResult;
        }
        #endregion
        #region EIReplace (non_hsm , hsm)
        /// <summary>
        /// Forwards with isLT false, so partner 4 uses the standard replacement call.
        /// </summary>
        public static DataSet EIReplace(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey, string so_ct_tt, string _type_hd)
        {
            return EIReplace(Partner, proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, data, type, convert, IsToken, urlFastService, CustomerID, networkKey, language, fkey, so_ct_tt, _type_hd, false);
        }
        /// <summary>
        /// Issues a replacement for an existing invoice. The steps are those of the core
        /// EIAdjustment, except that Type_HD is set here, without an "INVOICES" default, and the
        /// XML and the preview token call use operation value 4. Each partner's replace method is
        /// called, and isLT again only changes the partner 4 token call.
        /// </summary>
        public static DataSet EIReplace(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, string pattern, string serial, string invNo, X509Certificate2 chung_thuc, DataSet data, int type, int convert, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language, string fkey, string so_ct_tt, string _type_hd, bool isLT)
        {
            Type_HD = _type_hd;
            DataSet _dsResult = new DataSet();
            string xml = string.Empty;
            // Read before the try block, so data must have a first row with an stt_rec column or
            // the call throws.
            string stt_rec = data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }

            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            switch (Partner)
            {
                case 2:
                    ThaiSon.Password = ACpass;
                    ThaiSon.UserName = Account;
                    break;
                case 6:
                    ThaiSon2.Password = ACpass;
                    ThaiSon2.UserName = Account;
                    break;
                default:
                    break;
            }

            #region thực thi lệnh xuống dịch vụ

            try
            {
                // As in EIAdjustment, partner 4 and the partner 1 non-token path skip XML
                // generation.
                if (Partner == 4 || (!IsToken && Partner == PartnerCode.VNPT)) ;
                else xml = InvoiceFunc.GenerateInvoicesXML(Partner, data, true, type, "", 4);

                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:

                        if (IsToken)
                        {
                            // Operation value 4 and the stt_rec_dc column feed the preview token
                            // call, matching the XML built above with the same value.
                            if (EInfo.IsPreview == 1)
                                _dsResult = VNPT.AdjustReplaceInvWithToken(proxyServer, url, url2, url3, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, xml, type, convert, stt_rec, data.Tables[0].Rows[0]["stt_rec_dc"].ToString().Trim(), 4);
                            else _dsResult = VNPT.AdjustReplaceInvWithToken(proxyServer, url, Account, ACpass, username, pass, pattern, serial, invNo, chung_thuc, xml, type, convert, stt_rec);
                        }
                        else
                        {
                            if (!(EInfo.IsPreview == 1))
                            {
                                // Unlike the adjustment path, this passes _type_hd on to the
                                // provider call and identifies the original invoice by fkey on
                                // url3.
                                _dsResult = VNPT_HSM_TT78.ReplaceInvoiceAction(data, proxyServer, url3, Account, ACpass, username, pass, pattern, serial, fkey, type, convert, _type_hd);
                            }
                        }
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        _dsResult = ThaiSon.ThayTheHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        // Same call as the adjustment path; the replacement XML built with value 4
                        // is what differs.
                        _dsResult = MInvoice.UpdateIssuingInvoices(proxyServer, url, Account, ACpass, xml, username, pass, string.Empty, type, pattern, serial, invNo, stt_rec);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        if (IsToken)
                        {
                            // The LT variant is chosen only when isLT is true and a token is used.
                            if (isLT)
                                _dsResult = FInvoice.EIReplaceLT(data, chung_thuc);
                            else
                                _dsResult = FInvoice.EIReplace(data, chung_thuc);
                        }
                        else _dsResult = FInvoice.EIReplaceHsm(data);
                        break;
                    //---------- NCC M-Invoice TT78            
                    case 5:
                        _dsResult = MInvoice_TT78.ReplaceInvoice(url, Account, ACpass, data, stt_rec);
                        break;
                    //---------- NCC Thái Sơn TT78            
                    case 6:
                        _dsResult = ThaiSon2.ThayTheHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 again uses CreateInvoice with the DataSet.
                        _dsResult = SInvoice.CreateInvoice(url, data, Account, ACpass, stt_rec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message; ;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            // The XML is passed on to GetXml whether or not the replacement succeeded.
            InvoiceFunc.GetXml(xml, ref _dsResult);
            #endregion

            return _dsResult;
        }
        #endregion
        #region EIDestroy
        /// <summary>
        /// Forwards with a null certificate. Only the partner 4 branch reads the certificate, so
        /// this overload serves every other partner.
        /// </summary>
        public static DataSet EIDestroy(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, DataSet Data, int type, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language,string fkey, string _type_hd)
        {
            return EIDestroy(Partner, proxyServer, url, url2, url3, Account, ACpass, username, pass, Data, type,IsToken,urlFastService, CustomerID, networkKey, language,fkey,_type_hd,null);
        }
        /// <summary>
        /// Cancels an issued invoice. Data's first row must carry stt_rec, and fkey identifies the
        /// invoice for partner 1 without a token and for single-invoice cancellation on partner 4.
        /// XML is built, with no operation value, only for partners that send it. GetXml is not
        /// called on this path.
        /// </summary>
        public static DataSet EIDestroy(int Partner, string proxyServer, string url, string url2, string url3, string Account, string ACpass, string username, string pass, DataSet Data,int type, bool IsToken, string urlFastService, string CustomerID, string networkKey, string language,string fkey, string _type_hd, X509Certificate2 chung_thuc)
        {
            DataSet _dsResult = new DataSet();
            // No "INVOICES" default is applied here, so the partner 4 batch branch below runs only
            // when the caller passes exactly that value.
            Type_HD = _type_hd;
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }

            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            switch (Partner)
            {
                case 2:
                    ThaiSon.Password = ACpass;
                    ThaiSon.UserName = Account;
                    break;
                case 6:
                    ThaiSon2.Password = ACpass;
                    ThaiSon2.UserName = Account;
                    break;
                default:
                    break;
            }


            string xml = string.Empty;
            // Read outside the try block, so missing rows or a missing stt_rec column throw to the
            // caller.
            string stt_rec = Data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
            #region thực thi lệnh xuống dịch vụ

            try
            {
                if (Partner == 4 || (!IsToken && Partner == PartnerCode.VNPT)) ;
                else xml = InvoiceFunc.GenerateInvoicesXML(Partner, Data, true, type, "");

                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // With a token the whole DataSet goes to the provider; without one only
                        // fkey and the url3 endpoint are used.
                        if (IsToken)
                            _dsResult = VNPT.CancelInvoiceWithToken(proxyServer, url, Account, ACpass, username, pass, Data);
                        else
                        {
                            string result = VNPT_HSM_TT78.cancelInv(url3, Account, ACpass, username, pass, fkey);
                            // Success is a reply whose first colon-separated field is "ok" in any
                            // letter case; any other reply becomes the error message.
                            if (result.Split(':')[0].Trim().ToUpper().Equals("OK"))
                            {
                                DataRow drxml = _dsResult.Tables[1].NewRow();
                                drxml["key"] = 0;
                                drxml["xml_inv"] = "OK";
                                _dsResult.Tables[1].Rows.Add(drxml);
                            }
                            else
                            {
                                DataRow dr = _dsResult.Tables[0].NewRow();
                                dr["error_code"] = -10;
                                // The whole trimmed reply becomes the message, unlike the customer
                                // update, which keeps only the third field.
                                dr["mess_text"] = result.Trim();
                                _dsResult.Tables[0].Rows.Add(dr);
                            }
                        }
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        _dsResult = ThaiSon.HuyHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        _dsResult = MInvoice.DeleteInvoices(proxyServer, url, Account, ACpass, username, pass, Data);
                        break;
                    //---------- NCC Fast            
                    case 4:
                        // A batch cancel that sends the whole DataSet happens only when Type_HD is
                        // exactly "INVOICES" and the Master table has two or more rows. With one
                        // row, or any other Type_HD, the single invoice named by fkey is
                        // cancelled. When Type_HD is "INVOICES", Data must contain a table named
                        // Master.
                        if ((Type_HD == "INVOICES") && Data.Tables["Master"].Rows.Count > 1)
                            _dsResult = FInvoice.EIDestroy(Data, chung_thuc);
                        else _dsResult = FInvoice.EIDestroy(fkey, chung_thuc);

                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        string pattern = string.Empty;
                        string serial = string.Empty;
                        string invNo = string.Empty;
                        pattern = Data.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
                        serial = Data.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
                        // Partner 5 cancels by record id alone.
                        _dsResult = MInvoice_TT78.CancelInvoice(url, Account, ACpass, stt_rec);
                        break;
                    //---------- NCC Thái Sơn TT78            
                    case 6:
                        _dsResult = ThaiSon2.HuyHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 passes both the DataSet and the record id.
                        _dsResult = SInvoice.CancelInvoice(url, Data, Account, ACpass, stt_rec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Provider exceptions become a -10 error row and are not thrown.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            #endregion

            return _dsResult;
        }
        #endregion
        #region EIImportInv
        /// <summary>
        /// Uploads invoice data to the provider before it is issued. It takes two credential pairs:
        /// Account/ACpass for the service and Account_/ACpass_, which partner 1's pattern-aware
        /// calls also receive. ACpass_ is copied into pass so that CheckPass can decrypt it
        /// alongside ACpass. Partners 3 and 5 refuse the operation, partner 4 does nothing, and
        /// partner 6 issues the invoice right away.
        /// </summary>
        public static DataSet EIImportInv(int Partner, string proxyServer, string url, string Account_, string ACpass_, string Account, string ACpass, DataSet data, int convert, bool isToken,string _type_hd)
        {
            DataSet _dsResult = new DataSet();
            string xml = string.Empty;
            string stt_rec = data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
            string pattern = string.Empty;
            string serial = string.Empty;
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);
            string result = string.Empty;
            string pass = ACpass_;
            if (!Partner.Equals(4))
            {
                bool acc = true;
                // Decryption is skipped when InvEnv.M_SD_TOKEN is "0", so in that mode both
                // passwords are handed to the providers exactly as received.
                if (InvEnv.M_SD_TOKEN.Equals("0")) acc = false;
                if (acc)
                    _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }

            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            switch (Partner)
            {
                case 2:
                    ThaiSon.Password = ACpass;
                    ThaiSon.UserName = Account;
                    break;
                case 6:
                    ThaiSon2.Password = ACpass;
                    ThaiSon2.UserName = Account;
                    break;
                default:
                    break;
            }


            #region thực thi lệnh xuống dịch vụ

            try
            {
                // XML is built for every partner before the switch, with operation value 10 and
                // the caller's isToken. Partner 6 rebuilds it below.
                xml = InvoiceFunc.GenerateInvoicesXML(Partner, data, isToken, 10, "");
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // Pattern and serial come from the mau_hddt and so_seri_hddt columns of
                        // the first row, so those columns must exist for partner 1.
                        pattern = data.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
                        serial = data.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
                        if (isToken)
                        {
                            // With a token, the InvEnv pattern flag equal to "1" selects the
                            // import that also carries pattern, serial and the second credential
                            // pair. Any other value uses the plain import with only the service
                            // credentials.
                            if (InvEnv.M_PATTERN_VNPT.Equals("1"))
                                _dsResult = VNPT.ImportInvWithPattern(proxyServer, url, Account_, pass, Account, ACpass, xml, convert, pattern, serial);
                            else _dsResult = VNPT.ImportInv(proxyServer, url, Account, ACpass, xml, convert);
                        }
                        else
                        {
                            // Without a token, the DataSet itself is sent instead of the XML built
                            // above, together with both credential pairs and _type_hd.
                            _dsResult = VNPT_HSM_TT78.ImportInvWithPattern(data, proxyServer, url, Account, ACpass, Account_, pass, pattern, serial, stt_rec, 0, convert,_type_hd);
                        }
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        _dsResult = ThaiSon.ImportThongTinHoaDon(url, Account, ACpass, xml, stt_rec);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                    // Partners 3 and 5 share this branch and refuse the import with a -10 error
                    // row, so their provider is not contacted.
                    case 5:
                        DataRow dr3 = _dsResult.Tables[0].NewRow();
                        dr3["error_code"] = -10;
                        dr3["mess_text"] = "Nhà cung cấp Minvoice không hỗ trợ import hóa đơn lên trước!"; ;
                        _dsResult.Tables[0].Rows.Add(dr3);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        // Partner 4 makes no call, so only the XML passed to GetXml can add
                        // anything to the result.
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        // Partner 6 rebuilds the XML with operation value 0 and _type_hd and
                        // issues it at once. This overwrites the earlier xml, so GetXml below
                        // receives the rebuilt version.
                        xml = InvoiceFunc.GenerateInvoicesXML(Partner, data, isToken, 0, _type_hd);
                        _dsResult = ThaiSon2.XuatHoaDonDienTu(url, Account, ACpass, xml, stt_rec);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Provider exceptions become a -10 error row.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message; ;
                _dsResult.Tables[0].Rows.Add(dr);

            }
            InvoiceFunc.GetXml(xml, ref _dsResult);
            #endregion

            return _dsResult;
        }
        #endregion
        #region EIDownloadInv
        /// <summary>
        /// Forwards with empty invoice number, pattern and serial. Only the partner 1 non-token
        /// branch and partner 7 read those values, so the other partners can use this shorter form.
        /// </summary>
        public static string EIDownloadInv(int Partner, string proxyServer, string url1, string url2, string url3, string fkey, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string convertname, string _type_hd)
        {
            return EIDownloadInv(Partner, proxyServer, url1, url2, url3, fkey, Account, ACpass, userName, userPass, file_name, ma_hd,convertname,_type_hd, "", "", "");
        }
        /// <summary>
        /// Downloads an invoice file and returns the string the provider call yields, or an error
        /// message on failure; unknown partner codes return an empty string. Partner 2 and partner
        /// 6 find the invoice by ma_hd, while the others use fkey together with the account
        /// credentials.
        /// </summary>
        public static string EIDownloadInv(int Partner, string proxyServer, string url1, string url2, string url3, string fkey, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string convertname, string _type_hd, string so_ct_hddt, string pattern, string so_seri_hddt)
        {
            string result = string.Empty;
            Type_HD = _type_hd;
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref userPass);
            }
            // A password failure is returned as the first error row's trimmed message, not as a
            // DataSet.
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult.Tables[0].Rows[0]["mess_text"].ToString().Trim();

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // InvEnv.M_SD_TOKEN equal to "0" switches partner 1 to the non-token
                        // download on url2, which names the invoice by pattern, serial and number
                        // as well as fkey. Any other value uses the token download on url3 with
                        // convertname.
                        bool acc = true;
                        if (InvEnv.M_SD_TOKEN.Equals("0")) acc = false;
                        if (acc)
                            result = VNPT.DownloadInvPDFFkeyNoPay(proxyServer, url3, fkey, Account, ACpass, file_name, convertname);
                        else
                        {
                            result = VNPT_HSM_TT78.DownloadPDF(url2, fkey, Account, ACpass, file_name, pattern, so_seri_hddt, so_ct_hddt, convertname);
                        }
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        result = ThaiSon.DownHoaDon(url1, ma_hd);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        result = MInvoice.DownloadInvoices(proxyServer, url1, Account, ACpass, fkey, userName, userPass, file_name);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        result = FInvoice.EIDownloadInv(fkey, file_name, convertname);
                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        result = MInvoice_TT78.DownloadXML(url1, Account, ACpass, fkey);
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        // Passes null where EIDownloadInv2 supplies the invoice DataSet.
                        result = ThaiSon2.DownHoaDon(url1, ma_hd, null);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 needs the invoice number, pattern and serial, which stay empty
                        // when the shorter overload is used.
                        result = SInvoice.DownloadPDF(url1, Account, ACpass, so_ct_hddt, pattern, so_seri_hddt, fkey);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned as their trimmed message text.
                result = ex.Message.Trim();
            }
            #endregion

            return result;
        }
        #endregion
        /// <summary>
        /// Download variant that differs from EIDownloadInv in two ways. Partner 1 always uses the
        /// token download on url3, whatever InvEnv.M_SD_TOKEN holds. Partner 7 converts the invoice
        /// through ConvertPDF, which also takes the invoice date ngay_hd and convertname.
        /// </summary>
        public static string EIDownloadInv3(int Partner, string proxyServer, string url1, string url2, string url3, string fkey, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string convertname, string _type_hd, string so_ct_hddt, string pattern, string so_seri_hddt, string ngay_hd)
        {
            string result = string.Empty;
            Type_HD = _type_hd;
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref userPass);
            }
            // Returns the decryption error message directly, as in the other string-returning
            // downloads.
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult.Tables[0].Rows[0]["mess_text"].ToString().Trim();

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        result = VNPT.DownloadInvPDFFkeyNoPay(proxyServer, url3, fkey, Account, ACpass, file_name, convertname);
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        result = ThaiSon.DownHoaDon(url1, ma_hd);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        result = MInvoice.DownloadInvoices(proxyServer, url1, Account, ACpass, fkey, userName, userPass, file_name);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        result = FInvoice.EIDownloadInv(fkey, file_name, convertname);
                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        result = MInvoice_TT78.DownloadXML(url1, Account, ACpass, fkey);
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        result = ThaiSon2.DownHoaDon(url1, ma_hd, null);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // The date and convertname reach only this partner 7 call.
                        result = SInvoice.ConvertPDF(url1, Account, ACpass, so_ct_hddt, pattern, so_seri_hddt, fkey, ngay_hd, convertname);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions come back as the trimmed message text.
                result = ex.Message.Trim();
            }
            #endregion

            return result;
        }
        /// <summary>
        /// Forwards with empty invoice number, date and serial, which only partner 7 reads.
        /// </summary>
        public static string EIDownloadInv2(int Partner, string proxyServer, string url1, string url2, string url3, string fkey, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string convertname, string _type_hd, DataSet Data)
        {
            return EIDownloadInv2(Partner, proxyServer, url1, url2, url3, fkey, Account, ACpass, userName, userPass, file_name, ma_hd, convertname, _type_hd, Data, "", "", "");
        }
        /// <summary>
        /// Download variant that also takes the invoice DataSet. Partner 5 downloads by the stt_rec
        /// in Data's first row, partner 6 receives Data itself, and partner 7 fetches XML by
        /// number, date, fkey and serial. Partner 1 always uses the token download on url3.
        /// </summary>
        public static string EIDownloadInv2(int Partner, string proxyServer, string url1, string url2, string url3, string fkey, string Account, string ACpass, string userName, string userPass, string file_name, string ma_hd, string convertname, string _type_hd, DataSet Data, string so_ct_hddt, string ngay_hddt, string so_seri_hddt)
        {
            string result = string.Empty;
            Type_HD = _type_hd;
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref userPass);
            }
            // Password failures return the first error row's message text.
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult.Tables[0].Rows[0]["mess_text"].ToString().Trim();

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        result = VNPT.DownloadInvPDFFkeyNoPay(proxyServer, url3, fkey, Account, ACpass, file_name, convertname);
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        result = ThaiSon.DownHoaDon(url1, ma_hd);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        result = MInvoice.DownloadInvoices(proxyServer, url1, Account, ACpass, fkey, userName, userPass, file_name);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        result = FInvoice.EIDownloadInv(fkey, file_name, convertname);
                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        string pattern = string.Empty;
                        string serial = string.Empty;
                        string invNo = string.Empty;
                        pattern = Data.Tables[0].Rows[0]["mau_hddt"].ToString().Trim();
                        serial = Data.Tables[0].Rows[0]["so_seri_hddt"].ToString().Trim();
                        invNo = Data.Tables[0].Rows[0]["so_ct_hddt"].ToString().Trim();
                        string stt_rec = Data.Tables[0].Rows[0]["stt_rec"].ToString().Trim();
                        // Partner 5 downloads by record id alone, so Data must have a first row
                        // with an stt_rec column.
                        result = MInvoice_TT78.DownloadInvoice(url1, Account, ACpass, stt_rec);
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        // Partner 6 gets the DataSet where the other download methods pass null.
                        result = ThaiSon2.DownHoaDon(url1, ma_hd, Data);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 fetches the XML form, using the date passed by the caller.
                        result = SInvoice.DownloadXML(url1, Account, ACpass, so_ct_hddt, ngay_hddt, fkey, so_seri_hddt);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions return their trimmed message.
                result = ex.Message.Trim();
            }
            #endregion

            return result;
        }

        #region EIDownloadListInv
        /// <summary>
        /// Downloads several invoices in one call. Listfkey and ListInvNo are passed unchanged to
        /// partner 1, and partner 4 takes no arguments. Unlike the other operations, CheckPass runs
        /// here for every partner code, 4 included. All other codes return the empty structure.
        /// </summary>
        public static DataSet EIDownloadListInv(int Partner, string proxyServer, string url1, string url2, string url3, string Listfkey, string Account, string ACpass, string userName, string userPass, string ListInvNo, string ma_hd)
        {
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);

            _dsResult = CheckPass(_dsResult, ref ACpass, ref userPass);

            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;

            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // Partner 1 uses url3 together with the fkey and invoice-number lists.
                        _dsResult = VNPT.DownloadListInv(proxyServer, url3, Listfkey, Account, ACpass, ListInvNo);
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        break;
                    //---------- NCC Fast             
                    case 4:
                        _dsResult = FInvoice.EIDownloadListInv();
                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a -10 error row in the returned structure.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);
            }
            #endregion

            return _dsResult;
        }
        #endregion

        #region EIGetListInv
        /// <summary>
        /// Looks up the state of invoices at the provider. listFkey names them for partners 1, 2,
        /// 3, 6 and 7; partner 4 takes the DataTable, and partner 5 the stt_rec of that table's
        /// first row. fromDate and toDay reach only partners 2 and 6, and pattern and serial only
        /// partners 3 and 7. Type_HD is set here, with the "INVOICES" default, but none of these
        /// branches read it.
        /// </summary>
        public static DataSet EIGetListInv(int Partner, string proxyServer, string url1, string url2, string url3, string Account, string ACpass, string username, string pass, string listFkey, string pattern, string serial, string fromDate, string toDay, DataTable data,string _type_hd)
        {
            DataSet _dsResult = new DataSet();
            _dsResult = InvoiceFunc.DataResStruct(_dsResult);
            Type_HD = _type_hd;
            if (string.IsNullOrEmpty(Type_HD)) Type_HD = "INVOICES";
            if (!Partner.Equals(4))
            {
                _dsResult = CheckPass(_dsResult, ref ACpass, ref pass);
            }
            if (_dsResult.Tables[0].Rows.Count > 0) return _dsResult;
            #region thực thi lệnh xuống dịch vụ

            try
            {
                switch (Partner)
                {
                    //---------- NCC VNPT             
                    case 1:
                        // Partner 1 queries url3 by default and url2 when InvEnv.M_SD_TOKEN is
                        // "0", the same endpoint choice as the non-token download in
                        // EIDownloadInv.
                        string url = url3;
                        if (InvEnv.M_SD_TOKEN.Equals("0"))
                            url = url2;
                        _dsResult = VNPT.GetListInvbyFkey(proxyServer, url, Account, ACpass, listFkey);
                        break;
                    //---------- NCC Thái Sơn             
                    case 2:
                        _dsResult = ThaiSon.GetListInvbyFkey(url1, fromDate, toDay, Account, ACpass, listFkey);
                        break;
                    //---------- NCC M-Invoice             
                    case 3:
                        _dsResult = MInvoice.CheckInfoInvoices(proxyServer, url1, listFkey, Account, ACpass, username, pass, string.Empty, pattern, serial);
                        break;
                    //---------- NCC Fast             
                    case 4:
                        _dsResult = FInvoice.EIGetListInv(data);
                        break;
                    //---------- NCC M-Invoice TT78             
                    case 5:
                        // data must be non-null and have at least one row with an stt_rec column
                        // for partner 5.
                        _dsResult = MInvoice_TT78.GetInvoice(url1, Account, ACpass, data.Rows[0]["stt_rec"].ToString());
                        break;
                    //---------- NCC Thái Sơn TT78             
                    case 6:
                        _dsResult = ThaiSon2.GetListInvbyFkey(url1, fromDate, toDay, Account, ACpass, listFkey);
                        break;
                    //---------- NCC Smartsign          
                    case 7:
                        // Partner 7 passes pattern and serial along with the fkey list.
                        _dsResult = SInvoice.GetInvbyFkey(url1, Account, ACpass, pattern, serial, listFkey);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a null or empty data on the partner 5 path, become a -10
                // error row.
                DataRow dr = _dsResult.Tables[0].NewRow();
                dr["error_code"] = -10;
                dr["mess_text"] = ex.Message;
                _dsResult.Tables[0].Rows.Add(dr);
            }
            #endregion

            return _dsResult;
        }
        #endregion

        #region private
        /// <summary>
        /// Decrypts the service password ACpass and then the user password pass in place with
        /// InvoiceFunc.Decrypt, so callers continue with plaintext in their own variables. A
        /// decrypted value whose first colon-separated field is exactly "ERR" counts as a failure:
        /// a -10 error row with a password message is added and the method returns at once. A bad
        /// service password therefore leaves pass undecrypted. Empty strings are skipped and stay
        /// empty, and the same DataSet instance is returned.
        /// </summary>
        private static DataSet CheckPass(DataSet _dsResult, ref string ACpass, ref string pass)
        {
            if (ACpass != string.Empty)
            {
                ACpass = InvoiceFunc.Decrypt(ACpass);
                // The whole first field is compared with case: "ERR:anything" fails, while
                // "ERROR:x", "err:x" or "abc" pass.
                if (ACpass.Split(':').Count() > 0 && ACpass.Split(':')[0].Equals("ERR"))
                {
                    DataRow dr = _dsResult.Tables[0].NewRow();
                    dr["error_code"] = -10;
                    dr["mess_text"] = "Mật khẩu tài khoản dịch vụ khai báo không đúng!";
                    _dsResult.Tables[0].Rows.Add(dr);
                    return _dsResult;
                }
            }
            if (pass != string.Empty)
            {
                pass = InvoiceFunc.Decrypt(pass);
                // Same rule for the user password, with a message naming the user account instead
                // of the service account.
                if (pass.Split(':').Count() > 0 && pass.Split(':')[0].Equals("ERR"))
                {
                    DataRow dr = _dsResult.Tables[0].NewRow();
                    dr["error_code"] = -10;
                    dr["mess_text"] = "Mật khẩu tài khoản người dùng khai báo không đúng!";
                    _dsResult.Tables[0].Rows.Add(dr);
                    return _dsResult;
                }
            }

            return _dsResult;
        }

        /// <summary>
        /// Checks the values rather than decrypting them for use. networkKey, ACpass and pass are
        /// each given to the service library's DecryptString, and the decrypted text is discarded.
        /// The first one that throws adds a -10 error row and ends the check. The arguments are not
        /// ref, so callers keep the encrypted values.
        /// </summary>
        private static DataSet CheckPass(DataSet _dsResult, string ACpass, string pass, string networkKey)
        {
            // The networkKey check runs only when ACpass is non-empty, so an empty service
            // password skips both the key check and the service-password check.
            if (ACpass != string.Empty)
            {
                try
                {
                    string k_password = FastEInvoiceService.EInvoiceService.DecryptString(networkKey);
                }
                catch
                {
                    DataRow dr = _dsResult.Tables[0].NewRow();
                    dr["error_code"] = -10;
                    dr["mess_text"] = "Khóa bảo mật báo không đúng!";
                    _dsResult.Tables[0].Rows.Add(dr);
                    return _dsResult;
                }
            }

            if (ACpass != string.Empty)
            {
                try
                {
                    string acc_pass = FastEInvoiceService.EInvoiceService.DecryptString(ACpass);
                }
                catch
                {
                    DataRow dr = _dsResult.Tables[0].NewRow();
                    dr["error_code"] = -10;
                    dr["mess_text"] = "Mật khẩu tài khoản dịch vụ khai báo không đúng!";
                    _dsResult.Tables[0].Rows.Add(dr);
                    return _dsResult;
                }
            }
            // An empty user password is not checked and adds no error.
            if (pass != string.Empty)
            {
                try
                {
                    string _password = FastEInvoiceService.EInvoiceService.DecryptString(pass);
                }
                catch
                {
                    DataRow dr = _dsResult.Tables[0].NewRow();
                    dr["error_code"] = -10;
                    dr["mess_text"] = "Mật khẩu tài khoản người dùng khai báo không đúng!";
                    _dsResult.Tables[0].Rows.Add(dr);
                    return _dsResult;
                }
            }
            return _dsResult;
        }

        /// <summary>
        /// Lets the user pick one certificate from the current user's personal store through the
        /// standard Windows selection dialog, and returns it, or null when nothing is picked. The
        /// store is opened read-only and closed before returning.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCol = store.Certificates;
            X509Certificate2 X509Cert = null;
            string title = string.Empty;
            string notice = string.Empty;
            // Dialog title and prompt are Vietnamese when DalnoLio.StartupBase.M_LAN is "V" and
            // English for any other value.
            if (DalnoLio.StartupBase.M_LAN.Equals("V"))
            {
                title = "Danh sách chữ ký số";
                notice = "Hãy chọn một chứng thư số";
            }
            else
            {
                title = "List of digital certificate";
                notice = "Please choose a digital certificate";
            }
            // SingleSelection limits the user to one certificate. A cancelled dialog yields an
            // empty collection, which leaves X509Cert null.
            X509Certificate2Collection currentCerts = X509Certificate2UI.SelectFromCollection(certCol, title, notice, X509SelectionFlag.SingleSelection);
            if (currentCerts.Count > 0)
            {
                X509Certificate2Enumerator en = currentCerts.GetEnumerator();
                en.MoveNext();
                X509Cert = en.Current;
            }
            store.Close();
            return X509Cert;
        }

        /// <summary>
        /// Signs a hash that has already been computed, given as base64, with the certificate's RSA
        /// private key, and returns the signature in base64. The SHA1 OID tells SignHash which
        /// digest algorithm produced the hash, so hashValue must be a SHA-1 digest, not the data
        /// itself. Returns an empty string for a null certificate, a missing private key, or any
        /// exception. That includes a private key that is not an RSACryptoServiceProvider, which
        /// makes the cast throw, and hashValue text that is not valid base64.
        /// </summary>
        private static string SignHashCert(X509Certificate2 current, string hashValue)
        {
            string result = string.Empty;
            try
            {
                if (current == null)
                    return string.Empty;
                System.Security.Cryptography.RSACryptoServiceProvider privKey = null;
                privKey = (System.Security.Cryptography.RSACryptoServiceProvider)current.PrivateKey;
                if (privKey == null)
                {
                    return string.Empty;
                }
                return Convert.ToBase64String(privKey.SignHash(Convert.FromBase64String(hashValue), System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1")));
            }
            catch (Exception)
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Asks the provider whether an invoice already exists by calling EIGetListInv with stt_rec
        /// as the fkey list. It uses urlPortalService as url3 and empty url1 and url2, with no date
        /// range and a null DataTable. The current Type_HD is passed through, and EIGetListInv
        /// writes it back, defaulting it to "INVOICES" if empty.
        /// </summary>
        private static DataSet CheckDup(int ma_ncc, string Account, string Acpass, string username, string pass, string stt_rec, string proxyServer, string urlPortalService, string pattern, string serial)
        {
            // Both passwords arrive in the service library's encryption. They are decrypted with
            // DecryptString and re-encrypted with InvoiceFunc.Encrypt because EIGetListInv's
            // CheckPass decrypts with InvoiceFunc.Decrypt. A DecryptString failure is not caught
            // here and throws to the caller.
            pass = FastEInvoiceService.EInvoiceService.DecryptString(pass);
            pass = InvoiceFunc.Encrypt(pass);
            Acpass = FastEInvoiceService.EInvoiceService.DecryptString(Acpass);
            Acpass = InvoiceFunc.Encrypt(Acpass);
            DataSet _dsResult = EIGetListInv(ma_ncc, proxyServer, string.Empty, string.Empty, urlPortalService, Account, Acpass, username, pass, stt_rec, pattern, serial, string.Empty, string.Empty, null, Type_HD);
            return _dsResult;
        }
        /// <summary>
        /// Document type shared by every call. Most public operations write it, only
        /// EIImportAndPublish and EIGetListInv default it to "INVOICES", and it is read by
        /// EIDestroy's partner 4 branch and by CheckDup. Because it is static, it holds whatever
        /// the last call wrote.
        /// </summary>
        public static string Type_HD = "";
        #endregion  
    }
}

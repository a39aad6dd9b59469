/*
 * Exposes one voucher row to the notify panel. The indexer reads trimmed column text, and IsNotify
 * depends on the can_view mark that NotifyHelper.CheckPermission sets per voucher code. A click
 * opens the voucher for editing by its code and record key.
 */
using System;
using System.Data;
using System.Xml.Serialization;

namespace SmcbnvLib
{
    /// <summary>
    /// A pending voucher row. The INorlevel name, flag and text are explicit no-op storage; display and
    /// state come from the row.
    /// </summary>
    public sealed class Chungtu : INorlevel
    {
        DataRow Row { get; set; }

        #region INorlevel explicit

        string INorlevel.Name { get; set; }
        bool INorlevel.IsCheck { get; set; }
        string INorlevel.Text { get; set; }
        #endregion

        #region public properties


        public string NotifyDisplayText
        {
            get { return this["noi_dung_nhac_viec"]; }
        }

        public string Stt_rec
        {
            get { return this["stt_rec"]; }
        }

        public string Ma_ct
        {
            get { return this["ma_ct"]; }
        }
        #endregion

        #region NORLEVEL Info
               

        bool IsCanView
        {
            get { return this["can_view"] == "OK"; }
        }


        #endregion


        public Chungtu(DataRow r)
        {
            Row = r;
        }

        public string this[string key]
        {
            get { return GetValue(key); }
        }

        /// <summary>
        /// Returns "" on any failure, including a null Row or a missing column, so callers never
        /// see null.
        /// </summary>
        string GetValue(string key)
        {
            try
            {
                return Row[key].ToString().Trim();
            }
            catch (Exception)
            {
            }
            return "";
        }
               

        public bool IsNotify
        {
            get
            {
                if (Row == null) return false;
                return IsCanView;
            }
        }

        
        #region Sự kiện menu

        /// <summary>
        /// Passes Ma_ct and Stt_rec with the running process name; both come from the row and are
        /// "" when the columns are absent.
        /// </summary>
        public void OnClick(object sender, EventArgs e)
        {
            GarriLio.SysFunc.EditVoucherFromBrowse(Ma_ct,Stt_rec,DalnoLio.StartupBase.SysObj.M_ProcessName);
        } 
        #endregion
    }
}

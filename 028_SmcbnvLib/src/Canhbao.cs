/*
 * Wraps one alert setting row. The constructor reads the name and a packed "content" string from
 * the row, and the indexer reads any other column as trimmed text. Text packs IsCheck, SoNgay and
 * Dstk as "flag;days;list". IsNotify needs both the flag and a can_view mark that
 * NotifyHelper.CheckPermission writes into the row beforehand. Copy lets Notify show one setting
 * twice with different display text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace SmcbnvLib
{
    public sealed class Canhbao : INorlevel
    {
        public string Name { get; set; }

        public bool IsCheck { get; set; }

        public string Dstk { get; set; }

        public int SoNgay { get; set; }

        DataRow Row { get; set; }

        #region NORLEVEL Info

        bool IsCanView
        {
            get { return this["can_view"] == "OK"; }
        }


        #endregion

        Canhbao() { }

        public Canhbao(string name, string data)
        {
            Name = name;
            Text = data;
        }

        public Canhbao(DataRow r)
        {
            Row = r;
            Name = this["name"];
            Text = this["content"];
        }

        /// <summary>
        /// With a row, the row constructor re-reads content, so the current IsCheck, SoNgay and
        /// Dstk are laid over it. Without a row, the Name and Text round trip carries them.
        /// </summary>
        internal Canhbao Copy()
        {
            Canhbao copy = Row == null ? new Canhbao(Name, Text) : new Canhbao(Row) { IsCheck = IsCheck, SoNgay = SoNgay, Dstk = Dstk };
            copy.NotifyDisplayText = NotifyDisplayText;
            return copy;

        }

        public string this[string key]
        {
            get { return GetValue(key); }
        }

        /// <summary>
        /// Any failure, such as a null Row or a column the table lacks, yields an empty string, so
        /// rowless instances never pass IsCanView.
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

        /// <summary>
        /// Example: "1;30;131" sets IsCheck true, SoNgay 30 and Dstk "131", and the getter rebuilds
        /// the same string. The setter ignores null or fewer than three parts, and keeps the old
        /// SoNgay when the number fails to parse.
        /// </summary>
        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(Name)) return "";
                List<string> items = new List<string>();
                items.Add(IsCheck ? "1" : "0");
                items.Add(SoNgay.ToString());
                items.Add(Dstk);
                return string.Join(";", items);
            }
            set
            {
                if (value == null) return;
                string[] items = value.Split(new char[] { ';' });
                if (items.Length < 3)return;
                IsCheck = items[0] == "1";
                int temp;
                if (int.TryParse(items[1], out temp)) SoNgay = temp;
                Dstk = items[2];
            }
        }

        public bool IsNotify
        {
            get
            {
                if (!IsCheck) return false;
                return IsCanView;
            }
        }

        public string NotifyDisplayText { get; internal set; }


        #region Sự kiện menu

        public void OnClick(object sender, EventArgs e)
        {
            NotifyHelper.CallMenu(this);
        } 
        #endregion
    }
}

/*
 * Holds one column's settings from a browse-string segment: its name, width, label, grid order
 * (Index), a set of boolean flags, the strings S2, S3, SF and J, and the integer F. FrmStrBrowse2
 * builds these from a parsed string, turns a list of them into a DataTable for its grid, reads
 * grid rows back into them by property name, and writes them out as a string again. A third
 * constructor fills the object from a grid record whose cells share the property names.
 */
using Infragistics.Windows.DataPresenter;

namespace GarriLio.SM.FormBrowseDynamic
{
    using System;

    public class ColumnInfo
    {
        /// <summary>
        /// Has a private setter, so within this class only the constructors set the name.
        /// </summary>
        public string ColumnName { get; private set; }
        public double Width { get; set; }
        public string ColumnLabel { get; set; }
        public int Index { get; set; }

        public bool E { get; set; }
        public bool N { get; set; }
        public bool N0 { get; set; }
        public bool N1 { get; set; }
        public bool P0 { get; set; }
        public bool P1 { get; set; }
        public bool Q { get; set; }
        public bool Q1 { get; set; }
        public bool R { get; set; }
        public bool AS { get; set; }
        public bool S { get; set; }
        public string S2 { get; set; }        
        public string S3 { get; set; }
        public string SF { get; set; }
        public bool NE { get; set; }
        // truy van lien quan
        public string J { get; set; }
        public bool FL { get; set; }
        public bool D { get; set; }
        /// <summary>
        /// -1 means "no F value"; the string builder in FrmStrBrowse2 writes ":F=" only when F is 0
        /// or more.
        /// </summary>
        public int F { get; set; }
        public bool IV { get; set; }
        public bool NF { get; set; }
        public bool HL { get; set; }
        public bool HC { get; set; }
        public bool HR { get; set; }
        public bool I0 { get; set; }

        /// <summary>
        /// Needed by the reflection-based ConvertTo/getObject, which requires a parameterless
        /// constructor; bools default to false anyway, so F = -1 is the only value that differs
        /// from the type defaults.
        /// </summary>
        public ColumnInfo()
        {
            F = -1;
            HR = false;
            HC = false;
            HL = false;
            NF = false;
            IV = false;
            D = false;
            FL = false;
            NE = false;
            S = false;
            E = false;
            N = false;
            N0 = false;
            N1 = false;
            P0 = false;
            P1 = false;
            Q = false;
            R = false;
            AS = false;            
            I0 = false;
        }

        /// <summary>
        /// Used by the parser; all other members keep their defaults until tokens set them, and F
        /// starts at -1 so an absent "F=" stays unset.
        /// </summary>
        public ColumnInfo(String name)
        {
            ColumnName = name;
            F = -1;
        }

        /// <summary>
        /// Every cell named here must exist on the record; Convert.ToBoolean throws on a DBNull
        /// cell, while a DBNull string cell becomes an empty string through ToString. Index and J
        /// are not read, so they stay 0 and null.
        /// </summary>
        public ColumnInfo(DataRecord dr)
        {
            ColumnName = dr.Cells["ColumnName"].Value.ToString();
            Width = Convert.ToDouble(dr.Cells["Width"].Value);
            ColumnLabel = dr.Cells["ColumnLabel"].Value.ToString();
            E = Convert.ToBoolean(dr.Cells["E"].Value);
            N = Convert.ToBoolean(dr.Cells["N"].Value);
            N0 = Convert.ToBoolean(dr.Cells["N0"].Value);
            N1 = Convert.ToBoolean(dr.Cells["N1"].Value);
            P0 = Convert.ToBoolean(dr.Cells["P0"].Value);
            P1 = Convert.ToBoolean(dr.Cells["P1"].Value);
            Q = Convert.ToBoolean(dr.Cells["Q"].Value);
            Q1 = Convert.ToBoolean(dr.Cells["Q1"].Value);
            R = Convert.ToBoolean(dr.Cells["R"].Value);
            AS = Convert.ToBoolean(dr.Cells["AS"].Value);
            S = Convert.ToBoolean(dr.Cells["S"].Value);
            S2 = dr.Cells["S2"].Value.ToString();
            S3 = dr.Cells["S3"].Value.ToString();
            SF = dr.Cells["SF"].Value.ToString();
            NE = Convert.ToBoolean(dr.Cells["NE"].Value);
            FL = Convert.ToBoolean(dr.Cells["FL"].Value);
            D = Convert.ToBoolean(dr.Cells["D"].Value);
            // Convert.ToInt16 narrows the value, so anything outside -32768..32767 throws
            // OverflowException.
            F = Convert.ToInt16(dr.Cells["F"].Value);
            IV = Convert.ToBoolean(dr.Cells["IV"].Value);
            NF = Convert.ToBoolean(dr.Cells["NF"].Value);
            HR = Convert.ToBoolean(dr.Cells["HR"].Value);
            HC = Convert.ToBoolean(dr.Cells["HC"].Value);
            HL = Convert.ToBoolean(dr.Cells["HL"].Value);
            I0 = Convert.ToBoolean(dr.Cells["I0"].Value);
        }
    }
}

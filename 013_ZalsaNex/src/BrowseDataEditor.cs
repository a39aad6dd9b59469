/*
 * Keeps a copy of a DataRowView's column values when the row becomes current, then compares the
 * row with that copy when it stops being current, to tell whether it was edited meanwhile. The
 * table name and key field list travel with it for the caller.
 */
using System;
using System.Data;
using System.Linq;

namespace ZalsaNex
{
    public class BrowseDataEditor
    {

        private string tableName;
        private object[] oldValue;
        private string[] fieldKeyList;

        public BrowseDataEditor(string tablename, string fieldkey)
        {
            TableName = tablename;
            // Key names arrive as one semicolon-separated string, e.g. "ID;Code" gives ["ID",
            // "Code"].
            FieldKeyList = fieldkey.Split(new char[] { ';' });
        }

        public string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }
        public object[] OldValue
        {
            get { return oldValue; }
            set { oldValue = value; }
        }

        public string[] FieldKeyList
        {
            get { return fieldKeyList; }
            set { fieldKeyList = value; }
        }
        public void OnActive(DataRowView r)
        {
            if (r == null) 
                return;

            try
            {
                DataRowState state = r.Row.RowState;

                // A deleted or detached row has no current values to read, so the snapshot is
                // cleared instead.
                if (state == DataRowState.Deleted || state == DataRowState.Detached)
                {
                    OldValue = null;
                    return;
                }
                object[] values = r.Row.ItemArray;

                // The snapshot array is allocated once and reused for later rows; values are
                // copied into it.
                if (OldValue == null) 
                    OldValue = new object[values.Length];


                Array.Copy(values, OldValue, values.Length);

            }
            catch (Exception ex)
            {
                ex.Msg();
            }
        }

        public void OnDeActive(DataRowView r)
        {
            if (r == null) 
                return;
            try
            {
                DataRowState state = r.Row.RowState;

                if (state == DataRowState.Deleted || state == DataRowState.Detached) 
                    return;


                object[] values = r.Row.ItemArray;

                // Compares element by element with the snapshot; equal values mean the row was
                // left unchanged.
                if (values.SequenceEqual(OldValue))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                ex.Msg();
            }
        }
    }
}

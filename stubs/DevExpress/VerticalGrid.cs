// A stand-in for DevExpress XtraVerticalGrid (DevExpress.XtraVerticalGrid, .Rows, .Events), the members that
// 012 calls: the property grid keeps its default editors and its row-editor event; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraVerticalGrid.Events;
using DevExpress.XtraVerticalGrid.Rows;

namespace DevExpress.XtraVerticalGrid
{
    public class DefaultEditorCollection : List<KeyValuePair<Type, RepositoryItem>>
    {
        /// <summary>Sets the editor for properties of the type and returns its index.</summary>
        public int Add(Type type, RepositoryItem editor)
        {
            Add(new KeyValuePair<Type, RepositoryItem>(type, editor));
            return Count - 1;
        }
    }

    public class PropertyGridControl
    {
        public DefaultEditorCollection DefaultEditors { get; } = new DefaultEditorCollection();

        public event GetCustomRowCellEditEventHandler CustomRowCellEdit;
    }
}

namespace DevExpress.XtraVerticalGrid.Rows
{
    public class RowProperties
    {
        public string FieldName { get; set; } = "";
        public object Value { get; set; }
    }

    public class BaseRow
    {
        public RowProperties Properties { get; } = new RowProperties();
        public VGridRows ChildRows { get; } = new VGridRows();
    }

    public class VGridRows : Collection<BaseRow> { }
}

namespace DevExpress.XtraVerticalGrid.Events
{
    public class GetCustomRowCellEditEventArgs : EventArgs
    {
        public GetCustomRowCellEditEventArgs(BaseRow row, RepositoryItem repositoryItem)
        {
            Row = row;
            RepositoryItem = repositoryItem;
        }

        public BaseRow Row { get; }
        public RepositoryItem RepositoryItem { get; set; }
    }

    public delegate void GetCustomRowCellEditEventHandler(object sender, GetCustomRowCellEditEventArgs e);
}

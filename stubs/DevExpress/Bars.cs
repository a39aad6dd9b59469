// A stand-in for DevExpress XtraBars, the members that 012 calls: toolbar managers, bars, buttons and their
// links only keep what is set on them; nothing is drawn.
using System;
using System.Collections.ObjectModel;

namespace DevExpress.XtraBars
{
    public class BarManager
    {
        public Collection<Bar> Bars { get; } = new Collection<Bar>();
    }

    public class Bar
    {
        public BarItemLinkCollection ItemLinks { get; } = new BarItemLinkCollection();
    }

    public class BarItem
    {
        public string Caption { get; set; } = "";

        public event ItemClickEventHandler ItemClick;
    }

    public class BarButtonItem : BarItem
    {
        public BarButtonItem(BarManager manager, string caption)
        {
            Caption = caption;
        }
    }

    public class BarItemLink
    {
        internal BarItemLink(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    public class BarItemLinkCollection : Collection<BarItemLink>
    {
        /// <summary>Adds a link to the item at the index; an index past the end throws.</summary>
        public BarItemLink Insert(int index, BarItem item)
        {
            BarItemLink link = new BarItemLink(item);
            Insert(index, link);
            return link;
        }
    }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item, BarItemLink link)
        {
            Item = item;
            Link = link;
        }

        public BarItem Item { get; }
        public BarItemLink Link { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);
}

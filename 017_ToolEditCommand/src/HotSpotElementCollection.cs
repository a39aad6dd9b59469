/*
 * Keeps HotSpotElement objects in a Collection<T> and looks them up by color. ContainsColor
 * matches with Color.Equals, which also compares alpha. FindHotSpot goes through SoSanhMau, which
 * compares only red, green and blue, and returns the first match in index order or null. Only
 * SetItem filters by color; InsertItem, and so Add, accepts any item.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ToolEditCommand
{
    public class HotSpotElementCollection : Collection<HotSpotElement>
    {
        public bool ContainsColor(System.Windows.Media.Color clr)
        {
            for (int i = 0; i <= this.Count - 1; i++)
            {
                HotSpotElement obj = this[i];
                if (obj.HotSpotColor.Equals(clr))
                {
                    return true;
                }
            }

            return false;
        }

        public HotSpotElement FindHotSpot(Color clr)
        {
            for (int i = 0; i <= this.Count - 1; i++)
            {
                HotSpotElement objHotSpotElement = this[i];
                if (SoSanhMau(objHotSpotElement.HotSpotColor,clr))
                {
                    return objHotSpotElement;
                }
            }
            return null;
        }

        private bool SoSanhMau(Color c1, Color c2)
        {
            if ((c1.B == c2.B) && (c1.G == c2.G) && (c1.R == c2.R)) return true;
            return false;
        }
        protected override void InsertItem(int index, HotSpotElement item)
        {
            base.InsertItem(index, item);
        }
        /// <summary>
        /// Replacing an item with a color that already exists anywhere, including at index itself,
        /// leaves the list unchanged and raises no error.
        /// </summary>
        protected override void SetItem(int index, HotSpotElement item)
        {
            if (!this.ContainsColor(item.HotSpotColor))
            {
                base.SetItem(index, item);
            }
        }
    }
}

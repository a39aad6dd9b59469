/*
 * Groups notify items under a type code such as CB, NV or CT; Count and enumeration both come from
 * the shared Items list.
 */
using System.Collections.Generic;
using System.Collections;

namespace SmcbnvLib
{
    public sealed class NotifyList : IEnumerable
    {
        public string Loai { get; set; }
        public int Count
        {
            get { return Items.Count; }
        }

        public readonly List<INorlevel> Items = new List<INorlevel>();

        internal NotifyList(string loai)
        {
            Loai = loai;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}

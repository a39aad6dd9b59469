/*
 * Supplies WPF default style keys for this control and its item containers, each a
 * ComponentResourceKey built from the runtime type and a string-table entry.
 */
using System.Windows.Controls;
using System.Windows;

namespace App {
    public class StyledControl : ViewBase {
        public StyledControl() {
        }
        protected override object DefaultStyleKey {
            get {
                return new ComponentResourceKey(this.GetType(), StringTable.GetString(13940));
            }
        }
        protected override object ItemContainerDefaultStyleKey {
            get {
                return new ComponentResourceKey(this.GetType(), StringTable.GetString(13959));
            }
        }
    }
}

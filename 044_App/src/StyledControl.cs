using System.Windows.Controls;

namespace App {
    /// <summary>
    /// Supplies resource keys so the panel and its items take their look from named styles.
    /// </summary>
    public class StyledControl : ViewBase {
        public StyledControl() {
        }
        protected override object DefaultStyleKey {
            get {
                return InstanceHolder155.Invoke(ZoomController.Invoke(this), StringTable.GetString(13940));
            }
        }
        protected override object ItemContainerDefaultStyleKey {
            get {
                return InstanceHolder155.Invoke(ZoomController.Invoke(this), StringTable.GetString(13959));
            }
        }
    }
}

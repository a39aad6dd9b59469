/*
 * Carries a hot spot, a flag to cancel its tooltip, and the mouse event.
 */
using System;
using System.Windows.Input;

namespace ToolEditCommand
{
    public class HotSpotEventArgs : EventArgs
    {
        public HotSpotElement HotSpot;
        public bool CancelTooltip;
        public MouseEventArgs mouseArg;
    }
}

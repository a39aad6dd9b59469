using DalnoLio;
using GarriLio.SM.SMFormBrowse;

namespace GarriLio.SM.FormBrowseDynamic
{
    /// <summary>The browse window of FormBrowseDynamic: Browser's print toolbar over one grid.</summary>
    public class FrmBrowse : Browser
    {
        public BasicGridView oBrowse;

        public FrmBrowse() : base(null)
        {
            oBrowse = GrdBrowse;
        }

        public PrintToolBar ToolBar { get { return printToolBar; } }
    }
}

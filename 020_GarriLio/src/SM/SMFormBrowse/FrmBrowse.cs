using DalnoLio;

namespace GarriLio.SM.SMFormBrowse
{
    /// <summary>
    /// The report browse window of FormBrowse: Browser's print toolbar over one grid. The 022/015
    /// hosts create it once by name to load the assembly ahead.
    /// </summary>
    public class FrmBrowse : Browser
    {
        public BasicGridView oBrowse;
        /// <summary>Title text to replace ([0]) and its replacement ([1]) in the export file name.</summary>
        public string[] AddParams;

        public FrmBrowse() : base(null)
        {
            oBrowse = GrdBrowse;
        }

        public PrintToolBar ToolBar { get { return printToolBar; } }
    }

    /// <summary>A second browse window of Browser's shape, which ShowBrowse also hands to quick reports.</summary>
    public class FrmBrowse3 : Browser
    {
        public BasicGridView oBrowse;

        public FrmBrowse3() : base(null)
        {
            oBrowse = GrdBrowse;
        }

        public PrintToolBar ToolBar { get { return printToolBar; } }
    }
}

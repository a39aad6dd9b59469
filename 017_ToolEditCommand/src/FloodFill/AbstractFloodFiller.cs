using System.Drawing;

namespace ToolEditCommand.FloodFill
{
    /// <summary>
    /// Fills the region of Bitmap (the colour-coded lookup copy) around a point whose pixels have
    /// the start pixel's colour, paints FillColor at the same places in Filled_Bitmap (the
    /// displayed image) and lists them in FillPostionArray.
    /// </summary>
    public abstract class AbstractFloodFiller
    {
        public EditableBitmap Bitmap;
        public EditableBitmap Filled_Bitmap;
        public Color FillColor = Color.Magenta;
        public FillPosition[] FillPostionArray = new FillPosition[0];

        /// <summary>
        /// Takes the fill colour of the previous filler; source may be null.
        /// </summary>
        protected AbstractFloodFiller(AbstractFloodFiller source)
        {
            if (source != null) FillColor = source.FillColor;
        }

        public abstract void FloodFill(Point pt);
    }
}

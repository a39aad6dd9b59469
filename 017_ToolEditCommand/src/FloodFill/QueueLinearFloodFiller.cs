using System.Collections.Generic;
using System.Drawing;

namespace ToolEditCommand.FloodFill
{
    /// <summary>
    /// Scan-line flood filler: fills the whole run of matching pixels on a row, then queues that
    /// run so the rows above and below it are scanned.
    /// </summary>
    public class QueueLinearFloodFiller : AbstractFloodFiller
    {
        private struct FloodFillRange
        {
            public int Left, Right, Y;
            public FloodFillRange(int left, int right, int y) { Left = left; Right = right; Y = y; }
        }

        private byte[] bits;
        private int stride, bpp, width, height;
        private bool[] pixelsChecked;
        private byte[] startColor;
        private List<FillPosition> positions;
        private Queue<FloodFillRange> ranges;

        public QueueLinearFloodFiller(AbstractFloodFiller source) : base(source) { }

        public override void FloodFill(Point pt)
        {
            bits = Bitmap.Bits;
            stride = Bitmap.Stride;
            bpp = Bitmap.BytesPerPixel;
            width = Bitmap.Bitmap.Width;
            height = Bitmap.Bitmap.Height;
            pixelsChecked = new bool[width * height];
            positions = new List<FillPosition>();
            ranges = new Queue<FloodFillRange>();
            startColor = new byte[bpp];
            System.Array.Copy(bits, stride * pt.Y + pt.X * bpp, startColor, 0, bpp);

            LinearFill(pt.X, pt.Y);
            while (ranges.Count > 0)
            {
                FloodFillRange range = ranges.Dequeue();
                for (int x = range.Left; x <= range.Right; x++)
                {
                    if (range.Y > 0 && CheckPixel(x, range.Y - 1)) LinearFill(x, range.Y - 1);
                    if (range.Y < height - 1 && CheckPixel(x, range.Y + 1)) LinearFill(x, range.Y + 1);
                }
            }

            byte[] fill = { FillColor.B, FillColor.G, FillColor.R, FillColor.A };
            byte[] filled = Filled_Bitmap.Bits;
            foreach (FillPosition p in positions)
            {
                int i = Filled_Bitmap.Stride * p.Y + p.X * Filled_Bitmap.BytesPerPixel;
                for (int b = 0; b < Filled_Bitmap.BytesPerPixel && b < fill.Length; b++) filled[i + b] = fill[b];
            }
            Filled_Bitmap.Update();
            FillPostionArray = positions.ToArray();
        }

        private void LinearFill(int x, int y)
        {
            int left = x;
            while (left >= 0 && CheckPixel(left, y)) Mark(left--, y);
            int right = x + 1;
            while (right < width && CheckPixel(right, y)) Mark(right++, y);
            ranges.Enqueue(new FloodFillRange(left + 1, right - 1, y));
        }

        private void Mark(int x, int y)
        {
            pixelsChecked[width * y + x] = true;
            positions.Add(new FillPosition(x, y));
        }

        /// <summary>
        /// True for a pixel not yet filled whose bytes equal the start pixel's.
        /// </summary>
        private bool CheckPixel(int x, int y)
        {
            if (pixelsChecked[width * y + x]) return false;
            int i = stride * y + x * bpp;
            for (int b = 0; b < bpp; b++)
                if (bits[i + b] != startColor[b]) return false;
            return true;
        }
    }
}

/*
 * Fills the connected region of pixels whose colour lies within a per-channel tolerance of the
 * start pixel, scanning one horizontal run at a time. FillFrom samples the start colour and fills
 * the first run. It then pops runs from spanStack and looks at the rows directly above and below
 * each one, filling any unchecked similar pixel it finds there as a new run. FillLine paints each
 * run, marks it in PixelsChecked, appends each pixel to FilledPoints and pushes the finished run.
 * The shared filledCount counts those entries, and FilledPoints is trimmed to it at the end.
 */
using System.Drawing;

namespace App
{
    public class FloodFillTool : FillToolBase
    {
        private SpanStack spanStack = new SpanStack();
        /// <summary>
        /// Number of FilledPoints entries written during the current fill; reset at the start of
        /// each FillFrom.
        /// </summary>
        private int filledCount = 0;
        #region Class Function
        public FloodFillTool(FillToolBase source) : base(source)
        { }
        #endregion
        #region class Method
        public override void FillFrom(Point startPoint)
        {
            filledCount = 0;
            PrepareFill(startPoint);
            // Initial capacity estimate; e.g. an 800x600 bitmap gives (1400)/2*5 = 3500 spans.
            spanStack = new SpanStack((BitmapWidth + BitmapHeight) / 2 * 5);
            int startX = startPoint.X;
            int startY = startPoint.Y;
            int startIndex = GetIndex(ref startX, ref startY);

            // Channel order follows the pixel's byte order, matching IsSimilarColor's comparison
            // against Bits.
            StartColor = new byte[3];
            StartColor[0] = PixelData.Bytes[startIndex];
            StartColor[1] = PixelData.Bytes[startIndex + 1];
            StartColor[2] = PixelData.Bytes[startIndex + 2];

            bool[] pixelsChecked = PixelsChecked;

            FillLine(ref startX, ref startY);
            FillSegment[] filledPoints;
            while (spanStack.Count > 0)
            {
                LineSpan span = spanStack.Pop();
                // Flat pixel indices into PixelsChecked for the rows below and above, starting at
                // span.Left and advanced with x so they need no recomputation.
                int downCheckIndex = BitmapWidth * (span.Y + 1) + span.Left;
                int upCheckIndex = BitmapWidth * (span.Y - 1) + span.Left;
                int upY = span.Y - 1;
                int downY = span.Y + 1;
                int pixelIndex;
                for (int x = span.Left; x <= span.Right; x++)
                {
                    pixelIndex = GetIndex(ref x, ref upY);
                    // The span.Y > 0 test comes first so a negative upCheckIndex on the top row is
                    // never read; the bottom-row test below works the same way.
                    if (span.Y > 0 && pixelsChecked[upCheckIndex] == false && IsSimilarColor(ref pixelIndex))
                        FillLine(ref x, ref upY);
                    pixelIndex = GetIndex(ref x, ref downY);
                    if (span.Y < BitmapHeight - 1 && pixelsChecked[downCheckIndex] == false && IsSimilarColor(ref pixelIndex))
                        FillLine(ref x, ref downY);
                    downCheckIndex++;
                    upCheckIndex++;
                }
            }
            // Copy only the filled entries so FilledPoints ends up exactly filledCount long.
            filledPoints = new FillSegment[filledCount];
            for (int i = 0; i < filledCount; i++)
                filledPoints[i] = FilledPoints[i];
            FilledPoints = filledPoints;
        }
        private void FillLine(ref int x, ref int y)
        {
            byte[] bits = Bits;
            byte[] overlayBits = OverlayBits;
            bool[] pixelsChecked = PixelsChecked;
            FillSegment[] points = FilledPoints;
            // Stored B, G, R to match the byte order of each pixel in Bits.
            byte[] fillColor = new byte[] { FillColor.B, FillColor.G, FillColor.R };

            int bytesPerPixel = BytesPerPixel;
            int width = BitmapWidth;

            int left = x;
            int pixelIndex = GetIndex(ref x, ref y);
            int pointIndex = width * y + x;

            int right;
            LineSpan span;
            // Paints the seed pixel first and then walks left, stopping at column 0, at an already
            // checked pixel or at a dissimilar colour; left < 0 is tested first so index -1 is
            // never read.
            while (true)
            {
                bits[pixelIndex] = fillColor[0];
                bits[pixelIndex + 1] = fillColor[1];
                bits[pixelIndex + 2] = fillColor[2];
                Point leftPoint = IndexToPoint(pointIndex);
                points[filledCount].X = leftPoint.X;
                points[filledCount].Y = leftPoint.Y;
                filledCount++;
                pixelsChecked[pointIndex] = true;
                if (IsPreviewEnabled) PreviewTarget(left, y);
                left--;
                pointIndex--;
                pixelIndex -= bytesPerPixel;
                if (left < 0 || pixelsChecked[pointIndex] || !IsSimilarColor(ref pixelIndex)) break;
            }
            // Undo the last failed step so left is the leftmost filled column; the scan right
            // starts one past the seed, which is already painted.
            left++;
            right = x + 1;
            pixelIndex = GetIndex(ref right, ref y);
            pointIndex = width * y + right;
            while (right < width && !pixelsChecked[pointIndex] && IsSimilarColor(ref pixelIndex))
            {
                bits[pixelIndex] = fillColor[0];
                bits[pixelIndex + 1] = fillColor[1];
                bits[pixelIndex + 2] = fillColor[2];
                Point rightPoint = IndexToPoint(pointIndex);
                points[filledCount].X = rightPoint.X;
                points[filledCount].Y = rightPoint.Y;
                filledCount++;
                pixelsChecked[pointIndex] = true;
                if (IsPreviewEnabled) PreviewTarget(right, y);
                right++;
                pointIndex++;
                pixelIndex += bytesPerPixel;
                if (right >= width || pixelsChecked[pointIndex] || !IsSimilarColor(ref pixelIndex)) break;
            }
            // Step back so the span is inclusive; if nothing right of the seed matched, right
            // equals x.
            right--;
            span = new LineSpan(left, right, y);
            spanStack.Push(ref span);
        }
        /// <summary>
        /// Each channel must lie within ±Tolerance of StartColor, e.g. start 100 and tolerance 10
        /// accept 90 to 110; the arithmetic is done in int, so bytes don't wrap.
        /// </summary>
        protected bool IsSimilarColor(ref int pixelIndex)
        {
            return Bits[pixelIndex] >= StartColor[0] - Tolerance[0] && Bits[pixelIndex] <= StartColor[0] + Tolerance[0] && Bits[pixelIndex + 1] >= StartColor[1] - Tolerance[1] && Bits[pixelIndex + 1] <= StartColor[1] + Tolerance[1] && Bits[pixelIndex + 2] >= StartColor[2] - Tolerance[2] && Bits[pixelIndex + 2] <= StartColor[2] + Tolerance[2];
        }
        /// <summary>
        /// Byte offset of pixel (x, y); e.g. Stride 2400, 3 bytes per pixel and (5, 2) give 4815.
        /// </summary>
        protected int GetIndex(ref int x, ref int y)
        {
            return Stride * y + x * BytesPerPixel;
        }
        /// <summary>
        /// Inverse of width*y+x; e.g. width 800 and index 1605 give (5, 2).
        /// </summary>
        protected Point IndexToPoint(int pointIndex)
        {
            Point point = new Point();
            point = new System.Drawing.Point(0, 0);
            point.X = pointIndex % BitmapWidth;
            point.Y = pointIndex / BitmapWidth;
            return point;
        }
        #endregion
    }
}

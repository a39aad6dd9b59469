// The graphic menu's region finder that ImageMap and FloodFillTool use: a fill
// tool base holding the colour map's pixels, the span stack of the scan-line fill, and the bitmap
// conversions between GDI+ and WPF.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace App
{
    /// <summary>One filled pixel.</summary>
    public struct FillSegment
    {
        public int X;
        public int Y;
    }

    /// <summary>A horizontal run of filled pixels, both ends included.</summary>
    public struct LineSpan
    {
        public int Left;
        public int Right;
        public int Y;

        public LineSpan(int left, int right, int y)
        {
            Left = left;
            Right = right;
            Y = y;
        }
    }

    public class SpanStack
    {
        LineSpan[] items;

        public SpanStack() : this(16) { }

        public SpanStack(int capacity)
        {
            items = new LineSpan[Math.Max(capacity, 16)];
        }

        public int Count { get; private set; }

        public void Push(ref LineSpan span)
        {
            if (Count == items.Length) Array.Resize(ref items, items.Length * 2);
            items[Count++] = span;
        }

        public LineSpan Pop()
        {
            return items[--Count];
        }
    }

    /// <summary>A bitmap copied into a byte array (32 bits a pixel, B, G, R, A), read and written in place.</summary>
    public class EditableBitmap : IDisposable
    {
        public Bitmap Bitmap { get; private set; }
        public byte[] Bytes { get; private set; }
        public int Stride { get; private set; }
        public int BytesPerPixel { get { return 4; } }

        public EditableBitmap(Bitmap source, PixelFormat format)
        {
            Bitmap = new Bitmap(source.Width, source.Height, format);
            using (Graphics graphics = Graphics.FromImage(Bitmap))
                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            BitmapData data = Bitmap.LockBits(new Rectangle(0, 0, Bitmap.Width, Bitmap.Height), ImageLockMode.ReadOnly, format);
            Stride = data.Stride;
            Bytes = new byte[data.Stride * Bitmap.Height];
            Marshal.Copy(data.Scan0, Bytes, 0, Bytes.Length);
            Bitmap.UnlockBits(data);
        }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }

    /// <summary>
    /// State of a fill: the colour map it reads (MapBitmap), the picture it paints into (DrawBitmap) and
    /// the pixels it has filled (Segments).
    /// </summary>
    public abstract class FillToolBase
    {
        public delegate void PreviewHandler(int x, int y);

        public EditableBitmap MapBitmap;
        public EditableBitmap DrawBitmap;
        public Color FillColor = Color.White;
        /// <summary>How far each of B, G, R may lie from the start colour and still count as the same region.</summary>
        public byte[] Tolerance = new byte[] { 0, 0, 0 };
        public bool IsPreviewEnabled;
        public PreviewHandler PreviewTarget;

        protected byte[] StartColor;
        protected bool[] PixelsChecked;
        protected FillSegment[] FilledPoints = new FillSegment[0];

        protected FillToolBase(FillToolBase source)
        {
            if (source == null) return;
            MapBitmap = source.MapBitmap;
            DrawBitmap = source.DrawBitmap;
            FillColor = source.FillColor;
            Tolerance = source.Tolerance;
        }

        /// <summary>The pixels of the last fill.</summary>
        public FillSegment[] Segments { get { return FilledPoints; } }

        protected EditableBitmap PixelData { get { return MapBitmap; } }
        protected byte[] Bits { get { return MapBitmap.Bytes; } }
        protected byte[] OverlayBits { get { return DrawBitmap == null ? null : DrawBitmap.Bytes; } }
        protected int BitmapWidth { get { return MapBitmap.Bitmap.Width; } }
        protected int BitmapHeight { get { return MapBitmap.Bitmap.Height; } }
        protected int Stride { get { return MapBitmap.Stride; } }
        protected int BytesPerPixel { get { return MapBitmap.BytesPerPixel; } }

        public abstract void FillFrom(Point startPoint);

        /// <summary>Clears what the last fill left: no pixel checked, room for every pixel of the map.</summary>
        protected void PrepareFill(Point startPoint)
        {
            PixelsChecked = new bool[BitmapWidth * BitmapHeight];
            FilledPoints = new FillSegment[BitmapWidth * BitmapHeight];
        }
    }

    /// <summary>Conversions between GDI+ bitmaps and WPF bitmap sources.</summary>
    public class BitmapConverter
    {
        public Bitmap ToBitmap(BitmapSource source)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(stream);
                using (Bitmap bitmap = new Bitmap(stream))
                    return new Bitmap(bitmap);
            }
        }

        public BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public Bitmap ResizeBitmap(Bitmap bitmap, int width, int height)
        {
            return new Bitmap(bitmap, width, height);
        }
    }
}

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ToolEditCommand.FloodFill
{
    /// <summary>
    /// A copy of a bitmap in the given pixel format with its pixel bytes in Bits (rows of Stride
    /// bytes); Update writes Bits back into Bitmap.
    /// </summary>
    public class EditableBitmap
    {
        public Bitmap Bitmap { get; private set; }
        public byte[] Bits { get; private set; }
        public int Stride { get; private set; }
        public int BytesPerPixel { get; private set; }

        public EditableBitmap(Bitmap source, PixelFormat format)
        {
            Rectangle all = new Rectangle(0, 0, source.Width, source.Height);
            Bitmap = source.Clone(all, format);
            BytesPerPixel = Image.GetPixelFormatSize(format) / 8;
            BitmapData data = Bitmap.LockBits(all, ImageLockMode.ReadOnly, format);
            Stride = data.Stride;
            Bits = new byte[Stride * source.Height];
            Marshal.Copy(data.Scan0, Bits, 0, Bits.Length);
            Bitmap.UnlockBits(data);
        }

        public void Update()
        {
            BitmapData data = Bitmap.LockBits(new Rectangle(0, 0, Bitmap.Width, Bitmap.Height), ImageLockMode.WriteOnly, Bitmap.PixelFormat);
            Marshal.Copy(Bits, 0, data.Scan0, Bits.Length);
            Bitmap.UnlockBits(data);
        }
    }
}

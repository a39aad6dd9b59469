/*
 * Provides static conversions between WPF BitmapSource, System.Drawing.Bitmap and a
 * two-dimensional PixelColor grid, plus helpers that recolour a list of pixel positions. GetPixels
 * normalises any source to Bgra32, copies its raw bytes and hands them to ConvertToPixelArray, and
 * ConvertToByteArray writes the same four-byte B,G,R,A layout back out. The GDI and WPF bitmap
 * types are bridged in both directions: a GDI bitmap handle that must be released with
 * DeleteObject, and an in-memory BMP encoding. The ChangeAPartOfBitmap methods first round-trip
 * their input through both conversions to get a separate Bitmap, then edit only that copy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
namespace ToolEditCommand
{
    public class BitmapImageHelper
    {
        /// <summary>
        /// Frees the GDI handle that Bitmap.GetHbitmap creates, which the garbage collector does
        /// not release.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns a grid indexed [row, column], so result[y, x], or null when source is null.
        /// </summary>
        public static PixelColor[,] GetPixels(BitmapSource source)
        {
            if (source != null)
            {
                // Converting to Bgra32 fixes every pixel at four bytes in blue, green, red, alpha
                // order, which is the layout ConvertToPixelArray reads.
                if (source.Format != PixelFormats.Bgra32) source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                int width = source.PixelWidth;
                int height = source.PixelHeight;
                PixelColor[,] result;
                byte[] arrByte = new byte[width * height * 4];
                // The stride is width * 4 because Bgra32 rows are packed with no padding in this
                // buffer.
                source.CopyPixels(arrByte, width * 4, 0);
                // Passing 3 makes ConvertToPixelArray step layernumber + 1 = 4 bytes per pixel,
                // matching Bgra32.
                result = ConvertToPixelArray(arrByte, width, height, 3);
                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Each pixel is read as layernumber + 1 consecutive bytes, so a pixel's first byte is at
        /// (i * width + j) * (layernumber + 1). For example, with width 10, layernumber 3, row 2
        /// and column 3, that gives 10*2*4 + 3 + 9 = 92, so blue, green, red and alpha come from
        /// bytes 92 to 95.
        /// </summary>
        public static PixelColor[,] ConvertToPixelArray(byte[] arrByte, int width, int height, int layernumber)
        {
            PixelColor[,] result = new PixelColor[height, width];
            for (int i = 0; i < height; i++)
            {
                int j = 0;

                // The loop runs while j < width, and j is advanced at the bottom of the body, so
                // every column of the row is visited once.
                for (int k = 0; j < width; k++)
                {
                    byte vBlue = arrByte[width * i * (layernumber + 1) + j + (j * layernumber)];
                    byte vGreen = arrByte[width * i * (layernumber + 1) + j + (j * layernumber) + 1];
                    byte vRed = arrByte[width * i * (layernumber + 1) + j + (j * layernumber) + 2];
                    byte vAlpha = arrByte[width * i * (layernumber + 1) + j + (j * layernumber) + 3];

                    result[i, j] = new PixelColor(vBlue, vGreen, vRed, vAlpha);
                    j++;
                }
            }
            return result;
        }

        /// <summary>
        /// Inverse of ConvertToPixelArray with a fixed four-byte step: pixel [i, j] goes to bytes
        /// (i * width + j) * 4 through +3 as blue, green, red, alpha. Any exception, including a
        /// null array, is shown in a message box and null is returned.
        /// </summary>
        public static byte[] ConvertToByteArray(PixelColor[,] pixelArray)
        {
            try
            {
                int height = pixelArray.GetLength(0);
                int width = pixelArray.GetLength(1);
                int step = 4;
                int lengh = height * width * step;
                byte[] result = new byte[lengh];
                for (int i = 0; i < height; i++)
                {
                    for (int j = 0; j < width; j++)
                    {
                        result[width * i * step + j * step] = pixelArray[i, j].Blue;
                        result[width * i * step + j * step + 1] = pixelArray[i, j].Green;
                        result[width * i * step + j * step + 2] = pixelArray[i, j].Red;
                        result[width * i * step + j * step + 3] = pixelArray[i, j].Alpha;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The image is round-tripped through a BMP encoding in memory. The returned Bitmap is
        /// a copy that does not depend on the stream, which is disposed when this method returns.
        /// </summary>
        public static System.Drawing.Bitmap ConvertBitMapImageToBitmap(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            using (MemoryStream outStream = new MemoryStream())
            {

                BitmapEncoder enc = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapSource));
                enc.Save(outStream);
                using (System.Drawing.Bitmap streamed = new System.Drawing.Bitmap(outStream))
                {
                    System.Drawing.Bitmap ccto = new System.Drawing.Bitmap(streamed);
                    return ccto;
                }
            }
        }
        public static System.Windows.Media.Imaging.BitmapSource ConvertBitMapToImageBitmap(System.Drawing.Bitmap bitmap)
        {
            System.Windows.Media.Imaging.BitmapSource ccto = null;
            // GetHbitmap allocates a GDI object, so the handle is deleted once
            // CreateBitmapSourceFromHBitmap has copied it.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                ccto = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                DeleteObject(hBitmap);
            }
            DeleteObject(hBitmap);
            return ccto;
        }

        /// <summary>
        /// Darkens each listed pixel of a copy, leaving bitmapSource unchanged. Each channel keeps
        /// c - c / 2 with integer division, so 201 becomes 201 - 100 = 101, and alpha is forced to
        /// 255. A position outside the bitmap makes GetPixel throw.
        /// </summary>
        public static System.Drawing.Bitmap ChangeAPartOfBitmap(System.Drawing.Bitmap bitmapSource, FloodFill.FillPosition[] arrChangePosition)
        {
            // Round-tripping through BitmapSource and a BMP stream yields a new Bitmap, so the
            // SetPixel calls below never touch the caller's bitmap.
            System.Drawing.Bitmap result = ConvertBitMapImageToBitmap(ConvertBitMapToImageBitmap(bitmapSource));

            foreach (FloodFill.FillPosition fp in arrChangePosition)
            {
                System.Drawing.Color c = result.GetPixel(fp.X, fp.Y);
                result.SetPixel(fp.X, fp.Y, System.Drawing.Color.FromArgb(255, c.R - (c.R / 2), c.G - (c.G / 2), c.B - (c.B / 2)));
            }
            return result;
        }
        /// <summary>
        /// Same as ChangeAPartOfBitmap, but moves each channel halfway toward white with (c + 255)
        /// / 2, so 100 becomes 355 / 2 = 177. Alpha is forced to 255.
        /// </summary>
        public static System.Drawing.Bitmap ChangeAPartOfBitmap2(System.Drawing.Bitmap bitmapSource, FloodFill.FillPosition[] arrChangePosition)
        {
            System.Drawing.Bitmap result = ConvertBitMapImageToBitmap(ConvertBitMapToImageBitmap(bitmapSource));
            foreach (FloodFill.FillPosition fp in arrChangePosition)
            {
                System.Drawing.Color c = result.GetPixel(fp.X, fp.Y);
                result.SetPixel(fp.X, fp.Y, System.Drawing.Color.FromArgb(255, (c.R + 255) / 2, (c.G + 255) / 2, (c.B + 255) / 2));
            }
            return result;
        }
    }


}

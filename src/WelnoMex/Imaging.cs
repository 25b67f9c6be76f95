/*
 * Turns a raw 8-bit grayscale scanner frame into PNG bytes for a browser and gives a rough
 * percentage of dark pixels. Both methods read the same buffer: one byte per pixel, row after row,
 * w bytes to a row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace OBBETIX.ScannerBridge
{
    internal static class Imaging
    {
        /// <summary>Raw 8-bit grayscale scanner frame to PNG (browsers cannot show raw bytes).</summary>
        public static byte[] ToPng(byte[] raw, int w, int h)
        {
            // The palette is read, edited and assigned back because the Palette property hands out
            // a copy. Entry i becomes the gray R=G=B=i, so each raw byte shows as its own shade.
            using (var bmp = new Bitmap(w, h, PixelFormat.Format8bppIndexed))
            {
                ColorPalette pal = bmp.Palette;
                for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = pal;

                BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h),
                                            ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                // Rows are copied one at a time because Stride can be wider than w, since GDI+
                // pads rows to four bytes. For example, w=258 gives a stride of 260, so the source
                // offset is row*258 and the destination is Scan0+row*260.
                for (int row = 0; row < h; row++)
                    System.Runtime.InteropServices.Marshal.Copy(raw, row * w,
                        new IntPtr(d.Scan0.ToInt64() + row * (long)d.Stride), w);
                bmp.UnlockBits(d);

                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Rough 0-100 share of dark pixels, sampling every fourth byte of the frame.</summary>
        public static int Coverage(byte[] raw, int w, int h)
        {
            if (raw == null || raw.Length == 0) return 0;
            int dark = 0, total = 0;
            // Only indices 0, 4, 8 and so on are sampled, and a byte below 160 counts as dark. For
            // example, 30 dark bytes out of 120 sampled returns 25.
            for (int i = 0; i < raw.Length; i += 4)
            {
                total++;
                if (raw[i] < 160) dark++;
            }
            return (int)Math.Round(100.0 * dark / Math.Max(1, total));
        }
    }
}

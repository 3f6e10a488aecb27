using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Weltezo.Screens.Framework
{
    /// <summary>
    /// Allows a BPP bitmap to be represented.
    /// </summary>
    internal class BppBitmap
    {
        private Bitmap _image;
        private bool invertColour = false;

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        static extern int DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);

        static int SRCCOPY = 0x00CC0020;

        static uint BI_RGB = 0;

        static uint DIB_RGB_COLORS = 0;

        /// <summary>
        /// Packs b, r and g into the low three bytes. Every call here passes equal components, so
        /// channel placement has no visible effect.
        /// </summary>
        private static uint MAKERGB(int r, int g, int b)
        {
            return (uint)((((b) & 0xff) ) | (((r) & 0xff) << 8) | (((g) & 0xff) << 16));
        }

        public BppBitmap(byte[] data, int width, int height)
        {
            _image = BppToBitmap(data, width, height);
        }

        /// <summary>
        /// Keeps the given Bitmap itself, so later changes to it show up in BppData.
        /// </summary>
        public BppBitmap(Bitmap image)
        {
            _image = image;
        }

        public Bitmap Image
        {
            get
            {
                return _image;
            }
        }

        public bool InvertColour
        {
            get { return invertColour; }
            set { invertColour = value; }
        }

        //internal native convert

        private struct BITMAPINFO
        {
            /// <summary>
            /// Mirrors BITMAPINFOHEADER (40 bytes) followed by a 256-entry colour table.
            /// </summary>
            public uint biSize;
            public int biWidth, biHeight;
            public short biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst=256)]
            public uint[] cols;
        }

        /// <summary>
        /// data holds 1-bit rows in the 4-byte-aligned stride, e.g. 16 bytes per row for width 128.
        /// The result is height × width.
        /// </summary>
        private Bitmap BppToBitmap(byte[] array, int width, int height)
        {
            // Allocate a 1 bpp bitmap and copy the bitmap data
            // received from the PanelServer.

            // Made 1 bpp from the start: Mono's GDI+ cannot write 1 bpp bits into a 32 bpp bitmap.
            Bitmap bmp1bpp = new Bitmap(width, height, PixelFormat.Format1bppIndexed);

            // Width and height are swapped because the image is rotated 270° before drawing.
            Bitmap bmp = new Bitmap(height, width);

            BitmapData bitmapData = bmp1bpp.LockBits(new Rectangle(new Point(0, 0), bmp1bpp.Size),
                ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            int bufferLength = Math.Abs(bitmapData.Stride) * bitmapData.Height;
            // A short array leaves the remaining rows zero, and extra bytes are ignored.
            Marshal.Copy(array, 0, bitmapData.Scan0, Math.Min(array.Length, bufferLength));
            bmp1bpp.UnlockBits(bitmapData);

            // Rotate the bitmap so it's the right way up.

            bmp1bpp.RotateFlip(RotateFlipType.Rotate270FlipNone);

            // Draw it onto the destination, white kept and black mapped to blue.

            Graphics g2 = Graphics.FromImage(bmp);
            ImageAttributes ia2 = new ImageAttributes();
            Rectangle r2 = new System.Drawing.Rectangle(0, 0, height, width);
            ColorMap[] c2 = new ColorMap[2];

            c2[0] = new ColorMap();
            c2[0].NewColor = Color.White;
            c2[0].OldColor = Color.White;
            c2[1] = new ColorMap();
            c2[1].NewColor = Color.Blue;
            c2[1].OldColor = Color.Black;

            ia2.SetRemapTable(c2);
            ia2.SetColorKey(Color.Black, Color.Black);

            g2.DrawImage(bmp1bpp, r2, 0, 0, height, width, GraphicsUnit.Pixel, ia2);

            bmp1bpp.Dispose();
            return bmp;
        }

        /// <summary>
        /// Converts a bitmap to a byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] BppData()
        {
            //Convert a bitmap to a 1bpp (not monochrome) bitmap data stream.

            //Convert the bitmap into an array of bytes and send them to the device.

            int bufferSize = 0;
            Bitmap bmp1bpp;
            byte[] bmpBytes = null;

            bmp1bpp = BitmapToBpp(_image, 1);

            BitmapData bmpData = bmp1bpp.LockBits(
                new Rectangle(new Point(0, 0), bmp1bpp.Size),
                ImageLockMode.ReadOnly,
                PixelFormat.Format1bppIndexed);

            // Expects a negative Stride (rows stored bottom-up), which makes this size positive. A
            // stride of −16 with 128 rows gives 2048 bytes. The bottom row, at the lowest address,
            // is copied first.
            bufferSize = -bmpData.Stride * bmpData.Height;
            bmpBytes = new byte[bufferSize];

            Marshal.Copy(new IntPtr(bmpData.Scan0.ToInt64() + (long)bmpData.Stride * (bmpData.Height - 1)),
                bmpBytes,
                0,
                bufferSize);

            bmp1bpp.UnlockBits(bmpData);

            return bmpBytes;
        }

        private Bitmap BitmapToBpp(Bitmap b, int bpp)
        {
            if ((bpp != 1) && (bpp != 8))
            {
                throw new ArgumentException("1 or 8", "bpp");
            }
            
            int w = b.Width;
            int h = b.Height;
            // GetHbitmap creates a new GDI bitmap that must be deleted explicitly.
            IntPtr hbmp = b.GetHbitmap(); // this is the ORIGINAL
            
            // Make a BITMAPINFO with the DIB pixels the same as the existing bitmap
            // Fake a BITMAPINFO
            BITMAPINFO bi = new BITMAPINFO();
            bi.biSize = (uint)40;
            
            bi.biWidth = w;
            // A positive height requests a bottom-up DIB.
            bi.biHeight = h;
            bi.biPlanes = 1;
            bi.biBitCount = (short)bpp;
            bi.biCompression = BI_RGB;
            // Rounds the width up to whole bytes at 1 bpp. Width 100 becomes 104 pixels, which is
            // 13 bytes per row.
            bi.biSizeImage = (uint)(((w + 7) & 0xFFFFFFF8) * h / 8);
            bi.biXPelsPerMeter = 1000000;
            bi.biYPelsPerMeter = 1000000;
            uint colors = (uint)(1 << bpp);
            bi.biClrUsed = colors;
            bi.biClrImportant = colors;

            bi.cols = new uint[256];

            // invertColour swaps the palette entries, deciding whether white pixels come out as 1
            // bits or 0 bits.
            if (bpp == 1)
            {
                // White is actually most Blue Controls seem to think that black is off.
                if (invertColour)
                {
                    bi.cols[0] = MAKERGB(255, 255, 255);
                    bi.cols[1] = MAKERGB(0, 0, 0);
                }
                else
                {
                    bi.cols[0] = MAKERGB(0, 0, 0);
                    bi.cols[1] = MAKERGB(255, 255, 255);
                }
            }
            else
            {
                for (int i = 0; i < (long)colors; i++)
                {
                    // Create a greyscale version
                    bi.cols[i] = MAKERGB(i, i, i);
                }
            }
            
            IntPtr bits;
            IntPtr hdib = CreateDIBSection(IntPtr.Zero,
                ref bi,
                DIB_RGB_COLORS,
                out bits,
                IntPtr.Zero,
                0);
            // The screen DC serves only as the template for the two memory DCs.
            IntPtr sdc = GetDC(IntPtr.Zero);    // First we obtain the DC for the screen
            
            // Next, create a DC for the original hbitmap
            IntPtr hdc = CreateCompatibleDC(sdc);
            SelectObject(hdc, hbmp);
            
            // and create a DC for the DIB, while _hdc is still in scope
            IntPtr hdcDib = CreateCompatibleDC(sdc);
            SelectObject(hdcDib, hdib);
            
            // Now, copy it over. Since the destination is 1bpp, Windows will calculate which colours to use
            // to match the original bitmap.
            BitBlt(hdcDib, 0, 0, w, h, hdc, 0, 0, SRCCOPY);

            // FromHbitmap copies the pixels into a GDI+ bitmap, so the DIB can be deleted right
            // after.
            Bitmap result = System.Drawing.Image.FromHbitmap(hdib);

            // These GDI handles are not freed by the garbage collector, so each one created above
            // is released here.
            DeleteDC(hdc);
            DeleteDC(hdcDib);
            ReleaseDC(IntPtr.Zero, sdc);
            DeleteObject(hbmp);
            DeleteObject(hdib);

            return result;
        }
    }
}

using System;
using System.Linq;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// This class will create a 1 bpp bitmap from the byte data passed to it.
    /// </summary>
    internal class BppBitmap
    {
        // Copies the source rectangle directly to the destination rectangle.
        private static int SRCCOPY = 0x00CC0020;
        private static uint BI_RGB = 0x0;
        private static uint DIB_RGB_COLORS = 0x00;
        private bool invertColour = false;
        private System.Drawing.Bitmap copiedImage = null;

        #region System Methods

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private extern static bool DeleteObject(IntPtr hDc);

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        private extern static IntPtr CreateCompatibleDC(IntPtr hDC);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr bmp);

        [DllImport("gdi32.dll")]
        private static extern Boolean BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, Int32 rop);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER pBMI, uint Usage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;

            /// <summary>
            /// The colour table always holds 256 entries. biSize still reports only the 40-byte
            /// header, so GDI reads the table that follows it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        }

        /// <summary>
        /// Pack a colour table entry.
        /// </summary>
        /// <param name="green">value placed in the second byte</param>
        /// <param name="red">value placed in the third byte</param>
        /// <param name="blue">value placed in the lowest byte</param>
        /// <returns>packed colour entry</returns>
        private static uint CreateColourData(int green, int red, int blue)
        {
            // Blue goes in the lowest byte, then green, then red, which is the byte order GDI
            // expects for colour table entries.
            return (uint)(blue & 0xff | (green & 0xff) << 8 | (red & 0xff) << 16);
        }
        #endregion //System Methods

        #region Public Methods

        /// <summary>
        /// Create a bitmap from the byte data supplied, width and height.
        /// </summary>
        /// <param name="data">byte data of pixels</param>
        /// <param name="width">width of bitmap</param>
        /// <param name="height">height of bitmap</param>
        public BppBitmap(byte[] data, int width, int height)
        {
            copiedImage = GetReferenceBitmap(data, width, height);
        }

        /// <summary>
        /// Use the supplied bitmap image.
        /// </summary>
        /// <param name="image">bitmap image to hold</param>
        public BppBitmap(System.Drawing.Bitmap image)
        {
            copiedImage = image;
        }

        /// <summary>
        /// Return the supplied bitmap image
        /// </summary>
        public System.Drawing.Bitmap Image
        {
            get
            {
                return copiedImage;
            }
        }

        /// <summary>
        /// Allow the colour of the image to be inverted (ie White on black instead of Black on white).
        /// </summary>
        public bool InvertColour { get { return invertColour; } set { invertColour = value; } }

        /// <summary>
        /// Create a rotated, colour mapped bitmap from 1bpp byte data.
        /// </summary>
        /// <param name="data">byte data</param>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <returns>the rotated bitmap</returns>
        private Bitmap GetReferenceBitmap(byte[] data, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            Bitmap bitmap1 = new Bitmap(height, width);
            try
            {
                System.Drawing.Imaging.BitmapData imgdata = bitmap.LockBits(new Rectangle(new Point(0,0), bitmap.Size), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
                // data must not be longer than stride * height. Each row is padded to a 4-byte
                // multiple, so a width of 128 needs 16 bytes per row and a width of 130 needs 20.
                Marshal.Copy(data, 0, imgdata.Scan0, data.Length);
                bitmap.UnlockBits(imgdata);
            }
            catch (Exception)
            {
                throw;
            }

            // Rotating by 270 degrees swaps the sides, which is why bitmap1 and destRect are sized
            // height by width.
            bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
            Graphics g = System.Drawing.Graphics.FromImage(bitmap1);
            ImageAttributes imageAttributes = new ImageAttributes();
            Rectangle destRect = new Rectangle(0, 0, height, width);
            ColorMap[] colourMapArray = new ColorMap[2];
            colourMapArray[0] = new ColorMap();
            colourMapArray[0].NewColor = System.Drawing.Color.White;
            colourMapArray[0].OldColor = System.Drawing.Color.White;
            colourMapArray[1] = new ColorMap();
            colourMapArray[1].NewColor = System.Drawing.Color.Blue;
            colourMapArray[1].OldColor = System.Drawing.Color.Black;
            // White stays white and black becomes blue, while the colour key also makes black
            // transparent for this draw.
            imageAttributes.SetRemapTable(colourMapArray);
            imageAttributes.SetColorKey(Color.Black, Color.Black);
            g.DrawImage(bitmap, destRect, 0, 0, height, width, GraphicsUnit.Pixel, imageAttributes);
            bitmap.Dispose();

            return bitmap1;            
        }

        /// <summary>
        /// Create 1 bpp data from the bitmap
        /// </summary>
        /// <param name="offset">offset to start</param>
        /// <returns>1bpp data</returns>
        public byte[] BppData(int offset)
        {
            int arraySize;

            System.Drawing.Bitmap dataBitmap;
            byte[] byteData = null;

            dataBitmap = Map(this.copiedImage, 1);
            // Locking as Format1bppIndexed keeps the DIB's own bit layout, so the copied bytes are
            // exactly the packed data that was produced.
            System.Drawing.Imaging.BitmapData imgdata = dataBitmap.LockBits(new Rectangle(new Point(0,0), dataBitmap.Size), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            // The sign flip assumes a negative stride, which GDI+ reports when the rows are stored
            // bottom-up, so the top row is last in memory. Example: a stride of -16 with a height
            // of 128 gives 2048 bytes.
            arraySize = -imgdata.Stride * imgdata.Height;

            byteData = new byte[arraySize];
            // Scan0 points at the top row, which sits at the highest address. Stepping back
            // (arraySize - offset) bytes from there lands on the buffer start when offset equals
            // the row size. Example: 2048 - 16 = 2032, and Scan0 - 2032 is the first byte.
            Marshal.Copy(new IntPtr(imgdata.Scan0.ToInt64() - (arraySize - offset)), byteData, 0, arraySize);

            dataBitmap.UnlockBits(imgdata);
            dataBitmap.Dispose();

            return byteData;
        }

        /// <summary>
        /// Create a bitmap of the given format from the bitmap
        /// </summary>
        /// <param name="bitmap">bitmap to convert</param>
        /// <param name="greyScaleFormat">bits per pixel 8 for greyscale or 1 for 1BPP</param>
        /// <returns>bitmap of specified format</returns>
        private System.Drawing.Bitmap Map(System.Drawing.Bitmap bitmap, int greyScaleFormat)
        {
            switch (greyScaleFormat)
            {
                case 1:
                case 8: break;
                // Any bit depth other than 1 or 8 is rejected before any GDI objects are created.
                default: throw new ArgumentException("Only BPP values of 8 and 1 are supported.", "greyscalebpp");
            }
            int width = bitmap.Width;
            int height = bitmap.Height;

            IntPtr bitmapPointer = bitmap.GetHbitmap();

            BITMAPINFOHEADER bitmapInfo = new BITMAPINFOHEADER();
            // The value 40 is the size of the header fields alone, without the colour table.
            bitmapInfo.biSize = 40u;
            bitmapInfo.biWidth = width;
            bitmapInfo.biHeight = height;
            bitmapInfo.biPlanes = 1;
            bitmapInfo.biBitCount = (short)greyScaleFormat;
            bitmapInfo.biCompression = BI_RGB;
            // The width is rounded up to a whole byte and counted at one bit per pixel. Example:
            // width 130 becomes 136, and 136 * 64 / 8 gives 1088 bytes for a height of 64.
            bitmapInfo.biSizeImage = (uint)(((width + 7L & 0xfffffff8) * height) / 8L);
            bitmapInfo.biXPelsPerMeter = 1000000;
            bitmapInfo.biYPelsPerMeter = 1000000;

            // 1 bpp gives 2 palette entries and 8 bpp gives 256, which matches the size of the
            // cols array.
            uint numberOfColors = (uint)(1 << greyScaleFormat);
            bitmapInfo.biClrUsed = numberOfColors;
            bitmapInfo.biClrImportant = numberOfColors;
            bitmapInfo.cols = new uint[256];
            if (greyScaleFormat == 1)
            {
                // Inverting swaps only the palette, so the same picture packs with 0 and 1 bits
                // exchanged.
                if (InvertColour)
                {
                    bitmapInfo.cols[0] = CreateColourData(0xff, 0xff, 0xff);
                    bitmapInfo.cols[1] = CreateColourData(0x00, 0x00, 0x00);
                }
                else
                {
                    bitmapInfo.cols[0] = CreateColourData(0x00, 0x00, 0x00);
                    bitmapInfo.cols[1] = CreateColourData(0xff, 0xff, 0xff);
                }
            }
            else
            {
                // At 8 bpp, palette index n is a grey of level n, from 0 up to 255.
                for (int index = 0; index < (long)numberOfColors; index++)
                {
                    bitmapInfo.cols[index] = CreateColourData(index, index, index);
                }
            }

            IntPtr bitsPointer;
            // DIB_RGB_COLORS makes GDI read the cols table as literal RGB values.
            IntPtr hbitmap = CreateDIBSection(IntPtr.Zero, ref bitmapInfo, DIB_RGB_COLORS, out bitsPointer, IntPtr.Zero, 0);

            IntPtr dc = GetDC(IntPtr.Zero);

            IntPtr bgSrcDC = CreateCompatibleDC(dc);
            // The source HBITMAP has to be selected into a DC before BitBlt can read from it.
            SelectObject(bgSrcDC, bitmapPointer);

            IntPtr hdcDest = CreateCompatibleDC(dc);

            SelectObject(hdcDest, hbitmap);
            // Blitting into the DIB section converts each pixel to the nearest entry of the
            // palette set above.
            BitBlt(hdcDest, 0, 0, width, height, bgSrcDC, 0, 0, SRCCOPY);

            // FromHbitmap runs before the DCs and handles are freed, because hbitmap must still be
            // valid when it is read.
            System.Drawing.Bitmap fBitmap = System.Drawing.Bitmap.FromHbitmap(hbitmap);
            DeleteDC(bgSrcDC);
            DeleteDC(hdcDest);
            ReleaseDC(IntPtr.Zero, dc);

            // GetHbitmap creates a new GDI handle, so it is deleted here together with the DIB
            // section.
            DeleteObject(bitmapPointer);
            DeleteObject(hbitmap);

            return fBitmap;
        }

        #endregion //Public Methods
    }
}

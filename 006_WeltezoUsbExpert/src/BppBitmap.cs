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
        private bool invertColour = false;
        private System.Drawing.Bitmap copiedImage = null;

        #region System Methods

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
            int stride;
            byte[] byteData = null;

            // The packed rows of a bottom-up DIB: the bottom row first, each row padded to whole
            // 32-bit words.
            byte[] dibData = Map(this.copiedImage, 1, out stride);
            arraySize = stride * this.copiedImage.Height;

            byteData = new byte[arraySize];
            // The copy starts (offset - stride) bytes into the packed rows, so an offset equal to
            // the row size copies them all. Bytes that would come from before or after the rows
            // stay 0.
            int start = offset - stride;
            for (int i = 0; i < arraySize; i++)
            {
                if (start + i >= 0 && start + i < dibData.Length)
                {
                    byteData[i] = dibData[start + i];
                }
            }

            return byteData;
        }

        /// <summary>
        /// Pack the bitmap into palette indices of the given depth, as a bottom-up DIB holds them
        /// </summary>
        /// <param name="bitmap">bitmap to convert</param>
        /// <param name="greyScaleFormat">bits per pixel 8 for greyscale or 1 for 1BPP</param>
        /// <param name="stride">bytes per packed row</param>
        /// <returns>packed rows, bottom row first</returns>
        private byte[] Map(System.Drawing.Bitmap bitmap, int greyScaleFormat, out int stride)
        {
            switch (greyScaleFormat)
            {
                case 1:
                case 8: break;
                // Any bit depth other than 1 or 8 is rejected before anything is converted.
                default: throw new ArgumentException("Only BPP values of 8 and 1 are supported.", "greyscalebpp");
            }
            int width = bitmap.Width;
            int height = bitmap.Height;

            // 1 bpp gives 2 palette entries and 8 bpp gives 256.
            uint numberOfColors = (uint)(1 << greyScaleFormat);
            uint[] cols = new uint[numberOfColors];
            if (greyScaleFormat == 1)
            {
                // Inverting swaps only the palette, so the same picture packs with 0 and 1 bits
                // exchanged.
                if (InvertColour)
                {
                    cols[0] = CreateColourData(0xff, 0xff, 0xff);
                    cols[1] = CreateColourData(0x00, 0x00, 0x00);
                }
                else
                {
                    cols[0] = CreateColourData(0x00, 0x00, 0x00);
                    cols[1] = CreateColourData(0xff, 0xff, 0xff);
                }
            }
            else
            {
                // At 8 bpp, palette index n is a grey of level n, from 0 up to 255.
                for (int index = 0; index < (long)numberOfColors; index++)
                {
                    cols[index] = CreateColourData(index, index, index);
                }
            }

            // Rows are rounded up to whole 32-bit words.
            stride = ((width * greyScaleFormat + 31) / 32) * 4;
            byte[] packed = new byte[stride * height];

            int[] pixels = new int[width * height];
            using (var argb = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(argb))
                {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(bitmap, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData argbData = argb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(argbData.Scan0.ToInt64() + (long)y * argbData.Stride), pixels, y * width, width);
                }
                argb.UnlockBits(argbData);
            }

            for (int y = 0; y < height; y++)
            {
                // Bottom-up: the top row of the image is the last packed row.
                int rowStart = (height - 1 - y) * stride;
                for (int x = 0; x < width; x++)
                {
                    int pixel = pixels[y * width + x];
                    int alpha = (pixel >> 24) & 0xff;
                    // Transparent pixels show the light grey (211) background a GDI bitmap gets
                    // from GetHbitmap.
                    int red = (((pixel >> 16) & 0xff) * alpha + 211 * (255 - alpha)) / 255;
                    int green = (((pixel >> 8) & 0xff) * alpha + 211 * (255 - alpha)) / 255;
                    int blue = ((pixel & 0xff) * alpha + 211 * (255 - alpha)) / 255;

                    // Each pixel takes the nearest entry of the palette, as a blit into a DIB
                    // section does.
                    int nearest = 0;
                    long nearestDistance = long.MaxValue;
                    for (int index = 0; index < cols.Length; index++)
                    {
                        int dr = red - (int)((cols[index] >> 16) & 0xff);
                        int dg = green - (int)((cols[index] >> 8) & 0xff);
                        int db = blue - (int)(cols[index] & 0xff);
                        long distance = (long)dr * dr + (long)dg * dg + (long)db * db;
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = index;
                        }
                    }

                    if (greyScaleFormat == 1)
                    {
                        // The leftmost pixel is the highest bit of its byte.
                        packed[rowStart + x / 8] |= (byte)(nearest << (7 - x % 8));
                    }
                    else
                    {
                        packed[rowStart + x] = (byte)nearest;
                    }
                }
            }

            return packed;
        }

        #endregion //Public Methods
    }
}

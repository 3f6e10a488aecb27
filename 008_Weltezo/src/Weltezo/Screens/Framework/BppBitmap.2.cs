/*
 * Converts between packed one-bit-per-pixel byte data and GDI+ bitmaps. One constructor decodes a
 * byte array into a rotated, recoloured Bitmap through BppToBitmap, and the other wraps an
 * existing Bitmap. BppData goes the other way: BitmapToBpp copies the image through GDI into a
 * bottom-up 1bpp DIB whose palette depends on InvertColour, and the rows are then copied out as
 * bytes, so InvertColour must be set before BppData is called.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Weltezo.Screens.Framework
{
	class BppBitmap
	{
		/// <summary>
		/// SRCCOPY is the raster operation that copies source pixels unchanged, BI_RGB marks the
		/// DIB as uncompressed, and DIB_RGB_COLORS means the colour table holds literal RGB values.
		/// </summary>
		static int SRCCOPY = 0x00CC0020;
		static uint BI_RGB = 0;
		static uint DIB_RGB_COLORS = 0;
		[StructLayout(LayoutKind.Sequential)]
		struct BITMAPINFO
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
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
			public uint[] cols;
		}

		[DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
		private static extern bool DeleteObject(IntPtr hObject);

		[DllImport("user32.dll", EntryPoint = "GetDC")]
		private static extern IntPtr GetDC(IntPtr hwnd);

		[DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
		private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("user32.dll", EntryPoint = "ReleaseDC")]
		private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

		[DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
		private static extern int DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll", EntryPoint = "SelectObject")]
		private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

		[DllImport("gdi32.dll", EntryPoint = "BitBlt")]
		private static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h,
											IntPtr hdcSrc, int xSrc, int ySrc, int rop);

		[DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
		private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits,
								   IntPtr hSection, uint dwOffset);

		/// <summary>
		/// Puts b in the low byte, r in bits 8-15 and g in bits 16-23; every call here passes three
		/// equal values, e.g. (255,255,255) gives 0x00FFFFFF, so the placement still yields a grey.
		/// </summary>
		private static uint MAKERGB(int r, int g, int b)
		{
			return ((uint)((b & 0xff) | ((r & 0xff) << 8) | ((g & 0xff) << 16)));
		}

		private Bitmap _image;

		public BppBitmap(byte[] data, int width, int height)
		{
			_image = BppToBitmap(data, width, height);
		}
		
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

		private bool invertColour;
		public bool InvertColour
		{
			get
			{
				return invertColour;
			}
			set
			{
				invertColour = value;
			}
		}

		/// <summary>
		/// The array is written straight into a width by height 1bpp buffer, so it must already use
		/// that bitmap's row stride and be no longer than the locked buffer. After the 270-degree
		/// turn the image is height wide and width tall, hence the swapped sizes of rotated90 and
		/// rcDest. It is then drawn with a remap sending black to blue and a colour key on black.
		/// </summary>
		private Bitmap BppToBitmap(byte[] array, int width, int height)
		{
			Bitmap result = new Bitmap(width, height);
			
			Bitmap rotated90 = new Bitmap(height, width);

			BitmapData bitmapData = result.LockBits(new Rectangle(Point.Empty, result.Size), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

			Marshal.Copy(array, 0, bitmapData.Scan0, array.Length);

			result.UnlockBits(bitmapData);

			//rotate 270 degree clockwise..
			result.RotateFlip(RotateFlipType.Rotate270FlipNone);
			

			Graphics g = Graphics.FromImage(rotated90);
			ImageAttributes imageAttributes = new ImageAttributes();

			Rectangle rcDest = new Rectangle(0, 0, height, width);

			ColorMap[] colorMap = new ColorMap[2];
			colorMap[0] = new ColorMap();
			colorMap[0].NewColor = Color.White;
			colorMap[0].OldColor = Color.White;

			colorMap[1] = new ColorMap();
			colorMap[1].NewColor = Color.Blue;
			colorMap[1].OldColor = Color.Black;

			imageAttributes.SetRemapTable(colorMap);
			imageAttributes.SetColorKey(Color.Black, Color.Black);

			g.DrawImage(result, rcDest, 0, 0, height, width, GraphicsUnit.Pixel, imageAttributes);

			result.Dispose();

			return rotated90;
		}


		public byte[] BppData()
		{
			byte[] bytes = null;
			Bitmap bmp = BitmapToBpp(_image, 1);

			BitmapData bitmapData = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);

			// len is positive only when Stride is negative, meaning rows are stored bottom-up. The
			// copy then starts at the bottom row, the lowest address of the buffer.
			int len = -bitmapData.Stride * bitmapData.Height;

			// Example: a 100-pixel-wide, 2-row image has 13-byte rows padded to 16, so Stride is
			// -16 and len is 32; the start Scan0 - 32 + 16 = Scan0 - 16 is the bottom row.
			bytes = new byte[len];
			Marshal.Copy(new IntPtr(bitmapData.Scan0.ToInt64() - len - bitmapData.Stride), bytes, 0, len);

			bmp.UnlockBits(bitmapData);

			return bytes;
		}

		/// <summary>
		/// Only 1 or 8 bits per pixel are accepted. The positive biHeight makes the DIB bottom-up,
		/// which BppData relies on. In 1bpp index 0 is black unless InvertColour is set, which
		/// makes it white; 8bpp gets 256 grey levels.
		/// </summary>
		private Bitmap BitmapToBpp(Bitmap b, int bpp)
		{
			if (bpp != 1 && bpp != 8)
				throw new ArgumentException("1 or 8", "bpp");

			int w = b.Width, h = b.Height;
			IntPtr hbmOld = b.GetHbitmap();
			BITMAPINFO bmi = new BITMAPINFO();
			bmi.biSize = 40;  // the structure size
			bmi.biWidth = w;
			bmi.biHeight = h;
			bmi.biPlanes = 1;
			bmi.biBitCount = (short)bpp;         // 1, 4, 8, or 24 
			bmi.biCompression = BI_RGB;
			bmi.biSizeImage = (uint)(((w + 7) & 0xFFFFFFF8) * h / 8);
			bmi.biXPelsPerMeter = 1000000;   // not really important
			bmi.biYPelsPerMeter = 1000000;   // not really important 
			// Now for the colour table.
			uint ncols = (uint)1 << bpp;
			bmi.biClrUsed = ncols;
			bmi.biClrImportant = ncols;
			bmi.cols = new uint[256];       // Use the maximum size in case it is 8 bit
			if (bpp == 1)
			{
				if (invertColour)
				{
					bmi.cols[0] = MAKERGB(255, 255, 255);
					bmi.cols[1] = MAKERGB(0, 0, 0);

				}
				else
				{
					bmi.cols[0] = MAKERGB(0, 0, 0);
					bmi.cols[1] = MAKERGB(255, 255, 255);
				}
			}
			else
				for (int i = 0; i < (int)ncols; i++)
				{
					bmi.cols[i] = MAKERGB(i, i, i);
				}

			// The source HBITMAP and the new DIB are each selected into a memory DC compatible
			// with the screen, and BitBlt between them reduces the colours to the DIB palette;
			// afterwards both DCs, the screen DC and both GDI bitmaps are released.
			IntPtr pbits;    // pointer to the bitmap bits
			IntPtr hbm = CreateDIBSection(IntPtr.Zero, ref bmi, DIB_RGB_COLORS, out pbits, IntPtr.Zero, 0);

			IntPtr dispDC = GetDC(IntPtr.Zero);
			IntPtr hdc = CreateCompatibleDC(dispDC);
			SelectObject(hdc, hbmOld);
			IntPtr newhdc = CreateCompatibleDC(dispDC);
			SelectObject(newhdc, hbm);

			// Now do the conversion
			BitBlt(newhdc, 0, 0, w, h, hdc, 0, 0, SRCCOPY);
			Bitmap bNew = System.Drawing.Image.FromHbitmap(hbm);
			DeleteDC(hdc);
			DeleteDC(newhdc);
			ReleaseDC(IntPtr.Zero, dispDC);
			DeleteObject(hbmOld);
			DeleteObject(hbm);
			return bNew;
		}
	}
}

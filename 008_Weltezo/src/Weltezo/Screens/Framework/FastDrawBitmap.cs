/*
 * Copies an image or icon into a new Bitmap created against the given Graphics, so the copy takes
 * that surface's resolution; Image exposes the copy, Dispose releases it, and the source stays
 * with the caller.
 */
using System;
using System.Drawing;

namespace Weltezo.Screens.Framework
{
	public class FastDrawBitmap : IDisposable
	{
		private Bitmap image;
		
		public FastDrawBitmap(Image bitmap, Graphics g)
		{
			image = new Bitmap(bitmap.Width, bitmap.Height, g);
			Graphics imgGraphics = Graphics.FromImage(image);
			imgGraphics.DrawImage(bitmap, 0, 0);
			imgGraphics.Dispose();
		}

		public FastDrawBitmap(Icon icon, Graphics g)
		{
			image = new Bitmap(icon.Width, icon.Height, g);
			Graphics imgGraphics = Graphics.FromImage(image);
			imgGraphics.DrawIcon(icon, 0, 0);
			imgGraphics.Dispose();
		}

		public Bitmap Image
		{
			get { return image; }
		}
		
		#region IDisposable Members

		public void Dispose()
		{
			if (image != null)
			{
				image.Dispose();
			}
		}
		#endregion
	}
}

/*
 * Reads the screen's horizontal and vertical logical DPI through GDI: it gets the screen device
 * context, queries the two LOGPIXELS indexes, then releases the context.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Maps.UI.Views
{
	public static class DpiReader
	{
		[DllImport("gdi32.dll")]
		static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

		[DllImport("user32.dll")]
		static extern IntPtr GetDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		private static readonly Int32 LOGPIXELSX = 88;
		private static readonly Int32 LOGPIXELSY = 90;

		public static Point GetSystemDpi()
		{
			Point result = new Point();
			IntPtr hDC = GetDC(IntPtr.Zero);
			result.X = GetDeviceCaps(hDC, LOGPIXELSX);
			result.Y = GetDeviceCaps(hDC, LOGPIXELSY);
			// Releasing pairs with GetDC; skipping it would leak a screen device context per call.
			ReleaseDC(IntPtr.Zero, hDC);
			return result;
		}
	}
}

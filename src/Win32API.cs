using System;
using System.Runtime.InteropServices;

namespace Jaltetro.Core
{
	/// <summary>
	/// The user32.dll calls that embed a child window and send it its settings.
	/// </summary>
	public static class Win32API
	{
		// The data of a WM_COPYDATA (74) message; lpData is a null-terminated UTF-8 string.
		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			[MarshalAs(UnmanagedType.LPUTF8Str)]
			public string lpData;
		}

		[DllImport("user32.dll")]
		public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

		// Returns the previous parent window, 0 on failure.
		[DllImport("user32.dll")]
		public static extern int SetParent(IntPtr child, IntPtr newParent);

		[DllImport("user32.dll")]
		public static extern int SetWindowLong(HandleRef hWnd, int index, int newLong);

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, ref COPYDATASTRUCT lParam);
	}
}

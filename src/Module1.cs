/*
 * Supplies C-runtime and Win32-style helpers plus the entry point. GetLocalTime fills the 16-byte
 * _SYSTEMTIME with eight ushorts at 2-byte offsets, rand draws from one shared Random, and Main
 * runs Form1.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace proga
{
	// Native structs of the converted code, reached only by byte offsets (see Form1).
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	public struct _SYSTEMTIME
	{
	}
	[StructLayout(LayoutKind.Sequential, Size = 160)]
	public struct binfile
	{
	}
	[StructLayout(LayoutKind.Sequential, Size = 128)]
	public struct general
	{
	}
	public static unsafe class Module1
	{
		private static global::System.Random random = new global::System.Random();
		public static uint GetTickCount()
		{
			// The signed tick count turns negative after about 24.9 days; the cast keeps its bits,
			// so values keep rising to 4294967295 before wrapping.
			return (uint) Environment.TickCount;
		}
		public static void exit(int code)
		{
			Environment.Exit(code);
		}
		/// <summary>
		/// 0..32767, as the C library's rand.
		/// </summary>
		public static int rand()
		{
			// The upper bound of Next is exclusive, so 32768 allows 32767.
			return random.Next(32768);
		}
		public static void GetLocalTime(_SYSTEMTIME* t)
		{
			DateTime now;
			now = DateTime.Now;
			*(ushort*)t = (ushort) now.Year;
			*(ushort*)((byte*)t + 2) = (ushort) now.Month;
			*(ushort*)((byte*)t + 4) = (ushort) now.DayOfWeek;
			*(ushort*)((byte*)t + 6) = (ushort) now.Day;
			*(ushort*)((byte*)t + 8) = (ushort) now.Hour;
			*(ushort*)((byte*)t + 10) = (ushort) now.Minute;
			*(ushort*)((byte*)t + 12) = (ushort) now.Second;
			*(ushort*)((byte*)t + 14) = (ushort) now.Millisecond;
		}
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new Form1());
		}
	}
}

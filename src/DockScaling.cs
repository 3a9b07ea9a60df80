/*
 * Opts the process into DPI awareness once at startup, then turns each screen's DPI and size into
 * one scale factor for the dock. It also converts between logical pixels, in which the dock's
 * geometry is laid out, and physical screen pixels. Initialize must run before ForScreen, which
 * returns 1 while Enabled is false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace RenviRel.Lite
{
	internal static class DockScaling
	{
		[StructLayout(LayoutKind.Sequential)]
		internal struct NativeRect
		{
			internal int Left,Top,Right,Bottom;
			internal NativeRect(Rectangle rectangle)
			{Left=rectangle.Left;Top=rectangle.Top;Right=rectangle.Right;Bottom=rectangle.Bottom;}
			internal Rectangle Rectangle {get{return Rectangle.FromLTRB(Left,Top,Right,Bottom);}}
		}
		[DllImport("user32.dll")]static extern bool SetProcessDpiAwarenessContext(IntPtr context);
		[DllImport("shcore.dll")]static extern int SetProcessDpiAwareness(int awareness);
		[DllImport("user32.dll")]static extern bool SetProcessDPIAware();
		[DllImport("user32.dll")]static extern uint GetDpiForWindow(IntPtr window);
		[DllImport("user32.dll")]static extern IntPtr MonitorFromRect(ref NativeRect rectangle,uint flags);
		[DllImport("shcore.dll")]
		static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint x,out uint y);
		internal static bool Enabled{get;private set;}
		internal static void Initialize()
		{
			// The newest API is tried first; on systems without it the call throws
			// EntryPointNotFoundException and the older APIs below are used.
			try{if(SetProcessDpiAwarenessContext(new IntPtr(-4)))Enabled=true;}
			catch(EntryPointNotFoundException){}
			if(!Enabled)
			{
				// Windows 8.1+ per-monitor fallback.
				try{SetProcessDpiAwareness(2);}
				catch(DllNotFoundException){SetProcessDPIAware();}
				catch(EntryPointNotFoundException){SetProcessDPIAware();}
				// Enabled ends true on both paths once Initialize returns, even when a fallback
				// call reports failure, so scaling stays on.
				Enabled=true;
			}
		}
		internal static float Calculate(Size monitor,Size workingArea,uint dpi)
		{
			// Takes the larger of the DPI scale (never below 1) and the monitor's short side over
			// 1080, caps it so a 310 by 620 panel plus 16 pixels fits the working area, and floors
			// it at 0.65. For 144 DPI, a 1920x1080 monitor and a 1920x1040 working area: system
			// 1.5, monitor 1, fit min(6.14, 1.65), result 1.5.
			float system=Math.Max(1,dpi/96f);
			float monitorScale=Math.Min(monitor.Width,monitor.Height)/1080f;
			float fitX=(workingArea.Width-16)/310f;
			float fitY=(workingArea.Height-16)/620f;
			return Math.Max(.65f,Math.Min(Math.Max(system,monitorScale),Math.Min(fitX,fitY)));
		}
		internal static float ForScreen(Screen screen)
		{
			if(!Enabled)return 1;uint dpi=96;
			try
			{
				NativeRect rectangle=new NativeRect(screen.Bounds);
				// Only the horizontal DPI is used; a nonzero return or a missing shcore entry
				// leaves the 96 default, a system scale of 1.
				uint x,y;if(GetDpiForMonitor(MonitorFromRect(ref rectangle,2),0,out x,out y)==0)dpi=x;
			}
			catch(DllNotFoundException){}
			catch(EntryPointNotFoundException){}
			return Calculate(screen.Bounds.Size,screen.WorkingArea.Size,dpi);
		}
		internal static int Pixels(float value,float scale)
		{return(int)Math.Round(value*scale);}
		internal static uint WindowDpi(IntPtr window)
		{
			// Returns 96 where GetDpiForWindow does not exist.
			try{return GetDpiForWindow(window);}
			catch(EntryPointNotFoundException){return 96;}
		}
		// Cursor and monitor coordinates are physical; the geometry is authored in logical pixels.
		internal static Point Logical(Point value,float scale)
		{return new Point((int)Math.Floor(value.X/scale),(int)Math.Floor(value.Y/scale));}
		/// <summary>
		/// Each edge is scaled and rounded separately, so at 1.5 edges 10,10,100,50 become
		/// 15,15,150,75; an empty rectangle stays empty.
		/// </summary>
		internal static Rectangle Physical(Rectangle value,float scale)
		{
			return value.IsEmpty?Rectangle.Empty:Rectangle.FromLTRB(Pixels(value.Left,scale),
				Pixels(value.Top,scale),Pixels(value.Right,scale),Pixels(value.Bottom,scale));
		}
		/// <summary>
		/// Edges are rounded after multiplying by the reciprocal, unlike the point overload, which
		/// floors; empty input gets no special case.
		/// </summary>
		internal static Rectangle Logical(Rectangle value,float scale)
		{
			return Rectangle.FromLTRB(Pixels(value.Left,1/scale),Pixels(value.Top,1/scale),
				Pixels(value.Right,1/scale),Pixels(value.Bottom,1/scale));
		}
	}
}

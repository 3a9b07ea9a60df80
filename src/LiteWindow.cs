/*
 * Animates the dock. DockMotion eases a 0 to 1 expansion value over 700 ms on a UI timer and
 * reports each step through a callback. DockOverlay is a borderless, non-activating layered window
 * that paints a bitmap at a chosen opacity and forwards left clicks. To slide, an overlay hands
 * the motion to a twin window running its own message loop on a background STA thread; the twin
 * clips itself to an area and moves frame by frame, and the original hides once the twin is shown.
 * State shared across threads is guarded by a lock and volatile fields.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using Timer=System.Windows.Forms.Timer;

namespace RenviRel.Lite {
	sealed class DockMotion : IDisposable {
		public double Progress { get; private set; }
		public bool Expanded { get; private set; }
		public bool Animating { get; private set; }
		readonly Action changed;
		long started; double from;
		readonly Timer timer=new Timer{Interval=10};
		readonly Stopwatch clock=Stopwatch.StartNew();
		bool disposed;
		public DockMotion(bool expanded,Action changed,Func<bool> canHide)
		{Expanded=expanded;Progress=expanded?1:0;this.changed=changed;
			// The timer runs for the object's whole life, and each tick does nothing unless an
			// animation is in flight; Dispose stops it.
			timer.Tick+=delegate{Tick();};timer.Start();}
		public void Activity() {}
		public void Snap(bool expanded)
		{
			if(disposed)return;
			Expanded=expanded;Progress=expanded?1:0;Animating=false;
			Activity();changed();
		}
		public void SetExpanded(bool value) {
			if(disposed)return;
			Activity();
			if(Expanded==value)return;
			// Reversing mid-animation starts from the current Progress and restarts the 700 ms
			// clock, so Progress does not jump.
			from=Progress;started=clock.ElapsedMilliseconds;Expanded=value;Animating=true;
			changed();
		}
		void Tick() {
			if(disposed)return;
			if(!Animating)return;
			double phase=Math.Min(1,(clock.ElapsedMilliseconds-started)/700.0);
			// Smooth in, smooth out.
			double eased=phase*phase*phase*(phase*(phase*6-15)+10);
			// At phase 0.5 moving from 0 toward expanded, eased is 0.5 and so is Progress;
			// Animating clears on the frame that reaches phase 1, and changed still fires once
			// with the final value.
			Progress=from+((Expanded?1:0)-from)*eased;Animating=phase<1;
			changed();
		}
		public void Dispose() { if(disposed)return;disposed=true;timer.Stop();timer.Dispose(); }
	}
	sealed class DockOverlay : Form {
		[StructLayout(LayoutKind.Sequential,Pack=1)] struct Blend {internal byte Operation;internal byte Flags;internal byte Alpha;internal byte Format;}
		[StructLayout(LayoutKind.Sequential)] struct NativePoint{internal int X;internal int Y;}
		[DllImport("user32.dll",SetLastError=true)] static extern bool UpdateLayeredWindow(IntPtr window,IntPtr dc,IntPtr point,ref NativePoint size,IntPtr source,ref NativePoint origin,int key,ref Blend blend,int flags);
		[DllImport("user32.dll",SetLastError=false)] static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int cx,int cy,int flags);
		[DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);[DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window,IntPtr dc);
		[DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);[DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc,IntPtr obj);
		[DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);[DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
		[DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left,int top,int right,int bottom);
		[DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr window,IntPtr region,bool redraw);
		[DllImport("user32.dll",EntryPoint="SetWindowLongPtrW",SetLastError=false)] static extern IntPtr SetWindowLongPtr(IntPtr window,int index,IntPtr value);
		[DllImport("user32.dll",EntryPoint="SetWindowLongW",SetLastError=false)] static extern IntPtr SetWindowLong(IntPtr window,int index,IntPtr value);
		/// <summary>
		/// alpha is the window-wide opacity last sent with the bitmap.
		/// </summary>
		readonly Bitmap image;readonly Action clicked;byte alpha=255;
		Timer compositor;
		/// <summary>
		/// compositorSurface is the twin living on the compositor thread and is read from both
		/// threads; it is null until the twin's Shown event and again after its loop ends.
		/// </summary>
		volatile DockOverlay compositorSurface;
		volatile bool shuttingDown;bool surfaceStarting;readonly object motionGate=new object();
		/// <summary>
		/// Holds only the latest requested slide, which the twin runs when it is first shown.
		/// </summary>
		Action<DockOverlay> pendingSlide;
		internal bool? SlideDirection{get;private set;}
		internal DockOverlay(Bitmap image,Action clicked):this(image,clicked,false){}
		DockOverlay(Bitmap image,Action clicked,bool background) {
			this.image=image;this.clicked=clicked;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;AutoScaleMode=AutoScaleMode.None;
			StartPosition=FormStartPosition.Manual;Size=image.Size;
			// Reading Handle here creates the foreground overlay's handle during construction.
			Cursor=background?Cursors.Hand:DpiCursors.Get
				(Cursors.Hand,DockScaling.ForScreen(Screen.PrimaryScreen),DockScaling.WindowDpi(Handle));
		}
		protected override bool ShowWithoutActivation{get{return true;}}
		protected override CreateParams CreateParams{get{CreateParams value=base.CreateParams;
			value.ExStyle|=0x08000000|0x00080000|0x00000080;return value;}}
		/// <summary>
		/// The bitmap is pushed when the window first appears; after that, pushes happen only on
		/// opacity changes.
		/// </summary>
		protected override void OnShown(EventArgs e){Upload();base.OnShown(e);}
		protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);
			if(e.Button==MouseButtons.Left)
			{if(clicked!=null)clicked();}}
		internal void Place(Point position,double opacity=1)
		{MoveSurface(Handle,position.X,position.Y);
			// Opacity is clamped to 0 through 1 and scaled, so 0.5 gives round(127.5) = 128; the
			// bitmap is uploaded again only when that byte changes, so a plain move stays cheap.
			byte target=(byte)Math.Max(0,Math.Min(255,Math.Round(opacity*255)));
			if(target!=alpha){alpha=target;Upload();}}
		internal static void MoveSurface(IntPtr window,int x,int y)
		{SetWindowPos(window,IntPtr.Zero,x,y,0,0,0x0004|0x0010|0x0001);}
		internal void ClipTo(Rectangle screenArea)
		{
			// The region is set in window coordinates, so the intersection is shifted by the
			// window's own position; the replaced region is disposed.
			Rectangle local=Rectangle.Intersect(Bounds,screenArea);
			local.Offset(-Left,-Top);Region old=Region;Region=new Region(local);
			if(old!=null)old.Dispose();
		}
		internal void BeginSlide(Point start,Point finish,double phase,bool opening,Rectangle clip)
		{
			SlideDirection=opening;
			lock(motionGate)
			{
				// Each call replaces pendingSlide, so calls made while the twin is still starting
				// collapse into the last one.
				pendingSlide=delegate(DockOverlay surface){surface.RunSlide(start,finish,phase,opening,clip);};
				if(compositorSurface!=null)
				{
					DockOverlay target=compositorSurface;Action<DockOverlay> action=pendingSlide;
					// Once the twin exists, the slide is posted to its thread, where RunSlide
					// replaces any running timer.
					Queue(target,delegate{action(target);});return;
				}
				// surfaceStarting is never cleared, so this overlay starts at most one compositor
				// thread.
				if(surfaceStarting||shuttingDown)return;surfaceStarting=true;
			}
			// The compositor thread gets a bitmap copy and the owner's handle, never the Bitmap or Owner themselves.
			Bitmap copy=(Bitmap)image.Clone();Cursor cursor=Cursor;
			IntPtr owner=Owner==null?IntPtr.Zero:Owner.Handle;
			Thread thread=new Thread(delegate() {
				using(copy)
				{
					// Clicks on the twin are posted back to this overlay's thread before the click
					// callback runs.
					DockOverlay surface=new DockOverlay(copy,delegate{Queue(this,delegate{if(clicked!=null)clicked();});},true);
					try
					{
						surface.Cursor=cursor;
						// The twin starts where the slide currently stands, phase of the way from
						// start to finish.
						surface.Location=new Point(start.X+(int)Math.Round((finish.X-start.X)*phase),start.Y);
						surface.ClipTo(clip);
						IntPtr window=surface.Handle;
						// 32-bit user32 has no SetWindowLongPtrW; there SetWindowLongW takes the pointer-sized owner.
						if(owner!=IntPtr.Zero){if(IntPtr.Size==8)SetWindowLongPtr(window,-8,owner);else SetWindowLong(window,-8,owner);}
						// The twin is published and the pending slide is run under the lock, so a
						// concurrent BeginSlide either sees the twin or has already replaced
						// pendingSlide; a shutdown seen here closes the twin instead.
						surface.Shown+=delegate{
							lock(motionGate)
							{
								if(shuttingDown){surface.Close();return;}
								compositorSurface=surface;pendingSlide(surface);
							}
							// The original overlay hides only after the twin is on screen.
							Queue(this,delegate{
								if(!IsDisposed)Hide();});
						};
						try{if(!shuttingDown)Application.Run(surface);}catch(Exception)
						{
							// This animation owns its private window; never tear published tools down.
						}
						finally{compositorSurface=null;}
					}
					finally{if(surface!=null)surface.Dispose();}
				}
			});
			// As a background thread it does not keep the process alive; the apartment is set to
			// STA before Start, as Windows Forms windows need.
			thread.IsBackground=true;thread.Name="Weldetra tools compositor";
			thread.SetApartmentState(ApartmentState.STA);thread.Start();
		}
		static void Queue(Control control,Action action)
		{
			// Actions for controls that are disposed or have no handle are dropped, and the case
			// where the handle goes away between the check and BeginInvoke is swallowed.
			try{if(!control.IsDisposed&&control.IsHandleCreated)control.BeginInvoke(action);}
			catch(InvalidOperationException){}
		}
		void RunSlide(Point start,Point finish,double phase,bool opening,Rectangle clip)
		{
			if(compositor!=null)compositor.Dispose();
			// previousX starts at int.MinValue so the first tick always places the window.
			Stopwatch watch=Stopwatch.StartNew();int previousX=int.MinValue;
			compositor=new Timer{Interval=8};compositor.Tick+=delegate
			{
				double linear=Math.Min(1,watch.Elapsed.TotalMilliseconds/700.0);
				double eased=linear*linear*linear*(linear*(6*linear-15)+10);
				// With start.X 100, finish.X 300, phase 0.25 and opening, eased 0.5 gives opened
				// 0.625 and x 225.
				double opened=phase+((opening?1:0)-phase)*eased;
				int x=start.X+(int)Math.Round((finish.X-start.X)*opened);int y=start.Y;
				if(x!=previousX)
				{
					// Clip to the visible slice with a native window region.
					previousX=x;
					Rectangle visible=Rectangle.Intersect(new Rectangle(x,y,Width,Height),clip);
					visible.Offset(-x,-y);IntPtr shape=CreateRectRgn(visible.Left,visible.Top,visible.Right,visible.Bottom);
					// On success Windows owns the region handle, so it is deleted only when
					// SetWindowRgn fails.
					if(SetWindowRgn(Handle,shape,false)==0)DeleteObject(shape);
					MoveSurface(Handle,x,y);
				}
				// The last tick uses linear 1, so the window lands exactly on the end position
				// before the timer stops.
				if(linear>=1)compositor.Stop();
			};
			compositor.Start();
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// Set before closing the twin, so a twin that is still starting closes itself in
				// its Shown handler.
				shuttingDown=true;
				if(compositor!=null)compositor.Dispose();
				DockOverlay surface=compositorSurface;
				// The twin is closed on its own thread, which ends its message loop.
				if(surface!=null)Queue(surface,delegate{surface.Close();});
			}
			base.Dispose(disposing);
		}
		void Upload() {
			// Every GDI object acquired here is released in the finally, and the previous
			// selection is restored before the bitmap is deleted.
			IntPtr screen=GetDC(IntPtr.Zero);IntPtr mem=CreateCompatibleDC(screen);IntPtr bitmap=IntPtr.Zero;IntPtr old=IntPtr.Zero;
			try{bitmap=image.GetHbitmap(Color.FromArgb(0));old=SelectObject(mem,bitmap);
				NativePoint size=new NativePoint{X=image.Width,Y=image.Height};NativePoint source=new NativePoint{};
				Blend blend=new Blend{Operation=0,Alpha=alpha,Format=1};
				// A failed update throws Win32Exception carrying the last error from
				// UpdateLayeredWindow.
				if(!UpdateLayeredWindow(Handle,screen,IntPtr.Zero,ref size,mem,ref source,0,ref blend,0x00000002))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}finally{if(old!=IntPtr.Zero)SelectObject(mem,old);if(bitmap!=IntPtr.Zero)DeleteObject(bitmap);DeleteDC(mem);ReleaseDC(IntPtr.Zero,screen);} 
		}
	}
}

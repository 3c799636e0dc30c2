using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Garnolor {
	/// <summary>Captures every screen, masked, while the recording service's last screen lease lasts.</summary>
	internal sealed class ScreenCapture : IDisposable {
		const int IntervalMs = 2000;
		readonly Session session;
		readonly bool hosted;
		readonly object gate = new object();
		readonly System.Threading.Timer timer;
		ScreenBatch batch = new ScreenBatch();
		DateTime leaseEnds = DateTime.MinValue;
		int capturing;
		/// <summary>With hosted set, the workstation service draws the masks through shared memory.</summary>
		internal ScreenCapture(Session session, bool hosted) {
			this.session = session;
			this.hosted = hosted;
			timer = new System.Threading.Timer(state => Tick(), null, IntervalMs, IntervalMs);
		}
		internal string SessionId {get {return session.Id;}}
		/// <summary>Relay.Status's lease callback: screens are captured for the next ms milliseconds only.</summary>
		internal void Lease(int ms) {lock (gate) leaseEnds = DateTime.UtcNow.AddMilliseconds(ms);}
		internal void BrowserEvent(string browser, BrowserActivity.Entry entry) {lock (gate) batch.Add(browser, entry);}
		/// <summary>Hands over what was collected since the last call and starts a new batch.</summary>
		internal ScreenBatch Take() {
			lock (gate) {
				var taken = batch;
				batch = new ScreenBatch();
				return taken;
			}
		}
		void Tick() {
			// A capture that outlasts the interval makes the next tick pass.
			if (Interlocked.Exchange(ref capturing, 1) == 1) return;
			try {
				lock (gate) if (DateTime.UtcNow >= leaseEnds) return;
				var masks = Masks();
				foreach (var screen in Screen.AllScreens) {
					var bounds = screen.Bounds;
					try {
						using (var frame = MaskFrame.Open(bounds.Size, hosted)) {
							using (var g = Graphics.FromImage(frame.Bitmap)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
							frame.Apply(bounds, masks);
							using (var jpeg = new MemoryStream()) {
								frame.Bitmap.Save(jpeg, ImageFormat.Jpeg);
								lock (gate) batch.Add(bounds, jpeg.ToArray());
							}
						}
					// A frame that cannot be captured or masked is dropped, never kept unmasked.
					} catch (Exception error) when (error is IOException || error is InvalidDataException
						|| error is TimeoutException || error is UnauthorizedAccessException || error is ExternalException) {}
				}
			} finally {Interlocked.Exchange(ref capturing, 0);}
		}
		/// <summary>Screen rectangles of listed applications and of browser content that must not be seen.</summary>
		List<Rectangle> Masks() {
			var masks = new List<Rectangle>();
			if (!session.MaskInformation && !session.Rules.Any) return masks;
			foreach (var process in Process.GetProcesses()) {
				using (process) {
					IntPtr window;
					string name;
					try {window = process.MainWindowHandle; name = process.ProcessName;}
					catch (InvalidOperationException) {continue;}
					RECT r;
					if (window == IntPtr.Zero || !IsWindowVisible(window) || IsIconic(window) || !GetWindowRect(window, out r)) continue;
					var bounds = r.ToRectangle();
					if (session.Rules.IncludesApp(name)) {masks.Add(bounds); continue;}
					if (name != "chrome" && name != "msedge") continue;
					var frame = session.MaskInformation ? BrowserMasks.Request(name) : BrowserMasks.RequestScoped(name, session.Rules.Websites);
					var content = FindWindowEx(window, IntPtr.Zero, "Chrome_RenderWidgetHostHWND", null);
					var viewport = content != IntPtr.Zero && GetWindowRect(content, out r) ? r.ToRectangle() : bounds;
					if (frame == null || session.Rules.IncludesWebsite(frame.hostname) || !BrowserMasks.Project(frame, viewport, masks))
						masks.Add(viewport);
				}
			}
			return masks;
		}
		public void Dispose() {
			using (var stopped = new ManualResetEvent(false)) {timer.Dispose(stopped); stopped.WaitOne();}
		}
		[StructLayout(LayoutKind.Sequential)]
		struct RECT {
			public int Left, Top, Right, Bottom;
			public Rectangle ToRectangle() {return Rectangle.FromLTRB(Left, Top, Right, Bottom);}
		}
		[DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
		[DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
		[DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out RECT rect);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
	}
	/// <summary>The frames and browser events of one screen upload.</summary>
	internal sealed class ScreenBatch {
		readonly List<object> frames = new List<object>();
		readonly List<object> events = new List<object>();
		/// <summary>An empty batch is not uploaded.</summary>
		internal bool Empty {get {return frames.Count == 0 && events.Count == 0;}}
		internal void Add(Rectangle screen, byte[] jpeg) {
			frames.Add(new {utc = DateTime.UtcNow.ToString("o"), screen = new {x = screen.X, y = screen.Y, width = screen.Width, height = screen.Height},
				image = Convert.ToBase64String(jpeg)});
		}
		internal void Add(string browser, BrowserActivity.Entry entry) {
			events.Add(new {browser, entry.kind, entry.label, entry.site, entry.pageUrl, entry.utc});
		}
		internal string UploadJson() {
			// Screenshots exceed the serializer's default limit of about 2 MB.
			return new JavaScriptSerializer {MaxJsonLength = int.MaxValue}.Serialize(new {frames, events});
		}
	}
}

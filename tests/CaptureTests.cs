using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Garnolor.Tests {
	/// <summary>Masked screen capture under the service's lease (needs a display: Xvfb here).</summary>
	public class CaptureTests {
		static ScreenBatch Wait(ScreenCapture capture, int ms) {
			var clock = Stopwatch.StartNew();
			var batch = capture.Take();
			while (batch.Empty && clock.ElapsedMilliseconds < ms) {Thread.Sleep(200); batch = capture.Take();}
			return batch;
		}

		static IDictionary<string, object> Json(ScreenBatch batch) {
			return (IDictionary<string, object>)new JavaScriptSerializer {MaxJsonLength = int.MaxValue}.DeserializeObject(batch.UploadJson());
		}

		[Fact]
		public void CapturesEveryScreenOnlyWhileLeased() {
			var session = Session.Start("Ada Lovelace", "desktop");
			using (var capture = new ScreenCapture(session, false)) {
				Assert.True(Wait(capture, 2600).Empty);
				capture.Lease(10000);
				var frames = (object[])Json(Wait(capture, 6000))["frames"];
				Assert.Equal(Screen.AllScreens.Length, frames.Length);
				foreach (IDictionary<string, object> frame in frames) {
					var screen = (IDictionary<string, object>)frame["screen"];
					using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)frame["image"]))))
						Assert.Equal(new Size((int)screen["width"], (int)screen["height"]), image.Size);
				}
				capture.BrowserEvent("chrome", new BrowserActivity.Entry {session = session.Id, kind = "Browser clicked", label = "Send", site = "https://mail.example.com"});
				var events = (object[])Json(capture.Take())["events"];
				Assert.Equal("chrome Browser clicked", string.Join(" ", events.Cast<IDictionary<string, object>>().Select(e => e["browser"] + " " + e["kind"])));
				Assert.Empty((object[])Json(capture.Take())["events"]);
			}
		}

		[Fact]
		public void LocalMasksAreClippedToTheScreenAndDrawnBlack() {
			using (var frame = MaskFrame.Open(new Size(100, 50), false)) {
				using (var g = Graphics.FromImage(frame.Bitmap)) g.Clear(Color.White);
				var screen = new Rectangle(1920, 0, 100, 50);
				frame.Apply(screen, new List<Rectangle> {new Rectangle(1900, 10, 100, 20), new Rectangle(0, 0, 500, 500)});
				Func<int, int, int> pixel = (x, y) => frame.Bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF;
				Assert.Equal(0, pixel(0, 10));
				Assert.Equal(0, pixel(79, 29));
				Assert.Equal(0xFFFFFF, pixel(80, 10));
				Assert.Equal(0xFFFFFF, pixel(0, 30));
				Assert.Throws<InvalidDataException>(() => frame.Apply(screen, Enumerable.Range(0, 4097).Select(i => new Rectangle(1920 + i % 100, i / 100, 1, 1)).ToList()));
			}
		}
	}
}

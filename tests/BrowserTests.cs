using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garnolor.Tests {
	/// <summary>The rules that the browser jobs (activity, native-messaging host, masks) rest on.</summary>
	public class BrowserTests {
		[Fact]
		public void StoreExtensionOriginStartsTheHostAndNoWindow() {
			var start = new ProcessStartInfo("mono", "Garnolor.exe " + BrowserMasks.ChromeStoreOrigin) {
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardInput = true
			};
			using (var host = Process.Start(start)) {
				// The registration names a browser that the host does not serve, so it returns after reading it.
				var registration = Encoding.UTF8.GetBytes("{\"browser\":\"firefox\"}");
				host.StandardInput.BaseStream.Write(BitConverter.GetBytes(registration.Length), 0, 4);
				host.StandardInput.BaseStream.Write(registration, 0, registration.Length);
				host.StandardInput.Close();
				var exited = host.WaitForExit(30000);
				if (!exited) host.Kill();
				Assert.True(exited, "the action bar opened instead of the browser host");
				Assert.Equal(0, host.ExitCode);
			}
		}

		static Task<byte[]> Read(params byte[][] parts) {
			return BrowserMasks.Read(new MemoryStream(parts.SelectMany(p => p).ToArray()), CancellationToken.None);
		}

		[Fact]
		public async Task FramingKeepsMessagesWithinTheirLimits() {
			var stream = new MemoryStream();
			await BrowserMasks.Write(stream, Encoding.UTF8.GetBytes("{}"), CancellationToken.None);
			Assert.Equal(new byte[] {2, 0, 0, 0, (byte)'{', (byte)'}'}, stream.ToArray());
			Assert.Equal(128 * 1024, (await Read(BitConverter.GetBytes(128 * 1024), new byte[128 * 1024])).Length);
			foreach (var length in new[] {1, 128 * 1024 + 1, -2})
				await Assert.ThrowsAsync<InvalidDataException>(() => Read(BitConverter.GetBytes(length), new byte[8]));
			await Assert.ThrowsAsync<EndOfStreamException>(() => Read(BitConverter.GetBytes(8), new byte[7]));
		}

		[Fact]
		public void OnlyCheckedActivityEntriesAreValid() {
			Func<BrowserActivity.Entry> entry = () => new BrowserActivity.Entry {kind = "Browser clicked", label = "Send", site = "https://mail.example.com"};
			Assert.True(entry().Valid());
			var withPage = entry();
			withPage.pageUrl = "http://mail.example.com/inbox?id=1";
			Assert.True(withPage.Valid());
			var invalid = new List<Action<BrowserActivity.Entry>> {
				e => e.kind = "Browser scrolled",
				e => e.label = null,
				e => e.label = new string('x', 97),
				e => e.site = "https://mail.example.com/",
				e => e.site = "ftp://mail.example.com",
				e => e.site = "https://user@mail.example.com",
				e => e.pageUrl = "javascript:alert(1)",
				e => e.pageUrl = "https://user:secret@mail.example.com/",
			};
			foreach (var change in invalid) {
				var e = entry();
				change(e);
				Assert.False(e.Valid());
			}
		}

		[Fact]
		public void ProjectMapsPageRectanglesOntoTheViewportOrRejectsTheFrame() {
			Func<double[][], BrowserMasks.Frame> frame = rects => new BrowserMasks.Frame {hostname = "mail.example.com", document = "d", width = 100, height = 100, scale = 1.5, rects = rects};
			var viewport = new Rectangle(100, 200, 150, 150);
			var masks = new List<Rectangle>();
			Assert.True(BrowserMasks.Project(frame(new[] {new[] {10.3, 20, 50.6, 40}, new[] {0, 0, 100.0, 100}}), viewport, masks));
			// Edges round outward with 2 pixels of padding, clipped to the viewport.
			Assert.Equal(new[] {Rectangle.FromLTRB(113, 228, 178, 262), viewport}, masks);
			Assert.False(BrowserMasks.Project(null, viewport, masks));
			Assert.False(BrowserMasks.Project(frame(new double[0][]), new Rectangle(100, 200, 160, 150), masks));
			Assert.False(BrowserMasks.Project(frame(new[] {new[] {0, 0, 101.0, 10}}), viewport, masks));
			Assert.False(BrowserMasks.Project(frame(new[] {new[] {10, 10, 10.0, 20}}), viewport, masks));
			Assert.False(BrowserMasks.Project(frame(Enumerable.Repeat(new[] {0, 0, 1.0, 1}, 513).ToArray()), viewport, masks));
		}
	}
}

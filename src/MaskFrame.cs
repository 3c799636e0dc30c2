using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Garnolor {
	/// <summary>One screen frame whose mask rectangles are drawn locally or, when hosted, by the masking service through shared memory.</summary>
	internal sealed class MaskFrame : IDisposable {
		internal const string PipeName = "Garnolor.ScreenMask.v1";
		/// <summary>
		/// Only a pipe owned by this account is accepted. A pipe of the same name owned by any
		/// other account is refused before any size is sent.
		/// </summary>
		static readonly SecurityIdentifier ServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
		const int MaxRectangles = 4096, TimeoutMs = 6000;
		Bitmap bitmap;
		NamedPipeClientStream pipe;
		CancellationTokenSource deadline;
		MemoryMappedFile map;
		MemoryMappedViewAccessor view;
		internal Bitmap Bitmap {get {return bitmap;}}
		/// <summary>Rows are padded to four bytes, as GDI+ requires.</summary>
		static int Stride(int width) {return (width * 3 + 3) & ~3;}
		static bool Supported(int width, int height) {
			// The pixel cap keeps the mapping near 33,554,432 × 3 = 100,663,296 bytes plus row
			// padding.
			return width > 0 && height > 0 && width <= 16384 && height <= 16384 && (long)width * height <= 33554432L;
		}
		internal static MaskFrame Open(Size size, bool hosted) {
			var frame = new MaskFrame();
			try {
				if (!hosted) frame.bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
				else frame.Connect(size, PipeName, ServiceSid, @"Global\");
				return frame;
			} catch {frame.Dispose(); throw;}
		}
		internal void Connect(Size size, string name, SecurityIdentifier expectedOwner, string prefix) {
			if (!Supported(size.Width, size.Height)) throw new InvalidDataException("Invalid masking frame dimensions.");
			// One deadline covers the handshake and every later Apply on this connection. The
			// service also ends each connection after 6 seconds.
			deadline = new CancellationTokenSource(TimeoutMs);
			pipe = new NamedPipeClientStream(".", name, RegistrationService.ClientRights, PipeOptions.Asynchronous,
				TokenImpersonationLevel.Identification, HandleInheritability.None);
			pipe.Connect(2000);
			if (!expectedOwner.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
				throw new IOException("The masking service identity could not be verified.");
			var header = new byte[8];
			// The header is width then height as native-order Int32 values, matching the service's
			// BitConverter reads.
			Buffer.BlockCopy(new[]{size.Width, size.Height}, 0, header, 0, header.Length);
			pipe.WriteAsync(header, 0, header.Length, deadline.Token).GetAwaiter().GetResult();
			var nameBytes = new byte[16];
			RegistrationService.ReadExactly(pipe, nameBytes, deadline.Token).GetAwaiter().GetResult();
			var mapName = prefix + "Garnolor.Frame." + new Guid(nameBytes).ToString("N");
			map = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.ReadWrite);
			view = map.CreateViewAccessor();
			// The bitmap wraps the mapped memory directly, so Dispose releases it before the view
			// and the map.
			bitmap = new Bitmap(size.Width, size.Height, Stride(size.Width), PixelFormat.Format24bppRgb, view.SafeMemoryMappedViewHandle.DangerousGetHandle());
		}
		internal void Apply(Rectangle screen, List<Rectangle> masks) {
			// Masks are clipped to the screen and moved to frame coordinates. For example, with
			// the screen at (1920,0), a mask at (1900,10,100,20) becomes (0,10,80,20).
			var rects = masks.Select(r => Rectangle.Intersect(r, screen))
				.Where(r => r.Width > 0 && r.Height > 0)
				.Select(r => new Rectangle(r.X - screen.X, r.Y - screen.Y, r.Width, r.Height))
				.Distinct().ToArray();
			if (rects.Length > MaxRectangles) throw new InvalidDataException("Too many screen mask regions.");
			if (pipe == null) {
				using (var g = Graphics.FromImage(bitmap)) foreach (var r in rects) g.FillRectangle(Brushes.Black, r);
				return;
			}
			using (var body = new MemoryStream())
			using (var writer = new BinaryWriter(body)) {
				// The message is a count followed by 16 bytes per rectangle: x, y, width and
				// height.
				writer.Write(rects.Length);
				foreach (var r in rects) {writer.Write(r.X); writer.Write(r.Y); writer.Write(r.Width); writer.Write(r.Height);}
				// Only the written Length bytes of the buffer are sent.
				pipe.WriteAsync(body.GetBuffer(), 0, (int)body.Length, deadline.Token).GetAwaiter().GetResult();
			}
			var ack = new byte[1];
			RegistrationService.ReadExactly(pipe, ack, deadline.Token).GetAwaiter().GetResult();
			if (ack[0] != 1) throw new IOException("The service did not finish masking.");
		}
		/// <summary>Each connection gets its own mapping; the acknowledgement is sent only after the rectangles are drawn.</summary>
		internal static async Task Listen(NamedPipeServerStream listener, CancellationToken shutdown) {
			while (!shutdown.IsCancellationRequested) {
				await listener.WaitForConnectionAsync(shutdown).ConfigureAwait(false);
				try {
					using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown)) {
						deadline.CancelAfter(TimeoutMs);
						await ServeFrame(listener, @"Global\", deadline.Token).ConfigureAwait(false);
					}
				} catch (Exception error) when (error is IOException || error is OperationCanceledException
					|| error is UnauthorizedAccessException || error is InvalidDataException || error is System.Security.SecurityException) {
				} finally {
					// Disconnecting lets the same pipe instance accept the next client.
					if (!shutdown.IsCancellationRequested) listener.Disconnect();
				}
			}
		}
		internal static async Task ServeFrame(NamedPipeServerStream connection, string prefix, CancellationToken token) {
			var header = new byte[8];
			await RegistrationService.ReadExactly(connection, header, token).ConfigureAwait(false);
			var width = BitConverter.ToInt32(header, 0);
			var height = BitConverter.ToInt32(header, 4);
			if (!Supported(width, height)) throw new InvalidDataException();
			SecurityIdentifier caller = null;
			// The caller's SID is read while impersonating, so the mapping grants ReadWrite to the
			// caller and full control to the service only.
			connection.RunAsClient(new PipeStreamImpersonationWorker(() => {
				using (var identity = WindowsIdentity.GetCurrent(true)) caller = identity.User;
			}));
			var security = new MemoryMappedFileSecurity();
			security.AddAccessRule(new AccessRule<MemoryMappedFileRights>(caller, MemoryMappedFileRights.ReadWrite, AccessControlType.Allow));
			using (var self = WindowsIdentity.GetCurrent())
				security.AddAccessRule(new AccessRule<MemoryMappedFileRights>(self.User, MemoryMappedFileRights.FullControl, AccessControlType.Allow));
			var id = Guid.NewGuid();
			var stride = Stride(width);
			using (var mapping = MemoryMappedFile.CreateNew(prefix + "Garnolor.Frame." + id.ToString("N"),
				(long)stride * height, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, security, HandleInheritability.None))
			using (var pixels = mapping.CreateViewAccessor()) {
				// The id is sent only once the mapping exists, so the client's OpenExisting can
				// find it.
				await connection.WriteAsync(id.ToByteArray(), 0, 16, token).ConfigureAwait(false);
				var countBytes = new byte[4];
				await RegistrationService.ReadExactly(connection, countBytes, token).ConfigureAwait(false);
				var count = BitConverter.ToInt32(countBytes, 0);
				if (count < 0 || count > MaxRectangles) throw new InvalidDataException();
				var data = new byte[count * 16];
				await RegistrationService.ReadExactly(connection, data, token).ConfigureAwait(false);
				var black = new byte[width * 3];
				for (var i = 0; i < data.Length; i += 16) {
					var x = BitConverter.ToInt32(data, i);
					var y = BitConverter.ToInt32(data, i + 4);
					var w = BitConverter.ToInt32(data, i + 8);
					var h = BitConverter.ToInt32(data, i + 12);
					// The long sums keep x + w and y + h from overflowing.
					if (x < 0 || y < 0 || w < 1 || h < 1 || (long)x + w > width || (long)y + h > height) throw new InvalidDataException();
					for (var row = y; row < y + h; row++) {
						token.ThrowIfCancellationRequested();
						// A row's offset is row × stride + x × 3. With stride 3004, pixel (10,2)
						// starts at byte 6038.
						pixels.WriteArray(row * (long)stride + x * 3, black, 0, w * 3);
					}
				}
				await connection.WriteAsync(new byte[]{1}, 0, 1, token).ConfigureAwait(false);
			}
		}
		public void Dispose() {bitmap?.Dispose(); view?.Dispose(); map?.Dispose(); pipe?.Dispose(); deadline?.Dispose();}
	}
}

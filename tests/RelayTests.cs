using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Garnolor.Stubs;
using NAudio.Wave;
using Xunit;

namespace Garnolor.Tests {
	/// <summary>Relay's calls for recording and My recordings, against the recording service stand-in in process.</summary>
	public class RelayTests : IDisposable {
		readonly string folder = Path.Combine(Path.GetTempPath(), "garnolor-" + Guid.NewGuid().ToString("N"));
		readonly StringWriter log = new StringWriter();
		readonly RecordingService service;
		readonly Relay relay;
		readonly LocalStore store;

		public RelayTests() {
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			var port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			service = new RecordingService("http://127.0.0.1:" + port + "/", "test-device-token", TextWriter.Synchronized(log));
			Environment.SetEnvironmentVariable("GARNOLOR_URL", "http://127.0.0.1:" + port);
			Environment.SetEnvironmentVariable("GARNOLOR_DEVICE_TOKEN", "test-device-token");
			relay = new Relay();
			store = new LocalStore(folder);
		}
		public void Dispose() {service.Dispose(); Directory.Delete(folder, true);}

		[Fact]
		public async Task RecordingCallsReachTheService() {
			var desktop = Session.Start("Ada Lovelace", "desktop");
			await relay.Create(desktop, store.LibraryKey());
			int elapsed = -1, lease = -1;
			Assert.Equal("pending", await relay.Status(desktop, ms => elapsed = ms, ms => lease = ms));
			Assert.True(elapsed >= 0 && lease > 0);
			var batch = new ScreenBatch();
			batch.Add("msedge", new BrowserActivity.Entry {kind = "Browser page viewed", label = "Inbox", site = "https://mail.example.com"});
			await relay.UploadScreen(desktop, batch, store);
			var wave = new MemoryStream();
			using (var writer = new WaveFileWriter(wave, new WaveFormat(16000, 16, 1))) writer.Write(new byte[3200], 0, 3200);
			desktop.DurationMs = 100;
			await relay.Upload(desktop, wave.ToArray());
			Assert.Equal("submitted", await relay.Status(desktop, null, ms => lease = 0));
			Assert.Equal("submitted", await relay.Stop(desktop));
			Assert.Contains("1 events", log.ToString());

			var phone = Session.Start("Ada Lovelace", "phone");
			await relay.Create(phone, store.LibraryKey());
			Assert.EndsWith("/phone/#" + phone.Id + "." + phone.RecordingKey, relay.PhoneLink(phone));
			await Assert.ThrowsAsync<HttpRequestException>(() => relay.Upload(phone, new byte[100]));
			Assert.Equal("stopped", await relay.Stop(phone));
		}

		[Fact]
		public async Task OpenLibraryClaimsSavedSessionsInBatchesThenSendsATicket() {
			for (var i = 0; i < 33; i++) {
				var session = Session.Start("Ada Lovelace", "desktop");
				await relay.Create(session, "another-profile");
				store.Save(session);
			}
			var address = await relay.OpenLibrary(store);
			Assert.Matches("^http://127.0.0.1:[0-9]+/my/open/#[0-9a-f]{64}$", address.AbsoluteUri);
			await relay.OpenLibrary(store);
			var lines = log.ToString().Split('\n').Where(l => l.Contains("my-recordings")).ToArray();
			Assert.Equal(4, lines.Length);
			Assert.EndsWith("claims 32, bound 32", lines[0].TrimEnd());
			Assert.EndsWith("claims 1, bound 1", lines[1].TrimEnd());
			Assert.Equal(33, lines[2].Split(new[] {"pending"}, StringSplitOptions.None).Length - 1);
			Assert.Contains("ticket kept", lines[3]);

			Environment.SetEnvironmentVariable("GARNOLOR_DEVICE_TOKEN", null);
			var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new Relay().OpenLibrary(store));
			Assert.Equal("Connect to the recording service to view My recordings.", error.Message);
		}

		[Fact]
		public async Task UnknownSessionsAreRecreatedOnScreenUploadAndElseExpired() {
			var session = Session.Start("Ada Lovelace", "phone");
			Assert.Equal("expired", await relay.Status(session, null, null));
			Assert.Equal("expired", await relay.Stop(session));
			var batch = new ScreenBatch();
			batch.Add(new System.Drawing.Rectangle(0, 0, 1, 1), new byte[] {0xFF, 0xD8, 0xFF, 0xD9});
			await relay.UploadScreen(session, batch, store);
			Assert.Equal("pending", await relay.Status(session, null, null));
		}
	}
}

// STAND-IN for the hosted recording service, which is not here. It answers the calls that
// Garnolor's Relay makes (sessions, status, stop, audio, screen batches, My recordings), checks
// their keys and keeps their state in memory. It is no copy of the real service.
// Run: mono RecordingService.exe http://127.0.0.1:8787/ DEVICE_TOKEN
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Garnolor.Stubs {
	public sealed class RecordingService : IDisposable {
		const int LeaseMs = 5000;
		sealed class Recording {
			public string Id, Source, OwnerKey, RecordingKey, ProfileKey, Name, State = "pending";
			public readonly DateTime Created = DateTime.UtcNow;
			public DateTime? Ended;
			public byte[] Audio;
			public int Frames, Events;
		}
		readonly HttpListener listener = new HttpListener();
		readonly string basePath, deviceToken;
		readonly TextWriter log;
		readonly object gate = new object();
		readonly Dictionary<string, Recording> sessions = new Dictionary<string, Recording>();
		readonly Dictionary<string, string> tickets = new Dictionary<string, string>();
		readonly JavaScriptSerializer json = new JavaScriptSerializer {MaxJsonLength = int.MaxValue};

		public RecordingService(string prefix, string deviceToken, TextWriter log = null) {
			this.deviceToken = deviceToken;
			this.log = log ?? Console.Out;
			basePath = new Uri(prefix).AbsolutePath;
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(Serve) {IsBackground = true}.Start();
		}

		static void Main(string[] args) {
			if (args.Length != 2 || args[1].Length == 0) {
				Console.Error.WriteLine("usage: RecordingService.exe http://127.0.0.1:8787/ DEVICE_TOKEN");
				Environment.Exit(2);
			}
			using (new RecordingService(args[0], args[1])) {
				Console.WriteLine("Recording service stand-in listening on " + args[0]);
				Thread.Sleep(Timeout.Infinite);
			}
		}

		void Serve() {
			while (true) {
				HttpListenerContext context;
				try {context = listener.GetContext();}
				catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException || error is InvalidOperationException) {return;}
				ThreadPool.QueueUserWorkItem(state => Handle(context));
			}
		}

		void Handle(HttpListenerContext context) {
			var request = context.Request;
			var path = request.Url.AbsolutePath.StartsWith(basePath, StringComparison.Ordinal) ? request.Url.AbsolutePath.Substring(basePath.Length) : request.Url.AbsolutePath;
			var auth = request.Headers["Authorization"] ?? "";
			var key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
			byte[] body;
			using (var copy = new MemoryStream()) {request.InputStream.CopyTo(copy); body = copy.ToArray();}
			int code;
			object reply = null;
			string said;
			try {
				lock (gate) code = Route(request.HttpMethod, path, key, body, request.Headers["X-Duration-Ms"], out reply, out said);
			} catch (Exception error) when (error is ArgumentException || error is InvalidOperationException || error is InvalidCastException || error is FormatException || error is KeyNotFoundException) {
				code = 400;
				said = "bad request: " + error.Message;
			}
			log.WriteLine(request.HttpMethod + " /" + path + " -> " + code + ": " + said);
			var bytes = Encoding.UTF8.GetBytes(reply == null ? "" : json.Serialize(reply));
			context.Response.StatusCode = code;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		int Route(string method, string path, string key, byte[] body, string durationMs, out object reply, out string said) {
			reply = null;
			var parts = path.Split('/');
			if (method == "POST" && path == "api/sessions") {
				if (key != deviceToken) {said = "wrong device token"; return 401;}
				var created = Json(body);
				var s = new Recording {
					Id = Text(created, "id"), Source = Text(created, "source"), OwnerKey = Text(created, "ownerKey"),
					RecordingKey = Text(created, "recordingKey"), ProfileKey = Text(created, "profileKey"),
					Name = Text(created["identity"] as IDictionary<string, object>, "name")
				};
				if (s.Source != "desktop" && s.Source != "phone") throw new ArgumentException("unknown source " + s.Source);
				Recording known;
				if (sessions.TryGetValue(s.Id, out known) && known.OwnerKey != s.OwnerKey) {said = "session " + s.Id + " exists with another owner key"; return 409;}
				if (known == null) sessions[s.Id] = s;
				reply = new {state = (known ?? s).State};
				said = "session " + s.Id + " (" + s.Source + ") for " + s.Name + (known == null ? " created" : " already known");
				return 200;
			}
			if (method == "POST" && path == "api/my-recordings") {
				if (key != deviceToken) {said = "wrong device token"; return 401;}
				var values = Json(body);
				var profile = Text(values, "profileKey");
				reply = new {state = "ok"};
				if (values.ContainsKey("claims")) {
					var bound = 0;
					var claims = (IList)values["claims"];
					foreach (IDictionary<string, object> claim in claims) {
						Recording s;
						if (sessions.TryGetValue(Text(claim, "Id"), out s) && s.OwnerKey == Text(claim, "OwnerKey")) {s.ProfileKey = profile; bound++;}
					}
					said = "claims " + claims.Count + ", bound " + bound;
					return 200;
				}
				tickets[Text(values, "ticket")] = profile;
				said = "ticket kept; the profile's sessions: " + string.Join(" ", sessions.Values.Where(s => s.ProfileKey == profile).Select(s => s.Id + " " + s.State));
				return 200;
			}
			if (parts.Length < 3 || parts.Length > 4 || parts[0] != "api" || parts[1] != "sessions") {said = "no such call"; return 404;}
			Recording session;
			if (!sessions.TryGetValue(parts[2], out session)) {said = "unknown session " + parts[2]; return 404;}
			var action = parts.Length == 4 ? parts[3] : "";
			if (key != (action == "audio" ? session.RecordingKey : session.OwnerKey)) {said = "wrong key for session " + session.Id; return 401;}
			var elapsed = (int)((session.Ended ?? DateTime.UtcNow) - session.Created).TotalMilliseconds;
			if (method == "GET" && action == "") {
				var status = new Dictionary<string, string> {{"state", session.State}, {"elapsedMs", elapsed.ToString()}};
				if (session.Ended == null) status["screenLeaseMs"] = LeaseMs.ToString();
				reply = status;
				said = "session " + session.Id + " " + session.State + ", " + elapsed + " ms";
				return 200;
			}
			if (method == "POST" && action == "stop") {
				if (session.State != "submitted") session.State = "stopped";
				if (session.Ended == null) session.Ended = DateTime.UtcNow;
				reply = new {state = session.State};
				said = "session " + session.Id + " " + session.State;
				return 200;
			}
			if (method == "POST" && action == "audio") {
				if (body.Length < 44 || Encoding.ASCII.GetString(body, 0, 4) != "RIFF" || Encoding.ASCII.GetString(body, 8, 4) != "WAVE") {said = "not a WAV file"; return 400;}
				session.Audio = body;
				session.State = "submitted";
				if (session.Ended == null) session.Ended = DateTime.UtcNow;
				reply = new {state = session.State};
				said = "session " + session.Id + " audio " + body.Length + " bytes, " + int.Parse(durationMs) + " ms, submitted";
				return 200;
			}
			if (method == "POST" && action == "screen") {
				var batch = Json(body);
				var frames = (IList)batch["frames"];
				var events = (IList)batch["events"];
				var imageBytes = 0;
				foreach (IDictionary<string, object> frame in frames) {
					var image = Convert.FromBase64String(Text(frame, "image"));
					if (image.Length < 2 || image[0] != 0xFF || image[1] != 0xD8) throw new ArgumentException("a frame is not a JPEG image");
					imageBytes += image.Length;
				}
				foreach (IDictionary<string, object> e in events) Text(e, "kind");
				session.Frames += frames.Count;
				session.Events += events.Count;
				reply = new {state = "stored"};
				said = "session " + session.Id + " screen batch: " + frames.Count + " frames (" + imageBytes + " bytes), " + events.Count + " events";
				return 200;
			}
			said = "no such call";
			return 404;
		}

		IDictionary<string, object> Json(byte[] body) {
			var value = json.DeserializeObject(Encoding.UTF8.GetString(body)) as IDictionary<string, object>;
			if (value == null) throw new ArgumentException("the body is no JSON object");
			return value;
		}

		static string Text(IDictionary<string, object> values, string name) {
			object value;
			if (values == null || !values.TryGetValue(name, out value) || !(value is string) || ((string)value).Length == 0) throw new ArgumentException("missing " + name);
			return (string)value;
		}

		public void Dispose() {listener.Close();}
	}
}

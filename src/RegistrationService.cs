using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Text.Encoding;

namespace Garnolor {
    // Owns the API credential after install. The tray app sends plain local
    // calls to this service.
    internal sealed class RegistrationService : ServiceBase {
        // Any interactively logged-on Windows account may submit registrations.
        // The pipe never grants access to the credential.
        internal static readonly PipeAccessRights ClientRights =
            PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.ReadAttributes | PipeAccessRights.ReadPermissions |
            PipeAccessRights.Synchronize;
        /// <summary>
        /// Register connects by this same name, so both sides must change together.
        /// </summary>
        private const string PipeName = "Garnolor.SessionRegistration.v1";
        private const int MaxRequestBytes = 8192;
        private readonly HttpClient http;
        private NamedPipeServerStream pipe;
        private CancellationTokenSource stop;
        private Task worker;
        private Task maskWorker;
        private NamedPipeServerStream maskPipe;

        internal RegistrationService() {
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromSeconds(20);
            ServiceName = "Garnolor";
        }

        protected override void OnStart(string[] args) {
            // The service refuses to start without a token of at least 32 characters, so it never
            // forwards unauthenticated requests.
            string key = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "..", "Service", "device-token")).Trim();
            if (key.Length < 32)
                throw new InvalidDataException("The device token is missing.");
            PipeSecurity security = CreatePipeSecurity();
            // Only one server instance is allowed, so one client is served at a time. Other
            // clients wait in ConnectAsync.
            pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 8192, 512, security);
            stop = new CancellationTokenSource();
            maskPipe = new NamedPipeServerStream("Garnolor.ScreenMask.v1",
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 512, security);
            // Both listeners share the stop token and the same pipe security.
            maskWorker = MaskFrame.Listen(maskPipe, stop.Token);
            worker = Serve(key, stop.Token);
        }

        private static PipeSecurity CreatePipeSecurity() {
            var service = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
            var security = new PipeSecurity();
            // Register checks this owner before it sends anything, so the owner must stay
            // LocalService.
            security.SetOwner(service);
            // Network logons are denied whatever the allow rules below grant.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(service,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                ClientRights, AccessControlType.Allow));
            return security;
        }

        private async Task Serve(string key, CancellationToken shutdown) {
            while (!shutdown.IsCancellationRequested) {
                await pipe.WaitForConnectionAsync(shutdown).ConfigureAwait(false);
                try {
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown)) {
                        // This one deadline covers the request read, the HTTP forward and the
                        // reply. Register waits 35 s, so it outlasts this.
                        deadline.CancelAfter(TimeSpan.FromSeconds(30));
                        byte[] header = new byte[4];
                        await ReadExactly(pipe, header, deadline.Token).ConfigureAwait(false);
                        // The header is little-endian, as written by BitConverter in Register.
                        int length = BitConverter.ToInt32(header, 0);
                        // Negative length is the existing "bind an upload proof"
                        // command. It is never a session create request.
                        if (length < -MaxRequestBytes || length > MaxRequestBytes ||
                            Math.Abs(length) < 2)
                            throw new InvalidDataException();
                        byte[] payload = new byte[Math.Abs(length)];
                        await ReadExactly(pipe, payload, deadline.Token).ConfigureAwait(false);
                        string endpoint = length < 0 ? "api/my-recordings" : "api/sessions";
                        using (var request = new HttpRequestMessage(HttpMethod.Post,
                            "https://service.recording-host.example/garnolor/" + endpoint)) {
                            request.Headers.Authorization = new AuthenticationHeaderValue(
                                "Bearer", key);
                            request.Content = new ByteArrayContent(payload);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue(
                                "application/json");
                            using (HttpResponseMessage result = await http
                                .SendAsync(request, deadline.Token).ConfigureAwait(false)) {
                                // Reply bytes: 1 means success and 0 means failure. A 2 is
                                // followed by a 12-byte ASCII code, and 3 means revoked.
                                byte[] reply = new[] { (byte)(result.IsSuccessStatusCode ? 1 : 0) };
                                // Only an "rsd1_" key that gets 403 triggers the enrollment query.
                                // Other failures reply 0.
                                if (result.StatusCode == HttpStatusCode.Forbidden &&
                                    key.StartsWith("rsd1_", StringComparison.Ordinal))
                                    reply = await EnrollmentStatus(key, deadline.Token)
                                        .ConfigureAwait(false);
                                await pipe.WriteAsync(reply, 0, reply.Length, deadline.Token)
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                } catch (IOException) {
                    // One local client cannot crash the service, and a read is
                    // never accepted until the request length has validated.
                } catch (HttpRequestException) {
                } catch (OperationCanceledException) {
                } catch (InvalidDataException) {
                } finally {
                    // Disconnecting frees the single instance for the next client. On any caught
                    // failure no reply is sent, so the client's ReadExactly throws
                    // EndOfStreamException. This is skipped during shutdown because OnStop
                    // disposes the pipe.
                    if (!shutdown.IsCancellationRequested && pipe.IsConnected)
                        pipe.Disconnect();
                }
            }
        }

        /// <summary>
        /// Maps the devices response to a reply: "revoked" gives {3}, and "pending" with a
        /// 12-character code gives 13 bytes {2, code}. Anything else gives {0}.
        /// </summary>
        private async Task<byte[]> EnrollmentStatus(string key, CancellationToken cancellation) {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            using (var request = new HttpRequestMessage(HttpMethod.Post,
                "https://service.recording-host.example/garnolor/api/devices")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                request.Content = new StringContent(serializer.Serialize(new {
                    computer = Environment.MachineName
                }), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(request, cancellation)
                    .ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode) return new byte[] { 0 };
                    var body = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    string state;
                    if (body == null || !body.TryGetValue("state", out state)) return new byte[] { 0 };
                    if (state == "revoked") return new byte[] { 3 };
                    string code;
                    // A code of any length other than 12 gives {0}, because the client always
                    // reads exactly 12 code bytes.
                    if (state == "pending" && body.TryGetValue("code", out code) && code?.Length == 12) {
                        byte[] reply = new byte[13]; reply[0] = 2;
                        ASCII.GetBytes(code, 0, 12, reply, 1); return reply;
                    }
                    return new byte[] { 0 };
                }
            }
        }

        /// <summary>
        /// A stream read may return fewer bytes than asked for, so this loops. A 0-byte read means
        /// the peer closed the stream.
        /// </summary>
        internal static async Task ReadExactly(Stream stream, byte[] bytes, CancellationToken token) {
            int offset = 0;
            while (offset < bytes.Length) {
                int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset, token)
                    .ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        protected override void OnStop() {
            // Cancel first, then dispose the pipes so pending waits and reads end. The exceptions
            // this causes are expected and swallowed below.
            stop.Cancel();
            pipe.Dispose();
            maskPipe.Dispose();
            try { Task.WhenAll(worker, maskWorker).GetAwaiter().GetResult(); } catch (OperationCanceledException) {
            } catch (ObjectDisposedException) {} catch (IOException) {}
            stop.Dispose();
        }

        /// <summary>
        /// With library set, the length is sent negated, which routes the payload to
        /// api/my-recordings through the same framing.
        /// </summary>
        internal static async Task Register(string json, bool library = false) {
            // Every tray instance may connect; the OS serializes service instances.
            using (var client = new NamedPipeClientStream(".", PipeName, ClientRights,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification,
                HandleInheritability.None))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35))) {
                // Connecting may wait up to 5 s while another client holds the single server
                // instance.
                await client.ConnectAsync(5000, timeout.Token).ConfigureAwait(false);
                // This is server identity rather than authentication. A same-user,
                // non-admin endpoint cannot satisfy a LocalService-owned pipe and
                // therefore cannot collect a live library/recording URL.
                if (!client.GetAccessControl().GetOwner(typeof(SecurityIdentifier))
                        .Equals(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null)))
                    throw new IOException("The Garnolor service identity could not be verified.");
                // The length is counted in UTF-8 bytes. Past 8192 bytes the service drops the
                // connection without a reply.
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                await client.WriteAsync(BitConverter.GetBytes(library ? -bytes.Length : bytes.Length), 0, 4,
                    timeout.Token).ConfigureAwait(false);
                await client.WriteAsync(bytes, 0, bytes.Length, timeout.Token)
                    .ConfigureAwait(false);
                byte[] reply = new byte[1];
                await ReadExactly(client, reply, timeout.Token).ConfigureAwait(false);
                // Reply 2 carries the 12-byte match code next.
                if (reply[0] == 2) {
                    byte[] code = new byte[12];
                    await ReadExactly(client, code, timeout.Token).ConfigureAwait(false);
                    throw new IOException("Ask your Garnolor administrator to approve " +
                        Environment.MachineName + " under Devices. Match code " +
                        ASCII.GetString(code) + ", then try again.");
                }
                if (reply[0] == 3)
                    throw new IOException("This workstation’s registration was revoked. Contact your Garnolor administrator.");
                if (reply[0] != 1)
                    throw new IOException("Session registration failed. Check the service connection and device registration.");
            }
        }
    }
}

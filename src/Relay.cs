using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Garnolor {
    // Use one API origin only.
    internal sealed class Relay {
        /// <summary>
        /// Installed mode always uses this origin. The service forwards to the same host.
        /// </summary>
        internal const string HostedUrl = "https://service.recording-host.example/garnolor/";
        private readonly Uri root;
        private readonly Uri phoneRoot;
        /// <summary>
        /// This token is only used when running without the workstation service.
        /// </summary>
        private readonly string deviceKey = Environment.GetEnvironmentVariable(
            "GARNOLOR_DEVICE_TOKEN");
        private readonly bool installed;
        private bool checkedSavedProofs;
        internal Relay() : this(false) {}

        internal Relay(bool installed) {
            this.installed = installed;
            if (installed) {
                root = phoneRoot = new Uri(HostedUrl);
                return;
            }
            // Confinement to one server origin. Dev may set
            // GARNOLOR_URL=http://localhost:8787 to verify the end-to-end
            // flow without a hosted deployment. Cleartext is accepted for
            // loopback only.
            Uri candidate;
            if (Uri.TryCreate(
                   (Environment.GetEnvironmentVariable("GARNOLOR_URL")
                       ?.TrimEnd('/')) + "/",
                   UriKind.Absolute, out candidate)
                && (candidate.Scheme == "https" ||
                    (candidate.Scheme == "http" && candidate.IsLoopback))) {
                root = candidate;
            }
            string phone = Environment.GetEnvironmentVariable("GARNOLOR_PHONE_URL");
            phoneRoot = root;
            if (!string.IsNullOrWhiteSpace(phone)) {
                // A malformed phone URL throws here, not later.
                Uri parsed = new Uri(phone.TrimEnd('/') + "/", UriKind.Absolute);
                if (parsed.Scheme != Uri.UriSchemeHttps)
                    throw new ArgumentException("The phone URL requires HTTPS.");
                phoneRoot = parsed;
            }
        }

        internal bool UsesWorkstationService { get { return installed; } }

        internal bool Configured {
            get { return installed || (root != null &&
                !string.IsNullOrWhiteSpace(deviceKey)); }
        }

        /// <summary>
        /// The id and recording key go in the fragment, which browsers do not send in HTTP
        /// requests.
        /// </summary>
        internal string PhoneLink(Session s) {
            return new Uri(phoneRoot, "phone/").AbsoluteUri +
                "#" + s.Id + "." + s.RecordingKey;
        }

        internal Task Create(Session s, string profileKey) {
            string json = new JavaScriptSerializer().Serialize(new {
                id = s.Id, profileKey = profileKey, source = s.Source,
                ownerKey = s.OwnerKey, recordingKey = s.RecordingKey,
                identity = new {
                    name = s.Name, computer = s.Computer,
                    username = s.Username, localIp = s.LocalIp,
                    publicIp = s.PublicIp
                },
                startedUtc = s.StartedUtc, desktopVersion = s.DesktopVersion
            });
            return DeviceRequest(json, false);
        }
        private Task DeviceRequest(string json, bool library) {
            // Installed mode routes through the service, which holds the credential. Otherwise the
            // environment token is sent directly.
            return installed ? RegistrationService.Register(json, library) : Call(
                library ? "api/my-recordings" : "api/sessions", deviceKey,
                HttpMethod.Post, new StringContent(json, Encoding.UTF8,
                "application/json"));
        }
        // One library per signed-in Windows user identity.
        internal async Task<Uri> OpenLibrary(LocalStore store) {
            if (!Configured)
                throw new InvalidOperationException("Connect to the recording service to view My recordings.");
            string profileKey = store.LibraryKey();
            var serializer = new JavaScriptSerializer();
            // Saved proofs are sent once per Relay, in batches of 32. The flag is set only after
            // every batch succeeds, so any failure resends them all next time.
            if (!checkedSavedProofs) {
                var claims = new List<object>(32);
                foreach (object claim in store.SavedOwnershipProofs()) {
                    claims.Add(claim);
                    if (claims.Count >= 32) {
                        await DeviceRequest(serializer.Serialize(
                            new { profileKey = profileKey, claims = claims }), true)
                            .ConfigureAwait(false);
                        claims.Clear();
                    }
                }
                if (claims.Count > 0) {
                    await DeviceRequest(serializer.Serialize(
                        new { profileKey = profileKey, claims = claims }), true)
                        .ConfigureAwait(false);
                }
                checkedSavedProofs = true;
            }
            // This is a secret opaque redemption, not a profile identifier.
            string ticket = Session.Key();
            await DeviceRequest(serializer.Serialize(new {
                profileKey = profileKey, ticket = ticket }), true)
                .ConfigureAwait(false);
            return new Uri(root, "my/open/#" + ticket);
        }

        internal Task<string> Status(Session s, Action<int> elapsed, Action<int> lease) {
            return Call("api/sessions/" + s.Id, s.OwnerKey, HttpMethod.Get, null,
                elapsed: elapsed, lease: lease);
        }

        internal Task<string> Stop(Session s) {
            return Call("api/sessions/" + s.Id + "/stop", s.OwnerKey,
                HttpMethod.Post);
        }

        internal async Task Upload(Session s, byte[] wave) {
            var content = new ByteArrayContent(wave);
            content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            content.Headers.Add("X-Duration-Ms", s.DurationMs.ToString(CultureInfo.InvariantCulture));
            // Only an explicit "submitted" state counts as success. Any other state is treated as
            // unconfirmed.
            if (await Call("api/sessions/" + s.Id + "/audio", s.RecordingKey,
                    HttpMethod.Post, content) != "submitted")
                throw new IOException("The server has not confirmed the recording.");
        }

        internal async Task UploadScreen(Session s, ScreenBatch batch, LocalStore store) {
            string json = batch.UploadJson();
            string endpoint = "api/sessions/" + s.Id + "/screen";
            string state = await Call(endpoint, s.OwnerKey, HttpMethod.Post,
                new StringContent(json, Encoding.UTF8, "application/json"));
            // A 404 on screen upload means the server does not know the session. It is re-created
            // and the upload is retried once.
            if (state == "unregistered") {
                await Create(s, store.LibraryKey());
                state = await Call(endpoint, s.OwnerKey, HttpMethod.Post,
                    new StringContent(json, Encoding.UTF8, "application/json"));
            }
            if (state != "stored")
                throw new IOException("Screen upload was not acknowledged.");
        }

        private async Task<string> Call(string path, string key, HttpMethod method,
                                         HttpContent content = null,
                                         Action<int> elapsed = null,
                                         Action<int> lease = null) {
            // Paths are relative, so root must end with "/".
            using (var request = new HttpRequestMessage(method, new Uri(root, path))) {
                request.Content = content;
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", key);
                using (HttpResponseMessage response = await client.SendAsync(request)) {
                    if (path.EndsWith("/screen", StringComparison.Ordinal) &&
                        response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return "unregistered";
                    // A 404 on a status read or a stop returns "expired" instead of throwing.
                    if (method == HttpMethod.Get || path.EndsWith(
                        "/stop", StringComparison.Ordinal)) {
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                            return "expired";
                    }
                    response.EnsureSuccessStatusCode();
                    string body = await response.Content.ReadAsStringAsync();
                    var values = new JavaScriptSerializer().Deserialize<
                        Dictionary<string, string>>(body);
                    string signal; int elapsedMs;
                    // elapsedMs and screenLeaseMs are optional. A non-numeric value is ignored.
                    if (values.TryGetValue("elapsedMs", out signal) &&
                        int.TryParse(signal, out elapsedMs) && elapsed != null)
                        elapsed(elapsedMs);
                    string leaseMs; int ms;
                    if (values.TryGetValue("screenLeaseMs", out leaseMs) &&
                        int.TryParse(leaseMs, out ms) && lease != null)
                        lease(ms);
                    // A response without "state" throws KeyNotFoundException.
                    return values["state"];
                }
            }
        }

        private static readonly HttpClient client = new HttpClient {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }
}

using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Garnolor {
    /// <summary>
    /// The lookup is optional: every failure, including a bad configured URL, comes back as null
    /// instead of an exception.
    /// </summary>
    internal static class PublicIpLookup {
        // One bounded public-address response; no cookies or alternate handlers.
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }) {
            // A body over 128 bytes makes GetStringAsync throw HttpRequestException, which Fetch
            // turns into null.
            MaxResponseContentBufferSize = 128,
            Timeout = TimeSpan.FromSeconds(2)
        };

        // No retry and no later request waits for this result.
        internal static async Task<string> AtStart() {
            Uri url;
            if (!Uri.TryCreate(ConfigurationManager.AppSettings["PublicIpLookupUrl"], UriKind.Absolute,
                    out url) || url.Scheme != Uri.UriSchemeHttps ||
                url.UserInfo.Length != 0)
                return null;
            Task<string> lookup = Task.Run(() => Fetch(url));
            // This 2000 ms race also bounds the Task.Run scheduling. A lookup that loses keeps
            // running, and its result is dropped.
            if (await Task.WhenAny(lookup, Task.Delay(2000)).ConfigureAwait(false) != lookup)
                return null;
            return await lookup.ConfigureAwait(false);
        }

        private static async Task<string> Fetch(Uri url) {
            try {
                string v = (await Client.GetStringAsync(url)
                    .ConfigureAwait(false)).Trim();
                // TryParse accepts surrounding spaces and IPv4:port.
                IPAddress address;
                // A "%" marks an IPv6 scope ID such as "fe80::1%3", which is not a public address.
                if (!IPAddress.TryParse(v, out address) || v.Contains("%"))
                    return null;
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    v != address.ToString())
                    return null;
                return address.IsIPv4MappedToIPv6
                    ? address.MapToIPv4().ToString()
                    : address.ToString();
            } catch (Exception ex) when (ex is HttpRequestException ||
                    ex is OperationCanceledException || ex is WebException) {
                return null;
            }
        }
    }
}

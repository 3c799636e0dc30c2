using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Garnolor
{
    /// <summary>
    /// Desktop side of the activity pipe. It tells each connected host which recording session is
    /// active and passes that host's checked browser events to the session.
    /// </summary>
    internal sealed class BrowserActivity : IDisposable
    {
        private readonly string name;
        private readonly object gate = new object();
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        private ScreenCapture current;
        /// <summary>
        /// Completed and replaced on every Set, so a loop that took the old task wakes once for
        /// each change.
        /// </summary>
        private TaskCompletionSource<bool> changed = Signal();
        internal BrowserActivity(string name = null)
        {
            this.name = name ?? BrowserMasks.PipeName("activity");
            Task.Run(Listen);
        }
        internal void Set(ScreenCapture capture)
        {
            lock (gate)
            {
                current = capture;
                // The old signal is completed before the swap, so any Serve loop holding it
                // resends the session id.
                changed.TrySetResult(true);
                changed = Signal();
            }
        }
        private static TaskCompletionSource<bool> Signal()
        {
            // Continuations run off the setting thread, so awaiting loops never resume while Set
            // still holds the gate lock.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        private static bool TransportFailure(Exception e)
        {
            // These errors end one connection or attempt. Any other exception propagates.
            return e is IOException || e is ObjectDisposedException || e is UnauthorizedAccessException || e is OperationCanceledException || e is InvalidOperationException || e is ArgumentException || e is TimeoutException || e is InvalidDataException;
        }
        private async Task Listen()
        {
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                PipeSecurity security = new PipeSecurity();
                security.SetOwner(user.User);
                // The deny entry for the network SID keeps remote callers out, even though the
                // current user is allowed.
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                security.AddAccessRule(new PipeAccessRule(user.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                while (!shutdown.IsCancellationRequested)
                {
                    NamedPipeServerStream pipe = null;
                    try
                    {
                        // Up to 16 instances, so several browser hosts can be connected at once.
                        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 16, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                        CancellationToken token = shutdown.Token;
                        // Disposing the pipe on shutdown also ends a pending wait.
                        using (token.Register(pipe.Dispose))
                            await pipe.WaitForConnectionAsync(shutdown.Token).ConfigureAwait(false);
                        // Not awaited, so the loop can accept the next client at once. Serve now
                        // owns the pipe, so it is set to null and finally leaves it open.
                        Serve(pipe);
                        pipe = null;
                    }
                    catch (Exception exception) when (TransportFailure(exception))
                    {
                        // Pause before retrying, so a pipe that keeps failing to open does not
                        // spin.
                        if (!shutdown.IsCancellationRequested)
                            await Task.Delay(500).ConfigureAwait(false);
                    }
                    finally
                    {
                        pipe?.Dispose();
                    }
                }
            }
        }
        private async Task Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (shutdown.Token.Register(pipe.Dispose))
            {
                try
                {
                    byte[] browserByte = new byte[1];
                    await RegistrationService.ReadExactly(pipe, browserByte, shutdown.Token).ConfigureAwait(false);
                    // 0 means chrome and 1 means msedge, as Host writes them. Any other value ends
                    // the connection.
                    if (browserByte[0] > 1)
                        return;
                    string browser = browserByte[0] == 0 ? "chrome" : "msedge";
                    Task read = Receive(pipe, browser);
                    while (!shutdown.IsCancellationRequested)
                    {
                        Task change;
                        string session;
                        // The session and the change task are read under one lock, so a Set
                        // between them is not missed.
                        lock (gate)
                        {
                            session = current?.SessionId;
                            change = changed.Task;
                        }
                        // Sends {"session":"<id>"} or {"session":null}, and sends it again after
                        // each change.
                        string frame = new JavaScriptSerializer().Serialize(new { session });
                        await BrowserMasks.Write(pipe, Encoding.UTF8.GetBytes(frame), shutdown.Token).ConfigureAwait(false);
                        // Serve returns when the reader ends, which happens when the client leaves
                        // or sends bad data.
                        if (await Task.WhenAny(read, change).ConfigureAwait(false) == read)
                        {
                            await read.ConfigureAwait(false);
                            return;
                        }
                    }
                }
                catch (Exception exception) when (TransportFailure(exception))
                {
                }
            }
        }
        private async Task Receive(Stream pipe, string browser)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            try
            {
                while (!shutdown.IsCancellationRequested)
                {
                    byte[] body = await BrowserMasks.Read(pipe, shutdown.Token).ConfigureAwait(false);
                    // Hosts forward at most 64 KiB, so a longer body ends the connection.
                    if (body.Length > 65536)
                        return;
                    Entry entry = serializer.Deserialize<Entry>(Encoding.UTF8.GetString(body));
                    ScreenCapture session;
                    lock (gate)
                        session = current;
                    // Events for any session other than the current one are dropped.
                    if (session != null && entry?.session == session.SessionId && entry.Valid())
                        session.BrowserEvent(browser, entry);
                }
            }
            catch (Exception exception) when (TransportFailure(exception))
            {
            }
        }
        public void Dispose()
        {
            // Clearing the session first means Receive drops any event that arrives before
            // cancellation closes the pipes.
            Set(null);
            shutdown.Cancel();
        }

        internal sealed class Entry
        {
            public string session { get; set; }
            public string kind { get; set; }
            public string label { get; set; }
            public string site { get; set; }
            public string pageUrl { get; set; }
            public long utc { get; set; }
            internal bool Valid()
            {
                if (kind != "Browser page viewed" && kind != "Browser clicked" && kind != "Browser field focused" && kind != "Browser field edited")
                    return false;
                if (label == null || label.Length > 96 || site == null || site.Length > 300 || !Uri.TryCreate(site, UriKind.Absolute, out Uri siteUri))
                    return false;
                if ((siteUri.Scheme != "https" && siteUri.Scheme != "http") || siteUri.UserInfo.Length != 0 || siteUri.GetLeftPart(UriPartial.Authority) != site)
                    return false;
                // pageUrl is optional. When present it follows the same scheme and no-credentials
                // rules as site.
                if (pageUrl == null)
                    return true;
                return pageUrl.Length <= 8192 && Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri pageUri) && (pageUri.Scheme == "https" || pageUri.Scheme == "http") && pageUri.UserInfo.Length == 0;
            }
        }
        /// <summary>
        /// Runs in the browser's messaging host process. It connects to the desktop activity pipe
        /// and relays session frames to the extension.
        /// </summary>
        internal sealed class Host
        {
            private readonly string browser;
            private readonly Action<byte[]> send;
            private readonly string name;
            private readonly object gate = new object();
            private NamedPipeClientStream client;
            internal Host(string browser, Action<byte[]> send, string name)
            {
                this.browser = browser;
                this.send = send;
                this.name = name ?? BrowserMasks.PipeName("activity");
            }
            internal void Start()
            {
                new Thread(Run) { IsBackground = true, Name = "Garnolor browser actions" }.Start();
            }
            private void Run()
            {
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                {
                    while (true)
                    {
                        bool connected = false;
                        try
                        {
                            using (NamedPipeClientStream active = new NamedPipeClientStream(".", name, RegistrationService.ClientRights, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None))
                            {
                                active.Connect(1000);
                                // A pipe owned by any other user ends this thread for good, with
                                // no retry.
                                if (!user.User.Equals(active.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
                                    return;
                                // This must be the first byte, because Serve reads it to tell the
                                // browsers apart.
                                active.WriteByte((byte)(browser == "chrome" ? 0 : 1));
                                lock (gate)
                                    client = active;
                                connected = true;
                                // Each frame from the desktop goes to send, which writes it to the
                                // extension.
                                while (true)
                                    send(BrowserMasks.Read(active, CancellationToken.None).GetAwaiter().GetResult());
                            }
                        }
                        catch (Exception exception) when (TransportFailure(exception))
                        {
                        }
                        finally
                        {
                            lock (gate)
                                client = null;
                            // Only after a real connection is the extension told there is no
                            // session, so it is not left holding a stale session id.
                            if (connected)
                            {
                                try { send(Encoding.UTF8.GetBytes("{\"session\":null}")); }
                                catch (Exception exception) when (TransportFailure(exception)) { }
                            }
                        }
                        // One attempt per second while the desktop is absent, on top of Connect's
                        // own wait of up to 1000 ms.
                        Thread.Sleep(1000);
                    }
                }
            }
            internal void Forward(byte[] data)
            {
                // Same 64 KiB limit that Receive enforces.
                if (data.Length > 65536)
                    return;
                lock (gate)
                {
                    if (client == null)
                        return;
                    // The write runs under gate, so Run cannot clear or replace client mid-write
                    // and writes do not interleave.
                    try { BrowserMasks.Write(client, data, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (Exception exception) when (TransportFailure(exception)) { }
                }
            }
        }
    }
}

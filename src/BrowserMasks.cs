using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Garnolor
{
    /// <summary>
    /// Shared framing and pipe naming for the desktop and the browser messaging host, plus the
    /// mapping of page mask rects onto screen pixels.
    /// </summary>
    internal static class BrowserMasks
    {
        internal const string Origin = "chrome-extension://EXTENSION_ID/";
        internal const string ChromeStoreOrigin = "chrome-extension://STORE_EXTENSION_ID/";
        private const int MaxMessage = 128 * 1024;
        /// <summary>
        /// The name carries the user SID and the Windows session id, so each user and logon session
        /// gets its own pipes, e.g. "Garnolor.BrowserMask.v1.&lt;sid&gt;.1.chrome".
        /// </summary>
        internal static string PipeName(string browser)
        {
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            using (Process process = Process.GetCurrentProcess())
                return "Garnolor.BrowserMask.v1." + user.User.Value + "." + process.SessionId + "." + browser;
        }
        internal static async Task<byte[]> Read(Stream stream, CancellationToken token)
        {
            byte[] header = new byte[4];
            await RegistrationService.ReadExactly(stream, header, token).ConfigureAwait(false);
            // Four-byte length in native byte order, the same prefix the browser uses on messaging
            // host stdin and stdout.
            int length = BitConverter.ToInt32(header, 0);
            // The length is checked before allocating, so a bad header cannot request a huge
            // buffer. Bodies shorter than 2 bytes are rejected.
            if (length < 2 || length > MaxMessage)
                throw new InvalidDataException();
            byte[] value = new byte[length];
            await RegistrationService.ReadExactly(stream, value, token).ConfigureAwait(false);
            return value;
        }
        internal static async Task Write(Stream stream, byte[] data, CancellationToken token)
        {
            // Header and body are separate writes, so callers sharing a stream must serialize
            // them, as the send lock and Forward's gate do.
            await stream.WriteAsync(BitConverter.GetBytes(data.Length), 0, 4, token).ConfigureAwait(false);
            await stream.WriteAsync(data, 0, data.Length, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
        internal static void RunHost(string activityPipe = null, string maskPipe = null)
        {
            try
            {
                using (Stream stdin = Console.OpenStandardInput())
                using (Stream output = Console.OpenStandardOutput())
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    object outputGate = new object();
                    Action<byte[]> send = bytes => { lock (outputGate) Write(output, bytes, CancellationToken.None).GetAwaiter().GetResult(); };
                    // The extension's first message is the registration: a string map with a
                    // "browser" key and an optional "activity" key.
                    byte[] first = Read(stdin, CancellationToken.None).GetAwaiter().GetResult();
                    Dictionary<string, string> registration = serializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(first));
                    string browser;
                    if (!registration.TryGetValue("browser", out browser) || browser != "chrome" && browser != "msedge")
                        return;
                    PipeSecurity security = new PipeSecurity();
                    security.SetOwner(user.User);
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                    security.AddAccessRule(new PipeAccessRule(user.User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    object gate = new object();
                    string pending = null;
                    TaskCompletionSource<byte[]> response = null;
                    BrowserActivity.Host host = new BrowserActivity.Host(browser, send, activityPipe);
                    // The activity relay starts whenever the "activity" key is present, whatever
                    // its value.
                    if (registration.ContainsKey("activity"))
                        host.Start();
                    new Thread(() =>
                    {
                        try
                        {
                            // A single server instance, so mask requests are served one client at
                            // a time.
                            using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName(maskPipe ?? browser), PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
                                while (true)
                                {
                                    pipe.WaitForConnection();
                                    try
                                    {
                                        // One 1200 ms budget covers reading the request, waiting
                                        // for the extension's reply and writing it back.
                                        using (CancellationTokenSource timeout = new CancellationTokenSource(1200))
                                        {
                                            byte[] command = new byte[1];
                                            RegistrationService.ReadExactly(pipe, command, timeout.Token).GetAwaiter().GetResult();
                                            // 1 asks for all masks. 2 is followed by a JSON list
                                            // of websites. The continue still runs finally, which
                                            // disconnects the pipe.
                                            if (command[0] != 1 && command[0] != 2)
                                                continue;
                                            string[] websites = null;
                                            if (command[0] == 2)
                                                websites = serializer.Deserialize<string[]>(Encoding.UTF8.GetString(Read(pipe, timeout.Token).GetAwaiter().GetResult()));
                                            Guid guid = Guid.NewGuid();
                                            // A fresh id for each request. The stdin loop only
                                            // accepts a reply carrying the current id, so a late
                                            // reply to an earlier request is dropped.
                                            string id = guid.ToString("N");
                                            TaskCompletionSource<byte[]> wait = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                                            lock (gate)
                                            {
                                                pending = id;
                                                response = wait;
                                            }
                                            send(Encoding.UTF8.GetBytes(serializer.Serialize(new { request = id, websites })));
                                            // The timeout cancels the wait, so a silent extension
                                            // cannot hold the pipe.
                                            using (timeout.Token.Register(() => wait.TrySetCanceled()))
                                                Write(pipe, wait.Task.GetAwaiter().GetResult(), timeout.Token).GetAwaiter().GetResult();
                                        }
                                    }
                                    catch (Exception exception) when (exception is IOException || exception is OperationCanceledException || exception is ArgumentException || exception is InvalidOperationException || exception is InvalidDataException) { }
                                    finally
                                    {
                                        lock (gate)
                                        {
                                            pending = null;
                                            response = null;
                                        }
                                        // Disconnecting lets the same instance wait for the next
                                        // client.
                                        pipe.Disconnect();
                                    }
                                }
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ObjectDisposedException) { }
                    }) { IsBackground = true }.Start();
                    while (true)
                    {
                        byte[] data = Read(stdin, CancellationToken.None).GetAwaiter().GetResult();
                        Reply reply = new JavaScriptSerializer().Deserialize<Reply>(Encoding.UTF8.GetString(data));
                        // Messages without a request id are activity events for the desktop, not
                        // mask replies.
                        if (reply == null || reply.request == null)
                        {
                            host.Forward(data);
                            continue;
                        }
                        lock (gate)
                            if (reply != null && reply.request == pending)
                                response?.TrySetResult(data);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ArgumentException || exception is InvalidOperationException) { }
        }
        internal static Frame Request(string browser)
        {
            return RequestScoped(browser, null);
        }
        /// <summary>
        /// Desktop side of the mask pipe. Returns null on any failure or timeout, and when the pipe
        /// is owned by another user.
        /// </summary>
        internal static Frame RequestScoped(string browser, string[] websites)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName(browser), RegistrationService.ClientRights, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None))
                using (CancellationTokenSource timeout = new CancellationTokenSource(650))
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                {
                    // Connect waits at most 35 ms, and the whole exchange has 650 ms, less than
                    // the host's 1200 ms, so the desktop gives up first.
                    client.Connect(35);
                    if (!user.User.Equals(client.GetAccessControl().GetOwner(typeof(SecurityIdentifier))))
                        return null;
                    client.WriteAsync(new byte[] { (byte)(websites == null ? 1 : 2) }, 0, 1, timeout.Token).GetAwaiter().GetResult();
                    if (websites != null)
                        Write(client, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(websites)), timeout.Token).GetAwaiter().GetResult();
                    byte[] data = Read(client, timeout.Token).GetAwaiter().GetResult();
                    return new JavaScriptSerializer().Deserialize<Reply>(Encoding.UTF8.GetString(data))?.frame;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is TimeoutException || exception is OperationCanceledException || exception is UnauthorizedAccessException || exception is InvalidDataException || exception is ArgumentException || exception is InvalidOperationException) { return null; }
        }
        /// <summary>
        /// Maps frame rects from page units to screen rectangles inside viewport. A false result
        /// rejects the whole frame.
        /// </summary>
        internal static bool Project(Frame frame, Rectangle viewport, List<Rectangle> masks)
        {
            if (frame == null || string.IsNullOrEmpty(frame.document) || frame.rects == null || frame.rects.Length > 512 || frame.scale <= 0 || frame.scale > 16 || frame.width <= 0 || frame.height <= 0)
                return false;
            // Page size times scale must match the viewport within 2 pixels. For example, width
            // 960 at scale 2 accepts a viewport from 1918 to 1922 wide.
            if (Math.Abs(frame.width * frame.scale - viewport.Width) > 2 || Math.Abs(frame.height * frame.scale - viewport.Height) > 2)
                return false;
            foreach (double[] rect in frame.rects)
            {
                // Each rect is [left, top, right, bottom], non-empty and inside the page. A bad
                // rect fails the frame, but rects before it have already been added to masks.
                if (rect == null || rect.Length != 4 || rect[0] < 0 || rect[1] < 0 || rect[2] <= rect[0] || rect[3] <= rect[1] || rect[2] > frame.width || rect[3] > frame.height)
                    return false;
                // Edges are rounded outward and padded by 2 pixels. For example, [10.3, 20, 50.6,
                // 40] at scale 1.5 with the viewport at (100, 200) gives left 113, top 228, right
                // 178, bottom 262.
                Rectangle bounds = Rectangle.FromLTRB(
                    viewport.Left + (int)Math.Floor(rect[0] * frame.scale) - 2,
                    viewport.Top + (int)Math.Floor(rect[1] * frame.scale) - 2,
                    viewport.Left + (int)Math.Ceiling(rect[2] * frame.scale) + 2,
                    viewport.Top + (int)Math.Ceiling(rect[3] * frame.scale) + 2);
                // Clipping keeps the padding from reaching outside the viewport.
                masks.Add(Rectangle.Intersect(viewport, bounds));
            }
            return true;
        }
        /// <summary>
        /// Property names are the JSON keys the extension sends.
        /// </summary>
        internal sealed class Frame { public string hostname { get; set; } public string document { get; set; } public double width { get; set; } public double height { get; set; } public double scale { get; set; } public double[][] rects { get; set; } }
        private sealed class Reply { public string request { get; set; } public Frame frame { get; set; } }
    }
}

using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace Garnolor {
	static class Program {
		internal static readonly string DesktopVersion = typeof(Program).Assembly.GetName().Version.ToString(3);
		[STAThread]
		static void Main(string[] args) {
			// The browser starts native-messaging hosts with the calling extension's origin as the
			// first argument.
			if (args.Length > 0 && (args[0] == BrowserMasks.Origin || args[0] == BrowserMasks.ChromeStoreOrigin || args[0] == "chrome-extension://TEST_EXTENSION_ID/")) {
				BrowserMasks.RunHost(null, null);
				return;
			}
			if (Array.IndexOf(args, "--service") >= 0) {
				ServiceBase.Run(new RegistrationService());
				return;
			}
			bool first;
			// The Local\ mutex keeps a single action bar per Windows session.
			using (var guard = new Mutex(true, "Local\\Garnolor.Desktop.ActionBar", out first)) {
				if (!first) return;
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garnolor", "Desktop");
				var hosted = Array.IndexOf(args, "--tray") >= 0;
				// Hosted mode keeps sessions in a Hosted subfolder but shares preferences with the
				// normal mode.
				Application.Run(new ActionBar(new LocalStore(hosted ? Path.Combine(local, "Hosted") : local, local), new Relay(hosted)));
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Garnolor {
	/// <summary>Sessions, recordings and preferences kept under the current Windows user, each file protected with DPAPI.</summary>
	internal sealed class LocalStore {
		internal readonly string Root;
		readonly string profile;
		internal LocalStore(string root) : this(root, root) {}
		/// <summary>
		/// Root holds session files and the library key, while profile holds the preferences. The
		/// one-argument form keeps both in the same folder.
		/// </summary>
		internal LocalStore(string root, string profile) {
			Root = root;
			this.profile = profile;
			Directory.CreateDirectory(root);
		}
		internal string StaffName {
			get {return File.Exists(Path.Combine(profile, "staff")) ? System.Text.Encoding.UTF8.GetString(Unprotect(Path.Combine(profile, "staff"))) : "";}
			set {WriteProtected(Path.Combine(profile, "staff"), System.Text.Encoding.UTF8.GetBytes(value.Trim()));}
		}
		/// <summary>On unless it has been switched off.</summary>
		internal bool MaskInformation {
			// A missing file counts as on. Only a stored single zero byte turns masking off, and
			// any other content reads as on.
			get {return !File.Exists(Path.Combine(profile, "information-mask")) || !Unprotect(Path.Combine(profile, "information-mask")).SequenceEqual(new byte[]{0});}
			set {WriteProtected(Path.Combine(profile, "information-mask"), new[]{(byte)(value?1:0)});}
		}
		/// <summary>The chosen microphone, or empty when none has been saved.</summary>
		internal string PreferredMicrophone {
			get {return File.Exists(Path.Combine(profile, "microphone")) ? System.Text.Encoding.UTF8.GetString(Unprotect(Path.Combine(profile, "microphone"))) : "";}
			set {WriteProtected(Path.Combine(profile, "microphone"), System.Text.Encoding.UTF8.GetBytes(value));}
		}
		/// <summary>The complete saved masking lists, or an empty profile when none have been set.</summary>
		internal MaskRules ReadMaskRules() {
			var f = Path.Combine(profile, "mask-lists");
			byte[] b;
			// Only a missing file gives an empty profile. A file that cannot be decrypted or
			// parsed still throws.
			try {b = Unprotect(f);} catch (FileNotFoundException) {return new MaskRules();}
			var rules = new JavaScriptSerializer().Deserialize<MaskRules>(System.Text.Encoding.UTF8.GetString(b));
			// The JSON text null deserializes to null rather than failing, so it is rejected here.
			if (rules == null) throw new InvalidDataException("Invalid saved masking lists.");
			// Saved lists are checked again on read, so a file whose entries are not in normalized
			// form is refused rather than used.
			rules.Validate();
			return rules;
		}
		internal void SaveMaskRules(MaskRules rules) {
			rules.Validate();
			WriteProtected(Path.Combine(profile, "mask-lists"), System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(rules)));
		}
		internal void Write(string file, byte[] contents) {WriteProtected(Path.Combine(Root, file), contents);}
		static void WriteProtected(string path, byte[] contents) {
			// Writes go to a uniquely named file beside the target and are then swapped in. A
			// failed write leaves the previous file intact, and concurrent writers never share a
			// temporary name.
			var t = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				File.WriteAllBytes(t, ProtectedData.Protect(contents, null, DataProtectionScope.CurrentUser));
				// File.Move throws when the target exists, so it is used only for the first write.
				// After a successful move or replace, the temporary file is gone and the Delete in
				// finally does nothing.
				if (File.Exists(path)) File.Replace(t, path, null);
				else File.Move(t, path);
			} finally {File.Delete(t);}
		}
		static byte[] Unprotect(string path) {return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);}
		internal byte[] Read(string file) {return Unprotect(Path.Combine(Root, file));}
		/// <summary>A random key, created once and kept protected for the current user.</summary>
		internal string LibraryKey() {
			var keyPath = Path.Combine(Root, "library-key");
			// Two processes may create the key at once. Each writes its own partial file, and the
			// loser's Move fails because the key already exists, so every caller reads back the
			// same stored key.
			if (!File.Exists(keyPath)) {
				var partial = keyPath + "." + Guid.NewGuid().ToString("N");
				try {
					WriteProtected(partial, System.Text.Encoding.ASCII.GetBytes(Session.Key()));
					try {File.Move(partial, keyPath);}
					catch (IOException) when (File.Exists(keyPath)) {}
				} finally {File.Delete(partial);}
			}
			// The key is hex text, so ASCII round-trips it exactly.
			return System.Text.Encoding.ASCII.GetString(Unprotect(keyPath));
		}
		/// <summary>
		/// The file is named after the session Id, so saving again overwrites the same record.
		/// </summary>
		internal void Save(Session session) {Write(session.Id + ".session", System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(session)));}
		internal IEnumerable<object> SavedOwnershipProofs() {
			var s = new JavaScriptSerializer();
			foreach (var file in Directory.EnumerateFiles(Root, "*.session")) {
				Session session;
				try {session = s.Deserialize<Session>(System.Text.Encoding.UTF8.GetString(Read(Path.GetFileName(file))));}
				catch (System.Security.SecurityException) {continue;}
				if (session == null) continue;
				// Only Id, OwnerKey and State leave this method. Files are read lazily as the
				// caller enumerates.
				yield return new {session.Id, session.OwnerKey, session.State};
			}
		}
	}
	internal sealed class Session {
		public string Id {get; set;}
		public string Name {get; set;}
		public string Computer {get; set;}
		public string Username {get; set;}
		public string LocalIp {get; set;}
		public string PublicIp {get; set;}
		public string StartedUtc {get; set;}
		public string DesktopVersion {get; set;}
		public string Source {get; set;}
		public string OwnerKey {get; set;}
		public bool MaskInformation {get; set;} = true;
		/// <summary>
		/// This is not public, so JavaScriptSerializer leaves it out of the saved session file.
		/// </summary>
		internal MaskRules Rules {get; set;} = new MaskRules();
		public string RecordingKey {get; set;}
		public string State {get; set;}
		public int DurationMs {get; set;}
		internal static Session Start(string name, string source) {
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter your name first.");
			string ip = null;
			try {
				// This takes the first IPv4 address on an interface that is up, is not loopback
				// and has a gateway. It stays null when there is none or when enumeration fails.
				ip = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
						&& n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
					.Select(n => n.GetIPProperties())
					.Where(p => p.GatewayAddresses.Count > 0)
					.SelectMany(p => p.UnicastAddresses)
					.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString();
			} catch (System.Net.NetworkInformation.NetworkInformationException) {}
			return new Session {
				Id = Guid.NewGuid().ToString(),
				Name = name.Trim(),
				Source = source,
				StartedUtc = DateTime.UtcNow.ToString("o"),
				DesktopVersion = Program.DesktopVersion,
				Computer = Environment.MachineName,
				Username = Environment.UserDomainName + "\\" + Environment.UserName,
				LocalIp = ip,
				OwnerKey = Key(),
				RecordingKey = Key(),
				State = "pending",
			};
		}
		/// <summary>
		/// 32 random bytes become 64 lowercase hex characters, for example bytes 0A FF become
		/// "0aff".
		/// </summary>
		internal static string Key() {
			var b = new byte[32];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(b);
			return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
		}
	}
	internal sealed class MaskRules {
		public string[] Websites {get; set;} = Array.Empty<string>();
		public string[] Applications {get; set;} = Array.Empty<string>();
		internal bool Any {get {return Websites.Length > 0 || Applications.Length > 0;}}
		internal bool IncludesWebsite(string host) {return Websites.Contains(host, StringComparer.OrdinalIgnoreCase);}
		/// <summary>
		/// Process names arrive without an extension, and stored entries always end in ".exe".
		/// </summary>
		internal bool IncludesApp(string process) {return Applications.Contains(process + ".exe", StringComparer.OrdinalIgnoreCase);}
		internal static string Normalize(string input, bool website) {
			var s = (input ?? "").Trim();
			if (website) {
				var hadScheme = s.Contains("://");
				if (s.Length > 0 && s.IndexOf('\\') < 0 && Uri.TryCreate(hadScheme ? s : "https://" + s, UriKind.Absolute, out var u)
					&& (u.Scheme == "https" || u.Scheme == "http") && u.UserInfo.Length == 0
					&& u.HostNameType != UriHostNameType.Basic && u.HostNameType != UriHostNameType.Unknown) {
					var h = u.IdnHost.TrimEnd('.').ToLowerInvariant();
					// Brackets are trimmed and re-added, so IPv6 hosts are always stored
					// bracketed, whatever form IdnHost returns.
					if (u.HostNameType == UriHostNameType.IPv6) h = "[" + h.Trim('[', ']') + "]";
					if (h.Length > 0 && h.Length <= 253) return h;
				}
				throw new ArgumentException("Enter a website hostname or an HTTP or HTTPS address.");
			}
			// For example, "Notepad.EXE" becomes "notepad.exe". The 251-character limit keeps the
			// result within 255 characters.
			if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
			if (s.Length == 0 || s.Length > 251 || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
				|| s.StartsWith(".") || s.EndsWith(".") || s != s.Trim())
				throw new ArgumentException("Enter an executable name, such as notepad.exe.");
			return s.ToLowerInvariant() + ".exe";
		}
		internal void Validate() {Check(Websites, true); Check(Applications, false);}
		static void Check(string[] values, bool website) {
			// Stored entries must already equal their normalized form. A list may hold at most 256
			// entries, with no case-insensitive duplicates.
			if (values == null || values.Length > 256 || values.Any(v => Normalize(v, website) != v)
				|| values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
				throw new InvalidDataException("Invalid saved masking list.");
		}
	}
}

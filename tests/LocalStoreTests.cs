using System;
using System.IO;
using System.Text;
using Xunit;

namespace Garnolor.Tests {
	/// <summary>Staff name, masking switch, microphone choice and masking lists, kept through LocalStore.</summary>
	public class LocalStoreTests : IDisposable {
		readonly string folder = Path.Combine(Path.GetTempPath(), "garnolor-" + Guid.NewGuid().ToString("N"));
		public void Dispose() {Directory.Delete(folder, true);}

		[Fact]
		public void PreferencesAndMaskingListsAreKeptForBothModes() {
			var hosted = new LocalStore(Path.Combine(folder, "Hosted"), folder);
			Assert.Equal("", hosted.StaffName);
			Assert.True(hosted.MaskInformation);
			Assert.Equal("Enter your name first.", Assert.Throws<ArgumentException>(() => Session.Start(" ", "desktop")).Message);
			hosted.StaffName = " Ada Lovelace ";
			hosted.MaskInformation = false;
			hosted.PreferredMicrophone = "Stand-in microphone";
			hosted.SaveMaskRules(new MaskRules {
				Websites = new[] {MaskRules.Normalize(" https://Mail.Example.COM./inbox ", true), MaskRules.Normalize("[::1]:8080", true)},
				Applications = new[] {MaskRules.Normalize("Notepad.EXE", false)}
			});
			var normal = new LocalStore(folder);
			Assert.Equal("Ada Lovelace", normal.StaffName);
			Assert.False(normal.MaskInformation);
			Assert.Equal("Stand-in microphone", normal.PreferredMicrophone);
			var rules = normal.ReadMaskRules();
			Assert.Equal(new[] {"mail.example.com", "[::1]"}, rules.Websites);
			Assert.True(rules.IncludesApp("NOTEPAD") && rules.IncludesWebsite("MAIL.example.com"));
		}

		[Fact]
		public void BadEntriesAndBadSavedListsAreRefused() {
			foreach (var bad in new[] {"", "   ", "ftp://example.com", "https://user@example.com", "example\\com", "https://"})
				Assert.Equal("Enter a website hostname or an HTTP or HTTPS address.", Assert.Throws<ArgumentException>(() => MaskRules.Normalize(bad, true)).Message);
			foreach (var bad in new[] {"", ".exe", "a/b.exe", ".hidden", "name.", new string('a', 252)})
				Assert.Equal("Enter an executable name, such as notepad.exe.", Assert.Throws<ArgumentException>(() => MaskRules.Normalize(bad, false)).Message);
			var store = new LocalStore(folder);
			Assert.Empty(store.ReadMaskRules().Websites);
			Assert.Throws<InvalidDataException>(() => store.SaveMaskRules(new MaskRules {Websites = new[] {"Example.com"}}));
			Assert.Throws<InvalidDataException>(() => store.SaveMaskRules(new MaskRules {Applications = new[] {"a.exe", "A.exe"}}));
			Assert.Throws<InvalidDataException>(() => store.SaveMaskRules(new MaskRules {Applications = new string[257]}));
			// A saved file is checked again when read.
			foreach (var saved in new[] {"{\"Websites\":[\"Example.com\"],\"Applications\":[]}", "{\"Websites\":null}"}) {
				store.Write("mask-lists", Encoding.UTF8.GetBytes(saved));
				Assert.Throws<InvalidDataException>(() => store.ReadMaskRules());
			}
		}
	}
}

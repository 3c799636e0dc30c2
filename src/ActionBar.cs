using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio;

namespace Garnolor {
	/// <summary>The desktop window: staff name, microphone, masking preferences, recordings and My recordings.</summary>
	internal sealed class ActionBar : Form {
		readonly LocalStore store;
		readonly Relay relay;
		// One lookup per window; a recording takes its result only once it has finished.
		readonly Task<string> publicIp = PublicIpLookup.AtStart();
		readonly TextBox name = new TextBox {Width = 220};
		readonly ComboBox microphones = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DisplayMember = "Value"};
		readonly Button test = new Button {Text = "Test microphone", AutoSize = true};
		readonly CheckBox maskInformation = new CheckBox {Text = "Mask information", AutoSize = true};
		readonly Button record = new Button {Text = "Record", AutoSize = true};
		readonly Button recordPhone = new Button {Text = "Record with phone", AutoSize = true};
		readonly Button stop = new Button {Text = "Stop", AutoSize = true, Enabled = false};
		readonly Button library = new Button {Text = "My recordings", AutoSize = true};
		readonly Label elapsed = new Label {AutoSize = true};
		readonly TextBox phoneLink = new TextBox {ReadOnly = true, Width = 420, Visible = false};
		readonly Label status = new Label {AutoSize = true, MaximumSize = new Size(440, 0)};
		readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer {Interval = 2000};
		MaskRules rules = new MaskRules();
		CancellationTokenSource testing;
		BrowserActivity activity;
		Session session;
		ScreenCapture capture;
		Microphone microphone;
		readonly Stopwatch clock = new Stopwatch();
		bool polling, ending, closeWhenEnded;

		internal ActionBar(LocalStore store, Relay relay) {
			this.store = store;
			this.relay = relay;
			Text = "Garnolor";
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			name.Text = store.StaffName;
			foreach (var input in Microphone.GetInputs()) microphones.Items.Add(input);
			var saved = store.PreferredMicrophone;
			microphones.SelectedIndex = Math.Max(0, microphones.Items.Cast<KeyValuePair<int, string>>().ToList().FindIndex(i => i.Value == saved));
			microphones.SelectedIndexChanged += (sender, e) => store.PreferredMicrophone = Selected.Value;
			maskInformation.Checked = store.MaskInformation;
			maskInformation.CheckedChanged += (sender, e) => store.MaskInformation = maskInformation.Checked;
			try {rules = store.ReadMaskRules();}
			catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			test.Click += TestMicrophone;
			record.Click += (sender, e) => StartRecording("desktop");
			recordPhone.Click += (sender, e) => StartRecording("phone");
			stop.Click += StopRecording;
			library.Click += OpenLibrary;
			poll.Tick += Poll;
			var layout = new FlowLayoutPanel {FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(8)};
			layout.Controls.Add(Row(new Label {Text = "Your name", AutoSize = true}, name));
			layout.Controls.Add(Row(new Label {Text = "Microphone", AutoSize = true}, microphones, test));
			layout.Controls.Add(maskInformation);
			layout.Controls.Add(Row(MaskList("Websites to mask", true), MaskList("Applications to mask", false)));
			layout.Controls.Add(Row(record, recordPhone, stop, elapsed, library));
			layout.Controls.Add(phoneLink);
			layout.Controls.Add(status);
			Controls.Add(layout);
		}
		KeyValuePair<int, string> Selected {get {return (KeyValuePair<int, string>)microphones.SelectedItem;}}
		static FlowLayoutPanel Row(params Control[] controls) {
			var row = new FlowLayoutPanel {AutoSize = true, WrapContents = false};
			row.Controls.AddRange(controls);
			return row;
		}
		/// <summary>One masking list with its entry box; every change is saved at once.</summary>
		Control MaskList(string title, bool website) {
			var list = new ListBox {Width = 200, Height = 90};
			var entry = new TextBox {Width = 200};
			var add = new Button {Text = "Add", AutoSize = true};
			var remove = new Button {Text = "Remove", AutoSize = true};
			Func<string[]> current = () => website ? rules.Websites : rules.Applications;
			Action<string[]> save = values => {
				var changed = new MaskRules {Websites = website ? values : rules.Websites, Applications = website ? rules.Applications : values};
				try {store.SaveMaskRules(changed);}
				catch (InvalidDataException error) {status.Text = error.Message; return;}
				rules = changed;
				list.Items.Clear();
				list.Items.AddRange(values);
				entry.Clear();
				status.Text = "";
			};
			list.Items.AddRange(current());
			add.Click += (sender, e) => {
				string value;
				try {value = MaskRules.Normalize(entry.Text, website);}
				catch (ArgumentException error) {status.Text = error.Message; return;}
				if (!current().Contains(value, StringComparer.OrdinalIgnoreCase)) save(current().Concat(new[] {value}).ToArray());
			};
			remove.Click += (sender, e) => {
				if (list.SelectedItem != null) save(current().Where(v => v != (string)list.SelectedItem).ToArray());
			};
			var group = new GroupBox {Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink};
			var panel = new FlowLayoutPanel {FlowDirection = FlowDirection.TopDown, AutoSize = true, Location = new Point(6, 18)};
			panel.Controls.AddRange(new Control[] {list, entry, Row(add, remove)});
			group.Controls.Add(panel);
			return group;
		}
		/// <summary>Messages that the called code words for the user; anything else is a fault.</summary>
		static bool Reported(Exception error) {
			return error is ArgumentException || error is InvalidOperationException || error is IOException || error is InvalidDataException
				|| error is HttpRequestException || error is MmException || error is CryptographicException || error is Win32Exception;
		}
		async void TestMicrophone(object sender, EventArgs e) {
			if (testing != null) {testing.Cancel(); return;}
			testing = new CancellationTokenSource();
			test.Text = "Cancel test";
			try {await Microphone.TestInput(Selected.Key, line => status.Text = line, testing.Token);}
			catch (OperationCanceledException) {status.Text = "Microphone test cancelled.";}
			catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			finally {testing.Dispose(); testing = null; test.Text = "Test microphone";}
		}
		async void StartRecording(string source) {
			if (!relay.Configured) {status.Text = "Connect to the recording service to record."; return;}
			try {
				// The activity pipe opens with the first recording and stays until the window closes.
				if (activity == null) activity = new BrowserActivity();
				var started = Session.Start(name.Text, source);
				store.StaffName = started.Name;
				if (publicIp.Status == TaskStatus.RanToCompletion) started.PublicIp = publicIp.Result;
				started.MaskInformation = store.MaskInformation;
				started.Rules = store.ReadMaskRules();
				record.Enabled = recordPhone.Enabled = false;
				await relay.Create(started, store.LibraryKey());
				store.Save(started);
				session = started;
				capture = new ScreenCapture(session, relay.UsesWorkstationService);
				activity.Set(capture);
				clock.Restart();
				elapsed.Text = "0:00";
				if (source == "desktop") {
					microphone = new Microphone(Selected.Key);
					microphone.Start();
					FinishDesktop();
					status.Text = "Recording. Press Stop when you are done.";
				} else {
					phoneLink.Text = relay.PhoneLink(session);
					phoneLink.Visible = true;
					status.Text = "Open the link on your phone to record.";
				}
				stop.Enabled = true;
				poll.Start();
			// Where Windows' security calls are missing (Mono), the activity pipe cannot open: the
			// recording does not start, and the status line says why.
			} catch (Exception error) when (Reported(error) || error is NotImplementedException) {
				status.Text = error.Message;
				if (session != null) await EndRecording();
				else record.Enabled = recordPhone.Enabled = true;
			}
		}
		/// <summary>The microphone finishes on Stop or at its own five-minute cap; its audio is then uploaded.</summary>
		async void FinishDesktop() {
			try {
				var wave = await microphone.Finished;
				session.DurationMs = (int)clock.ElapsedMilliseconds;
				await relay.Upload(session, wave);
				session.State = "submitted";
				status.Text = "Your recording was submitted.";
			} catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			await EndRecording();
		}
		async void StopRecording(object sender, EventArgs e) {
			stop.Enabled = false;
			if (microphone != null) {microphone.Stop(); return;}
			try {session.State = await relay.Stop(session);}
			catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			await EndRecording();
		}
		async void Poll(object sender, EventArgs e) {
			if (polling || session == null) return;
			polling = true;
			// The recording may end while this poll waits, so it keeps its own references.
			var active = session;
			var shots = capture;
			try {
				var state = await relay.Status(active, ms => elapsed.Text = TimeSpan.FromMilliseconds(ms).ToString(@"m\:ss"), shots.Lease);
				await Upload(active, shots.Take());
				if (active == session && active.Source == "phone" && (state == "submitted" || state == "expired")) {
					active.State = state;
					status.Text = state == "submitted" ? "Your recording was submitted." : "The recording expired.";
					await EndRecording();
				}
			} catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			finally {polling = false;}
		}
		Task Upload(Session active, ScreenBatch batch) {
			return batch.Empty ? Task.CompletedTask : relay.UploadScreen(active, batch, store);
		}
		/// <summary>Uploads the last batch, releases the capture and the microphone, and saves the session with its state.</summary>
		async Task EndRecording() {
			if (ending || session == null) return;
			ending = true;
			poll.Stop();
			activity?.Set(null);
			try {
				if (capture != null) {
					capture.Dispose();
					await Upload(session, capture.Take());
				}
			} catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
			finally {
				microphone?.Dispose();
				store.Save(session);
				capture = null;
				microphone = null;
				session = null;
				ending = false;
				phoneLink.Visible = false;
				stop.Enabled = false;
				record.Enabled = recordPhone.Enabled = true;
			}
			if (closeWhenEnded) Close();
		}
		async void OpenLibrary(object sender, EventArgs e) {
			try {
				Process.Start((await relay.OpenLibrary(store)).AbsoluteUri);
				status.Text = "My recordings opened in your browser.";
			} catch (Exception error) when (Reported(error)) {status.Text = error.Message;}
		}
		protected override void OnFormClosing(FormClosingEventArgs e) {
			// A recording is ended, and its audio uploaded, before the window closes.
			if (session != null) {
				e.Cancel = true;
				closeWhenEnded = true;
				if (stop.Enabled) StopRecording(this, EventArgs.Empty);
			}
			base.OnFormClosing(e);
		}
		protected override void OnFormClosed(FormClosedEventArgs e) {
			testing?.Cancel();
			activity?.Dispose();
			base.OnFormClosed(e);
		}
	}
}

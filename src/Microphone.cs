using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using NAudio;
using NAudio.Wave;

namespace Garnolor {
	internal sealed class Microphone : IDisposable {
		readonly WaveInEvent input;
		readonly MemoryStream audio = new MemoryStream();
		readonly WaveFileWriter writer;
		readonly TaskCompletionSource<byte[]> finished = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
		internal Task<byte[]> Finished {get {return finished.Task;}}
		/// <summary>-1 is Windows' automatic selection; other numbers are WinMM input device numbers.</summary>
		internal static List<KeyValuePair<int, string>> GetInputs() {
			var devices = new List<KeyValuePair<int, string>> {new KeyValuePair<int, string>(-1, "Automatic (Windows)")};
			for (var i = 0; i < WaveInEvent.DeviceCount; i++) {
				try {devices.Add(new KeyValuePair<int, string>(i, WaveInEvent.GetCapabilities(i).ProductName));}
				catch (MmException) {}
			}
			return devices;
		}
		internal Microphone(int deviceNumber) {
			// 16 kHz, 16-bit mono is 32,000 bytes per second.
			input = new WaveInEvent {DeviceNumber = deviceNumber, WaveFormat = new WaveFormat(16000, 16, 1)};
			writer = new WaveFileWriter(audio, input.WaveFormat);
			input.DataAvailable += (sender, e) => {
				writer.Write(e.Buffer, 0, e.BytesRecorded);
				// 32,000 × 300 bytes caps a recording at five minutes.
				if (writer.Length >= 32000L * 300) input.StopRecording();
			};
			input.RecordingStopped += (sender, e) => {
				// Disposing the writer completes the WAV header first. ToArray still works after
				// the stream is closed.
				writer.Dispose();
				if (e.Exception != null) finished.TrySetException(e.Exception);
				else finished.TrySetResult(audio.ToArray());
			};
		}
		internal void Start() {input.StartRecording();}
		internal void Stop() {input.StopRecording();}
		/// <summary>Record three seconds, then play that exact device input through the operator's audio output.</summary>
		internal static async Task TestInput(int deviceNumber, Action<string> report, CancellationToken cancel) {
			byte[] captured;
			using (var mic = new Microphone(deviceNumber)) {
				mic.Start();
				report("Speak for three seconds…");
				// Cancelling ends the wait early, but recording is still stopped and awaited
				// before the cancellation is thrown.
				await Task.WhenAny(mic.Finished, Task.Delay(TimeSpan.FromSeconds(3), cancel));
				if (!mic.Finished.IsCompleted) mic.Stop();
				captured = await mic.Finished;
			}
			cancel.ThrowIfCancellationRequested();
			using (var stream = new MemoryStream(captured))
			using (var wav = new WaveFileReader(stream)) {
				if (wav.Length == 0) throw new InvalidDataException("The microphone supplied no audio. Select another input and test again.");
				var length = wav.TotalTime;
				var quiet = IsQuiet(wav);
				// IsQuiet read to the end, and SoundPlayer needs the stream back at its start.
				stream.Position = 0;
				using (var player = new SoundPlayer(stream)) {
					// Play returns at once, so this waits for the clip's length. The finally block
					// stops playback if that wait is cancelled.
					try {report("Playing your test through the Windows sound output…"); player.Load(); player.Play(); await Task.Delay(length, cancel);}
					finally {player.Stop();}
				}
				report(quiet ? "Very quiet input. Try another microphone or raise the Windows input volume." : "If your voice was unclear, select another microphone and test again.");
			}
		}
		static bool IsQuiet(WaveFileReader wav) {
			// Each chunk is a tenth of a second, which is 3,200 bytes at 16 kHz mono.
			var buffer = new byte[wav.WaveFormat.AverageBytesPerSecond / 10];
			int read;
			while ((read = wav.Read(buffer, 0, buffer.Length)) > 0) {
				long sum = 0;
				for (var i = 0; i < read; i += 2) {var sample = BitConverter.ToInt16(buffer, i); sum += sample * sample;}
				// Any chunk whose mean square reaches 260² (RMS 260 of 32,767) counts as audible.
				if (sum >= (read / 2) * 260L * 260L) return false;
			}
			return true;
		}
		public void Dispose() {input.Dispose(); writer.Dispose(); audio.Dispose();}
	}
}

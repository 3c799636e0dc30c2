using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garnolor.Tests {
	/// <summary>Job 3 through the microphone stand-in of stubs/microphone (MICROPHONE_STANDIN_PCM feeds it).</summary>
	public class MicrophoneTests {
		static async Task<string> Test(string pcm) {
			Environment.SetEnvironmentVariable("MICROPHONE_STANDIN_PCM", pcm);
			var lines = new List<string>();
			try {await Microphone.TestInput(Microphone.GetInputs()[1].Key, lines.Add, CancellationToken.None);}
			finally {Environment.SetEnvironmentVariable("MICROPHONE_STANDIN_PCM", null);}
			return lines[lines.Count - 1];
		}

		[Fact]
		public async Task TestInputTellsQuietFromAudibleInput() {
			Assert.Equal("Stand-in microphone", Microphone.GetInputs()[1].Value);
			// One second of a 440 Hz tone at a tenth of full scale, 16 kHz 16-bit mono.
			var pcm = Path.GetTempFileName();
			using (var writer = new BinaryWriter(File.Create(pcm)))
				for (var i = 0; i < 16000; i++) writer.Write((short)(3277 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
			try {
				Assert.StartsWith("If your voice was unclear", await Test(pcm));
				Assert.StartsWith("Very quiet input", await Test(null));
			} finally {File.Delete(pcm);}
		}
	}
}

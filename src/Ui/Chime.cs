/*
 * Synthesizes a short reminder tone on the first read of Wav and caches the resulting WAV bytes
 * for all later reads. Build mixes four decaying notes into a 0.75 s sample buffer, then writes
 * that buffer as 16-bit stereo PCM behind a RIFF header.
 */
using System;
using System.IO;

namespace SoundManager.Ui;

/// <summary>
/// The global reminder tone: a few soft struck notes, synthesized once into a WAV.
/// </summary>
internal static class Chime
{
	private static byte[]? wav;
	public static byte[] Wav => wav ??= Build();

	private static byte[] Build()
	{
		// At 44100 samples per second, 44100 * 3 / 4 gives 33075 samples, which is 0.75 s.
		const int hz = 44100; int total = hz * 3 / 4;
		var data = new double[total];
		void Note(double freq, double start, double amp, double decay)
		{
			var from = (int)(start * hz);
			// Each note runs to the end of the buffer and adds into data, so later notes sum on
			// top of earlier ones that are still ringing.
			for (var i = from; i < total; i++)
			{
				var t = (i - from) / (double)hz;
				// The envelope rises linearly over the first 6 ms and decays exponentially after
				// that. For example, at t = 0.003 it is 0.5 * exp(-0.003 / decay).
				var env = Math.Min(1, t / 0.006) * Math.Exp(-t / decay);
				data[i] += amp * env * (Math.Sin(2 * Math.PI * freq * t)
					+ 0.22 * Math.Sin(4 * Math.PI * freq * t)
					+ 0.08 * Math.Sin(6 * Math.PI * freq * t));
			}
		}
		Note(196.00, 0.000, 0.30, 0.045); // G — the struck small bell
		Note(587.33, 0.000, 0.20, 0.130); // D5
		Note(880.00, 0.075, 0.18, 0.150); // A5
		Note(1174.66, 0.150, 0.17, 0.200); // D6
		using var stream = new MemoryStream();
		using var w = new BinaryWriter(stream);
		// The RIFF size is 36 header bytes plus the data. Each frame is 4 bytes because it holds
		// two 16-bit channels.
		w.Write("RIFF"u8); w.Write(36 + total * 4);
		w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2);
		w.Write(hz); w.Write(hz * 4); w.Write((short)4); w.Write((short)16);
		w.Write("data"u8); w.Write(total * 4);
		for (var i = 0; i < total; i++)
		{
			// The mix is clamped to [-1, 1] and scaled to 20000, which keeps it inside the short
			// range. The same sample is written to both channels.
			var s = (short)(Math.Max(-1, Math.Min(1, data[i])) * 20000);
			w.Write(s); w.Write(s);
		}
		w.Flush();
		return stream.ToArray();
	}
}

/*
 * Synthesizes five short cues in memory from decaying bell tones, pitch glides and filtered noise,
 * normalizes them to quiet 16-bit mono PCM and wraps them in a WAV header. Play maps a cue kind to
 * a phrase, builds and caches one player per phrase on first use, then rewinds and plays it;
 * Export writes every cue to a folder instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;

namespace PeldaRo
{
    internal static class YetiVoice
    {
        static readonly string[] names = { "tada", "sparkle", "crunch", "whoop", "squeak" };
        static readonly Dictionary<string, SoundPlayer> players = new Dictionary<string, SoundPlayer>();
        static readonly Random pick = new Random();
        /// <summary>
        /// PhraseFor treats every kind other than Joy and Break, Ouch included, as whoop or squeak.
        /// </summary>
        internal const int Joy = 0, Break = 1, Ouch = 2;

        /// <summary>
        /// The loudest sample becomes 32767 * 0.05, about 1638, so every cue has the same low peak.
        /// </summary>
        internal const double Peak = 0.05;
        const int Rate = 22050;

        internal static string PhraseFor(int kind, Random r)
        {
            switch (kind)
            {
                case Break:
                    return "crunch";
                case Joy:
                    return r.Next(2) == 0 ? "tada" : "sparkle";
                default:
                    return r.Next(2) == 0 ? "whoop" : "squeak";
            }
        }

        internal static void Play(int kind)
        {
            // Any exception from synthesis or playback is swallowed, so a failed cue stays silent
            // for the caller.
            try
            {
                string phrase = PhraseFor(kind, pick);
                SoundPlayer player;
                if (!players.TryGetValue(phrase, out player))
                {
                    var bytes = Wav(phrase);
                    player = new SoundPlayer(new MemoryStream(bytes));
                    players[phrase] = player;
                }
                // Resets the cached stream to its start so a repeat play reads the WAV from its
                // header.
                player.Stream.Position = 0;
                player.Play();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mixes a struck tone into wave with a 6 ms attack, exponential decay and a second
        /// harmonic at 0.22; e.g. decay 14 leaves exp(-3.5), about 0.03, at 0.25 s. Writes stop at
        /// the buffer end.
        /// </summary>
        static void Bell(double[] wave, double start, double freq, double length, double level, double decay)
        {
            int begin = (int)(start * Rate);
            int count = (int)(length * Rate);
            for (int i = 0; i < count && begin + i < wave.Length; i++)
            {
                double t = i / (double)Rate;
                double env = Math.Min(1, t / 0.006) * Math.Exp(-decay * t);
                wave[begin + i] += level * env * (Math.Sin(2 * Math.PI * freq * t) + 0.22 * Math.Sin(4 * Math.PI * freq * t));
            }
        }

        /// <summary>
        /// Mixes an exponential pitch sweep from f0 to f1 with optional 11 Hz vibrato, fading in
        /// over the first 8 percent and out over the last 25; e.g. 900 to 1500 Hz passes about 1162
        /// Hz halfway.
        /// </summary>
        static void Glide(double[] wave, double start, double f0, double f1, double length, double level, double vibrato = 0)
        {
            int begin = (int)(start * Rate);
            int count = (int)(length * Rate);
            double phase = 0;
            for (int i = 0; i < count && begin + i < wave.Length; i++)
            {
                double u = i / (double)count;
                double t = i / (double)Rate;
                double f = f0 * Math.Pow(f1 / f0, u) * (1 + vibrato * Math.Sin(2 * Math.PI * 11 * t));
                // Accumulating phase, rather than using f * t, keeps the wave continuous while the
                // pitch changes.
                phase += f / Rate;
                double env = Math.Min(1, u / 0.08) * Math.Min(1, (1 - u) / 0.25);
                wave[begin + i] += level * env * Math.Sin(2 * Math.PI * phase);
            }
        }

        internal static short[] Samples(string name)
        {
            // An unrecognized name gets 0.22 s and matches no case, so it comes out silent.
            double seconds = name == "tada" ? 0.62 : name == "sparkle" ? 0.7 : name == "crunch" ? 0.5 : name == "whoop" ? 0.3 : 0.22;
            var wave = new double[(int)(seconds * Rate)];
            switch (name)
            {
                case "tada":
                    Bell(wave, 0.00, 1046.5, 0.25, 1.0, 14);
                    Bell(wave, 0.09, 1318.5, 0.25, 1.0, 14);
                    Bell(wave, 0.18, 1568.0, 0.25, 1.0, 14);
                    Bell(wave, 0.27, 2093.0, 0.35, 1.1, 9);
                    break;
                case "sparkle":
                    double[] notes = { 1568, 1760, 2093, 2349, 2637 };
                    for (int n = 0; n < notes.Length; n++) Bell(wave, n * 0.06, notes[n], 0.4, 0.8, 12);
                    Bell(wave, 0.32, 3136, 0.38, 0.5, 10);
                    break;
                case "crunch":
                {
                    var r = new Random(11);
                    double low = 0, dur = 0.16;
                    int count = (int)(dur * Rate);
                    for (int i = 0; i < count; i++)
                    {
                        // One-pole low-pass smoothing of white noise from a fixed seed, so the
                        // crunch is identical each time, then decay at exp(-20t) with a 31 Hz
                        // wobble.
                        low = 0.9 * low + 0.1 * (r.NextDouble() * 2 - 1);
                        double t = i / (double)Rate;
                        wave[i] += 2.4 * low * Math.Exp(-20 * t) * (1 + 0.5 * Math.Sin(2 * Math.PI * 31 * t));
                    }
                    Glide(wave, 0.17, 700, 620, 0.11, 0.75);
                    Glide(wave, 0.31, 560, 470, 0.15, 0.75);
                    break;
                }
                case "whoop":
                    Glide(wave, 0.00, 1250, 520, 0.28, 1.0, 0.012);
                    break;
                case "squeak":
                    Glide(wave, 0.00, 900, 1500, 0.09, 0.9);
                    Glide(wave, 0.09, 1500, 800, 0.12, 0.9);
                    break;
            }
            // 110 samples is about 5 ms; the ramp forces the first and last samples to zero.
            int ramp = 110;
            // The tiny floor avoids dividing by zero, and a silent wave still scales to all zeros.
            double peak = 1e-9;
            for (int i = 0; i < wave.Length; i++)
            {
                double env = Math.Min(1, Math.Min((double)i / ramp, (double)(wave.Length - 1 - i) / ramp));
                wave[i] *= env;
                peak = Math.Max(peak, Math.Abs(wave[i]));
            }
            var samples = new short[wave.Length];
            // E.g. a peak of 2.0 gives a scale of about 819.2, so that sample becomes 1638, well
            // inside the short range.
            double scale = 32767 * Peak / peak;
            for (int i = 0; i < wave.Length; i++) samples[i] = (short)Math.Round(wave[i] * scale);
            return samples;
        }

        /// <summary>
        /// Builds a 44-byte RIFF header then little-endian samples: PCM format 1, one channel, byte
        /// rate Rate * 2, block align 2, 16 bits. E.g. crunch has 11025 samples, a 22050-byte data
        /// chunk and a RIFF size of 22086.
        /// </summary>
        internal static byte[] Wav(string name)
        {
            var samples = Samples(name);
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + 2 * samples.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(Rate); w.Write(Rate * 2);
                w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples.Length * 2);
                foreach (short s in samples) w.Write(s);
            }
            return ms.ToArray();
        }

        internal static IEnumerable<string> Names { get { return names; } }

        internal static void Export(string folder)
        {
            Directory.CreateDirectory(folder);
            // Old yeti-*.wav files are deleted first, so the yeti files left match the current
            // five names.
            foreach (string old in Directory.GetFiles(folder, "yeti-*.wav")) File.Delete(old);
            foreach (string name in names)
                File.WriteAllBytes(Path.Combine(folder, "yeti-" + name + ".wav"), Wav(name));
        }
    }
}

/*
 * Short mono effects are synthesised at 22050 samples per second. Sweep glides a square or
 * triangle tone between two pitches, Arp plays fixed-pitch notes end to end, Noise low-pass
 * filters seeded random noise, and Mix sums two clips sample by sample. Get returns a cached clip
 * or builds one through the name switch. Every generator ends in Clip, which wraps a float array
 * in an AudioClip. Unknown names are cached and returned as null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Albefen
{
    /// <summary>Small synthesised sound effects, so the valley has feedback without shipping audio
    /// files. Each effect is built once on first request and cached as a clip.</summary>
    internal static class ValleySfx
    {
        private const int Rate = 22050;

        /// <summary>
        /// The cache is shared by every caller and its clips are kept for the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        private enum Wave { Square, Triangle }

        public static AudioClip Get(string name)
        {
            if (Clips.TryGetValue(name, out var cached))
            {
                return cached;
            }

            var clip = name switch
            {
                "step" => Sweep(236f, 112f, 0.055f, Wave.Triangle, 0.6f),
                "grass" => Noise(0.07f, 0.35f, 2600f),
                "blip" => Sweep(620f, 560f, 0.030f, Wave.Square, 0.25f),
                "select" => Sweep(880f, 880f, 0.035f, Wave.Square, 0.3f),
                "confirm" => Arp(new[] { 660f, 990f }, 0.045f, Wave.Square, 0.35f),
                "back" => Arp(new[] { 660f, 440f }, 0.045f, Wave.Square, 0.30f),
                "alert" => Sweep(660f, 1180f, 0.140f, Wave.Square, 0.45f),
                "gain" => Arp(new[] { 523f, 659f, 784f, 1047f }, 0.06f, Wave.Square, 0.40f),
                "coin" => Arp(new[] { 988f, 1319f }, 0.07f, Wave.Square, 0.40f),
                "hit" => Mix(Noise(0.12f, 0.7f, 1800f), Sweep(180f, 70f, 0.12f, Wave.Square, 0.5f)),
                // Three grades of impact.
                "hit_strong" => Mix(Noise(0.20f, 0.9f, 3200f), Sweep(260f, 60f, 0.20f, Wave.Square, 0.6f)),
                "hit_weak" => Mix(Noise(0.08f, 0.4f, 900f), Sweep(150f, 110f, 0.08f, Wave.Triangle, 0.4f)),
                "faint" => Sweep(520f, 90f, 0.50f, Wave.Square, 0.45f),
                "level" => Arp(new[] { 523f, 659f, 784f, 659f, 784f, 1047f }, 0.07f, Wave.Square, 0.40f),
                "throw" => Sweep(300f, 900f, 0.18f, Wave.Triangle, 0.45f),
                "shake" => Mix(Noise(0.05f, 0.5f, 4000f), Sweep(420f, 380f, 0.05f, Wave.Square, 0.3f)),
                "pop" => Sweep(400f, 1200f, 0.100f, Wave.Square, 0.4f),
                "sparkle" => Arp(new[] { 1568f, 2093f, 2637f, 3136f }, 0.05f, Wave.Triangle, 0.3f),
                "whoosh" => Noise(0.25f, 0.45f, 1200f, swell: true),
                "evolve" => Arp(new[] { 392f, 523f, 659f, 784f, 1047f, 1319f, 1568f }, 0.090f, Wave.Square, 0.35f),
                "heal" => Arp(new[] { 784f, 988f, 1175f, 1568f }, 0.08f, Wave.Triangle, 0.4f),
                "ailment" => Sweep(700f, 300f, 0.22f, Wave.Square, 0.35f),
                "thunder" => Noise(1.2f, 0.8f, 500f, swell: true),
                _ => null,
            };
            // The cache is written even when clip is null, so an unknown name skips the switch on
            // later calls.
            Clips[name] = clip;
            return clip;
        }

        private static float Sample(Wave wave, double phase)
        {
            // Keeps only the fraction of a cycle, 0 up to 1, so the phase can grow without limit.
            var p = phase - System.Math.Floor(phase);
            // The square wave sits at ±0.6. The triangle, 4|p−0.5|−1, runs from 1 at p=0 down to
            // −1 at p=0.5 and back up.
            return wave == Wave.Square ? (p < 0.5 ? 0.6f : -0.6f) : (float)(4 * System.Math.Abs(p - 0.5) - 1);
        }

        private static float[] SweepData(float from, float to, float duration, Wave wave, float volume)
        {
            // For example, 0.055 s gives 22050 × 0.055 = 1212.75, which rounds to 1213 samples.
            // Max keeps at least one sample.
            var count = Mathf.Max(1, Mathf.RoundToInt(Rate * duration));
            var data = new float[count];
            double phase = 0;
            for (var index = 0; index < count; index++)
            {
                var fraction = (float)index / count;
                // Phase grows by the current frequency per sample, so the pitch glides with no
                // jumps: 880 Hz adds 880/22050 ≈ 0.04 of a cycle per sample.
                phase += Mathf.Lerp(from, to, fraction) / Rate;
                // A quick attack and a linear fade keep the tone from clicking.
                var envelope = Mathf.Min(1f, fraction * 20f) * (1f - fraction);
                // The attack factor reaches 1 at fraction 0.05, so the peak is 0.95 of volume and
                // falls to 0 at the end.
                data[index] = Sample(wave, phase) * envelope * volume;
            }

            return data;
        }

        private static AudioClip Sweep(float from, float to, float duration, Wave wave, float volume)
            => Clip(SweepData(from, to, duration, wave, volume));

        private static AudioClip Arp(float[] notes, float each, Wave wave, float volume)
        {
            var all = new List<float>();
            foreach (var note in notes)
            {
                // Each note gets its own envelope, so each note fades before the next starts. The
                // total length is notes × each: "gain" lasts 4 × 0.06 = 0.24 s.
                all.AddRange(SweepData(note, note, each, wave, volume));
            }

            return Clip(all.ToArray());
        }

        private static float[] NoiseData(float duration, float volume, float cutoff, bool swell)
        {
            // The fixed seed gives every noise effect the same random sequence, so noise effects
            // differ only in length, filter and envelope.
            var random = new System.Random(7);
            var data = new float[Mathf.RoundToInt(Rate * duration)];
            // A one-pole low-pass smooths the noise; the cutoff sets how much of each new sample passes.
            var alpha = Mathf.Clamp01(cutoff / Rate * 2f * Mathf.PI);
            // Alpha sets how far the output moves toward each new sample. For a 2600 Hz cutoff,
            // 2600/22050 × 2π ≈ 0.74, and for 500 Hz it is ≈ 0.14. At 4000 Hz the value is about
            // 1.14, which is clamped to 1, so that noise passes unfiltered.
            float smoothed = 0;
            for (var index = 0; index < data.Length; index++)
            {
                var fraction = (float)index / data.Length;
                var raw = (float)(random.NextDouble() * 2 - 1);
                smoothed += alpha * (raw - smoothed);
                // A swell that opens and closes, or a body that fades out towards its end.
                var envelope = swell ? Mathf.Sin(fraction * Mathf.PI) : (1 - fraction) * (1 - fraction);
                // The fading body is 0.25 of full halfway through, while the swell peaks at full
                // halfway through.
                data[index] = smoothed * envelope * volume * 2f;
            }

            return data;
        }

        private static AudioClip Noise(float duration, float volume, float cutoff, bool swell = false)
            => Clip(NoiseData(duration, volume, cutoff, swell));

        private static AudioClip Mix(AudioClip a, AudioClip b)
        {
            // The samples are read back from the two finished clips, and the shorter one is padded
            // with silence.
            var first = new float[a.samples];
            var second = new float[b.samples];
            a.GetData(first, 0);
            b.GetData(second, 0);
            var mixed = new float[Mathf.Max(first.Length, second.Length)];
            for (var index = 0; index < mixed.Length; index++)
            {
                var blend = (index < first.Length ? first[index] : 0f) + (index < second.Length ? second[index] : 0f);
                // Clamping keeps the summed tone and noise inside the [-1, 1] sample range.
                mixed[index] = Mathf.Clamp(blend, -1f, 1f);
            }

            return Clip(mixed);
        }

        private static AudioClip Clip(float[] samples)
        {
            // Every clip is one channel at Rate and is not streamed.
            var clip = AudioClip.Create("Son", samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}

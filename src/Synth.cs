/*
 * Generates shriek and footstep waveforms at 44.1 kHz as float sample arrays from an integer seed.
 * Every random choice, including per-sample noise, comes from one System.Random seeded with that
 * value, so the same seed yields the same samples. Each generator draws its parameters first, then
 * runs a per-sample loop of phase accumulators and one-pole filters, and finally rescales the
 * result with Normalize.
 */
using System;
using UnityEngine;

namespace CreepyHallways
{
    // Procedural audio: seeded generation of shriek and footstep samples.
    internal static class Synth
    {
        internal const int SampleRate = 44100;
        private const double TwoPi = Math.PI * 2d;

        internal static float[] ShriekSamples(int seed)
        {
            var rng = new System.Random(seed);
            float duration = Range(rng, 1.3f, 2.6f);
            int n = (int)(duration * SampleRate);
            var samples = new float[n];

            float baseFreq = Range(rng, 650f, 1100f);
            float peak = baseFreq * Range(rng, 1.35f, 1.9f);
            float tail = baseFreq * Range(rng, 0.45f, 0.8f);
            float attack = Range(rng, 0.08f, 0.25f);
            float wobbleFreq = Range(rng, 5f, 11f);
            float wobbleDepth = Range(rng, 0.015f, 0.05f);
            float formantFreq = Range(rng, 28f, 65f);
            float formantDepth = Range(rng, 0.25f, 0.6f);
            float detune = Range(rng, 1.004f, 1.012f);
            float ratio = rng.NextDouble() < 0.5 ? 1.414f : 1.488f;
            float noise = Range(rng, 0.15f, 0.35f);
            // Half the time the jump point is 2, which the progress p never passes because p stays
            // below 1, so no jump happens.
            float lateJumpAt = rng.NextDouble() < 0.5 ? Range(rng, 0.4f, 0.7f) : 2f;

            // Phases are counted in cycles and advanced by frequency / SampleRate each sample, so
            // the pitch can glide without discontinuities.
            double offset = rng.NextDouble() * TwoPi, phase1 = 0, phase2 = 0, phase3 = 0, phase4 = 0;
            float lp = 0f, n1 = 0f, n2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float time = (float)i / SampleRate;
                float p = time / duration;
                // During the first attack fraction the pitch eases from baseFreq up to peak, then
                // falls toward tail along a curve with exponent 1.8. With baseFreq 800, peak 1200
                // and tail 480, p = attack gives 1200 Hz and p near 1 approaches 480 Hz.
                float f = p < attack ? Lerp(baseFreq, peak, SmoothStep(p / attack)) : Lerp(peak, tail, (float)Math.Pow((p - attack) / (1f - attack), 1.8d));
                if (p > lateJumpAt) f *= 1.25f;
                double fm = 1d + 0.02d * Math.Sin(TwoPi * 1.3d * time + offset) + 0.015d * Math.Sin(TwoPi * 2.9d * time);
                double am = 1d + wobbleDepth * (0.3 + 0.7 * p) * Math.Sin(TwoPi * wobbleFreq * time);
                double instFreq = f * fm * am;
                phase1 += instFreq / SampleRate;
                phase2 += instFreq * detune / SampleRate;
                phase3 += instFreq * ratio / SampleRate;
                phase4 += formantFreq / (double)SampleRate;

                float body = Saw(phase1) * 0.5f + Saw(phase2) * 0.4f + (float)Math.Sin(TwoPi * phase3) * 0.22f;
                // One-pole low-pass: each sample moves 35% of the way toward the input, which
                // softens the saw edges.
                lp += (body - lp) * 0.35f;
                float formant = 1f - formantDepth * 0.5f * (1f + (float)Math.Sin(TwoPi * phase4));

                float raw = (float)(rng.NextDouble() * 2d - 1d);
                n1 += (raw - n1) * 0.45f;
                n2 += (raw - n2) * 0.08f;
                // Subtracting a slow one-pole average from a fast one strips both the lowest and
                // the highest noise content. What remains is a band of hiss whose level grows as p
                // rises.
                float hiss = (n1 - n2) * noise * (0.6f + 0.8f * p);

                float impact = Math.Min(1f, time / 0.035f);
                // A 35 ms fade-in, about 1543 samples, avoids a click at onset. After 60% of the
                // duration the level falls along a squared curve to zero at the end.
                float outro = p > 0.6f ? (float)Math.Pow(1f - (p - 0.6f) / 0.4f, 2d) : 1f;
                float signal = (lp * formant + hiss) * impact * outro;
                // Tanh saturates the boosted signal, keeping peaks within -1 to 1 before
                // normalizing.
                samples[i] = (float)Math.Tanh(signal * 2.2f);
            }
            Normalize(samples, 0.9f);
            return samples;
        }

        internal static float[] FootstepSamples(int seed)
        {
            var rng = new System.Random(seed);
            int n = (int)(0.32f * SampleRate);
            var samples = new float[n];
            float thudFreq = Range(rng, 95f, 135f);
            float clickAt = Range(rng, 0.035f, 0.06f);
            float scrape = Range(rng, 0.12f, 0.3f);

            double phase = 0, scrapePhase = 0;
            float n1 = 0f, n2 = 0f, scrapeLp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / SampleRate;
                float raw = (float)(rng.NextDouble() * 2d - 1d);
                // The thud pitch glides from thudFreq down toward 45% of it while its amplitude
                // decays at a rate of 38 per second.
                double freq = thudFreq * (0.45d + 0.55d * Math.Exp(-t * 30f));
                phase += freq / SampleRate;
                float thud = (float)Math.Sin(TwoPi * phase) * (float)Math.Exp(-t * 38f);
                n1 += (raw - n1) * 0.6f;
                n2 += (raw - n2) * 0.12f;
                float click = (n1 - n2) * (float)Math.Exp(-t * 160f) * 0.8f;

                float rub = 0f;
                // The scrape tone's phase advances only after clickAt, so the tone starts from
                // phase zero when the rub begins.
                if (t > clickAt)
                {
                    float u = t - clickAt;
                    scrapePhase += thudFreq * 1.3d / SampleRate;
                    rub = ((float)Math.Sin(TwoPi * scrapePhase) * 0.35f + (n1 - n2) * 0.4f) * (float)Math.Exp(-u * 70f);
                }
                scrapeLp += (raw - scrapeLp) * 0.05f;
                float scraping = t > 0.015f ? scrapeLp * scrape * (float)Math.Exp(-(t - 0.015f) * 20f) : 0f;

                samples[i] = thud + click + rub + scraping;
            }
            Normalize(samples, 0.85f);
            return samples;
        }

        /// <summary>
        /// Wraps the phase to its fractional part and maps 0..1 onto -1..1. For example, phase 2.25
        /// gives -0.5.
        /// </summary>
        private static float Saw(double phase) => (float)(2d * (phase - Math.Floor(phase)) - 1d);
        private static float Range(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
        private static float SmoothStep(float t) => t * t * (3f - 2f * t);

        private static void Normalize(float[] samples, float peak)
        {
            float max = 0f;
            foreach (float sample in samples) max = Math.Max(max, Math.Abs(sample));
            if (max <= 0) return;
            // An all-silent buffer returns early above. Otherwise, a loudest sample of 0.5 with a
            // target of 0.9 scales every sample by 1.8.
            float scale = peak / max;
            for (int i = 0; i < samples.Length; i++) samples[i] *= scale;
        }
    }
}

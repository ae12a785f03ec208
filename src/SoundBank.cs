/*
 * Holds the audio clips: shrieks from Sounds/Shrieks, plus ten generated ones when enabled or when
 * the folder gave none; custom steps from Sounds/Footsteps; and six generated steps. Load runs
 * once from Plugin.Awake. After that, RandomShriekIndex picks an index to broadcast and Shriek
 * maps any index back to a clip. RandomFootstep prefers custom files, then the game's clips for
 * the floor under the position, then generated steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CreepyHallways
{
    // Loads the user's .wav files from the Sounds folder next to the DLL, and always has something to play:
    // generated shrieks, and the game's footsteps matched to the floor, with generated steps as the last resort.
    internal static class SoundBank
    {
        private static readonly List<AudioClip> shrieks = new List<AudioClip>();
        private static readonly List<AudioClip> customFootsteps = new List<AudioClip>();
        private static readonly List<AudioClip> synthFootsteps = new List<AudioClip>();
        /// <summary>
        /// The last index handed out, so the next pick can avoid repeating it.
        /// </summary>
        private static int lastShriek = -1;

        internal static void Load()
        {
            string root = Path.Combine(Plugin.PluginDir, "Sounds");
            LoadFolder(Path.Combine(root, "Shrieks"), shrieks);
            LoadFolder(Path.Combine(root, "Footsteps"), customFootsteps);

            int fromFolder = shrieks.Count;
            // Generated shrieks are also added when the option is off but the folder gave nothing,
            // so the list isn't empty after Load.
            if (Plugin.UseBuiltInShrieks.Value || shrieks.Count == 0)
            {
                for (int i = 0; i < 10; i++)
                {
                    // Each generated clip is built from a seed derived from its index.
                    shrieks.Add(ToClip("CreepyHallways_Shriek" + i, Synth.ShriekSamples(7919 * (i + 1))));
                }
            }

            for (int i = 0; i < 6; i++)
            {
                synthFootsteps.Add(ToClip("CreepyHallways_Step" + i, Synth.FootstepSamples(104729 * (i + 1))));
            }

            Plugin.Log.LogInfo("Shrieks: " + shrieks.Count + " (" + fromFolder + " custom). Custom footsteps: " + customFootsteps.Count + ".");
        }

        internal static int RandomShriekIndex()
        {
            if (shrieks.Count == 0)
            {
                return 0;
            }
            int index = UnityEngine.Random.Range(0, shrieks.Count);
            if (shrieks.Count > 1 && index == lastShriek)
            {
                // On a repeat the pick shifts by 1 to Count−1 places modulo Count, which always
                // lands on another index. For example, with Count 4 and a repeated index 2,
                // offsets 1 to 3 give 3, 0 or 1.
                index = (index + 1 + UnityEngine.Random.Range(0, shrieks.Count - 1)) % shrieks.Count;
            }
            lastShriek = index;
            return index;
        }

        internal static AudioClip Shriek(int index)
        {
            if (shrieks.Count == 0)
            {
                return null;
            }
            // The double modulo folds negative or too-large indices into range. For example, index
            // −1 with 10 clips gives 9.
            return shrieks[((index % shrieks.Count) + shrieks.Count) % shrieks.Count];
        }

        internal static AudioClip RandomFootstep(Vector3 position)
        {
            if (customFootsteps.Count > 0)
            {
                return customFootsteps[UnityEngine.Random.Range(0, customFootsteps.Count)];
            }
            if (Plugin.UseGameFootsteps.Value)
            {
                AudioClip[] clips = GameFootstepsAt(position);
                if (clips != null && clips.Length > 0)
                {
                    return clips[UnityEngine.Random.Range(0, clips.Length)];
                }
            }
            return synthFootsteps.Count > 0 ? synthFootsteps[UnityEngine.Random.Range(0, synthFootsteps.Count)] : null;
        }

        private static AudioClip[] GameFootstepsAt(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.footstepSurfaces == null || round.footstepSurfaces.Length == 0)
            {
                return null;
            }
            RaycastHit hit;
            // Casts up to 3 m down from half a meter above the point to find the floor collider,
            // then matches its tag against the game's surface tags.
            if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out hit, 3f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                foreach (FootstepSurface surface in round.footstepSurfaces)
                {
                    if (surface != null && !string.IsNullOrEmpty(surface.surfaceTag) && hit.collider.CompareTag(surface.surfaceTag))
                    {
                        return surface.clips;
                    }
                }
            }
            // With no hit or no matching tag, the surface tagged Concrete is used, then the first
            // surface.
            foreach (FootstepSurface surface in round.footstepSurfaces)
            {
                if (surface != null && surface.surfaceTag == "Concrete")
                {
                    return surface.clips;
                }
            }
            return round.footstepSurfaces[0] != null ? round.footstepSurfaces[0].clips : null;
        }

        private static AudioClip ToClip(string name, float[] samples)
        {
            // Mono and not streamed, at the synth's sample rate.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, Synth.SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static void LoadFolder(string dir, List<AudioClip> into)
        {
            // A missing folder is created for the user to fill, with errors ignored; nothing is
            // loaded from it this time.
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {
                }
                return;
            }
            foreach (string file in Directory.GetFiles(dir, "*.wav"))
            {
                try
                {
                    // A file that fails to load is logged and skipped, and the rest still load.
                    into.Add(WavLoader.Load(file));
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Couldn't load " + Path.GetFileName(file) + ": " + error.Message);
                }
            }
        }
    }
}

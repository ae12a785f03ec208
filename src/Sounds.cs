/*
 * Spawns short-lived 3D sound objects for shrieks and footsteps at world positions. PlayShriek and
 * PlayStep fetch a clip from SoundBank, build a configured GameObject through Create, start
 * playback and schedule the object's destruction a few seconds after the clip ends. Create sets
 * the low-pass cutoff once, from the listener's distance and line of sight when the sound spawns.
 * It also records the object in a shared list, so StopAll can destroy any that are still alive.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace CreepyHallways
{
    // Positional sound effects (footsteps and shrieks). Sources are plain GameObjects carrying
    // Unity's own AudioSource / reverb / low-pass components, routed through the local player's
    // mixer group when one is available.
    internal static class Sounds
    {
        /// <summary>
        /// Holds every object made by Create. Destroyed entries are pruned on each Create, and
        /// StopAll empties the list.
        /// </summary>
        private static readonly List<GameObject> playing = new List<GameObject>();

        internal static void PlayShriek(Vector3 position, int clipIndex, float pitch)
        {
            var clip = SoundBank.Shriek(clipIndex);
            if (clip == null) return;
            var go = Create("CreepyHallways Shriek", position, 8f, 110f, Plugin.ShriekVolume.Value, AudioReverbPreset.StoneCorridor);
            var source = go.GetComponent<AudioSource>();
            source.pitch = pitch;
            source.clip = clip;
            source.Play();
            // A source at pitch p plays a clip in length/p seconds. A 2 s clip at pitch 0.8 lasts
            // 2.5 s, so the object is destroyed after 6.5 s.
            UnityEngine.Object.Destroy(go, clip.length / pitch + 4f);
        }

        internal static void PlayStep(Vector3 position)
        {
            var clip = SoundBank.RandomFootstep(position);
            if (clip == null) return;
            var go = Create("CreepyHallways Step", position + Vector3.up * 0.2f, 3f, 50f, Plugin.FootstepVolume.Value, AudioReverbPreset.Hallway);
            var source = go.GetComponent<AudioSource>();
            source.pitch = UnityEngine.Random.Range(0.9f, 1.08f);
            // PlayOneShot scales the source volume by a random 0.75 to 1, so steps vary in
            // loudness as well as in pitch.
            source.PlayOneShot(clip, UnityEngine.Random.Range(0.75f, 1f));
            UnityEngine.Object.Destroy(go, clip.length + 3f);
        }

        internal static void StopAll()
        {
            foreach (var go in playing)
                if (go != null) UnityEngine.Object.Destroy(go);
            playing.Clear();
        }

        private static GameObject Create(string name, Vector3 position, float minDistance, float maxDistance, float volume, AudioReverbPreset preset)
        {
            var go = new GameObject(name);
            go.transform.position = position;

            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.spread = 40f;
            source.volume = Mathf.Clamp01(volume);
            // Borrowing the local player's movement mixer group routes these sounds the same way
            // as the player's own movement audio. Without a local player, the source keeps Unity's
            // default output.
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.movementAudio != null)
                source.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;

            var reverb = go.AddComponent<AudioReverbFilter>();
            reverb.reverbPreset = preset;

            // Low-pass that closes further with distance and when geometry blocks the line
            // between the listener and the source.
            var lowPass = go.AddComponent<AudioLowPassFilter>();
            Muffle(lowPass, position);

            playing.RemoveAll(g => g == null);
            playing.Add(go);
            return go;
        }

        private static void Muffle(AudioLowPassFilter lowPass, Vector3 position)
        {
            var listener = ListenerPosition();
            bool blocked = Physics.Linecast(listener, position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            // The cutoff falls linearly from 9000 Hz at 10 m or less to 3000 Hz at 70 m or more.
            // At 40 m it is 6000 Hz, and a blocked line cuts that to 2700 Hz.
            float open = Mathf.Lerp(9000f, 3000f, Mathf.InverseLerp(10f, 70f, Vector3.Distance(listener, position)));
            lowPass.cutoffFrequency = blocked ? open * 0.45f : open;
        }

        /// <summary>
        /// Prefers the scene's audio listener, falls back to the local player's camera, and uses
        /// the world origin when neither is available.
        /// </summary>
        private static Vector3 ListenerPosition()
        {
            var round = StartOfRound.Instance;
            if (round != null && round.audioListener != null) return round.audioListener.transform.position;
            var local = GameNetworkManager.Instance.localPlayerController;
            return local != null ? local.gameplayCamera.transform.position : Vector3.zero;
        }
    }
}

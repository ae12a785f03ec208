using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CreepyHallways;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in keeps static state and is loaded once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreepyHallways.Tests
{
    // Loads the plug-in once for the whole run, as the loader does, after preparing its config file
    // and Sounds folders; what it prints is kept in Output.
    internal static class Loaded
    {
        internal const float Step = 0.05f;
        internal static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.Guid + ".cfg");
        internal static readonly string SoundsDir = Path.Combine(AppContext.BaseDirectory, "Sounds");
        internal static readonly StringWriter Output = new StringWriter();
        internal static readonly NetworkManager Network;
        private static readonly GameObject loader;
        private static readonly HashSet<GameObject> known = new HashSet<GameObject>();

        static Loaded()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Short waits keep the rounds short: shrieks come every 5 s, the floor for a max below
            // the min. No footsteps follow a shriek, so every event keeps the quiet spell.
            File.WriteAllText(ConfigPath, "[Shrieks]\nMinSecondsBetween = 2\nMaxSecondsBetween = 1\n\n[Footsteps]\nMinSecondsBetween = 5\nMaxSecondsBetween = 10\nAfterShriekChance = 0\n");
            if (Directory.Exists(SoundsDir))
            {
                Directory.Delete(SoundsDir, true);
            }
            Directory.CreateDirectory(Path.Combine(SoundsDir, "Shrieks"));
            File.WriteAllBytes(Path.Combine(SoundsDir, "Shrieks", "custom.wav"), Wav(1, 1, 16, new byte[] { 0, 64, 0, 192 }));
            File.WriteAllText(Path.Combine(SoundsDir, "Shrieks", "broken.wav"), "not a sound");
            Console.SetOut(Output);
            loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<Plugin>();
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        }

        // Ends the last round and starts a new one on a fresh host session, in the example's
        // facility, landed and past the frame in which the round started.
        internal static StartOfRound NewRound(int players, int seed)
        {
            EndRound();
            // Settings that tests change go back to what was loaded.
            Plugin.ShrieksEnabled.Value = true;
            Plugin.ApproachChance.Value = 0.35f;
            Plugin.FootstepDistanceMin.Value = 10f;
            Plugin.FootstepDistanceMax.Value = 32f;
            Plugin.ShriekVolume.Value = 0.85f;
            Plugin.FootstepsAfterShriekChance.Value = 0f;
            UnityEngine.Random.InitState(seed);
            Network.StartHost(0);
            StartOfRound round = Facility.Build(0, players);
            Engine.Frame(Step);
            round.inShipPhase = false;
            round.shipHasLanded = true;
            return round;
        }

        // Destroying the round runs its patched OnDestroy.
        internal static void EndRound()
        {
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>().Where(go => go != loader && go != Network.gameObject))
            {
                Object.Destroy(go);
            }
            Network.Shutdown();
        }

        // One frame, and the plug-in's objects (shrieks, steps and walkers) that it made.
        internal static List<GameObject> Frame()
        {
            Engine.Frame(Step);
            return Object.FindObjectsOfType<GameObject>().Where(go => go.name.StartsWith("CreepyHallways") && known.Add(go)).ToList();
        }

        internal static List<(float time, GameObject made, Vector3 at)> Run(float seconds)
        {
            var made = new List<(float, GameObject, Vector3)>();
            for (float end = Time.time + seconds; Time.time < end;)
            {
                made.AddRange(Frame().Select(go => (Time.time, go, go.transform.position)));
            }
            return made;
        }

        internal static bool IsNode(Vector3 point)
        {
            return RoundManager.Instance.insideAINodes.Any(node => Vector3.Distance(node.transform.position, point) < 0.01f);
        }

        // Hidden from every player as the plug-in means it: over 6 m away and behind a wall.
        internal static bool Hidden(Vector3 point)
        {
            return StartOfRound.Instance.allPlayerScripts.All(p => Vector3.Distance(p.gameplayCamera.transform.position, point) >= 6f
                && Physics.Linecast(p.gameplayCamera.transform.position, point, 0, QueryTriggerInteraction.Ignore));
        }

        internal static void Send(NetworkManager from, string name, ulong to, byte[] payload)
        {
            var writer = new FastBufferWriter(payload.Length, Unity.Collections.Allocator.Temp);
            writer.WriteBytesSafe(payload);
            from.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
        }

        // A WAV file at 8000 Hz: an extensible fmt chunk when asked, the chunk given, then data.
        internal static byte[] Wav(int format, int channels, int bits, byte[] data, bool extensible = false, byte[] before = null)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(0);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(extensible ? 40 : 16);
            writer.Write((ushort)(extensible ? 0xFFFE : format));
            writer.Write((ushort)channels);
            writer.Write(8000);
            writer.Write(8000 * channels * bits / 8);
            writer.Write((ushort)(channels * bits / 8));
            writer.Write((ushort)bits);
            if (extensible)
            {
                // Size of the extension, valid bits, channel mask, then the sub-format GUID.
                writer.Write((ushort)22);
                writer.Write((ushort)bits);
                writer.Write(0);
                writer.Write((ushort)format);
                writer.Write(new byte[14]);
            }
            writer.Write(before ?? new byte[0]);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(data.Length);
            writer.Write(data);
            return stream.ToArray();
        }
    }
}

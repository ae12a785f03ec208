/*
 * Exercises the plug-in end to end through the helpers in Loaded. It covers config writing and
 * sound loading at start-up, the WAV reader and synthesizer on their own, and the timing and
 * placement of shrieks and phantom footsteps over minutes of frames. It also covers networking
 * with a second process and with a second manager in this process, muffling and surface choice on
 * playback, and cleanup when the ship leaves. Most tests begin with NewRound or EndRound because
 * the plug-in's state is static and shared across the run. Results are read back from the objects
 * the plug-in creates and from the lines it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CreepyHallways.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Loading_WritesTheConfig_LoadsTheSounds_AndPatchesTheRound()
        {
            // Touching Loaded runs its static constructor, so the plug-in is loaded with the
            // prepared config before anything is read.
            Loaded.NewRound(2, 1);

            string config = File.ReadAllText(Loaded.ConfigPath);
            // The prepared file set five keys, so sixteen key lines afterwards mean the plug-in
            // wrote its remaining settings into the same file.
            Assert.Equal(16, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[Sounds]", config);
            // The file's own value survives the rewrite, and ShriekIntervalMin reads back the 2
            // that was written even though the file's max is 1.
            Assert.Contains("AfterShriekChance = 0\n", config);
            Assert.Equal(2f, Plugin.ShriekIntervalMin.Value);
            Assert.Equal(0f, Plugin.FootstepsAfterShriekChance.Value);
            Assert.True(Directory.Exists(Path.Combine(Loaded.SoundsDir, "Footsteps")));
            // Exactly these two named message handlers must be registered on the shared manager
            // once a round exists.
            Assert.Equal(new[] { "CreepyHallways.Shriek", "CreepyHallways.Step" }, Loaded.Network.CustomMessagingManager.Handlers.Keys.OrderBy(k => k));
        }

        [Fact]
        public void CustomShrieks_LoadBesideTheGeneratedOnes_AndAFileThatIsNoWavIsSkipped()
        {
            // Reading Loaded.Output here triggers the load if no earlier test has; eleven is ten
            // generated shrieks plus custom.wav, while broken.wav only produces a warning.
            Assert.Contains("[Info   :CreepyHallways] Shrieks: 11 (1 custom).", Loaded.Output.ToString());
            Assert.Contains("[Warning:CreepyHallways] Couldn't load broken.wav: not a WAV file", Loaded.Output.ToString());
            // Index 0 is expected to give the custom clip, and −1 the generated one named Shriek9.
            Assert.Equal("custom", SoundBank.Shriek(0).name);
            Assert.Equal("CreepyHallways_Shriek9", SoundBank.Shriek(-1).name);
        }

        [Fact]
        public void WavLoader_ReadsEachSampleFormatToMono()
        {
            // Stereo frames are averaged and scaled by 1/32768: (1000 + 3000) / 2 = 2000 and
            // (−2000 + 0) / 2 = −1000.
            Assert.Equal(new[] { 2000f / 32768f, -1000f / 32768f }, Load(Loaded.Wav(1, 2, 16, Shorts(1000, 3000, -2000, 0))));
            // 8-bit samples are unsigned around 128, so (value − 128) / 128 gives −1 for 0,
            // 127/128 for 255 and 0 for 128.
            Assert.Equal(new[] { -1f, 127f / 128f, 0f }, Load(Loaded.Wav(1, 1, 8, new byte[] { 0, 255, 128 })));
            // 24-bit little-endian FF FF FF is −1, read as −1/8388608, and 00 00 80 is −8388608,
            // read as −1.
            Assert.Equal(new[] { -1f / 8388608f, -1f }, Load(Loaded.Wav(1, 1, 24, new byte[] { 255, 255, 255, 0, 0, 128 })));
            // Format 3 is 32-bit IEEE float, and its value comes through unchanged.
            Assert.Equal(new[] { 0.25f }, Load(Loaded.Wav(3, 1, 32, BitConverter.GetBytes(0.25f))));
            // An odd-sized chunk is padded by one byte before the next.
            byte[] list = { (byte)'L', (byte)'I', (byte)'S', (byte)'T', 3, 0, 0, 0, 1, 2, 3, 0 };
            // The extensible header carries format 1 in its sub-format field, and the three-byte
            // LIST chunk plus its pad byte must be skipped to reach the data; 16384/32768 = 0.5.
            Assert.Equal(new[] { 0.5f }, Load(Loaded.Wav(1, 1, 16, Shorts(16384), true, list)));
        }

        [Fact]
        public void WavLoader_RefusesCompressedAudioAndUnsupportedDepths()
        {
            // Format 2 must be refused with a message naming compression, and 12-bit PCM with a
            // message naming that depth.
            Assert.Contains("compressed", Assert.Throws<InvalidDataException>(() => Load(Loaded.Wav(2, 1, 16, new byte[4]))).Message);
            Assert.Contains("12-bit", Assert.Throws<InvalidDataException>(() => Load(Loaded.Wav(1, 1, 12, new byte[4]))).Message);
        }

        [Fact]
        public void Synth_IsSeeded_WithTheLengthAndPeakThatTheCodeSays()
        {
            // The same seed must give identical samples, and the next seed different ones.
            float[] shriek = Synth.ShriekSamples(7919);
            Assert.Equal(shriek, Synth.ShriekSamples(7919));
            Assert.NotEqual(shriek, Synth.ShriekSamples(7920));
            // At 44100 Hz this is 57330 to 114660 samples, that is, 1.3 to 2.6 s.
            Assert.InRange(shriek.Length, (int)(1.3f * 44100), (int)(2.6f * 44100));
            Assert.Equal(0.9f, shriek.Max(Math.Abs), 4);
            float[] step = Synth.FootstepSamples(104729);
            // 14112 samples is 0.32 s at 44100 Hz.
            Assert.Equal(14112, step.Length);
            Assert.Equal(0.85f, step.Max(Math.Abs), 4);
        }

        [Fact]
        public void Shrieks_PlayAtHiddenNodesInTheBand_NeverOnTheFirstTickOrInTheQuietSpell()
        {
            // One player and four minutes of frames; steps are filtered out, so only shrieks and
            // walkers remain.
            Loaded.NewRound(1, 2);
            float landed = Time.time;
            var events = Loaded.Run(240f).Where(e => !e.made.name.EndsWith("Step")).ToList();

            // The first tick only sets the times, and no wait is under 5 s.
            Assert.True(events[0].time >= landed + 5f);
            // Consecutive events, shrieks and walkers alike, must be at least 8 s apart, with 0.01
            // s allowed for frame rounding.
            for (int i = 1; i < events.Count; i++)
            {
                Assert.True(events[i].time - events[i - 1].time >= 7.99f, "an event in the quiet spell at " + events[i].time);
            }
            var shrieks = events.Where(e => e.made.name == "CreepyHallways Shriek").ToList();
            Assert.NotEmpty(shrieks);
            foreach (var shriek in shrieks)
            {
                // The shriek object sits 1.6 m above the node it was placed at, so subtracting
                // that recovers the node; hiddenness is tested 1 m above it.
                Vector3 node = shriek.at - Vector3.up * 1.6f;
                Assert.True(Loaded.IsNode(node));
                Assert.True(Loaded.Hidden(node + Vector3.up));
                // Distance is measured from the origin, below the host's camera, and must fall in
                // the 22 to 60 m band.
                Assert.InRange(Vector3.Distance(node, Vector3.zero), 22f, 60f);
            }
        }

        [Fact]
        public void Footsteps_WalkFromAHiddenNodeStrideByStride_UntilSomeoneCouldSeeThem_AtMostTwoAtOnce()
        {
            // Eight players and shrieks off, so only footstep walkers appear in the first phase.
            Loaded.NewRound(8, 3);
            Plugin.ShrieksEnabled.Value = false;
            var steps = new Dictionary<PhantomWalker, List<Vector3>>();
            int most = 0, seenAndGone = 0;
            // 9600 frames of 0.05 s, with the setup switched halfway, at frame 4800.
            for (int frame = 0; frame < 480f / Loaded.Step; frame++)
            {
                if (frame == 240f / Loaded.Step)
                {
                    // Blindfolded, nobody sees a walker beyond 6 m; from 40 m away, walkers last
                    // until their time is up, and pile up to the cap.
                    foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                    {
                        // Each box encloses its camera, and the box cast counts a box around the
                        // ray's origin as hit at once, so every line from a camera is blocked and
                        // only distance decides visibility.
                        Facility.Box("Blindfold", player.gameplayCamera.transform.position, new Vector3(1f, 1f, 1f));
                    }
                    Plugin.FootstepDistanceMin.Value = 40f;
                    Plugin.FootstepDistanceMax.Value = 60f;
                    Plugin.ApproachChance.Value = 1f;
                }
                // Walkers visible before the frame are collected first; after the frame each must
                // have been destroyed, which Unity's overloaded equality reports as == null.
                var seen = Object.FindObjectsOfType<PhantomWalker>().Where(w => Ambience.AnyoneCanSee(w.transform.position + Vector3.up * 1.2f, 25f)).ToList();
                List<GameObject> made = Loaded.Frame();
                Assert.All(seen, walker => Assert.True(walker == null));
                seenAndGone += seen.Count;

                PhantomWalker[] walkers = Object.FindObjectsOfType<PhantomWalker>();
                most = Math.Max(most, walkers.Length);
                foreach (GameObject go in made)
                {
                    if (go.name == "CreepyHallways Walker")
                    {
                        // A new walker must start on a node and be hidden 1 m above it.
                        Assert.True(Loaded.IsNode(go.transform.position) && Loaded.Hidden(go.transform.position + Vector3.up));
                        steps[go.GetComponent<PhantomWalker>()] = new List<Vector3>();
                    }
                    else if (go.name == "CreepyHallways Step")
                    {
                        // A step sound is spawned 0.2 m above its walker, so the walker within 1
                        // mm of that point owns it; Single fails if none or two match.
                        Vector3 at = go.transform.position - Vector3.up * 0.2f;
                        steps[walkers.Single(w => Vector3.Distance(w.transform.position, at) < 0.001f)].Add(at);
                    }
                }
            }

            // Footsteps that follow a shriek keep to the cap too; with eight players, shrieks come
            // while other players' walkers fill it.
            Plugin.ShrieksEnabled.Value = true;
            // With the chance at 1, every shriek is followed by footsteps, which must still
            // respect the cap.
            Plugin.FootstepsAfterShriekChance.Value = 1f;
            // Another 6000 frames (300 s), only tracking how many walkers exist at once.
            for (int frame = 0; frame < 300f / Loaded.Step; frame++)
            {
                Loaded.Frame();
                most = Math.Max(most, Object.FindObjectsOfType<PhantomWalker>().Length);
            }

            Assert.True(seenAndGone > 0);
            // The count must reach the cap of two and never exceed it in either phase.
            Assert.Equal(2, most);
            foreach (List<Vector3> walk in steps.Values.Where(s => s.Count > 1))
            {
                // The lower bound 1.34 leaves rounding room under the 1.35 m walking stride; 2.46
                // is the 2.1 m running stride plus a frame's 0.35 m plus rounding.
                for (int i = 1; i < walk.Count; i++)
                {
                    // A stride is 1.35 m walking and 2.1 m running; a frame moves at most 0.35 m.
                    Assert.InRange(Vector3.Distance(walk[i - 1], walk[i]), 1.34f, 2.46f);
                }
            }
        }

        [Fact]
        public async Task Multiplayer_AClientHearsTheHostsShrieksAndSteps_AndTheHostIgnoresAClient()
        {
            Loaded.EndRound();
            // Binding to port 0 lets the system pick a free port, which is then released for the
            // host process to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var start = new ProcessStartInfo("dotnet", "Example.dll host " + port + " 1") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            using Process host = Process.Start(start);
            // Reading standard output asynchronously from the start keeps the host from stalling
            // on a full pipe and yields its whole output after it exits.
            var hostOutput = host.StandardOutput.ReadToEndAsync();
            Facility.Build(1, 2);
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The host process needs time to start listening, so connecting is retried every 100
            // ms for up to 60 s.
            while (!Loaded.Network.StartClient(port) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            // Only output printed after this point belongs to this client's session.
            int mark = Loaded.Output.ToString().Length;
            // A shriek that this client sends: the host must not play it.
            byte[] payload = new byte[20];
            // If the host played this shriek, its printed place would begin with 4242.00, which is
            // asserted absent below.
            BitConverter.GetBytes(4242f).CopyTo(payload, 0);
            BitConverter.GetBytes(1f).CopyTo(payload, 16);
            // In Netcode, client id 0 is the host.
            Loaded.Send(Loaded.Network, "CreepyHallways.Shriek", 0, payload);
            // Frames keep running until the host ends the session or the deadline passes.
            while (Loaded.Network.IsConnectedClient && DateTime.UtcNow < deadline)
            {
                Loaded.Frame();
            }

            // A host still waiting for its client would outlive the test.
            if (!host.WaitForExit(10000))
            {
                host.Kill();
            }
            string heard = Loaded.Output.ToString().Substring(mark);
            string played = await hostOutput;
            Assert.DoesNotContain("(4242.00", played);
            Assert.NotEmpty(Heard(played, "Shriek"));
            // Shrieks are compared by whole line (clip, place and pitch), steps only by place, and
            // both lists must match in order.
            Assert.Equal(Heard(played, "Shriek"), Heard(heard, "Shriek"));
            Assert.NotEmpty(Heard(played, "Step"));
            Assert.Equal(Heard(played, "Step"), Heard(heard, "Step"));
        }

        [Fact]
        public void Multiplayer_AShortPayloadPlaysNothing_AndEndingTheRoundUnregisters()
        {
            Loaded.EndRound();
            // A second manager in this process acts as host, and the shared one joins it as client
            // 1.
            var host = new GameObject("Other host").AddComponent<Unity.Netcode.NetworkManager>();
            host.StartHost(0);
            Loaded.Network.StartClient(host.Port);
            StartOfRound round = Facility.Build(1, 2);
            Loaded.Frame();
            // Both ids, host and client, must be connected before anything is sent.
            while (host.ConnectedClientsIds.Count < 2)
            {
                Thread.Sleep(10);
            }
            // Twelve bytes is shorter than the 20-byte shriek payload, while a twelve-byte step is
            // still expected to play.
            Loaded.Send(host, "CreepyHallways.Shriek", 1, new byte[12]);
            Loaded.Send(host, "CreepyHallways.Step", 1, new byte[12]);
            var made = new List<GameObject>();
            // Frames run until something appears or 10 s pass.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); made.Count == 0 && DateTime.UtcNow < deadline;)
            {
                made.AddRange(Loaded.Frame());
            }

            // Messages arrive in order, so the short shriek was handled before the step.
            Assert.Equal(new[] { "CreepyHallways Step" }, made.Select(go => go.name));
            // Destroying the round must leave the client's manager with no named handlers.
            Object.Destroy(round.gameObject);
            Assert.Empty(Loaded.Network.CustomMessagingManager.Handlers);
        }

        [Fact]
        public void Playback_MufflesWithDistanceAndWalls_ClampsTheVolume_AndPicksTheFloorsFootsteps()
        {
            StartOfRound round = Loaded.NewRound(2, 4);
            // The listener is the host's camera at (0, 1.7, 0); the north wall stands at z = 14.
            Assert.Equal(9000f, Cutoff(new Vector3(0f, 1.7f, -5f)), 1);
            Assert.Equal(6000f, Cutoff(new Vector3(0f, 1.7f, -40f)), 1);
            Assert.Equal(2700f, Cutoff(new Vector3(0f, 1.7f, 40f)), 1);
            Assert.Equal(3000f, Cutoff(new Vector3(0f, 1.7f, -100f)), 1);
            // A volume setting of 3 must be clamped to 1 on the newest source, taken as the last
            // one found.
            Plugin.ShriekVolume.Value = 3f;
            Sounds.PlayShriek(Vector3.zero, 0, 1f);
            Assert.Equal(1f, Object.FindObjectsOfType<AudioSource>().Last().volume);

            AudioClip carpet = AudioClip.Create("carpet", 10, 1, 44100, false);
            // The box spans x −5 to 5 and z −35 to −25, with its top at y 0.05, so (0, 0, −30)
            // lies in it and (0, 0, 20) does not.
            Facility.Box("Carpet", new Vector3(0f, -0.45f, -30f), new Vector3(10f, 1f, 10f)).tag = "Carpet";
            // Carpet is listed first and the game's original first surface second.
            round.footstepSurfaces = new[] { new FootstepSurface { surfaceTag = "Carpet", clips = new[] { carpet } }, round.footstepSurfaces[0] };
            Assert.Same(carpet, SoundBank.RandomFootstep(new Vector3(0f, 0f, -30f)));
            Assert.Equal("Game footstep (Concrete)", SoundBank.RandomFootstep(new Vector3(0f, 0f, 20f)).name);
            // Off the floor no tag matches, and concrete comes before the first surface.
            Assert.Equal("Game footstep (Concrete)", SoundBank.RandomFootstep(new Vector3(1000f, 0f, 0f)).name);
            round.footstepSurfaces = new FootstepSurface[0];
            // With no surfaces at all, a generated step clip is used.
            Assert.StartsWith("CreepyHallways_Step", SoundBank.RandomFootstep(Vector3.zero).name);
        }

        [Fact]
        public void ShipLeave_EndsWalkersAndSounds()
        {
            StartOfRound round = Loaded.NewRound(2, 5);
            // Up to 6000 frames (300 s), until a walker and a plug-in sound exist at the same
            // time.
            for (int frame = 0; frame < 6000 && !(Object.FindObjectsOfType<PhantomWalker>().Any() && Playing()); frame++)
            {
                Loaded.Frame();
            }
            Assert.True(Playing());
            Assert.NotEmpty(Object.FindObjectsOfType<PhantomWalker>());

            // ShipLeave must remove every walker and plug-in sound before it returns.
            round.ShipLeave();
            Assert.Empty(Object.FindObjectsOfType<PhantomWalker>());
            Assert.False(Playing());
        }

        private static bool Playing()
        {
            // Plug-in sounds are recognised by the name prefix of their object.
            return Object.FindObjectsOfType<AudioSource>().Any(source => source.gameObject.name.StartsWith("CreepyHallways"));
        }

        private static float[] Load(byte[] wav)
        {
            // A fixed temp path, overwritten on each call.
            string path = Path.Combine(Path.GetTempPath(), "creepyhallways-test.wav");
            File.WriteAllBytes(path, wav);
            AudioClip clip = WavLoader.Load(path);
            // The buffer is sized by the clip's sample count, so every sample is read.
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            return samples;
        }

        private static byte[] Shorts(params short[] values)
        {
            // BitConverter uses the machine's byte order, which matches WAV's little-endian layout
            // on little-endian machines.
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static float Cutoff(Vector3 at)
        {
            // Plays a shriek at the point and reads the newest low-pass filter, taken as the last
            // one found.
            Sounds.PlayShriek(at, 0, 1f);
            return Object.FindObjectsOfType<AudioLowPassFilter>().Last().cutoffFrequency;
        }

        // What each side played: a shriek's clip, place and pitch, or a step's place.
        private static List<string> Heard(string output, string sound)
        {
            // Group 2 is the parenthesised place; a shriek keeps the whole matched line, so its
            // clip and pitch are compared as well.
            return Regex.Matches(output, "^CreepyHallways " + sound + @": (.+?) at (\(.*?\)) pitch (\S+)", RegexOptions.Multiline)
                .Select(m => sound == "Shriek" ? m.Value : m.Groups[2].Value).ToList();
        }
    }
}

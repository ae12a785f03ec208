/*
 * BepInEx entry point. Awake stores the logger and the DLL folder, binds every config entry into
 * static fields the other classes read, loads the sound bank and applies all Harmony patches. The
 * order matters: SoundBank.Load reads PluginDir and UseBuiltInShrieks, so both must be set before
 * it runs, and patching comes last so no hook fires before the config exists.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CreepyHallways
{
    [BepInPlugin(Guid, PluginName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "taldador.creepyhallways";
        public const string PluginName = "CreepyHallways";
        public const string Version = "1.1.0";

        /// <summary>
        /// Shared logger, set first in Awake so later steps can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Folder holding the DLL; SoundBank looks for its Sounds subfolder here.
        /// </summary>
        internal static string PluginDir;

        /// <summary>
        /// Read by Ambience on the host each tick; when off, no shrieks are scheduled and no
        /// follow-up runs are queued.
        /// </summary>
        internal static ConfigEntry<bool> ShrieksEnabled;
        /// <summary>
        /// Ambience.Interval raises this to at least 5 s and ignores a max below it.
        /// </summary>
        internal static ConfigEntry<float> ShriekIntervalMin;
        internal static ConfigEntry<float> ShriekIntervalMax;
        /// <summary>
        /// Distance band for FindHiddenNode, which widens it to 0.6 times the min and 1.6 times the
        /// max if nothing fits.
        /// </summary>
        internal static ConfigEntry<float> ShriekDistanceMin;
        internal static ConfigEntry<float> ShriekDistanceMax;
        internal static ConfigEntry<float> ShriekVolume;

        internal static ConfigEntry<bool> FootstepsEnabled;
        internal static ConfigEntry<float> FootstepIntervalMin;
        internal static ConfigEntry<float> FootstepIntervalMax;
        internal static ConfigEntry<float> FootstepDistanceMin;
        internal static ConfigEntry<float> FootstepDistanceMax;
        internal static ConfigEntry<float> FootstepVolume;
        /// <summary>
        /// Chance that a regular walker heads for the player's position instead of a wander node;
        /// follow-up runs use an even chance instead.
        /// </summary>
        internal static ConfigEntry<float> ApproachChance;
        /// <summary>
        /// Checked right after a shriek plays, and only while footsteps are enabled.
        /// </summary>
        internal static ConfigEntry<float> FootstepsAfterShriekChance;

        /// <summary>
        /// Read only inside SoundBank.Load, so a change applies the next time the bank is loaded.
        /// </summary>
        internal static ConfigEntry<bool> UseBuiltInShrieks;
        /// <summary>
        /// Read each time a footstep clip is chosen, and used only when no custom footstep files
        /// were loaded.
        /// </summary>
        internal static ConfigEntry<bool> UseGameFootsteps;

        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            ShrieksEnabled = Config.Bind("Shrieks", "Enabled", true, "Distant shrieks echo through the facility hallways. Only the host's settings for how often, how far and how likely things happen are used; Volume is per player.");
            ShriekIntervalMin = Config.Bind("Shrieks", "MinSecondsBetween", 40f, "Shortest wait between shrieks for each player inside.");
            ShriekIntervalMax = Config.Bind("Shrieks", "MaxSecondsBetween", 130f, "Longest wait between shrieks for each player inside.");
            ShriekDistanceMin = Config.Bind("Shrieks", "MinDistance", 22f, "Closest a shriek can come from, in meters.");
            ShriekDistanceMax = Config.Bind("Shrieks", "MaxDistance", 60f, "Farthest a shriek can come from, in meters.");
            ShriekVolume = Config.Bind("Shrieks", "Volume", 0.85f, "Shriek loudness on your machine, 0 to 1.");

            FootstepsEnabled = Config.Bind("Footsteps", "Enabled", true, "Footsteps walk around behind walls and around corners where nobody is.");
            FootstepIntervalMin = Config.Bind("Footsteps", "MinSecondsBetween", 30f, "Shortest wait between phantom footsteps for each player inside.");
            FootstepIntervalMax = Config.Bind("Footsteps", "MaxSecondsBetween", 90f, "Longest wait between phantom footsteps for each player inside.");
            FootstepDistanceMin = Config.Bind("Footsteps", "MinDistance", 10f, "Closest the footsteps can start, in meters.");
            FootstepDistanceMax = Config.Bind("Footsteps", "MaxDistance", 32f, "Farthest the footsteps can start, in meters.");
            FootstepVolume = Config.Bind("Footsteps", "Volume", 0.9f, "Footstep loudness on your machine, 0 to 1.");
            ApproachChance = Config.Bind("Footsteps", "ApproachChance", 0.35f, "Chance (0 to 1) the footsteps walk toward a player instead of wandering. They always stop before anyone could see them.");
            FootstepsAfterShriekChance = Config.Bind("Footsteps", "AfterShriekChance", 0.3f, "Chance (0 to 1) that something comes running from where a shriek came from.");

            UseBuiltInShrieks = Config.Bind("Sounds", "UseBuiltInShrieks", true, "Use the mod's generated shrieks. Put your own .wav files in Sounds/Shrieks next to the DLL to add more; turn this off to hear only yours.");
            UseGameFootsteps = Config.Bind("Sounds", "UseGameFootsteps", true, "Use the game's own player footstep sounds, matched to the floor they're on. Your own .wav files in Sounds/Footsteps replace them.");

            SoundBank.Load();
            // The Guid doubles as the Harmony instance id.
            new Harmony(Guid).PatchAll();
            Log.LogInfo("CreepyHallways " + Version + " loaded.");
        }
    }
}

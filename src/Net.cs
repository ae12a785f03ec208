/*
 * Connects the mod to the game's lifecycle and networking. Harmony postfixes register the message
 * handlers when StartOfRound starts, stop all ambience when the ship leaves or StartOfRound is
 * destroyed, and run Ambience.HostTick from the host's own player update. Net packs a shriek into
 * 20 bytes (position, clip index, pitch) and a step into 12 bytes (position). It sends them
 * reliably to every other connected client and plays them locally. Receivers play only payloads
 * sent by client 0 that carry enough bytes.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CreepyHallways
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        /// <summary>
        /// Handlers are registered with whatever messaging manager exists once StartOfRound starts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void LobbyStarted()
        {
            Net.OnLobbyStarted();
        }

        [HarmonyPatch("ShipLeave")]
        [HarmonyPostfix]
        private static void ShipLeft()
        {
            Ambience.StopAll();
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        private static void LobbyEnded()
        {
            // Walkers and sounds are stopped before the handlers are removed.
            Ambience.StopAll();
            Net.OnLobbyEnded();
        }
    }

    // The host drives the ambience once per frame from its own player's update.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class PlayerUpdatePatch
    {
        private static void Postfix(PlayerControllerB __instance)
        {
            // Update runs for every player object, so limiting it to the local player gives one
            // tick per frame, and only on the host.
            if (!Net.IsHost || GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController)
            {
                return;
            }
            Ambience.HostTick();
        }
    }

    // Shrieks and footsteps are sent as small named messages and also played locally on the host.
    internal static class Net
    {
        private const string ShriekMessage = "CreepyHallways.Shriek";
        private const string StepMessage = "CreepyHallways.Step";

        /// <summary>
        /// The messaging manager that currently holds the handlers; null when none are registered.
        /// </summary>
        private static CustomMessagingManager registeredWith;

        internal static bool IsHost
        {
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }

        internal static void OnLobbyStarted()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Skips registration when no network is up or when this same manager already has the
            // handlers.
            if (nm == null || nm.CustomMessagingManager == null || nm.CustomMessagingManager == registeredWith)
            {
                return;
            }
            registeredWith = nm.CustomMessagingManager;
            registeredWith.RegisterNamedMessageHandler(ShriekMessage, OnShriekReceived);
            registeredWith.RegisterNamedMessageHandler(StepMessage, OnStepReceived);
        }

        internal static void OnLobbyEnded()
        {
            if (registeredWith == null)
            {
                return;
            }
            // Failures while unregistering are swallowed so registeredWith is always reset
            // afterward.
            try
            {
                registeredWith.UnregisterNamedMessageHandler(ShriekMessage);
                registeredWith.UnregisterNamedMessageHandler(StepMessage);
            }
            catch (Exception)
            {
            }
            registeredWith = null;
        }

        internal static void BroadcastShriek(Vector3 position, int clipIndex, float pitch)
        {
            // Layout: bytes 0 to 11 hold the position as three floats, 12 to 15 the clip index and
            // 16 to 19 the pitch, all in BitConverter's machine byte order.
            byte[] payload = new byte[20];
            WritePosition(payload, position);
            Buffer.BlockCopy(BitConverter.GetBytes(clipIndex), 0, payload, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(pitch), 0, payload, 16, 4);
            SendToOthers(ShriekMessage, payload);
            // The host plays its own copy because SendToOthers skips the local client.
            Sounds.PlayShriek(position, clipIndex, pitch);
        }

        internal static void BroadcastStep(Vector3 position)
        {
            byte[] payload = new byte[12];
            WritePosition(payload, position);
            SendToOthers(StepMessage, payload);
            Sounds.PlayStep(position);
        }

        // Only messages from the host (client id 0) are played; anything else is ignored.
        private static void OnShriekReceived(ulong senderClientId, FastBufferReader reader)
        {
            byte[] data = Read(senderClientId, reader, 20);
            if (data != null)
            {
                Sounds.PlayShriek(ReadPosition(data), BitConverter.ToInt32(data, 12), BitConverter.ToSingle(data, 16));
            }
        }

        private static void OnStepReceived(ulong senderClientId, FastBufferReader reader)
        {
            byte[] data = Read(senderClientId, reader, 12);
            if (data != null)
            {
                Sounds.PlayStep(ReadPosition(data));
            }
        }

        private static void SendToOthers(string message, byte[] payload)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }
            // Each client gets its own Temp-allocated writer, disposed in finally even if sending
            // throws.
            foreach (ulong client in nm.ConnectedClientsIds)
            {
                if (client == nm.LocalClientId)
                {
                    continue;
                }
                FastBufferWriter writer = new FastBufferWriter(payload.Length, Unity.Collections.Allocator.Temp);
                try
                {
                    writer.WriteBytesSafe(payload, payload.Length);
                    nm.CustomMessagingManager.SendNamedMessage(message, client, writer, NetworkDelivery.ReliableSequenced);
                }
                finally
                {
                    writer.Dispose();
                }
            }
        }

        private static byte[] Read(ulong senderClientId, FastBufferReader reader, int size)
        {
            // Anything not from client 0, or shorter than the expected size, is dropped; extra
            // trailing bytes are left unread.
            if (senderClientId != 0 || reader.Length - reader.Position < size)
            {
                return null;
            }
            byte[] data = new byte[size];
            reader.ReadBytesSafe(ref data, size);
            return data;
        }

        private static void WritePosition(byte[] payload, Vector3 position)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(position.x), 0, payload, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(position.y), 0, payload, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(position.z), 0, payload, 8, 4);
        }

        private static Vector3 ReadPosition(byte[] payload)
        {
            return new Vector3(BitConverter.ToSingle(payload, 0), BitConverter.ToSingle(payload, 4), BitConverter.ToSingle(payload, 8));
        }
    }
}

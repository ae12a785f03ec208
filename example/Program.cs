// Does the host's part for the plug-in, standing in for the game and the loader: builds a round,
// loads the plug-in as the loader does and runs the player loop of the stand-ins in stubs/.
//   host [PORT N]   plays about five game minutes, after waiting for N clients on 127.0.0.1:PORT
//   client PORT     plays what the host sends until the host ends the round
using System;
using System.Threading;
using CreepyHallways;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

bool host = args.Length == 0 || args[0] != "client";
int port = args.Length > 1 ? int.Parse(args[1]) : 0;
int clients = args.Length > 2 ? int.Parse(args[2]) : 0;
const float Step = 0.02f;

// This machine's player: the host plays the first, a client the second.
StartOfRound round = Facility.Build(host ? 0 : 1, 2);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
if (host)
{
    network.StartHost(port);
    Console.WriteLine("Hosting on 127.0.0.1:" + network.Port + ", waiting for " + clients + " client(s).");
    while (network.ConnectedClientsIds.Count <= clients)
    {
        Thread.Sleep(20);
    }
}
else if (network.StartClient(port))
{
    Console.WriteLine("Connected to 127.0.0.1:" + port + " as client " + network.LocalClientId + ".");
}
else
{
    Console.WriteLine("Nothing listens on 127.0.0.1:" + port + "; start the host first.");
    return 1;
}

// The first frame starts the round, whose patched Start registers the message handlers.
Engine.Frame(Step);
round.inShipPhase = false;
round.shipHasLanded = true;
if (host)
{
    for (int frame = 0; frame < 300f / Step; frame++)
    {
        Engine.Frame(Step);
    }
    round.ShipLeave();
}
else
{
    while (network.IsConnectedClient)
    {
        Engine.Frame(Step);
        Thread.Sleep(1);
    }
}
Object.Destroy(round.gameObject);
network.Shutdown();
Console.WriteLine("The round is over.");
return 0;

// The round that the plug-in expects; public so that the tests play in the same facility.
public static class Facility
{
    public static StartOfRound Build(int localPlayer, int playerCount)
    {
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(300f, 1f, 300f)).tag = "Concrete";
        // Walls that hide the north, the east and part of the south-west from the players.
        Box("Wall", new Vector3(0f, 2f, 14f), new Vector3(60f, 4f, 1f));
        Box("Wall", new Vector3(18f, 2f, -5f), new Vector3(1f, 4f, 30f));
        Box("Wall", new Vector3(-20f, 2f, -20f), new Vector3(30f, 4f, 1f));

        var nodes = new GameObject[96];
        for (int i = 0; i < nodes.Length; i++)
        {
            float radius = new[] { 5f, 10f, 16f, 22f, 30f, 40f, 50f, 60f }[i / 12];
            // Twelve nodes a ring, each ring turned a little against the last.
            float angle = i % 12 * (float)Math.PI / 6f + radius;
            nodes[i] = new GameObject("AI node " + i);
            nodes[i].transform.position = new Vector3(radius * (float)Math.Cos(angle), 0f, radius * (float)Math.Sin(angle));
        }
        new GameObject("RoundManager").AddComponent<RoundManager>().insideAINodes = nodes;

        var players = new PlayerControllerB[playerCount];
        for (int i = 0; i < playerCount; i++)
        {
            players[i] = new GameObject("Player " + i).AddComponent<PlayerControllerB>();
            players[i].transform.position = new Vector3(3f * i, 0f, 0f);
            players[i].isPlayerControlled = true;
            players[i].isInsideFactory = true;
            players[i].gameplayCamera = new GameObject("Camera " + i).AddComponent<Camera>();
            players[i].gameplayCamera.transform.position = new Vector3(3f * i, 1.7f, 0f);
        }
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = players[localPlayer];

        // The game's footstep sound for concrete: a short falling thump.
        AudioClip concrete = AudioClip.Create("Game footstep (Concrete)", 8820, 1, 44100, false);
        var samples = new float[8820];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = (float)(Math.Sin(i * 0.015) * Math.Exp(-i / 1500.0));
        }
        concrete.SetData(samples, 0);

        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = players;
        round.footstepSurfaces = new[] { new FootstepSurface { surfaceTag = "Concrete", clips = new[] { concrete } } };
        round.audioListener = players[localPlayer].gameplayCamera.gameObject.AddComponent<AudioListener>();
        return round;
    }

    public static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box.gameObject;
    }
}

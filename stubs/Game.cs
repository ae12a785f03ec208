// Stand-in for the game's own classes that the plug-in reads and patches: their fields, Instance
// set in Awake, and the patched methods, empty. NoInlining keeps a direct call going through the
// Harmony patch.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMaskAndDefault;
    public FootstepSurface[] footstepSurfaces;
    public AudioListener audioListener;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>
    /// Empty here, so a call does only what a Harmony patch adds, while the game's own method
    /// starts the ship leaving.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    public GameObject[] insideAINodes;

    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public Camera gameplayCamera;
        public AudioSource movementAudio;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }
}

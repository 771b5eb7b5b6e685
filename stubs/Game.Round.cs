// Stand-in for the game's round objects (StartOfRound, GameNetworkManager, RoundManager, TimeOfDay,
// levels). Plain: the voice passes only count their calls; the time of day is what the scene sets,
// and the server sends the ship away once it reaches the leaving time.
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : Unity.Netcode.NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool shipHasLanded;
    public DissonanceComms voiceChatModule;

    /// <summary>How often the game ran its voice effects pass and rebuilt its voice objects.</summary>
    public int voiceEffectUpdates;
    public int voicePlaybackRefreshes;

    private void Awake() => Instance = this;

    public void UpdatePlayerVoiceEffects() => voiceEffectUpdates++;

    public void RefreshPlayerVoicePlaybackObjects() => voicePlaybackRefreshes++;
    public Camera activeCamera;
    public Camera spectateCamera;
    public bool overrideSpectateCamera;
    public RuntimeAnimatorController localClientAnimatorController;
    /// <summary>Set when the ship takes off on its own.</summary>
    public bool shipIsLeaving;

    public void Start() { }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false) => shipIsLeaving = true;

    /// <summary>The ship has left the moon: the round is over.</summary>
    public void ShipHasLeft() => shipIsLeaving = false;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public int collidersAndRoomMaskAndDefault = 1107298561;
    public int walkableSurfacesMask = 268437769;
    public Transform elevatorTransform;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public Animator shipAnimator;
    public UnlockablesList unlockablesList;

    /// <summary>Reads the save's ship objects; the stand-in keeps the list as the scene set it.</summary>
    public void LoadUnlockables()
    {
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
    }

    public void ReturnUnlockableFromStorageServerRpc(int unlockableID) => ReturnUnlockableFromStorageClientRpc(unlockableID);

    /// <summary>Brings a stored ship object back out of storage.</summary>
    public void ReturnUnlockableFromStorageClientRpc(int unlockableID)
    {
        if (unlockablesList == null || unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        unlockablesList.unlockables[unlockableID].inStorage = false;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public bool isDisconnecting;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    public void Start() { }
}

public class RoundManager : Unity.Netcode.NetworkBehaviour
{
    public static RoundManager Instance;

    public bool dungeonCompletedGenerating;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public SelectableLevel currentLevel;
    /// <summary>The dungeonFlowTypes index the last floor was generated with.</summary>
    public int currentDungeonType = -1;

    private void Awake() => Instance = this;

    public void Start() { }

    /// <summary>Picks the interior from the level's weighted list (the first of the highest rarity).</summary>
    public void GenerateNewFloor()
    {
        if (currentLevel == null || currentLevel.dungeonFlowTypes == null || currentLevel.dungeonFlowTypes.Length == 0) return;
        var pick = currentLevel.dungeonFlowTypes[0];
        foreach (var type in currentLevel.dungeonFlowTypes)
        {
            if (type.rarity > pick.rarity) pick = type;
        }
        currentDungeonType = pick.id;
        dungeonCompletedGenerating = true;
    }
}

public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
}

public class IntWithRarity
{
    public int id;
    public int rarity;

    public IntWithRarity() { }

    public IntWithRarity(int id, int rarity)
    {
        this.id = id;
        this.rarity = rarity;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public float DaySpeedMultiplier = 1f;
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public class TimeOfDay : Unity.Netcode.NetworkBehaviour
{
    public static TimeOfDay Instance;

    /// <summary>How far the day has gone, 0 at its start (6 AM) to 1 at its end.</summary>
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public SelectableLevel currentLevel;
    public float globalTime;
    public float globalTimeAtEndOfDay = 900f;
    public float totalTime = 900f;
    public float globalTimeSpeedMultiplier = 1f;
    /// <summary>The part of the day at which the ship leaves on its own.</summary>
    public float shipLeaveAutomaticallyTime = 0.998f;
    public bool shipLeavingOnMidnight;
    public bool shipLeavingAlertCalled;
    public bool votedShipToLeaveEarlyThisRound;
    public DialogueSegment[] shipLeavingSoonDialogue = { new DialogueSegment { speakerText = "PILOT COMPUTER", bodyText = "The ship is leaving soon." } };

    private void Awake() => Instance = this;

    private void Update() => TimeOfDayEvents();

    /// <summary>Once the day reaches the leaving time, the server sends the ship away (once).</summary>
    public void TimeOfDayEvents()
    {
        if (IsServer && normalizedTimeOfDay >= shipLeaveAutomaticallyTime && !shipLeavingOnMidnight)
        {
            shipLeavingOnMidnight = true;
            SetShipToLeaveOnMidnightClientRpc();
        }
    }

    public void SetShipToLeaveOnMidnightClientRpc()
    {
        if (StartOfRound.Instance != null) StartOfRound.Instance.ShipLeaveAutomatically(true);
    }

    /// <summary>A leave vote passed: the ship leaves at that part of the day.</summary>
    public void SetShipLeaveEarlyClientRpc(float timeToLeaveEarly, int votes)
    {
        shipLeaveAutomaticallyTime = timeToLeaveEarly;
        votedShipToLeaveEarlyThisRound = true;
    }
}

/// <summary>One kind of ground the footsteps sound on, matched by the collider's tag.</summary>
[System.Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips = new AudioClip[0];
    public AudioClip hitSurfaceSFX;
}

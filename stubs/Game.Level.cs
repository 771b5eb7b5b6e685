// Stand-in for the game's level pieces: the dungeon generator's tiles and doorways (DunGen), the
// entrances and doors. Plain: the tiles and their connections are whatever a scene sets up.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        /// <summary>The doorways of this tile that connect to another tile.</summary>
        public List<Doorway> UsedDoorways = new List<Doorway>();
        public List<Doorway> AllDoorways = new List<Doorway>();
        public List<Doorway> UnusedDoorways = new List<Doorway>();
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile;
        public Doorway ConnectedDoorway;
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isPickingLock;
    public bool isDoorOpened;
    public InteractTrigger doorTrigger;
    public AudioSource doorLockSFX;
    public AudioClip unlockSFX;
    public Transform lockPickerPosition;
    public Transform lockPickerPosition2;
    public DoorLock twinDoor;

    /// <summary>Locks the door; it takes timeToLockAlready seconds to pick.</summary>
    public void LockDoor(float timeToLockAlready = 30f)
    {
        isLocked = true;
        if (doorTrigger != null) doorTrigger.timeToHold = timeToLockAlready;
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public float timeToHold = 0.3f;
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    /// <summary>True while the animated object (a door) is open.</summary>
    public bool boolValue;
}

public class TriggerPointToDoor : MonoBehaviour
{
    public DoorLock pointToDoor;
}

/// <summary>A steam valve: cracks, then bursts, at set times of the day, unless repaired.</summary>
public class SteamValveHazard : NetworkBehaviour
{
    /// <summary>The normalized time of day the valve cracks, and bursts.</summary>
    public float valveCrackTime;
    public float valveBurstTime;
    private bool valveHasCracked;
    private bool valveHasBurst;
    private bool valveHasBeenRepaired;

    public bool hasBurst => valveHasBurst;

    private void Update()
    {
        var time = TimeOfDay.Instance;
        if (time == null || valveHasBeenRepaired) return;
        if (!valveHasCracked && valveCrackTime > 0f && time.normalizedTimeOfDay > valveCrackTime) valveHasCracked = true;
        else if (!valveHasBurst && time.normalizedTimeOfDay > valveBurstTime) valveHasBurst = true;
    }

    public void FixValve() => valveHasBeenRepaired = true;
}

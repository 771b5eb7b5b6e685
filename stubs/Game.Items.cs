// Stand-in for the game's items (GrabbableObject, Item, WalkieTalkie). Plain: a walkie's network
// calls act at once on this machine, and what it plays lands on its AudioSources.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public Sprite itemIcon;
    public bool requiresBattery;

    public string grabAnim;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
}

public class GrabbableObject : Unity.Netcode.NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool isBeingUsed;
    public Battery insertedBattery;

    public virtual void Update() { }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void EquipItem() { }

    public virtual void PocketItem() { }

    public virtual void DiscardItem() { }

    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;

    /// <summary>Shows or hides the item's meshes.</summary>
    public void EnableItemMeshes(bool enable)
    {
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    /// <summary>Plays this walkie's own sounds (chirps).</summary>
    public AudioSource thisAudio;
    /// <summary>Plays what comes in from other walkies.</summary>
    public AudioSource target;
    public AudioSource wallAudio;
    public AudioClip startTransmissionSFX;
    public AudioClip stopTransmissionSFX;
    public bool clientIsHoldingAndSpeakingIntoThis;

    public PlayerControllerB previousPlayerHeldBy;
    public List<AudioSource> audioSourcesToReplay = new List<AudioSource>();
    public float recordingRange = 6f;
    public float maxVolume = 0.6f;

    private void Awake()
    {
        thisAudio ??= gameObject.AddComponent<AudioSource>();
        target ??= gameObject.AddComponent<AudioSource>();
        allWalkieTalkies.Add(this);
    }

    private void OnDestroy() => allWalkieTalkies.Remove(this);

    private void Update()
    {
        if (isBeingUsed) TimeAllAudioSources();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!isBeingUsed || playerHeldBy == null) return;
        previousPlayerHeldBy = playerHeldBy;
        SetLocalClientSpeaking(buttonDown);
    }

    /// <summary>
    /// Switching only sets isBeingUsed in this stub, whereas the game's walkie also plays its on or
    /// off sound and changes its look to lit or unlit.
    /// </summary>
    public void SwitchWalkieTalkieOn(bool on) => isBeingUsed = on;

    public void SetLocalClientSpeaking(bool speaking)
    {
        if (previousPlayerHeldBy == null || previousPlayerHeldBy.speakingToWalkieTalkie == speaking) return;
        previousPlayerHeldBy.speakingToWalkieTalkie = speaking;
        clientIsHoldingAndSpeakingIntoThis = speaking;
        if (speaking) SetPlayerSpeakingOnWalkieTalkieServerRpc((int)previousPlayerHeldBy.playerClientId);
        else UnsetPlayerSpeakingOnWalkieTalkieServerRpc((int)previousPlayerHeldBy.playerClientId);
    }

    public void SetPlayerSpeakingOnWalkieTalkieServerRpc(int playerId)
    {
        SetPlayerSpeaking(playerId, true);
        SendWalkieTalkieStartTransmissionSFX(playerId);
    }

    public void UnsetPlayerSpeakingOnWalkieTalkieServerRpc(int playerId)
    {
        SetPlayerSpeaking(playerId, false);
        SendWalkieTalkieEndTransmissionSFX(playerId);
    }

    private static void SetPlayerSpeaking(int playerId, bool speaking)
    {
        var round = StartOfRound.Instance;
        if (round != null && playerId >= 0 && playerId < round.allPlayerScripts.Length && round.allPlayerScripts[playerId] != null)
            round.allPlayerScripts[playerId].speakingToWalkieTalkie = speaking;
    }

    /// <summary>The start chirp on every powered walkie.</summary>
    public void SendWalkieTalkieStartTransmissionSFX(int playerId)
    {
        foreach (var w in allWalkieTalkies)
            if (w != null && w.isBeingUsed) w.thisAudio.PlayOneShot(w.startTransmissionSFX);
    }

    /// <summary>The end chirp on every powered walkie.</summary>
    public void SendWalkieTalkieEndTransmissionSFX(int playerId)
    {
        foreach (var w in allWalkieTalkies)
            if (w != null && w.isBeingUsed) w.thisAudio.PlayOneShot(w.stopTransmissionSFX);
    }

    /// <summary>Relays the sounds near this walkie to every other powered walkie.</summary>
    public void TimeAllAudioSources()
    {
        foreach (var w in allWalkieTalkies)
        {
            if (w == null || w == this || !w.isBeingUsed) continue;
            foreach (var source in audioSourcesToReplay)
                if (source != null && source.isPlaying && w.target.clip != source.clip)
                {
                    w.target.clip = source.clip;
                    w.target.Play();
                }
        }
    }

    /// <summary>A one-shot sound near a transmitting walkie, played on every other powered walkie.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (var sender in allWalkieTalkies)
        {
            if (sender == null || !sender.isBeingUsed || !sender.clientIsHoldingAndSpeakingIntoThis) continue;
            if (Vector3.Distance(sender.transform.position, audioSource.transform.position) > sender.recordingRange) continue;
            foreach (var w in allWalkieTalkies)
                if (w != null && w != sender && w.isBeingUsed) w.target.PlayOneShot(clip, vol);
        }
    }

    /// <summary>A sound sent from the given player's walkie to every other powered walkie.</summary>
    public void BroadcastSFXFromWalkieTalkie(AudioClip sfx, int fromPlayerId)
    {
        foreach (var w in allWalkieTalkies)
            if (w != null && w != this && w.isBeingUsed) w.target.PlayOneShot(sfx);
    }
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float chargeNumber)
    {
        empty = isEmpty;
        charge = chargeNumber;
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;
}

public class KeyItem : GrabbableObject
{
    /// <summary>
    /// Activating a key does nothing in this stub, whereas the game's key unlocks a locked door the
    /// holder is looking at and is then used up.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true) { }
}

public class SprayPaintItem : GrabbableObject
{
    public float sprayCanTank = 1f;
}

public class TetraChemicalItem : GrabbableObject
{
    public float fuel = 1f;
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
}

public class JetpackItem : GrabbableObject
{
    public Transform backPart;
}

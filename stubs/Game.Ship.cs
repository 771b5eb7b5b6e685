// Stand-in for the game's ship: build mode (ShipBuildModeManager), placeable ship objects and
// their ship parenting, the unlockables, and the terminal. Plain: build mode picks up the
// placeable the player looks at, its ghost follows the look ray on the placement layers, and
// placing sets the unlockable's placement and the object's offsets as the game does.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public bool IsPlaceable;
    public GameObject prefabObject;
    public bool spawnPrefab;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool canBeStored = true;
    public bool inStorage;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
    public int maxNumber = 1;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool overrideOffset;

    private void LateUpdate() => MoveToOffset();

    /// <summary>Puts the object at its offsets from the ship (the ship stands at the origin); a disabled object goes far below.</summary>
    public void MoveToOffset()
    {
        if (disableObject)
        {
            transform.position = new Vector3(800f, -100f, 800f);
            return;
        }
        transform.position = positionOffset;
        transform.eulerAngles = rotationOffset;
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public bool overrideWallOffset;
    public float wallOffset;
    public Collider placeObjectCollider;
    public MeshFilter mainMesh;
    public Transform mainTransform;
    public AutoParentToShip parentObject;
    public AutoParentToShip parentObjectSecondary;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;
    public bool CanConfirmPosition;
    public Transform ghostObject;
    public MeshFilter ghostObjectMesh;
    public PlaceableShipObject placingObject;
    public BoxCollider currentCollider;
    public int placeableShipObjectsMask = 1 << 26;
    public int placementMask = 1 << 8;
    public int placementMaskAndBlockers = 1 << 8 | 1 << 26;
    /// <summary>How far the player reaches to pick up or place an object.</summary>
    public float reach = 4f;

    private void Awake()
    {
        Instance = this;
        if (ghostObject == null)
        {
            var ghost = new GameObject("PlacementGhost");
            ghostObjectMesh = ghost.AddComponent<MeshFilter>();
            ghost.AddComponent<MeshRenderer>();
            ghost.SetActive(false);
            ghostObject = ghost.transform;
        }
    }

    private static Camera PlayerCamera() => GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;

    /// <summary>The build-mode input: picks up the placeable object the player looks at.</summary>
    public void EnterBuildMode(InputAction.CallbackContext context)
    {
        var camera = PlayerCamera();
        if (InBuildMode || camera == null) return;
        if (!Physics.Raycast(new Ray(camera.transform.position, camera.transform.forward), out RaycastHit hit, reach, placeableShipObjectsMask, QueryTriggerInteraction.Ignore)) return;
        var placeable = hit.collider.GetComponent<PlaceableShipObject>() ?? hit.collider.GetComponentInParent<PlaceableShipObject>();
        if (placeable == null) return;
        placingObject = placeable;
        currentCollider = placeable.placeObjectCollider as BoxCollider;
        InBuildMode = true;
        ghostObject.gameObject.SetActive(true);
        if (placeable.mainMesh != null) ghostObjectMesh.mesh = placeable.mainMesh.sharedMesh;
        var shown = placeable.mainTransform != null ? placeable.mainTransform : placeable.transform;
        ghostObject.localScale = shown.lossyScale;
        ghostObject.SetPositionAndRotation(placeable.transform.position, placeable.transform.rotation);
    }

    /// <summary>While carrying, the ghost sits where the look ray meets a placement surface.</summary>
    public void Update()
    {
        if (!InBuildMode || placingObject == null) return;
        var camera = PlayerCamera();
        CanConfirmPosition = false;
        if (camera == null) return;
        if (!Physics.Raycast(new Ray(camera.transform.position, camera.transform.forward), out RaycastHit hit, reach, placementMask, QueryTriggerInteraction.Ignore)) return;
        bool wall = Mathf.Abs(hit.normal.y) < 0.5f;
        if (wall && !placingObject.AllowPlacementOnWalls) return;
        float offset = placingObject.overrideWallOffset ? placingObject.wallOffset : 0.01f;
        ghostObject.position = hit.point + hit.normal * offset;
        if (wall) ghostObject.rotation = Quaternion.LookRotation(-hit.normal, Vector3.up);
        CanConfirmPosition = true;
    }

    /// <summary>The place input: puts the carried object where its ghost is.</summary>
    public void ConfirmBuildMode(InputAction.CallbackContext context)
    {
        if (!InBuildMode || !CanConfirmPosition || placingObject == null) return;
        PlaceShipObject(ghostObject.position, ghostObject.eulerAngles, placingObject);
        CancelBuildMode(false);
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
        CanConfirmPosition = false;
        placingObject = null;
        currentCollider = null;
        if (ghostObject != null) ghostObject.gameObject.SetActive(false);
    }

    /// <summary>Records the placement on the unlockable and the object's offsets from the ship.</summary>
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (unlockables != null && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < unlockables.Count)
        {
            var unlockable = unlockables[placeableObject.unlockableID];
            unlockable.placedPosition = placementPosition;
            unlockable.placedRotation = placementRotation;
            unlockable.hasBeenMoved = true;
        }
        if (placeableObject.parentObject != null)
        {
            placeableObject.parentObject.positionOffset = placementPosition;
            placeableObject.parentObject.rotationOffset = placementRotation;
        }
    }

    /// <summary>Puts a placeable object into the ship's storage.</summary>
    public void StoreObjectServerRpc(int unlockableID, int playerWhoStored) => StoreShipObjectClientRpc(unlockableID, playerWhoStored);

    public void StoreShipObjectClientRpc(int unlockableID, int playerWhoStored)
    {
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (unlockables == null || unlockableID < 0 || unlockableID >= unlockables.Count) return;
        unlockables[unlockableID].inStorage = true;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public string creatureName = "";
    public bool isConfirmationNode;
    public int itemCost;
    public int playSyncedClip = -1;
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

/// <summary>The ship's terminal: a typed word is parsed into a node, whose text is shown.</summary>
public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public string currentText = "";
    public int groupCredits = 60;

    public void Awake()
    {
        if (terminalNodes == null) terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
    }

    /// <summary>Shows a node: its text after the game's text processing.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        string text = TextPostProcess(node.displayText, node);
        currentText = node.clearPreviousText ? text : currentText + text;
    }

    /// <summary>Shows a purchase node when the crew can pay for it; a ship object in storage is returned from it.</summary>
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.itemCost > groupCredits) return;
        groupCredits -= node.itemCost;
        var unlockables = StartOfRound.Instance?.unlockablesList?.unlockables;
        if (node.buyUnlockable && unlockables != null && node.shipUnlockableID >= 0 && node.shipUnlockableID < unlockables.Count
            && unlockables[node.shipUnlockableID].inStorage)
        {
            StartOfRound.Instance.ReturnUnlockableFromStorageServerRpc(node.shipUnlockableID);
        }
        LoadNewNode(node);
    }

    /// <summary>Fills in the page's lists: [storedUnlockablesList] names the ship objects in storage, one a line.</summary>
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        var stored = StartOfRound.Instance?.unlockablesList?.unlockables.Where(u => u.inStorage).Select(u => u.unlockableName) ?? Enumerable.Empty<string>();
        return modifiedDisplayText.Replace("[storedUnlockablesList]", string.Join("\n", stored));
    }

    /// <summary>The player types a sentence: a verb and a noun, a noun alone (its default verb), or an answer to the open question.</summary>
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        var words = sentence.Trim().ToLowerInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        TerminalKeyword Find(string w) => terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == w);
        var first = Find(words[0]);
        if (first == null) return null;
        if (currentNode != null && currentNode.isConfirmationNode)
        {
            var option = currentNode.terminalOptions.FirstOrDefault(o => o.noun == first);
            if (option != null) return option.result;
        }
        if (first.isVerb && words.Length > 1)
        {
            var noun = Find(words[1]);
            return first.compatibleNouns.FirstOrDefault(n => n.noun == noun)?.result;
        }
        if (!first.isVerb && first.defaultVerb != null)
        {
            return first.defaultVerb.compatibleNouns.FirstOrDefault(n => n.noun == first)?.result;
        }
        return first.specialKeywordResult;
    }

    /// <summary>The player submits a sentence; the node it names is shown (a purchase only when affordable).</summary>
    public void OnSubmit(string sentence)
    {
        var node = ParsePlayerSentence(sentence);
        if (node == null) return;
        if (node.buyUnlockable || node.itemCost > 0) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }
}

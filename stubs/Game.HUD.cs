// Stand-in for the game's HUD (HUDManager): the item slot icons, the clock, dialogue and the scan.
// Plain: values are stored; the clock text is formatted as the game shows it,
// and each frame the scan ping timer runs down and the scan nodes are updated for the local player.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    /// <summary>The HUD's view of the player's camera.</summary>
    public UnityEngine.UI.RawImage playerScreenTexture;

    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIcon;

    public AudioSource UIAudio;
    public Animator scanEffectAnimator;

    public Image[] itemSlotIconFrames = new Image[0];

    public TextMeshProUGUI clockNumber;
    public bool clockVisible = true;
    /// <summary>The dialogue last read out.</summary>
    public DialogueSegment[] currentDialogue;

    public RectTransform playerScreenRectTransform;
    public Vector3[] playerScreenCorners = new Vector3[4];
    public RectTransform[] scanElements = new RectTransform[0];
    public float playerPingingScan;
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();

    private void Awake() => Instance = this;

    /// <summary>Each frame the scan ping timer runs down and the local player's scan nodes are updated.</summary>
    public void Update()
    {
        if (playerPingingScan >= 0f) playerPingingScan -= Time.deltaTime;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null) UpdateScanNodes(player);
    }

    public void SetClock(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        if (clockNumber != null) clockNumber.text = GetClockTimeFormatted(timeNormalized, numberOfHours, createNewLine);
    }

    /// <summary>The day starts at 6:00 AM; numberOfHours later it is midnight.</summary>
    public string GetClockTimeFormatted(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
        int hours = minutes / 60;
        string newLine = createNewLine ? "\n" : " ";
        if (hours >= 24) return "12:00" + newLine + "AM";
        string amPm = hours < 12 ? "AM" : "PM";
        if (hours > 12) hours %= 12;
        return $"{hours:00}:{minutes % 60:00}".TrimStart('0') + newLine + amPm;
    }

    public void SetClockVisible(bool visible) => clockVisible = visible;

    public void ReadDialogue(DialogueSegment[] dialogueArray) => currentDialogue = dialogueArray;

    public void AssignNewNodes(PlayerControllerB playerScript) { }

    public void UpdateScanNodes(PlayerControllerB playerScript) { }

    public void DisableAllScanElements() => scanNodes.Clear();

    /// <summary>The game listens to its scan action, as the HUD does once it is enabled.</summary>
    private void OnEnable()
    {
        var scan = UnityEngine.InputSystem.InputSystem.actions?.FindAction("PingScan", false);
        if (scan != null) scan.performed += PingScan_performed;
    }

    private void OnDisable()
    {
        var scan = UnityEngine.InputSystem.InputSystem.actions?.FindAction("PingScan", false);
        if (scan != null) scan.performed -= PingScan_performed;
    }

    /// <summary>The scan key was pressed.</summary>
    public void PingScan_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        // The ping goes through: its timer starts.
        playerPingingScan = 0.3f;
    }
}

public class DialogueSegment
{
    public string speakerText;
    public string bodyText;
    public float waitTime = 4f;
}

/// <summary>What the scan shows of an object: its kind of node (scrap, creature, point of interest).</summary>
public class ScanNodeProperties : UnityEngine.MonoBehaviour
{
    public int nodeType;
}

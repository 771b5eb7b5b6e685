// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): plain fields, no movement.
using Dissonance;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public bool disconnectedMidGame;

        public bool speakingToWalkieTalkie;
        public bool holdingWalkieTalkie;
        public bool voiceMuffledByEnemy;

        public VoicePlayerState voicePlayerState;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;

        public PlayerControllerB spectatedPlayerScript;

        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform playerModelArmsMetarig;
        public Transform localArmsRotationTarget;
        public Transform localItemHolder;
        public Light helmetLight;
        public int currentItemSlot;
        public bool inSpecialInteractAnimation;
        public bool isClimbingLadder;
        public bool isCrouching;
        public bool isTypingChat;

        /// <summary>
        /// Empty in this stub, while the game's player reads its input and moves and turns itself
        /// here every frame.
        /// </summary>
        public void Update() { }

        public void LateUpdate() { }

        /// <summary>A footstep of the local player.</summary>
        public void PlayFootstepLocal() { }

        /// <summary>Destroys the held item and empties its slot.</summary>
        public void DespawnHeldObject()
        {
            var held = currentlyHeldObjectServer;
            if (held == null) return;
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == held) ItemSlots[i] = null;
            }
            currentlyHeldObjectServer = null;
            held.isHeld = false;
            held.playerHeldBy = null;
            Destroy(held.gameObject);
        }

        public DeadBodyInfo deadBody;
        public Camera visorCamera;
        public bool isInsideFactory;
        public UnityEngine.Rendering.HighDefinition.DecalProjector[] slimeOnFaceDecals = new UnityEngine.Rendering.HighDefinition.DecalProjector[0];
        public float isInGameOverAnimation;
        public QuickMenuManager quickMenuManager;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Animator playerBodyAnimator;
        public Transform serverItemHolder;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public Transform localArmsTransform;
        public bool localArmsMatchCamera;
        public bool isHoldingObject;
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool inVehicleAnimation;
        public bool disableSyncInAnimation;
        public Canvas usernameCanvas;
        public Light nightVision;
        public float targetLookRot;
        public float targetYRot;
        public Coroutine timeSpecialAnimationCoroutine;
        public int health = 100;
        public bool inSpecialMenu;
        public PlayerActions playerActions = new PlayerActions();

        /// <summary>How often the use-item input went through to the held item.</summary>
        public int itemActivations;

        /// <summary>The use-item input (left mouse).</summary>
        public void ActivateItem_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Only counts the call in this stub, while the game's handler checks the player's
            // state before it uses the held item.
            itemActivations++;
        }

        /// <summary>
        /// The owner's animation state, sent to the others. Where it arrives (the Execute stage)
        /// the game's generated body leaves the animator alone; in the Send stage it is played.
        /// </summary>
        public void UpdatePlayerAnimationClientRpc(int animationState, float animationSpeed)
        {
            if (playerBodyAnimator == null || __rpc_exec_stage == __RpcExecStage.Execute) return;
            playerBodyAnimator.SetFloat("animationSpeed", animationSpeed);
            if (animationState != 0) playerBodyAnimator.CrossFadeInFixedTime(animationState, 0.1f);
        }
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public GrabbableObject grabBodyObject;
    public GameObject[] bodyBloodDecals = new GameObject[0];
}

/// <summary>The game's generated input actions of the player.</summary>
public class PlayerActions
{
    public MovementActions Movement = new MovementActions();

    public class MovementActions
    {
        public UnityEngine.InputSystem.InputAction Look = new UnityEngine.InputSystem.InputAction("Look");
        public UnityEngine.InputSystem.InputAction Move = new UnityEngine.InputSystem.InputAction("Move");
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

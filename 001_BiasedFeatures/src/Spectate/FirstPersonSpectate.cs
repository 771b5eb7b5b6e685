/*
 * Replaces the game's spectate view with a first-person view through the watched player's eyes.
 * Tick decides on each call whether to watch. It starts the overrides with Begin when the watched
 * player changes, and re-applies them with Hide, Arms and Place. Stop puts back the saved state of
 * the last target, restoring shadows, item parent, animator controller and flags, arms layer,
 * visor, name canvas and camera settings. All state sits in static fields, so only one player is
 * watched at a time. HideSwingFlag, BeforeAnimation and ReplayAnimation are entry points called
 * from outside this class, and they only act when given the current target.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BiasedFeatures.Spectate
{
    // Watches what a spectated player sees rather than standing behind them.
    //
    // The viewpoint is taken from the watched player's gameplayCamera. While watching,
    // the watched player's body renders shadows only, their arms are shown on a layer
    // the spectate camera draws, the held item is placed on the local item holder, and
    // the animator is switched to the local client's controller and driven from what
    // the watched player does. Everything is put back when the watch stops.
    internal static class FirstPersonSpectate
    {
        /// <summary>
        /// Seconds between model sweeps. Switching the swept parts to shadows only runs on every
        /// Hide call.
        /// </summary>
        private const float SweepSeconds = 0.25f;
        /// <summary>
        /// Easing rate for the look in Place: with a frame time of 1/60 s the factor is 1 - e^-0.5
        /// ≈ 0.39 of the gap per frame. Drive also uses it as the cap on the measured speed.
        /// </summary>
        private const float LookRate = 30f;
        /// <summary>
        /// At 60 frames a second this closes about 9.5% of the gap per frame; from 66 toward 68
        /// that is a step of about 0.19 degrees on the first frame.
        /// </summary>
        private const float FovRate = 6f;
        private const float NormalFov = 66f;
        private const float SprintFov = 68f;
        /// <summary>
        /// Arms found on layer 31 are shown on layer 3 instead; arms on any other layer keep their
        /// own layer.
        /// </summary>
        private const int InvisibleLayer = 31;
        private const int FallbackArmsLayer = 3;
        /// <summary>
        /// Non-null while enabled; Enable does nothing when it is already set.
        /// </summary>
        private static GameObject _runner;
        private static PlayerControllerB _target;
        /// <summary>
        /// Each hidden renderer with the shadow mode it had when first found, so Stop can put it
        /// back.
        /// </summary>
        private static readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Renderers already taken this watch. Without it a later sweep would add a part again and
        /// record ShadowsOnly as its original mode, which Stop would then restore.
        /// </summary>
        private static readonly HashSet<Renderer> Known = new HashSet<Renderer>();
        /// <summary>
        /// Scratch list filled by each GetComponentsInChildren call and emptied by Take.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();
        /// <summary>
        /// Scratch list for the loose cosmetics of one sweep.
        /// </summary>
        private static readonly List<GameObject> Loose = new List<GameObject>();
        private static float _nextSweep;
        private static SkinnedMeshRenderer _arms;
        private static bool _armsWasEnabled;
        private static int _armsLayer;
        private static int _armsShowLayer;
        private static Animator _animator;
        /// <summary>
        /// The controller the watched animator had before Begin swapped it, swapped back in Stop.
        /// </summary>
        private static RuntimeAnimatorController _controllerBefore;
        private static GrabbableObject _item;
        private static Camera _visorCamera;
        private static bool _visorWasEnabled;
        /// <summary>
        /// These bools are recorded before the controller swap and restored in Stop; names the old
        /// controller lacks are skipped.
        /// </summary>
        private static readonly string[] DrivenBools =
            { "Grab", "Walking", "Sprinting", "crouching" };
        private static readonly Dictionary<string, bool> DrivenBefore =
            new Dictionary<string, bool>();
        /// <summary>
        /// Name of the grab-animation bool currently set true, or null when none is.
        /// </summary>
        private static string _grabAnimation;
        private static Vector3 _lastPosition;
        /// <summary>
        /// Eased horizontal speed in units per second, from the body's movement between Drive
        /// calls.
        /// </summary>
        private static float _speed;
        /// <summary>
        /// Name hashes of the parameters on the animator's controller after the swap; SetBool
        /// ignores any name not in this set.
        /// </summary>
        private static readonly HashSet<int> ParameterIds = new HashSet<int>();
        /// <summary>
        /// Replay logs written this watch, capped at 200.
        /// </summary>
        private static int _replayLogged;
        /// <summary>
        /// Full path hash compared against item-layer states to detect the wind-up.
        /// </summary>
        private const int WindUpState = -821776553;
        private static bool _reeling;
        /// <summary>
        /// Unscaled time when the wind-up state was last seen on an item layer.
        /// </summary>
        private static float _windUpSeen;
        private static Canvas _nameCanvas;
        private static bool _nameCanvasWasEnabled;
        private static int _savedCullingMask;
        private static float _savedNearClip;
        private static float _savedFov;
        private static float _yaw;
        private static float _pitch;
        private static float _fov;
        /// <summary>
        /// Ref accessors to private player fields, resolved once in Begin; all three are null when
        /// the lookup failed.
        /// </summary>
        private static AccessTools.FieldRef<PlayerControllerB, float> _lookRef;
        private static AccessTools.FieldRef<PlayerControllerB, float> _yawRef;
        private static AccessTools.FieldRef<PlayerControllerB, Coroutine> _timedSpecialRef;
        private static bool _refsTried;
        /// <summary>
        /// Out-of-step logs this watch (capped at 40) and the time of the last one, for the
        /// once-a-second limit.
        /// </summary>
        private static int _heldLogged;
        private static float _heldLoggedAt;
        /// <summary>
        /// Pitch-hold state used by UpdatePitchHold: whether the hold is on, the held pitch, and
        /// the last received pitch while not held.
        /// </summary>
        private static bool _pitchHeld;
        private static float _pitchBeforeSwing;
        private static float _lastPitch;
        // On until the player turns it off, back on when they next come alive.
        private static bool _wanted = true;

        // The spectated player while the overrides are on.
        internal static PlayerControllerB Target => _target;

        // During a timed special animation of a watched (not owned) player, the special
        // interact flag is cleared and true is returned.
        internal static bool HideSwingFlag(PlayerControllerB player)
        {
            // Only the current, non-owned target is handled, and only when the private fields
            // could be read. The pitch hold is updated here as well, so it follows every call.
            if (_target != player || player.IsOwner || _lookRef == null) return false;
            UpdatePitchHold(player);
            if (!player.inSpecialInteractAnimation || !IsTimedSpecialAnimation(player))
                return false;
            // The flag is cleared on the player itself; restoring it is left to whoever called
            // this.
            player.inSpecialInteractAnimation = false;
            return true;
        }

        // While a timed special animation runs, the received pitch is held at the value
        // from before it; the first change of the received angle afterwards releases it.
        private static void UpdatePitchHold(PlayerControllerB player)
        {
            // The hold is written through the ref into the player's own field, so any other code
            // reading the received angle sees the held value too.
            bool timed = player.inSpecialInteractAnimation && IsTimedSpecialAnimation(player);
            float received = _lookRef.Invoke(player);
            // On entering a timed animation the last pitch seen outside it is kept. Example: the
            // received pitch was 12 before the swing, so 12 is held.
            if (timed && !_pitchHeld)
            {
                _pitchHeld = true;
                _pitchBeforeSwing = _lastPitch;
            }
            else if (!timed && _pitchHeld && received != 0f && received != _pitchBeforeSwing)
            {
                _pitchHeld = false;
            }
            if (_pitchHeld)
            {
                _lookRef.Invoke(player) = _pitchBeforeSwing;
                return;
            }
            _lastPitch = received;
        }

        /// <summary>
        /// The timed special animation is taken to be running while its coroutine field is
        /// non-null.
        /// </summary>
        private static bool IsTimedSpecialAnimation(PlayerControllerB player) =>
            _timedSpecialRef != null && _timedSpecialRef.Invoke(player) != null;

        // The received look angle is the pitch the watched player looks at.
        private static float PitchGoal(PlayerControllerB player) => _lookRef.Invoke(player);

        // Whether the game itself turns the watched player's camera this frame.
        private static bool TurnedByGame(PlayerControllerB player)
        {
            // Only a special animation that is not timed counts as turning the camera; timed ones
            // are handled by the pitch hold.
            if (player.inSpecialInteractAnimation && !IsTimedSpecialAnimation(player))
                return true;
            return player.jetpackControls || player.disablingJetpackControls
                || player.isClimbingLadder || player.inVehicleAnimation
                || player.disableSyncInAnimation;
        }

        // Puts the received pitch on the watched player's camera before the animation
        // runs, unless the game turns the camera itself.
        internal static void BeforeAnimation()
        {
            // Does nothing without a live, controlled target with a camera and a readable look
            // field.
            PlayerControllerB player = _target;
            if (player == null || !player.isPlayerControlled || player.isPlayerDead
                || _lookRef == null || player.gameplayCamera == null) return;
            UpdatePitchHold(player);
            if (!TurnedByGame(player))
            {
                Transform t = player.gameplayCamera.transform;
                Vector3 local = t.localEulerAngles;
                // The pitch is set directly, without easing; only the local X angle is replaced,
                // and yaw and roll stay as they were.
                t.localEulerAngles = new Vector3(PitchGoal(player), local.y, local.z);
            }
        }

        public static void Enable()
        {
            if (_runner != null) return;
            // The value is discarded; only the getter's own effect is wanted here.
            _ = SpectateInputs.Instance;
            // Hidden, not saved and kept across scene loads, so one runner lives until Disable.
            _runner = new GameObject("BiasedFeatures.Spectate") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<FirstPersonSpectateRunner>();
            BiasedFeatures.Logger.LogDebug("Spectate: runner created.");
        }

        public static void Disable()
        {
            // Destroying the runner alone would leave the overrides on the target, so Stop follows
            // it.
            if (_runner != null) UnityEngine.Object.Destroy(_runner);
            _runner = null;
            Stop();
        }

        internal static void Tick()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            // Without a local player, round or spectate camera, nothing can be watched and any
            // overrides are undone.
            if (local == null || round == null || round.spectateCamera == null)
            {
                Stop();
                return;
            }
            // While alive, the first person view is wanted again for the next death.
            if (!local.isPlayerDead)
            {
                // This runs on every call while alive, so a toggle made while dead lasts only
                // until the next life.
                _wanted = true;
            }
            // The key is ignored while typing or with the quick menu open.
            if (SpectateInputs.Instance.ToggleFirstPerson.triggered && !local.isTypingChat)
            {
                if (local.quickMenuManager == null || !local.quickMenuManager.isMenuOpen)
                {
                    _wanted = !_wanted;
                    BiasedFeatures.Logger.LogDebug($"Spectate: first person {(_wanted ? "on" : "off")}.");
                }
            }
            PlayerControllerB watched = local.spectatedPlayerScript;
            // All conditions must hold on every call; if any one fails, Stop undoes the overrides
            // right away.
            bool shouldWatch = _wanted
                && local.isPlayerDead
                && !round.overrideSpectateCamera
                && local.isInGameOverAnimation <= 0f
                && watched != null
                && !watched.isPlayerDead
                && watched.isPlayerControlled
                && watched.gameplayCamera != null;
            if (!shouldWatch)
            {
                Stop();
                return;
            }
            // Stop runs before Begin so the overrides on the old target are undone before any are
            // put on the new one.
            if (watched != _target)
            {
                Stop();
                Begin(round, watched);
            }
            // Removed first so the handler is never added twice.
            RenderPipelineManager.beginContextRendering -= PlaceItemBeforeRender;
            RenderPipelineManager.beginContextRendering += PlaceItemBeforeRender;
            // Order per call: hide the body, then show the arms and move the item, then place the
            // camera.
            Hide(watched);
            Arms(watched);
            Place(round.spectateCamera, watched);
        }

        private static void Begin(StartOfRound round, PlayerControllerB target)
        {
            Camera camera = round.spectateCamera;
            _target = target;
            // _lookRef is still null on the very first Begin, because the lookup further down runs
            // later, so _lastPitch starts at 0 then.
            _pitchHeld = false;
            _lastPitch = _lookRef != null ? _lookRef.Invoke(target) : 0f;
            // Zero makes the first Hide call sweep at once.
            _nextSweep = 0f;
            Transform eye = target.gameplayCamera.transform;
            _yaw = eye.eulerAngles.y;
            _pitch = eye.eulerAngles.x;
            // The eased field of view starts from the camera's current value, so the first frames
            // move toward 66 or 68 rather than jumping.
            _fov = camera.fieldOfView;
            _savedFov = camera.fieldOfView;
            _savedNearClip = camera.nearClipPlane;
            // The spectate camera takes the watched player's near clip.
            camera.nearClipPlane = target.gameplayCamera.nearClipPlane;
            _arms = target.thisPlayerModelArms;
            if (_arms != null)
            {
                _armsWasEnabled = _arms.enabled;
                _armsLayer = _arms.gameObject.layer;
                // Example: arms on layer 31 are shown on layer 3; arms on layer 8 stay on 8.
                _armsShowLayer = _armsLayer == InvisibleLayer ? FallbackArmsLayer : _armsLayer;
            }
            _savedCullingMask = camera.cullingMask;
            // Added, never subtracted.
            camera.cullingMask |= 1 << _armsShowLayer;
            _animator = target.playerBodyAnimator;
            _controllerBefore = _animator != null ? _animator.runtimeAnimatorController : null;
            // The values are recorded on the old controller, before the swap, so Stop can set them
            // back.
            DrivenBefore.Clear();
            if (_animator != null)
            {
                foreach (string name in DrivenBools)
                {
                    if (!HasParameter(_animator, name, AnimatorControllerParameterType.Bool))
                        continue;
                    DrivenBefore[name] = _animator.GetBool(name);
                }
            }
            // The controller is swapped only when the round has one and it differs from the
            // watched animator's own.
            if (_animator != null && round.localClientAnimatorController != null
                && _controllerBefore != round.localClientAnimatorController)
            {
                SwapController(_animator, round.localClientAnimatorController);
            }
            // The ids are read after the swap, so SetBool works against the controller now in use.
            ParameterIds.Clear();
            if (_animator != null)
            {
                foreach (AnimatorControllerParameter parameter in _animator.parameters)
                    ParameterIds.Add(parameter.nameHash);
            }
            _grabAnimation = null;
            _reeling = false;
            _lastPosition = target.transform.position;
            _speed = 0f;
            _replayLogged = 0;
            _heldLogged = 0;
            _visorCamera = target.visorCamera;
            if (_visorCamera != null)
                _visorWasEnabled = _visorCamera.enabled;
            _nameCanvas = target.usernameCanvas;
            if (_nameCanvas != null)
                _nameCanvasWasEnabled = _nameCanvas.enabled;
            // The lookup is tried at most once per process, whether it succeeds or fails.
            if (!_refsTried)
            {
                _refsTried = true;
                try
                {
                    _lookRef = AccessTools.FieldRefAccess<PlayerControllerB, float>("targetLookRot");
                    _yawRef = AccessTools.FieldRefAccess<PlayerControllerB, float>("targetYRot");
                    _timedSpecialRef = AccessTools.FieldRefAccess<PlayerControllerB, Coroutine>("timeSpecialAnimationCoroutine");
                }
                catch (Exception ex)
                {
                    _lookRef = null;
                    _yawRef = null;
                    _timedSpecialRef = null;
                    // With the refs null, Place and BeforeAnimation fall back to the eye's own
                    // rotation, and HideSwingFlag returns false.
                    BiasedFeatures.Logger.LogDebug($"Spectate: the received look direction could not be read ({ex.Message}), so the game's own easing is used.");
                }
            }
            Camera viewed = target.gameplayCamera;
            BiasedFeatures.Logger.LogDebug(
                $"Spectate: cameras (spectate / watched player's): fov {camera.fieldOfView:0.#} / {viewed.fieldOfView:0.#}, " +
                $"near {camera.nearClipPlane:0.###} / {viewed.nearClipPlane:0.###}, " +
                $"physical {camera.usePhysicalProperties} / {viewed.usePhysicalProperties}, " +
                $"lens shift {camera.lensShift} / {viewed.lensShift}, aspect {camera.aspect:0.##} / {viewed.aspect:0.##}, " +
                $"texture {(camera.targetTexture != null ? $"{camera.targetTexture.width}x{camera.targetTexture.height}" : "none")} / " +
                $"{(viewed.targetTexture != null ? $"{viewed.targetTexture.width}x{viewed.targetTexture.height}" : "none")}, " +
                $"mask {camera.cullingMask} / {viewed.cullingMask}; arms {target.thisPlayerModelArms?.transform.lossyScale}; " +
                $"local arms match camera {target.localArmsMatchCamera}.");
            BiasedFeatures.Logger.LogDebug(
                $"Spectate: watching '{target.playerUsername}' in first person " +
                $"(arms {(_arms != null ? $"layer {_armsLayer}, shown on {_armsShowLayer}" : "missing")}, " +
                $"controller '{(_controllerBefore != null ? _controllerBefore.name : "none")}' -> " +
                $"'{(_animator != null && _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "none")}', " +
                $"visor camera {(_visorCamera != null ? (_visorCamera.targetTexture != null
                    ? $"draws to {_visorCamera.targetTexture.name}" : "has no texture") : "missing")}).");
        }

        // Switches the animator's controller, carrying over the parameters the new
        // controller also has and the states it also has, at the same normalized time.
        private static void SwapController(Animator animator, RuntimeAnimatorController to)
        {
            // A snapshot taken before the swap, since the new controller resets the state and
            // parameters.
            Pose carried = new Pose();
            // One entry per layer: the current state's full path hash and its normalized time.
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                AnimatorStateInfo now = animator.GetCurrentAnimatorStateInfo(layer);
                carried.States.Add((now.fullPathHash, now.normalizedTime));
            }
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                // Only bool, float and int parameters are carried; triggers are not. All three are
                // stored as floats.
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        carried.Parameters.Add((p.name, p.type, animator.GetBool(p.name) ? 1f : 0f));
                        break;
                    case AnimatorControllerParameterType.Float:
                        carried.Parameters.Add((p.name, p.type, animator.GetFloat(p.name)));
                        break;
                    case AnimatorControllerParameterType.Int:
                        carried.Parameters.Add((p.name, p.type, animator.GetInteger(p.name)));
                        break;
                }
            }
            animator.runtimeAnimatorController = to;
            foreach ((string name, AnimatorControllerParameterType type, float value) in carried.Parameters)
            {
                // Parameters the new controller lacks are skipped, and so are those whose type
                // differs.
                if (!HasParameter(animator, name, type))
                    continue;
                switch (type)
                {
                    case AnimatorControllerParameterType.Bool:
                        // Bools were stored as 1 or 0, so anything above 0.5 reads as true.
                        animator.SetBool(name, value > 0.5f);
                        break;
                    case AnimatorControllerParameterType.Float:
                        animator.SetFloat(name, value);
                        break;
                    case AnimatorControllerParameterType.Int:
                        // Ints were stored as floats and are rounded back; very large values may
                        // lose precision in the float.
                        animator.SetInteger(name, Mathf.RoundToInt(value));
                        break;
                }
            }
            // Each carried state is played on the first layer of the new controller that has it,
            // which need not be the layer it came from.
            foreach ((int hash, float time) in carried.States)
            {
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    if (!animator.HasState(layer, hash))
                        continue;
                    animator.Play(hash, layer, time);
                    break;
                }
            }
            animator.Update(0f); // resolve it this frame
        }

        private static bool HasParameter(Animator animator, string name, AnimatorControllerParameterType type)
        {
            foreach (AnimatorControllerParameter p in animator.parameters)
                if (p.type == type && p.name == name)
                    return true;
            return false;
        }

        // The parts are switched to shadows only every frame; the sweep over the model
        // only re-runs a few times a second.
        private static void Hide(PlayerControllerB target)
        {
            // Uses unscaled time, so sweeps keep their pace even when the game's time scale
            // changes.
            if (Time.unscaledTime >= _nextSweep)
            {
                _nextSweep = Time.unscaledTime + SweepSeconds;
                Sweep(target);
            }
            // Runs backward so RemoveAt does not skip the next entry; destroyed renderers are
            // dropped.
            for (int i = Parts.Count - 1; i >= 0; i--)
            {
                Part part = Parts[i];
                if (part.Renderer == null)
                {
                    Parts.RemoveAt(i);
                }
                else if (part.Renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                {
                    part.Renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
            if (_nameCanvas != null && _nameCanvas.enabled)
                _nameCanvas.enabled = false; // overhead name, not a renderer
        }

        // Places the held item on its parent before rendering.
        private static void PlaceItemBeforeRender(ScriptableRenderContext context, List<Camera> cameras)
        {
            // Subscribed to beginContextRendering in Tick, so this runs before each render context
            // while watching.
            GrabbableObject item = _item;
            if (item == null || item.parentObject == null)
                return;
            Transform parent = item.parentObject;
            Transform origin = item.transform;
            // A jetpack's back part keeps where it was while the item is placed.
            Transform hold = item is JetpackItem jetpack ? jetpack.backPart : null;
            // The back part's world position and rotation are captured before the item moves and
            // set back after it, so the move leaves the part where it was.
            Vector3 heldAt = hold != null ? hold.position : default;
            Quaternion heldTurn = hold != null ? hold.rotation : default;
            // The item is posed at its parent, rotated by the item's rotation offset, and moved by
            // the position offset turned into the parent's frame.
            origin.rotation = parent.rotation;
            origin.Rotate(item.itemProperties.rotationOffset);
            origin.position = parent.position + parent.rotation * item.itemProperties.positionOffset;
            if (hold != null)
                hold.SetPositionAndRotation(heldAt, heldTurn);
        }

        private static void Arms(PlayerControllerB target)
        {
            if (_arms != null)
            {
                // Forced on every call, so the arms stay visible even if something turns them off.
                _arms.enabled = true;
                if (_arms.gameObject.layer != _armsShowLayer)
                    _arms.gameObject.layer = _armsShowLayer;
            }
            // Falls back to the slots when the server's held object is null.
            GrabbableObject held = target.currentlyHeldObjectServer ?? HeldFromSlots(target);
            HealHeldItem(target, held);
            if (held != _item)
            {
                // The old item is returned to the server holder before a new one is taken. A new
                // item is only adopted when it hangs from the server holder.
                ReleaseItem(target);
                if (held != null && held.parentObject == target.serverItemHolder)
                    _item = held;
            }
            // The held item moves from the server item holder to the local one.
            if (_item != null
                && target.localItemHolder != null
                && _item.parentObject == target.serverItemHolder)
                _item.parentObject = target.localItemHolder;
            Drive(target, held);
            if (_visorCamera != null && !_visorCamera.enabled)
                _visorCamera.enabled = true;
            // The visor follows its target point.
            if (target.localVisor != null && target.localVisorTargetPoint != null)
            {
                target.localVisor.position = target.localVisorTargetPoint.position;
                // At 60 frames a second the step is 53 × 0.0167 ≈ 0.89 of the gap. Any frame
                // longer than about 0.019 s gives a step above 1, which Lerp clamps, so the visor
                // snaps to the target.
                target.localVisor.rotation = Quaternion.Lerp(target.localVisor.rotation,
                    target.localVisorTargetPoint.rotation,
                    53f * Mathf.Clamp(Time.deltaTime, 0.0167f, 20f));
            }
        }

        // The first item in the slots that this player holds in hand.
        private static GrabbableObject HeldFromSlots(PlayerControllerB player)
        {
            GrabbableObject[] slots = player.ItemSlots;
            if (slots == null) return null;
            foreach (GrabbableObject o in slots)
            {
                // A pocketed item or one held by another player is skipped.
                if (o != null && o.isHeld && !o.isPocketed
                    && o.playerHeldBy == player)
                    return o;
            }
            return null;
        }

        // Turns the held item's meshes back on when they are off, and logs (at most once
        // a second, 40 times a watch) when the held-item state is out of step.
        private static void HealHeldItem(PlayerControllerB player, GrabbableObject held)
        {
            // This is true when the player says they hold something but none was found, or the
            // reverse.
            bool handsOutOfStep = player.isHoldingObject == (held == null);
            // Hidden meshes are turned back on before the checks below, so they are fixed even
            // when nothing is logged.
            bool renderOff = held != null
                && held.mainObjectRenderer != null && !held.mainObjectRenderer.enabled;
            if (renderOff)
                held.EnableItemMeshes(true);
            // No log when the hands agree, the meshes were on, and the item (if any) is unpocketed
            // on either item holder.
            if (!handsOutOfStep && !renderOff
                && (held == null
                    || (!held.isPocketed
                        && (held.parentObject == player.serverItemHolder
                            || held.parentObject == player.localItemHolder))))
                return;
            // The count is reset in Begin but the time is not, so a new watch may wait up to a
            // second for its first log.
            if (_heldLogged < 40 && Time.unscaledTime - _heldLoggedAt >= 1f)
            {
                _heldLogged++;
                _heldLoggedAt = Time.unscaledTime;
                BiasedFeatures.Logger.LogDebug($"Spectate: held item out of step: item '{(held != null ? held.itemProperties.itemName : "none")}', " +
                    $"isHoldingObject {player.isHoldingObject}, pocketed {held != null && held.isPocketed}, isHeld {held != null && held.isHeld}, " +
                    $"meshes were off {renderOff}, slot {player.currentItemSlot}, " +
                    $"parent '{(held != null && held.parentObject != null ? held.parentObject.name : "none")}'.");
            }
        }

        private static void Drive(PlayerControllerB target, GrabbableObject held)
        {
            if (_animator == null) return;
            // An empty grab-animation name counts as none.
            string grab = held != null ? held.itemProperties.grabAnim : null;
            if (string.IsNullOrEmpty(grab))
                grab = null;
            // When the item's grab animation changes, the old bool is cleared before the new one
            // is set; SetBool ignores a null name.
            if (grab != _grabAnimation)
            {
                SetBool(_grabAnimation, false);
                SetBool(grab, true);
                _grabAnimation = grab;
            }
            SetBool("Grab", held != null);
            SetBool("crouching", target.isCrouching);
            // The movement states are keyed on the eased horizontal speed of the body.
            Vector3 position = target.transform.position;
            // Only the horizontal distance counts, so falling or climbing alone does not drive the
            // walk states.
            float moved = new Vector2(position.x - _lastPosition.x, position.z - _lastPosition.z).magnitude;
            _lastPosition = position;
            // A zero frame time would divide by zero, so the speed is left unchanged then.
            if (Time.deltaTime > 0f)
                _speed = Mathf.Lerp(_speed, Mathf.Min(moved / Time.deltaTime, LookRate),
                    1f - Mathf.Exp(-12f * Time.deltaTime));
            // The ray starts 0.3 above the body and reaches 0.4 below it. Jetpack flight never
            // counts as grounded.
            bool grounded = !target.jetpackControls && !target.disablingJetpackControls &&
                Physics.Raycast(position + Vector3.up * 0.3f, Vector3.down, 0.7f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            SetBool("Walking", grounded && _speed > 0.6f);
            // Sprinting needs an eased speed above 6.5. Since the measured speed is capped at 30,
            // a sustained run reaches it within a few frames.
            SetBool("Sprinting", grounded && _speed > 6.5f);
            ReleaseWindUp(held != null);
        }

        // Clears the reeling flag once nothing is held, or once the wind-up state has not
        // been seen on an item layer for half a second.
        private static void ReleaseWindUp(bool holding)
        {
            // Nothing to do unless ReplayAnimation set the flag.
            if (_animator == null || !_reeling) return;
            if (!holding)
            {
                SetBool("reelingUp", false);
                _reeling = false;
                return;
            }
            for (int layer = 0; layer < _animator.layerCount; layer++)
            {
                if (IsItemLayer(_animator, layer) &&
                    _animator.GetCurrentAnimatorStateInfo(layer).fullPathHash == WindUpState)
                    _windUpSeen = Time.unscaledTime;
            }
            // Example: with the wind-up last seen at 10.0 s, the flag is still on at 10.5 s and
            // cleared from just past 10.5 s.
            if (Time.unscaledTime - _windUpSeen > 0.5f)
            {
                SetBool("reelingUp", false);
                _reeling = false;
            }
        }

        private static bool IsItemLayer(Animator animator, int layer) =>
            animator.GetLayerName(layer).StartsWith("HoldingItems");

        private static void SetBool(string name, bool value)
        {
            if (_animator == null || name == null) return;
            // Looked up by name hash, so names missing from the current controller are skipped
            // silently instead of being set.
            int hash = Animator.StringToHash(name);
            if (ParameterIds.Contains(hash))
                _animator.SetBool(hash, value);
        }

        // Plays a state the watched player's animator was told to play, on the first
        // layer that has it, unless it is already playing or being crossfaded to.
        internal static void ReplayAnimation(PlayerControllerB player, int state, float speed)
        {
            Animator animator = player.playerBodyAnimator;
            if (animator == null) return;
            // The speed is written only when it differs from the current one.
            if (animator.GetFloat("animationSpeed") != speed)
                animator.SetFloat("animationSpeed", speed);
            // State 0 means no state; only layer 0's current state is checked here, while the loop
            // below checks each layer.
            if (state == 0 || animator.GetCurrentAnimatorStateInfo(0).fullPathHash == state)
                return;
            for (int layer = 0; layer < animator.layerCount; layer++)
            {
                if (!animator.HasState(layer, state))
                    continue;
                // The reeling flag is updated through SetBool, which acts on the watched animator
                // from Begin.
                if (IsItemLayer(animator, layer))
                {
                    // The wind-up sets the reeling flag; any other item state clears it.
                    if (state == WindUpState)
                    {
                        SetBool("reelingUp", true);
                        _reeling = true;
                        _windUpSeen = Time.unscaledTime;
                    }
                    else if (_reeling)
                    {
                        SetBool("reelingUp", false);
                        _reeling = false;
                    }
                }
                // A state that is current, or that the layer is crossfading into, is left alone,
                // so a repeated request does not restart it.
                bool playing = animator.GetCurrentAnimatorStateInfo(layer).fullPathHash == state
                    || (animator.IsInTransition(layer)
                        && animator.GetNextAnimatorStateInfo(layer).fullPathHash == state);
                if (_replayLogged++ < 200)
                    BiasedFeatures.Logger.LogDebug($"Spectate: animation {state} on layer {layer} " +
                        $"{(playing ? "already playing, left alone" : "played")}.");
                if (!playing)
                    animator.CrossFadeInFixedTime(state, 0.1f);
                return;
            }
        }

        private static void ReleaseItem(PlayerControllerB target)
        {
            // The item is moved back only when it still hangs from the local holder, so a parent
            // set by the game in the meantime is kept.
            if (_item != null && target.localItemHolder != null
                && _item.parentObject == target.localItemHolder)
            {
                _item.parentObject = target.serverItemHolder;
            }
            _item = null;
        }

        // One pass over the player's model, a replacement model if there is one, and the
        // loose cosmetics worn by the player.
        private static void Sweep(PlayerControllerB target)
        {
            // The whole player hierarchy, including inactive children.
            target.GetComponentsInChildren(true, Found);
            Take(target);
            // The same renderer scan is repeated for a replacement model and for each loose
            // cosmetic.
            GameObject extra = ModdedBodyParts.ReplacementModelOf(target);
            if (extra != null)
            {
                extra.GetComponentsInChildren(true, Found);
                Take(target);
            }
            Loose.Clear();
            ModdedBodyParts.AddLooseCosmetics(target, Loose);
            foreach (GameObject part in Loose)
            {
                part.GetComponentsInChildren(true, Found);
                Take(target);
            }
        }

        private static void Take(PlayerControllerB target)
        {
            foreach (Renderer renderer in Found)
            {
                // Only mesh and skinned mesh renderers are hidden; other renderer types are left
                // as they are.
                if (renderer == null
                    || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                    continue;
                // The arms renderer stays visible. Known.Add returns false for a renderer already
                // taken, so each one is recorded only once per watch.
                if (renderer == target.thisPlayerModelArms || !Known.Add(renderer))
                    continue;
                if (target.localArmsTransform != null
                    && renderer.transform.IsChildOf(target.localArmsTransform))
                    continue;
                if (target.localVisor != null
                    && renderer.transform.IsChildOf(target.localVisor))
                    continue;
                // Anything under a grabbable object stays visible.
                if (renderer.GetComponentInParent<GrabbableObject>() != null)
                    continue; // carried, not worn
                Parts.Add(new Part { Renderer = renderer, Mode = renderer.shadowCastingMode });
            }
            Found.Clear();
        }

        private static void Place(Camera camera, PlayerControllerB target)
        {
            Transform eye = target.gameplayCamera.transform;
            bool gameTurns = TurnedByGame(target);
            Quaternion orientation;
            // Without the private look fields, or while the game turns the camera, the eye's
            // rotation is used as it is. Yaw and pitch still track it, so easing picks up from
            // there without a jump.
            if (_lookRef == null || _yawRef == null || gameTurns)
            {
                // The eye's own rotation, as the game aimed it.
                orientation = eye.rotation;
                _yaw = orientation.eulerAngles.y;
                _pitch = orientation.eulerAngles.x;
            }
            else
            {
                Transform holder = target.transform.parent; // may be none
                // The received yaw is relative to the player's parent when there is one, so it is
                // turned into world yaw through the parent's rotation.
                float goalYaw = holder != null
                    ? (holder.rotation * Quaternion.Euler(0f, _yawRef.Invoke(target), 0f)).eulerAngles.y
                    : _yawRef.Invoke(target);
                float eased = 1f - Mathf.Exp(-LookRate * Time.deltaTime);
                // LerpAngle takes the short way around, so easing from 350 toward 10 passes
                // through 0.
                _yaw = Mathf.LerpAngle(_yaw, goalYaw, eased);
                _pitch = Mathf.LerpAngle(_pitch, PitchGoal(target), eased);
                orientation = Quaternion.Euler(_pitch, _yaw, 0f);
            }
            Transform cameraPart = camera.transform;
            cameraPart.SetPositionAndRotation(eye.position, orientation);
            // Sprinting is read from the tag of layer 0's current state, not from the Sprinting
            // bool set in Drive.
            bool sprinting = target.playerBodyAnimator != null
                && target.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Sprinting");
            _fov = Mathf.Lerp(_fov, sprinting ? SprintFov : NormalFov, 1f - Mathf.Exp(-FovRate * Time.deltaTime));
            camera.fieldOfView = _fov;
        }

        private static void Stop()
        {
            // The overrides are switched off on the player they were put on.
            if (_target == null)
                return;
            foreach (Part part in Parts)
                if (part.Renderer != null) part.Renderer.shadowCastingMode = part.Mode;
            Parts.Clear();
            Known.Clear();
            ReleaseItem(_target);
            if (_animator != null)
            {
                // The flags are reset while the local controller is still in place, so the swap
                // back carries the restored values over.
                SetBool(_grabAnimation, false);
                foreach (KeyValuePair<string, bool> driven in DrivenBefore)
                    SetBool(driven.Key, driven.Value);
            }
            _grabAnimation = null;
            if (_animator != null && _reeling)
                SetBool("reelingUp", false);
            _reeling = false;
            // The controller is swapped back only when it was changed and the original is known.
            if (_animator != null && _controllerBefore != null && _animator.runtimeAnimatorController != _controllerBefore)
                SwapController(_animator, _controllerBefore);
            if (_arms != null)
            {
                _arms.enabled = _armsWasEnabled;
                // The arms get their recorded layer and enabled state back. The culling mask bit
                // is cleared further down by restoring the whole mask.
                _arms.gameObject.layer = _armsLayer;
            }
            if (_visorCamera != null)
                _visorCamera.enabled = _visorWasEnabled;
            if (_nameCanvas != null)
                _nameCanvas.enabled = _nameCanvasWasEnabled;
            StartOfRound round = StartOfRound.Instance;
            // If the round or its camera is gone, the near clip, field of view and culling mask are not put back.
            if (round != null && round.spectateCamera != null)
            {
                round.spectateCamera.nearClipPlane = _savedNearClip;
                round.spectateCamera.fieldOfView = _savedFov;
                round.spectateCamera.cullingMask = _savedCullingMask;
            }
            _arms = null;
            _animator = null;
            _controllerBefore = null;
            _visorCamera = null;
            _nameCanvas = null;
            _target = null;
            _pitchHeld = false;
            // Removing the handler here stops the item placement; removing it when it was not
            // subscribed does nothing.
            RenderPipelineManager.beginContextRendering -= PlaceItemBeforeRender;
            BiasedFeatures.Logger.LogDebug("Spectate: back to the game's own spectate view.");
        }

        /// <summary>
        /// A hidden renderer and the shadow mode it had before it was hidden.
        /// </summary>
        private sealed class Part
        {
            public Renderer Renderer;
            public ShadowCastingMode Mode;
        }

        /// <summary>
        /// A snapshot of an animator taken by SwapController: one state hash and normalized time
        /// per layer, and name, type and value of each carried parameter.
        /// </summary>
        private sealed class Pose
        {
            public readonly List<(int, float)> States = new List<(int, float)>();
            public readonly List<(string, AnimatorControllerParameterType, float)> Parameters =
                new List<(string, AnimatorControllerParameterType, float)>();
        }
    }
}

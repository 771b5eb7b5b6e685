/*
 * Provides BiasedScene, the shared base of these test classes, and the player-body tests built on
 * it. BiasedScene's constructor starts the game loop and creates a round, an active camera and a
 * network manager. Its helpers add objects, players, dead bodies, unit-cube models and humanoid
 * skins, and record every root object so Dispose can destroy it. Set changes a plugin config entry
 * and records an undo, which Dispose runs in reverse order before destroying the roots.
 * PlayerBodiesTests then covers skin hands, hiding held bodies, grab hitboxes on skin bodies and
 * first-person spectating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BiasedFeatures.Spectate;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests;

/// <summary>
/// 001_BiasedFeatures scenes for the player-body, lighting, optimization and scanner tests: a
/// round with players built from the game stand-ins, removed after each test with the settings it changed.
/// </summary>
public abstract class BiasedScene : IDisposable
{
    /// <summary>
    /// Only parentless objects are recorded here, because children are destroyed along with their
    /// root.
    /// </summary>
    private readonly List<GameObject> roots = new List<GameObject>();
    /// <summary>
    /// One undo per Set call, in call order. Each undo puts back the value the entry held just
    /// before that call.
    /// </summary>
    private readonly List<Action> restore = new List<Action>();
    protected readonly StartOfRound Round;
    protected readonly GameNetworkManager Network;

    protected BiasedScene()
    {
        Game.Start();
        Round = Add("StartOfRound").AddComponent<StartOfRound>();
        Round.inShipPhase = false;
        Round.activeCamera = Add("ActiveCamera").AddComponent<Camera>();
        Network = Add("GameNetworkManager").AddComponent<GameNetworkManager>();
    }

    public void Dispose()
    {
        // Reverse order matters when a key is set twice in one test. The first undo recorded holds
        // the value from before the test, so running it last leaves the entry as it started.
        foreach (var undo in Enumerable.Reverse(restore)) undo();
        foreach (var root in roots) UnityEngine.Object.DestroyImmediate(root);
        // Two frames run after cleanup, so the plugin sees the restored settings and the removed
        // objects before the next test builds its scene.
        Game.Frames(2);
    }

    protected void Set<T>(string section, string key, T value)
    {
        // The cast throws unless T matches the entry's declared type. For example, Darkness is
        // passed as a string and ShadowDistance as a float.
        var entry = (ConfigEntry<T>)Chainloader.PluginInfos["galvaNo.BiasedFeatures"].Instance.Config[section, key];
        var before = entry.Value;
        restore.Add(() => entry.Value = before);
        entry.Value = value;
    }

    protected GameObject Add(string name, Vector3 position = default, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent == null) roots.Add(go);
        else go.transform.SetParent(parent, false);
        // The position is set after parenting and is in world space, so a child lands at the given
        // point and not at an offset from its parent.
        go.transform.position = position;
        return go;
    }

    protected PlayerControllerB Player(string name, Vector3 position, bool local = false)
    {
        var player = Add(name, position).AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.isPlayerControlled = true;
        // The camera is a child named 'Eyes', 1.6 m above the player. The setup description later
        // reports it by that name.
        player.gameplayCamera = Add("Eyes", position + new Vector3(0f, 1.6f, 0f), player.transform).AddComponent<Camera>();
        // Append builds a new array on each call, so allPlayerScripts lists players in the order
        // they were created.
        Round.allPlayerScripts = Round.allPlayerScripts.Append(player).ToArray();
        // Only a local player is written to both the network manager and the round, which the
        // plugin's local-player checks read.
        if (local) Network.localPlayerController = Round.localPlayerController = player;
        return player;
    }

    /// <summary>A drawn unit cube.</summary>
    protected MeshRenderer Model(string name, Vector3 position, Transform parent = null)
    {
        var go = Add(name, position, parent);
        // Bits 0, 1 and 2 of i give a corner's x, y and z, and subtracting 0.5 centres the cube.
        // For example, i=5 (binary 101) gives (0.5, -0.5, 0.5). The mesh has no triangles, but
        // RecalculateBounds still yields a 1 m box from the vertices.
        var mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(i => new Vector3(i & 1, (i >> 1) & 1, i >> 2) - Vector3.one * 0.5f).ToArray() };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
        return renderer;
    }

    protected (DeadBodyInfo Body, GrabbableObject Grab) Kill(PlayerControllerB player)
    {
        player.isPlayerDead = true;
        player.isPlayerControlled = false;
        // The body is a new root at the player's position, and player.deadBody points to it.
        // grabBodyObject points to the grab child made below.
        var body = Add(player.name + " body", player.transform.position).AddComponent<DeadBodyInfo>();
        var grab = Add("Grab", player.transform.position, body.transform).AddComponent<GrabbableObject>();
        body.grabBodyObject = grab;
        player.deadBody = body;
        return (body, grab);
    }

    /// <summary>A humanoid skin model: an animator whose avatar maps the trunk bones, hips to head.</summary>
    protected GameObject Skin(Vector3 position)
    {
        var skin = Add("Skin", position);
        var animator = skin.AddComponent<Animator>();
        animator.avatar = new Avatar { isHuman = true };
        var parent = skin.transform;
        float height = 1f;
        // Each bone is a child of the one before. Hips start 1 m above the position and each bone
        // sits 0.2 m higher, so the head ends at 1.8 m. The avatar maps each bone to the object of
        // the same name.
        foreach (var bone in new[] { HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head })
        {
            parent = Add(bone.ToString(), position + Vector3.up * height, parent).transform;
            animator.avatar.humanBones[bone] = bone.ToString();
            height += 0.2f;
        }
        return skin;
    }
}

/// <summary>Player bodies, a skin's first-person hands, and first-person spectating.</summary>
public class PlayerBodiesTests : BiasedScene
{
    [Fact]
    public void SkinViewModelGivesWayToTheGameHandsAndComesBackWhenOff()
    {
        var local = Player("Local", Vector3.zero, local: true);
        var skin = local.gameObject.AddComponent<BodyReplacementBase>();
        var arms = Add("SkinArms");
        skin.SetModels(Add("SkinModel"), arms);
        // With the default settings the game's hands are used. The skin's arms stay unassigned and
        // are switched off.
        Game.Frames(2);
        Assert.Null(skin.replacementViewModel);
        Assert.Null(skin.viewState.ViewModel);
        Assert.False(arms.activeSelf);

        // Switching the vanilla hands off must hand the same arms object to both the skin and its
        // view state, and show it again.
        Set("Player Bodies", "UseVanillaFirstPersonHands", false);
        Game.Frames(2);
        Assert.Same(arms, skin.replacementViewModel);
        Assert.Same(arms, skin.viewState.ViewModel);
        Assert.True(arms.activeSelf);
    }

    [Fact]
    public void HeldDeadBodyIsHiddenFromItsCarrierAndShownWhenDropped()
    {
        var carrier = Player("Carrier", Vector3.zero, local: true);
        var (body, grab) = Kill(Player("Dead", Vector3.forward));
        var mesh = Model("Ragdoll", body.transform.position, body.transform);
        var blood = Add("Blood", body.transform.position, body.transform);
        body.bodyBloodDecals = new[] { blood };
        grab.isHeld = true;
        grab.playerHeldBy = carrier;
        // The carrier is the local player, so after two frames the ragdoll renderer and every
        // blood decal are hidden.
        Game.Frames(2);
        Assert.False(mesh.enabled);
        Assert.False(blood.activeSelf);

        grab.isHeld = false;
        // One frame after the drop is enough for both to be shown again.
        Game.Frames(1);
        Assert.True(mesh.enabled);
        Assert.True(blood.activeSelf);
    }

    [Fact]
    public void BodyHeldByAnotherPlayerOrWithTheSettingOffStaysShown()
    {
        Player("Local", Vector3.zero, local: true);
        var (body, grab) = Kill(Player("Dead", Vector3.forward));
        var mesh = Model("Ragdoll", body.transform.position, body.transform);
        grab.isHeld = true;
        // A body held by someone other than the local player stays visible.
        grab.playerHeldBy = Player("Other", Vector3.right);
        Game.Frames(2);
        Assert.True(mesh.enabled);

        // The local player now holds it, but the setting is off, so it must still be shown.
        grab.playerHeldBy = Network.localPlayerController;
        Set("Player Bodies", "HideDeadPlayerBodyWhenHeld", false);
        Game.Frames(2);
        Assert.True(mesh.enabled);
    }

    [Fact]
    public void SkinDeadBodyGetsAGrabHitboxAlongItsBonesUntilHeld()
    {
        Player("Local", Vector3.zero, local: true);
        var dead = Player("Dead", new Vector3(0f, 0f, 3f));
        dead.gameObject.AddComponent<BodyReplacementBase>().SetModels(Skin(dead.transform.position), null);
        var (_, grab) = Kill(dead);
        // The BoxCollider plays the body's ordinary grab collider, which the bone hitbox takes
        // over from.
        var box = grab.gameObject.AddComponent<BoxCollider>();
        Game.Frames(3);
        // At least six spheres are laid along the five skin bones, and the box is disabled while
        // they exist.
        Assert.True(grab.GetComponents<SphereCollider>().Length >= 6);
        Assert.False(box.enabled);

        grab.isHeld = true;
        Game.Frames(2);
        // Once the body is held, the spheres are removed and the box is enabled again.
        Assert.Empty(grab.GetComponents<SphereCollider>());
        Assert.True(box.enabled);
    }

    [Fact]
    public void SkinDeadBodyFarFromTheCameraKeepsItsOwnColliders()
    {
        Player("Local", Vector3.zero, local: true);
        // The active camera is moved 20 m from the body, and at that distance no hitbox is built.
        Round.activeCamera.transform.position = new Vector3(0f, 0f, -20f);
        var dead = Player("Dead", Vector3.zero);
        dead.gameObject.AddComponent<BodyReplacementBase>().SetModels(Skin(Vector3.zero), null);
        var (_, grab) = Kill(dead);
        var box = grab.gameObject.AddComponent<BoxCollider>();
        Game.Frames(3);
        Assert.Empty(grab.GetComponents<SphereCollider>());
        Assert.True(box.enabled);
    }

    /// <summary>
    /// Builds a dead local player spectating Watched, who holds a shovel in the server holder.
    /// Watched has disabled arms on layer 31, a suit model and an animator using the OtherClients
    /// controller.
    /// </summary>
    private (PlayerControllerB Local, PlayerControllerB Watched, SkinnedMeshRenderer Arms, MeshRenderer Suit, GrabbableObject Item) Spectating()
    {
        var local = Player("Local", Vector3.zero, local: true);
        var watched = Player("Watched", new Vector3(5f, 0f, 0f));
        Round.spectateCamera = Add("SpectateCamera").AddComponent<Camera>();
        // State 77 appears only in this controller's layer states. The replay test looks for that
        // hash after this controller has been swapped onto the watched player.
        Round.localClientAnimatorController = new RuntimeAnimatorController { name = "LocalClient", layerStates = new[] { new[] { 1, 77 } } };
        watched.playerBodyAnimator = watched.gameObject.AddComponent<Animator>();
        watched.playerBodyAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "OtherClients", layerStates = new[] { new[] { 1 } } };
        var arms = Add("Arms", watched.transform.position, watched.transform).AddComponent<SkinnedMeshRenderer>();
        // Layer 31 and a disabled renderer describe the arms as hidden, and first person must
        // switch them to layer 3 and enable them.
        arms.gameObject.layer = 31;
        arms.enabled = false;
        watched.thisPlayerModelArms = arms;
        var suit = Model("Suit", watched.transform.position, watched.transform);
        watched.serverItemHolder = Add("ServerHolder", watched.transform.position, watched.transform).transform;
        watched.localItemHolder = Add("LocalHolder", watched.gameplayCamera.transform.position, watched.gameplayCamera.transform).transform;
        var item = Add("Shovel").AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.isHeld = true;
        item.playerHeldBy = watched;
        item.parentObject = watched.serverItemHolder;
        watched.currentlyHeldObjectServer = item;
        watched.isHoldingObject = true;
        local.isPlayerDead = true;
        local.spectatedPlayerScript = watched;
        return (local, watched, arms, suit, item);
    }

    [Fact]
    public void DeadPlayerWatchesFromTheSpectatedEyesWithArmsAndHeldItemAndTheKeyTogglesIt()
    {
        var (local, watched, arms, suit, item) = Spectating();
        Round.spectateCamera.fieldOfView = 80f;
        Game.Frames(2);
        // First person puts the spectate camera at the watched player's eyes and narrows its field
        // of view. It also shows the arms on layer 3, leaves the suit casting shadows only, moves
        // the item to the local holder and swaps in the local client controller.
        Assert.True(Round.spectateCamera.transform.position == watched.gameplayCamera.transform.position);
        Assert.True(Round.spectateCamera.fieldOfView < 80f);
        Assert.True(arms.enabled);
        Assert.Equal(3, arms.gameObject.layer);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, suit.shadowCastingMode);
        Assert.Same(watched.localItemHolder, item.parentObject);
        Assert.True(item.transform.position == watched.localItemHolder.position);
        Assert.Same(Round.localClientAnimatorController, watched.playerBodyAnimator.runtimeAnimatorController);

        // The toggle key undoes every one of those changes, including the 80 degree field of view.
        SpectateInputs.Instance.ToggleFirstPerson.Press();
        Game.Frames(2);
        SpectateInputs.Instance.ToggleFirstPerson.Release();
        Assert.Equal(ShadowCastingMode.On, suit.shadowCastingMode);
        Assert.Equal(31, arms.gameObject.layer);
        Assert.Same(watched.serverItemHolder, item.parentObject);
        Assert.Equal("OtherClients", watched.playerBodyAnimator.runtimeAnimatorController.name);
        Assert.Equal(80f, Round.spectateCamera.fieldOfView);

        // Off only until the local player is alive again.
        local.isPlayerDead = false;
        // One frame alive clears the toggle, so after dying again first person returns.
        Game.Frames(1);
        local.isPlayerDead = true;
        Game.Frames(2);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, suit.shadowCastingMode);
    }

    [Fact]
    public void SpectatedPlayersReceivedAnimationIsReplayed()
    {
        var (_, watched, _, _, _) = Spectating();
        Game.Frames(2);
        // With the stage set to Execute, the client RPC runs its body directly in the test.
        watched.__rpc_exec_stage = __RpcExecStage.Execute;
        watched.UpdatePlayerAnimationClientRpc(77, 1f);
        // Hash 77 exists only in the local client controller, so reaching it shows the received
        // animation was replayed after the swap.
        Assert.Equal(77, watched.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash);
    }

    [Fact]
    public void BodyHeldByTheSpectatedPlayerIsHiddenFromTheSpectator()
    {
        var (_, watched, _, _, _) = Spectating();
        var (body, grab) = Kill(Player("Dead", Vector3.back));
        var mesh = Model("Ragdoll", body.transform.position, body.transform);
        grab.isHeld = true;
        grab.playerHeldBy = watched;
        // The spectated player carries the body, so the spectator sees it hidden just as a carrier
        // would.
        Game.Frames(2);
        Assert.False(mesh.enabled);
    }
}

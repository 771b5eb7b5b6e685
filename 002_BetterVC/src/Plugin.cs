/*
 * Loads the mod under BepInEx: it binds the user settings that the other parts read, applies the
 * Harmony patches and the optional compatibility patch, then starts the hidden Runner object. Each
 * frame, both this component and the Runner call into Driver. Driver lets each part run once per
 * frame and calls PerFrame, which runs each subsystem in its own try block, in a fixed order.
 * Failures go through ReportFailure, which counts them by part name and logs only the first five
 * of each.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterVC.Compatibility;
using HarmonyLib;
using UnityEngine;

namespace BetterVC;

// DefaultExecutionOrder(32000): Unity sorts the late-update callbacks by this
// value, so our LateUpdate runs after everybody else's.
[BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
[BepInDependency("ZetaArcade.LCAlwaysHearActiveWalkieFork", BepInDependency.DependencyFlags.HardDependency)]
[DefaultExecutionOrder(32000)]
public class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Hides BaseUnityPlugin's instance Logger with a static one, so the static classes can log. It
	/// stays null until Awake sets it, so any logging before Awake fails.
	/// </summary>
	internal static new ManualLogSource Logger { get; private set; } = null!;

	/// <summary>
	/// These entries are null until Awake binds them, so reading one before Awake fails; afterwards
	/// the rest of the mod reads their Value directly each time.
	/// </summary>
	internal static ConfigEntry<float> MinimumDistance = null!;
	internal static ConfigEntry<float> WalkieVolume = null!;
	internal static ConfigEntry<float> RadioEffectStrength = null!;
	internal static ConfigEntry<float> SpeakerVolume = null!;
	internal static ConfigEntry<float> SpeakerEffectStrength = null!;
	internal static ConfigEntry<float> NearbySoundsVolume = null!;
	internal static ConfigEntry<float> SpectatorVolume = null!;
	internal static ConfigEntry<OutOfFocusAudio> OutOfFocusAudioBehavior = null!;
	internal static ConfigEntry<HudVisibilityMode> HudVisibility = null!;
	internal static ConfigEntry<float> HudScale = null!;

	private void Awake()
	{
		Logger = base.Logger;

		// The AcceptableValueRange keeps this setting within 2 to 200 metres, including values
		// typed into the config file by hand.
		MinimumDistance = Config.Bind("Routing", "MinimumDistance", 20f,
			new ConfigDescription(
				"Between you and a player who is transmitting on a walkie, while you are listening on one " +
				"(you carry a powered-on walkie, or the game or another mod says you are listening): " +
				"closer than this (meters) you hear them in person, with the game's normal 3D stereo, and the " +
				"walkie is silent. Farther than this you hear them only through the walkie, centered. " +
				"Players who are not transmitting on a walkie are always heard in person.",
				new AcceptableValueRange<float>(2f, 200f)));

		WalkieVolume = Config.Bind("Walkie Audio", "WalkieVolume", 0.5f,
			new ConfigDescription("Volume of the walkie voice. 1 = normal voice volume.", new AcceptableValueRange<float>(0f, 1f)));

		RadioEffectStrength = Config.Bind("Walkie Audio", "RadioEffectStrength", 0.65f,
			new ConfigDescription(
				"How radio-like a walkie voice sounds. 0 = crisp, like in person. 1 = the game's full walkie sound.",
				new AcceptableValueRange<float>(0f, 1f)));

		SpeakerVolume = Config.Bind("Walkie Audio", "SpeakerVolume", 0.25f,
			new ConfigDescription(
				"Volume of a walkie voice while you carry NO powered-on walkie yourself (you only hear it from a walkie " +
				"lying on the ground or held by someone else). Always applied in that case, so a far player never sounds " +
				"like they stand next to you. 1 = normal voice volume.",
				new AcceptableValueRange<float>(0f, 1f)));

		SpeakerEffectStrength = Config.Bind("Walkie Audio", "SpeakerEffectStrength", 1f,
			new ConfigDescription(
				"How radio-like a voice sounds while you carry no powered-on walkie of your own (small tinny speaker). " +
				"0 = crisp, 1 = the game's full walkie sound. Never weaker than RadioEffectStrength.",
				new AcceptableValueRange<float>(0f, 1f)));

		NearbySoundsVolume = Config.Bind("Walkie Audio", "NearbySoundsVolume", 0.5f,
			new ConfigDescription(
				"Volume of the sounds around a player who is talking on a walkie (a noisy item in their pocket, " +
				"footsteps, creatures), as they come through the walkie to you. They only come through while that " +
				"player is talking, centered like the walkie voices, and they follow how you hear that player: " +
				"none from a player you muted, quieter when you turn their voice down, none when they are close enough " +
				"to hear in person. 1 = the base game's loudness, 0 = off.",
				new AcceptableValueRange<float>(0f, 1f)));

		SpectatorVolume = Config.Bind("Spectating", "SpectatorVolume", 0.3f,
			new ConfigDescription(
				"Client-side. While you are dead and spectating, the game's audio and the living players' voices " +
				"are multiplied by this (1 = unchanged, 0.25 = a quarter as loud, 0 = muted). The voice chat of " +
				"the other dead players is never changed.",
				new AcceptableValueRange<float>(0f, 1f)));

		OutOfFocusAudioBehavior = Config.Bind("Window Focus", "OutOfFocusAudioBehavior", OutOfFocusAudio.MuteAllButSpectators,
			"Client-side. What the game's audio does while its window is not in front (alt-tabbed or minimized). " +
			"MuteAll: everything is muted. MuteAllButPlayers: the game's sounds are muted, the voices of the " +
			"players are not. MuteAllButSpectators: like MuteAllButPlayers, but only the voices of the other " +
			"spectators stay, and only while you are a spectator yourself (a living player cannot hear the " +
			"dead, so for them everything is muted). Off: nothing changes.");

		HudVisibility = Config.Bind("HUD", "Visibility", HudVisibilityMode.Always,
			"When the list of talking players is shown.");
		HudScale = Config.Bind("HUD", "HudScale", 1f,
			"Size of the list of talking players. 1 = default.");

		// PatchAll applies every Harmony patch class in this assembly. It runs first, so these
		// patches are in place even if the compatibility patch below fails.
		var harmony = new Harmony(PluginInfo.GUID);
		harmony.PatchAll();

		// The compatibility patch is wrapped on its own, so a failure there only logs a warning.
		// Without this try, the exception would end Awake before Runner.Create and the final log
		// line.
		try
		{
			AlwaysHearActiveWalkies.Patch(harmony);
		}
		catch (Exception e)
		{
			Logger.LogWarning($"[compat] could not patch the always-hear mod: {e.Message}");
		}

		// Creates the hidden object that also drives the mod. If one already exists, Create
		// returns without making a second.
		Runner.Create();

		Logger.LogInfo($"{PluginInfo.GUID} v{PluginInfo.VERSION} has loaded!");
	}

	// Also driven by a tiny Unity object of our own (see Runner), so the mod
	// keeps running if this BepInEx component stops receiving callbacks.
	private void Update() => Driver.Tick();
	/// <summary>
	/// Both this component and Runner call Late and Draw every frame. The frame-count checks in
	/// Driver turn whichever call comes second into a no-op, so no part runs twice.
	/// </summary>
	private void LateUpdate() => Driver.Late();
	private void OnGUI() => Driver.Draw();

	/// <summary>
	/// Writes at Info level, so these messages always appear in the log, with no separate debug
	/// setting.
	/// </summary>
	internal static void Debug(string message) => Logger.LogInfo(message);

	/// <summary>
	/// Holds one counter per distinct part name and is never cleared. Once a part has logged five
	/// failures, it stays silent for the rest of the session.
	/// </summary>
	private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();

	// Everything that runs once per frame. Each part is isolated so one failure
	// cannot stop the others; the first few failures of a part are logged.
	internal static void PerFrame(float dt)
	{
		// Runner.OnDestroy sets Lost. This check can still run from Plugin's own Update while the
		// Runner is gone, which is what brings the Runner back.
		if (Runner.Lost)
		{
			Runner.Lost = false;
			Runner.Create();
		}

		Mirage.DetectOnce();

		// Each part has its own try block, so an exception in one still lets the ones after it run
		// in the same frame. The order of these calls is the order the subsystems run every frame.
		try { Routing.ResetIfNewLobby(); } catch (Exception e) { ReportFailure("Lobby change check", e); }
		try { NearbySounds.Tick(); } catch (Exception e) { ReportFailure("Nearby sounds", e); }
		try { MoreScreams.Tick(); } catch (Exception e) { ReportFailure("MoreScreams death tone", e); }
		try { Routing.Tick(dt); } catch (Exception e) { ReportFailure("Voice routing", e); }
		try { VoiceHealth.Tick(dt); } catch (Exception e) { ReportFailure("Voice health", e); }
		try { WalkieSync.Tick(dt); } catch (Exception e) { ReportFailure("Walkie power sync", e); }
		try { WalkieIcon.Tick(); } catch (Exception e) { ReportFailure("Walkie icon", e); }
		try { VoiceHud.Sample(dt); } catch (Exception e) { ReportFailure("Voice list", e); }
	}

	internal static void ReportFailure(string part, Exception e)
	{
		// For a new part, TryGetValue leaves count at 0, so the first failure is stored as 1 and
		// logged as "(1)". The fifth is logged as "(5)"; from the sixth on, failures are still
		// counted but not logged.
		FailureCounts.TryGetValue(part, out int count);
		FailureCounts[part] = count + 1;
		if (count < 5)
			Logger.LogError($"{part} failed ({count + 1}): {e}");
	}
}

using System;
using GameNetcodeStuff;
using UnityEngine;

namespace BetterVC;

/// One place that keeps the mod alive: the per-frame part runs from Update;
/// the routing and the spectator volume run in LateUpdate; the screen text
/// runs in OnGUI. Each part runs at most once per frame, whichever object
/// calls it first.
internal static class Driver
{
	/// <summary>
	/// -1 so the very first frame is never skipped.
	/// </summary>
	private static int lastUpdateFrame = -1;
	private static int lastLateFrame = -1;
	private static int lastRepaintFrame = -1;
	private static bool guiFailed;

	internal static void Late()
	{
		int frame = Time.frameCount;
		// Both Plugin and Runner call this every frame. The frame guard keeps the second call from
		// routing twice.
		if (frame == lastLateFrame) return;
		lastLateFrame = frame;

		try { Routing.Apply(); }
		catch (Exception e) { Plugin.ReportFailure("Applying voice routing (late)", e); }

		// Runs after the routing above.
		try { Spectator.Apply(Time.unscaledDeltaTime); }
		catch (Exception e)
		{
			Plugin.ReportFailure("Spectator volume", e);
			// Called after a failure, on top of the report.
			Spectator.Abort();
		}
	}

	internal static void Tick()
	{
		int frame = Time.frameCount;
		if (frame == lastUpdateFrame) return;
		lastUpdateFrame = frame;

		Plugin.PerFrame(Time.unscaledDeltaTime);
	}

	internal static void Draw()
	{
		var current = Event.current;
		// OnGUI runs for several events per frame. Only Repaint draws, and only once per frame.
		if (current == null || current.type != EventType.Repaint)
			return;

		int frame = Time.frameCount;
		if (frame == lastRepaintFrame)
			return;
		lastRepaintFrame = frame;

		// Once the HUD has thrown, it stays off. guiFailed is never cleared.
		if (guiFailed)
			return;

		try { VoiceHud.Draw(); }
		catch (Exception e)
		{
			guiFailed = true;
			Plugin.Logger.LogError($"HUD drawing failed, disabling it: {e}");
		}
	}
}

/// A MonoBehaviour that exists only to drive the mod. Its own object is hidden
/// and kept across scene loads, so the mod keeps running even if the plugin's
/// own component stops receiving Update and OnGUI.
[DefaultExecutionOrder(32000)]
internal sealed class Runner : MonoBehaviour
{
	private static Runner? instance;
	private static bool quitting;
	/// The Runner object was destroyed (by a scene change or something else):
	/// recreate it on the next mod tick.
	internal static bool Lost;

	internal static void Create()
	{
		if (instance != null) return;

		if (!quitting)
			Application.quitting += () => quitting = true;

		var host = new GameObject("BetterVC.Runner");
		// Hidden and not saved with a scene, together with DontDestroyOnLoad below.
		host.hideFlags = HideFlags.HideAndDontSave;
		DontDestroyOnLoad(host);
		instance = host.AddComponent<Runner>();

		// A second component runs before the game's own Update (see EarlyRunner).
		host.AddComponent<EarlyRunner>();
	}

	private void Update() => Driver.Tick();
	private void LateUpdate() => Driver.Late();
	private void OnGUI() => Driver.Draw();

	private void OnDestroy()
	{
		instance = null;
		// Being destroyed while the game quits is expected, so the Runner is not marked Lost.
		if (quitting) return;

		Plugin.Logger.LogWarning("[driver] the Runner object was destroyed by something (it will be recreated)");
		Lost = true;
	}
}

/// Runs Spectator.Restore before the game's own Update.
[DefaultExecutionOrder(-32000)]
internal sealed class EarlyRunner : MonoBehaviour
{
	private void Update()
	{
		try
		{
			Spectator.Restore();
		}
		catch (Exception e)
		{
			Plugin.ReportFailure("Spectator volume (restore)", e);
			Spectator.Abort();
		}
	}
}

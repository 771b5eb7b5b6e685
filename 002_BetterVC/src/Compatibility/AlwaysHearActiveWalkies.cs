using System;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BetterVC.Compatibility;

/// The always-hear mod lets a player hear a powered walkie nearby without holding one, and tells
/// the game they are listening. This mod routes those voices itself (see Routing), so the mod's
/// own voice pass is skipped; its audible distance says how far a walkie is heard.
internal static class AlwaysHearActiveWalkies
{
	private const string Guid = "ZetaArcade.LCAlwaysHearActiveWalkieFork";

	/// <summary>
	/// How far (meters) a powered walkie is heard, from the mod's own setting. 0 when the mod is
	/// not loaded, so no walkie counts as near.
	/// </summary>
	internal static float AudibleDistance =>
		Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null &&
		info.Instance.Config.TryGetEntry<float>("General", "AudibleDistance", out var entry) ? entry.Value : 0f;

	/// Skips the mod's voice pass, which would play every transmitting player flat and at full
	/// volume over this mod's routing. Throws when the pass is not there.
	internal static void Patch(Harmony harmony)
	{
		var pass = AccessTools.Method("LCAlwaysHearActiveWalkie.AlwaysHearWalkiePlugin:UpdateVoices");
		if (pass == null)
			throw new MissingMethodException("the always-hear mod's voice pass (UpdateVoices) was not found");
		harmony.Patch(pass, prefix: new HarmonyMethod(typeof(AlwaysHearActiveWalkies), nameof(SkipVoicePass)));
	}

	private static bool SkipVoicePass() => false;
}

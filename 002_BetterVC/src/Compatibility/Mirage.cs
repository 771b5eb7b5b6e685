using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC.Compatibility;

/// Mirage plays players' voices through the enemies that mimic them, on sources of its own. This
/// finds those voices, so they count as their players' voices. Absent when Mirage is not loaded:
/// then nothing is found.
internal static class Mirage
{
	private const string Guid = "qwbarch.Mirage";

	/// <summary>
	/// The scene is searched for Mirage's voices at most this often.
	/// </summary>
	private const float ScanInterval = 0.5f;

	/// One voice Mirage plays: whose voice it is, and the source it plays on.
	internal sealed class Mimic
	{
		public PlayerControllerB Player;
		public AudioSource Source;
	}

	internal static bool Present { get; private set; }

	private static bool detected;
	private static Type voiceType;
	private static FieldInfo playerField;
	private static FieldInfo sourceField;
	private static readonly List<Mimic> Found = new();
	/// <summary>
	/// MaxValue, so the first Collect scans at once.
	/// </summary>
	private static float scanTimer = float.MaxValue;

	/// Looks once whether Mirage is loaded and its voices can be read.
	internal static void DetectOnce()
	{
		if (detected) return;
		detected = true;
		if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;

		voiceType = AccessTools.TypeByName("Mirage.Unity.MimicVoice");
		playerField = voiceType != null ? AccessTools.Field(voiceType, "mimicPlayer") : null;
		sourceField = voiceType != null ? AccessTools.Field(voiceType, "audioSource") : null;
		Present = playerField != null && sourceField != null;
		if (Present)
			Plugin.Logger.LogInfo("[compat] Mirage found: the voices it plays count as their players' voices");
		else
			Plugin.Logger.LogWarning("[compat] Mirage is loaded, but its voices could not be read; they count as other sounds");
	}

	/// Clears the list and fills it with the voices Mirage plays now.
	internal static void Collect(List<Mimic> into, float dt)
	{
		into.Clear();
		if (!Present) return;

		scanTimer += dt;
		if (scanTimer >= ScanInterval)
		{
			scanTimer = 0f;
			Scan();
		}
		foreach (Mimic mimic in Found)
			if (mimic.Player != null && mimic.Source != null) into.Add(mimic);
	}

	private static void Scan()
	{
		Found.Clear();
		foreach (UnityEngine.Object voice in UnityEngine.Object.FindObjectsOfType(voiceType))
		{
			var player = playerField.GetValue(voice) as PlayerControllerB;
			var source = sourceField.GetValue(voice) as AudioSource;
			if (player != null && source != null) Found.Add(new Mimic { Player = player, Source = source });
		}
	}

	/// Forgets the voices found, so the next Collect scans the new lobby's scene.
	internal static void Reset()
	{
		Found.Clear();
		scanTimer = float.MaxValue;
	}
}

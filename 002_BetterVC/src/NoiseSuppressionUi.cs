/*
 * Draws an immediate-mode settings screen where each remote player's suppression amount is set,
 * one player can be chosen for the preview, and the preview volume is changed. Open records every
 * listed player's amount by name, turns off the game's current EventSystem, and saves the cursor
 * state. Slider changes are applied at once through PlayerSettings.SetNoise. Close then keeps
 * those changes, or writes the recorded amounts back, before it ends monitoring, restores input
 * and the cursor, and asks for an immediate sync. Update and OnGui do nothing unless the screen is
 * open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterVC;

internal static class NoiseSuppressionUi
{
    private static bool open;
    private static readonly List<PlayerSettings.Row> Rows = new();
    /// <summary>
    /// Holds the amounts as they were when the screen opened. Close(keep: false) writes them back
    /// by name.
    /// </summary>
    private static readonly Dictionary<string, float> OriginalByName = new();
    private static Vector2 scroll;
    private static CursorLockMode savedLock;
    private static bool savedVisible;
    private static UnityEngine.EventSystems.EventSystem suspendedEvents;

    internal static void OnToggled()
    {
        bool wanted = Plugin.NoiseSuppressionInterface.Value;
        // Acts only when the option and the open state disagree, so repeated notifications with
        // the same value do nothing.
        if (wanted && !open)
        {
            Open();
        }
        else if (!wanted && open)
        {
            // Turning the option off from outside the screen keeps the edits, just as Apply does.
            Close(keep: true);
        }
    }

    internal static void CloseIfOpen()
    {
        if (open)
        {
            Close(keep: true);
        }
    }

    private static void Open()
    {
        open = true;
        scroll = Vector2.zero;
        OriginalByName.Clear();
        PlayerSettings.CollectRows(Rows);
        foreach (PlayerSettings.Row row in Rows)
        {
            OriginalByName[row.Name] = row.Noise;
        }

        savedLock = Cursor.lockState;
        savedVisible = Cursor.visible;
        try
        {
            // Disabling the event system stops clicks on the panel from also reaching the game's
            // menus underneath. If that fails, the screen still opens.
            suspendedEvents = UnityEngine.EventSystems.EventSystem.current;
            if (suspendedEvents != null)
            {
                suspendedEvents.enabled = false;
            }
        }
        catch (Exception ex)
        {
            suspendedEvents = null;
            Plugin.Debug("[denoise-ui] could not pause the game's menu input: " + ex.Message);
        }

        Plugin.Logger.LogInfo("[denoise-ui] opened");
    }

    private static void Close(bool keep)
    {
        open = false;
        if (!keep)
        {
            // Rows are collected again here. Players who have left are skipped, and players who
            // joined after opening have no recorded amount, so they keep their current one.
            PlayerSettings.CollectRows(Rows);
            foreach (PlayerSettings.Row row in Rows)
            {
                if (OriginalByName.TryGetValue(row.Name, out float original))
                {
                    PlayerSettings.SetNoise(row.Name, original);
                }
            }
        }

        // Monitoring always ends when the screen closes, which also removes the preview mixer and
        // empties its queue.
        PlayerSettings.SetMonitor(null, raw: false);
        try
        {
            if (suspendedEvents != null)
            {
                suspendedEvents.enabled = true;
            }
        }
        catch (Exception)
        {
        }
        suspendedEvents = null;

        Cursor.lockState = savedLock;
        Cursor.visible = savedVisible;

        // open is already false at this point, so if clearing the option leads back into
        // OnToggled, that call does nothing.
        if (Plugin.NoiseSuppressionInterface.Value)
        {
            Plugin.IgnoreOwnSave();
            Plugin.NoiseSuppressionInterface.Value = false;
        }

        PlayerSettings.RequestSync();
        Plugin.Logger.LogInfo($"[denoise-ui] closed ({(keep ? "applied" : "changes discarded")})");
    }

    internal static void Update()
    {
        if (!open)
        {
            return;
        }

        // Applied every frame, so anything that locks or hides the cursor while the screen is open
        // is overridden.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    internal static void OnGui()
    {
        if (!open)
        {
            return;
        }

        EnsureStyles();

        // The layout is sized for a 1080-pixel-high screen and then scaled. At 1280x720 the scale
        // is about 0.667, so width and height come out as 1920 by 1080 in layout units. The scale
        // never goes below 0.5.
        float scale = Mathf.Max(0.5f, Screen.height / 1080f);
        Matrix4x4 previousMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
            float width = Screen.width / scale;
            float height = Screen.height / scale;

            Color previousColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(0f, 0f, width, height), Texture2D.whiteTexture);

            const float panelWidth = 680f;
            const float panelHeight = 760f;
            Rect panel = new Rect((width - panelWidth) / 2f, (height - panelHeight) / 2f, panelWidth, panelHeight);
            GUI.color = new Color(0.08f, 0.08f, 0.1f, 0.97f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = previousColor;

            GUILayout.BeginArea(new Rect(panel.x + 20f, panel.y + 16f, panel.width - 40f, panel.height - 32f));
            Content();
            GUILayout.EndArea();
        }
        finally
        {
            // Restored in finally, so an exception during layout cannot leave later IMGUI drawing
            // scaled.
            GUI.matrix = previousMatrix;
        }
    }

    private static void Content()
    {
        GUILayout.Label("Noise suppression", title);
        GUILayout.Label(
            "Cleans up other players' voices on your end. Drag a slider to set how strongly. Use Listen to hear a player from anywhere, centered and at full volume, while you tune it.",
            note);
        GUILayout.Space(8f);

        bool raw = GUILayout.Toggle(PlayerSettings.MonitorRaw, " While listening, play the voice raw (no suppression)", button);
        if (raw != PlayerSettings.MonitorRaw)
        {
            PlayerSettings.SetMonitor(PlayerSettings.MonitorId, raw);
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Preview volume", name, GUILayout.Width(220f));
        GUILayout.BeginVertical(GUILayout.Width(250f));
        GUILayout.Space(10f);
        MonitorMixer.Gain = GUILayout.HorizontalSlider(MonitorMixer.Gain, 0.5f, 10f, GUILayout.Width(240f));
        GUILayout.EndVertical();
        GUILayout.Label($"x{MonitorMixer.Gain:F1}", name, GUILayout.Width(60f));
        GUILayout.EndHorizontal();
        GUILayout.Space(8f);

        // Rows are refreshed only on the Layout event. This keeps the controls identical between
        // the Layout pass and the input and repaint passes of the same frame, which IMGUI
        // requires.
        if (Event.current.type == EventType.Layout)
        {
            PlayerSettings.CollectRows(Rows);
        }

        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(520f));
        if (Rows.Count == 0)
        {
            GUILayout.Label("No other players are in the lobby.", note);
        }

        foreach (PlayerSettings.Row row in Rows)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(row.Name, name, GUILayout.Width(220f));
            GUILayout.BeginVertical(GUILayout.Width(250f));
            GUILayout.Space(10f);
            float amount = GUILayout.HorizontalSlider(row.Noise, 0f, 1f, GUILayout.Width(240f));
            GUILayout.EndVertical();
            // Rounded to hundredths, so 0.4237 becomes 0.42. SetNoise is then called only on a
            // real change, rather than requesting a sync on every GUI event.
            amount = Mathf.Round(amount * 100f) / 100f;
            if (!Mathf.Approximately(amount, row.Noise))
            {
                PlayerSettings.SetNoise(row.Name, amount);
            }
            GUILayout.Label($"{Mathf.RoundToInt(row.Noise * 100f)}%", name, GUILayout.Width(60f));

            // Only one row can show Listening at a time. Turning on another row moves the preview
            // to that player, and turning it off passes null.
            bool monitoring = PlayerSettings.MonitorId == row.Id;
            bool listen = GUILayout.Toggle(monitoring, monitoring ? "Listening" : "Listen", button, GUILayout.Width(100f));
            if (listen != monitoring)
            {
                PlayerSettings.SetMonitor(listen ? row.Id : (ulong?)null, PlayerSettings.MonitorRaw);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }
        GUILayout.EndScrollView();

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        // Close discards the slider changes made since opening, while Apply keeps them.
        if (GUILayout.Button("Close", button, GUILayout.Width(140f), GUILayout.Height(40f)))
        {
            Close(keep: false);
        }
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("Apply", button, GUILayout.Width(140f), GUILayout.Height(40f)))
        {
            Close(keep: true);
        }
        GUILayout.EndHorizontal();
    }

    private static GUIStyle title;
    private static GUIStyle name;
    private static GUIStyle note;
    private static GUIStyle button;

    private static void EnsureStyles()
    {
        // The styles are built once, on the first OnGui call, because GUI.skin can only be read
        // inside OnGUI.
        if (title != null)
        {
            return;
        }

        title = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
        note = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.85f) } };
        name = new GUIStyle(GUI.skin.label) { fontSize = 20, normal = { textColor = Color.white } };
        button = new GUIStyle(GUI.skin.button) { fontSize = 18 };
    }
}

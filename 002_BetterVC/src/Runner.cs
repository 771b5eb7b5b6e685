using UnityEngine;

namespace BetterVC
{
    // A plain object, not a BepInEx plugin. If the loader loses or stops ticking its
    // own component, this object keeps calling the mod's update.
    internal sealed class Runner : MonoBehaviour
    {
        private static Runner instance;
        private static bool quitting;

        internal static void Create()
        {
            // Creating only when there is no instance keeps repeated calls, such as the one after
            // RunnerLost, to a single runner.
            if (instance != null)
            {
                return;
            }
            // Subscribe only until shutdown starts, since the handler only has to run once.
            if (!quitting)
            {
                // The runner object is destroyed during application shutdown. Do not
                // treat that as the loader losing the mod.
                Application.quitting += delegate { quitting = true; };
            }
            GameObject go = new GameObject("BetterVC.Runner");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene unloads;
            // DontDestroyOnLoad also keeps it alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }

        void Update()
        {
            FrameDriver.Tick("Runner.Update");
        }

        void LateUpdate()
        {
            FrameDriver.TickLate();
        }

        void OnGUI()
        {
            FrameDriver.Draw("Runner.OnGUI");
        }

        void OnDestroy()
        {
            // Cleared first so that Create, called from PerFrame, can make a new one.
            instance = null;
            if (quitting)
            {
                return;
            }
            Plugin.Logger.LogWarning("[driver] the Runner object was destroyed by something (it will be recreated)");
            // The object is not recreated inside OnDestroy, because creating objects during
            // destruction or teardown is unreliable; the next PerFrame from the plugin driver does
            // it.
            Plugin.RunnerLost = true; // main thread recreates us
        }
    }
}

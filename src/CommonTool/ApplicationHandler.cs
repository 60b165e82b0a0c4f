/*
 * Keeps one persistent ApplicationHandler component alive and rebroadcasts Unity's focus, pause
 * and quit messages through static events, so any code can subscribe without a scene reference;
 * Quit just forwards to Application.Quit.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CommonTool
{
    public class ApplicationHandler : VELTALIX.BaseMonoBehaviour<ApplicationHandler>
    {

        public static UnityEvent onApplcationQuit = new UnityEvent();
        public static Toggle.ToggleEvent onApplicationPause = new Toggle.ToggleEvent();
        public static Toggle.ToggleEvent onApplicationFocus = new Toggle.ToggleEvent();

        /// <summary>
        /// Runs once after the first scene loads; reading Instance finds or creates the component,
        /// and DontDestroyOnLoad keeps it through scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void RuntimeInitialize()
        {
            DontDestroyOnLoad(Instance);
        }

        void OnApplicationFocus(bool focus)
        {
            if (onApplicationFocus != null)
                onApplicationFocus.Invoke(focus);
        }

        void OnApplicationPause(bool pause)
        {
            if (onApplicationPause != null)
                onApplicationPause.Invoke(pause);
        }
        void OnApplicationQuit()
        {
            if (onApplcationQuit != null)
                onApplcationQuit.Invoke();
        }

        public static void Quit()
        {
            Application.Quit();
        }
    }
}

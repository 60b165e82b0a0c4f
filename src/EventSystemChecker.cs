/*
 * On Awake, creates an EventSystem with a forced-active StandaloneInputModule when no active
 * EventSystem is found.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class EventSystemChecker : MonoBehaviour {
    void Awake() {
        if (!FindObjectOfType<EventSystem>()) {
            GameObject eventSystem = new GameObject("EventSystem");
            eventSystem.AddComponent<EventSystem>();
            eventSystem.AddComponent<StandaloneInputModule>().forceModuleActive = true;
        }
    }
}

// Stand-in for Unity's UnityEngine.Input (not Unity's code): input state that the host sets.
// Host-facing: SetTouch(pos)/ClearTouch() hold or lift one finger; PressButton(name) makes
// GetButtonDown(name) true during the next frame only. There is no mouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        static Touch? s_Touch;
        static readonly Dictionary<string, int> s_ButtonFrames = new Dictionary<string, int>();

        public static int touchCount => s_Touch.HasValue ? 1 : 0;
        public static Touch GetTouch(int index) => index == 0 && s_Touch.HasValue ? s_Touch.Value : throw new System.ArgumentException("Index out of bounds.");
        public static bool GetMouseButton(int button) => false;
        public static Vector3 mousePosition => Vector3.zero;
        public static bool GetButtonDown(string buttonName)
        {
            lock (s_ButtonFrames) return s_ButtonFrames.TryGetValue(buttonName, out var f) && f == Time.frameCount;
        }

        public static void SetTouch(Vector2 position) => s_Touch = new Touch { position = position };
        public static void ClearTouch() => s_Touch = null;
        // Time.frameCount goes up at the start of each frame, so the next frame is frameCount + 1.
        public static void PressButton(string buttonName)
        {
            lock (s_ButtonFrames) s_ButtonFrames[buttonName] = Time.frameCount + 1;
        }
    }
}

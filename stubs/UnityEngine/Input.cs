// Stand-in for Unity's UnityEngine.Input (not Unity's code): input state that the host sets.
// Host-facing: SetTouch(pos)/ClearTouch() hold or lift one finger; SetMouse(down, pos) sets mouse
// button 0 and the pointer; PressButton(name) makes GetButtonDown(name) true during the next frame only.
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
        static bool s_MouseDown;
        static Vector3 s_MousePosition;
        static readonly Dictionary<string, int> s_ButtonFrames = new Dictionary<string, int>();

        public static int touchCount => s_Touch.HasValue ? 1 : 0;
        public static Touch GetTouch(int index) => index == 0 && s_Touch.HasValue ? s_Touch.Value : throw new System.ArgumentException("Index out of bounds.");
        public static bool GetMouseButton(int button) => button == 0 && s_MouseDown;
        public static Vector3 mousePosition => s_MousePosition;
        public static bool GetButtonDown(string buttonName)
        {
            lock (s_ButtonFrames) return s_ButtonFrames.TryGetValue(buttonName, out var f) && f == Time.frameCount;
        }

        public static void SetTouch(Vector2 position) => s_Touch = new Touch { position = position };
        public static void ClearTouch() => s_Touch = null;
        public static void SetMouse(bool down, Vector3 position) { s_MouseDown = down; s_MousePosition = position; }
        // Time.frameCount goes up at the start of each frame, so the next frame is frameCount + 1.
        public static void PressButton(string buttonName)
        {
            lock (s_ButtonFrames) s_ButtonFrames[buttonName] = Time.frameCount + 1;
        }
    }
}

// The host's part of the app: the player settings, the scene as its scene file would hold it, the
// parent app's activity, and the input a user and the parent give. It adds no logic of the app's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChildAPP.Controller;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public sealed class ExampleApp
    {
        public const int Width = 1080, Height = 1920;
        /// <summary>How far in front of the camera the backdrop canvas lies (Screen Space - Camera).</summary>
        const float PlaneDistance = 20;

        public ParentActivity Parent { get; private set; }

        ExampleApp() { }

        /// <summary>
        /// Sets up the player (Android, the screen, persistent and cache folders under runFolder, the
        /// given streaming folder), the placeholder assets, the parent's activity and the scene, in the
        /// world the host has reset. The scene's scripts start on the first frame.
        /// </summary>
        public static ExampleApp Start(string runFolder, string streamingFolder)
        {
            Application.platform = RuntimePlatform.Android;
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(runFolder, "persistent")).FullName;
            Application.temporaryCachePath = Directory.CreateDirectory(Path.Combine(runFolder, "cache")).FullName;
            Application.streamingAssetsPath = Path.GetFullPath(streamingFolder);
            UnityEngine.Screen.width = Width;
            UnityEngine.Screen.height = Height;
            var app = new ExampleApp { Parent = new ParentActivity() };
            AndroidJavaClass.RegisterStatic("com.unity3d.player.UnityPlayer", "currentActivity", app.Parent);
            Host.Assets(Placeholders.Register);
            Host.LoadScene("Main", BuildScene);
            return app;
        }

        static void BuildScene()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            var backdrop = Placeholders.UI("BGCanvas", camera.transform, typeof(Canvas), typeof(CanvasScaler));
            backdrop.GetComponent<Canvas>().worldCamera = camera.GetComponent<Camera>();
            // Placed and scaled as Unity places a camera canvas: its pixels fill the view at PlaneDistance.
            backdrop.transform.localPosition = new Vector3(0, 0, PlaneDistance);
            backdrop.transform.localScale = Vector3.one * (2 * PlaneDistance * MathF.Tan(camera.GetComponent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad) / Height);
            ((RectTransform)backdrop.transform).sizeDelta = new Vector2(Width, Height);

            // An overlay canvas: its units are screen pixels, its centre the screen's.
            var ui = Placeholders.UI("UI", null, typeof(Canvas), typeof(CanvasScaler), typeof(UICtrl));
            ui.transform.position = new Vector3(Width / 2f, Height / 2f, 0);
            ((RectTransform)ui.transform).sizeDelta = new Vector2(Width, Height);
            ui.GetComponent<UICtrl>().defSprite = Placeholders.Blank("default");

            new GameObject("PetCtrl", typeof(PetCtrl));
            new GameObject("StartGame", typeof(StartGame));
            new GameObject("EventSystemChecker", typeof(EventSystemChecker));
            new GameObject("MessengerHelper", typeof(MessengerHelper));
        }

        // ---- the parent app ----

        /// <summary>A message from the parent app to the scripts' "PlatForm" object.</summary>
        public void Send(string method, string text)
        {
            var platform = GameObject.Find("PlatForm");
            if (platform == null) throw new InvalidOperationException("No PlatForm object yet: AppManager.Init has not run.");
            platform.SendMessage(method, text);
        }

        // ---- the user ----

        public void Wait(float seconds) => Host.RunUntil(() => false, seconds);

        /// <summary>A finger down and up at a screen point.</summary>
        public void Tap(Vector2 point)
        {
            Input.SetTouch(point);
            Host.Frame();
            Input.ClearTouch();
            Host.Frame();
        }

        /// <summary>A finger put down at from, moved to to over the given frames, and lifted.</summary>
        public void Drag(Vector2 from, Vector2 to, int steps = 10)
        {
            for (int i = 0; i <= steps; i++)
            {
                Input.SetTouch(from + (to - from) * ((float)i / steps));
                Host.Frame();
            }
            Input.ClearTouch();
            Host.Frame();
        }

        /// <summary>Clicks the index-th active object of that name ("(Clone)" ignored), as the EventSystem does.</summary>
        public void Click(string name, int index = 0)
        {
            var target = ActiveObjects().Where(go => go.name.Replace("(Clone)", "") == name).ElementAtOrDefault(index);
            if (target == null) throw new ArgumentException($"No active object {name} #{index}.");
            if (!EventSystem.Click(target)) throw new ArgumentException($"{name} #{index} takes no clicks.");
            Host.Frame();
        }

        /// <summary>
        /// Types into the visible input field and leaves it. Focusing a field selects its text, as in
        /// Unity, so the typed text replaces it; each character passes the field's validation.
        /// </summary>
        public void Type(string text)
        {
            var field = ActiveObjects().Select(go => go.GetComponent<InputField>()).FirstOrDefault(f => f != null && f.isActiveAndEnabled);
            if (field == null) throw new InvalidOperationException("No visible input field.");
            field.text = "";
            field.Type(text);
            field.EndEdit();
            Host.Frame();
        }

        /// <summary>A button press such as Cancel, Android's back key, for one frame.</summary>
        public void Button(string name)
        {
            Input.PressButton(name);
            Host.Frame();
        }

        /// <summary>Every active object of the scene, roots in scene order, depth first.</summary>
        public static IEnumerable<GameObject> ActiveObjects() =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).SelectMany(Tree).Select(t => t.gameObject);

        static IEnumerable<Transform> Tree(Transform t) =>
            new[] { t }.Concat(t.Cast<Transform>().Where(c => c.gameObject.activeSelf).SelectMany(Tree));

        /// <summary>The pet shown, if any.</summary>
        public static BasePetBehaviour Pet => ActiveObjects().Select(go => go.GetComponent<BasePetBehaviour>()).FirstOrDefault(p => p != null);

        /// <summary>Where the pet stands on the screen.</summary>
        public static Vector2 PetPoint => Camera.main.WorldToScreenPoint(Pet.transform.position);
    }
}

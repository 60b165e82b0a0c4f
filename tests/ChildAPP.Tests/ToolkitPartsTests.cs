/*
 * Builds small scenes in the running player to check the CommonTool parts: the loading icon,
 * application events, the self-removing singleton, transform searches, collider cone search,
 * screen rectangles, pointer targets, version labels, page calls and the event system checker.
 * Most tests call TestWorld.Ensure first, create their own GameObjects, and destroy them in a
 * finally block so that later tests find the scene as it was. Time only moves when Host.Frame,
 * Host.Frames or Host.RunUntil is called, and every delay assertion depends on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonTool;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.Object;
using Registry = UnityEngine.Resources;

/// <summary>The behaviours and small parts, in the running player.</summary>
public class ToolkitPartsTests
{
    /// <summary>
    /// An empty subclass that gives InstanceMonoBehavior its own type argument, so the singleton
    /// tests work on an instance that no other type shares.
    /// </summary>
    public class TkSingle : InstanceMonoBehavior<TkSingle> { }

    /// <summary>
    /// Creates the object with the listed components; SetParent with false keeps the new object's
    /// local position, rotation and scale as created instead of preserving its world placement.
    /// </summary>
    static GameObject Node(string name, GameObject parent, params Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    [Fact]
    public void LoadingIconShowsAfterItsDelayAndGoesWhenEveryCheckIsDone()
    {
        TestWorld.Ensure();
        // The prefab is registered only when no "UI/LoadingIcon" asset loads, so a second run in
        // the same player reuses the first registration.
        if (Registry.Load<GameObject>("UI/LoadingIcon") == null)
            Host.Assets(() =>
            {
                // Background and Icon are both assigned because ShowLoading's result is read
                // through icon.Icon below.
                var prefab = Node("LoadingIcon", null, typeof(RectTransform), typeof(LoadingIcon)).GetComponent<LoadingIcon>();
                prefab.Background = Node("Background", prefab.gameObject, typeof(Image)).GetComponent<Image>();
                prefab.Icon = Node("Icon", prefab.gameObject, typeof(Image)).GetComponent<Image>();
                Registry.Register("UI/LoadingIcon", prefab.gameObject);
            });
        var parent = new GameObject("tk loading parent", typeof(RectTransform));
        try
        {
            bool done = false;
            float start = Time.time;
            // The check stays false until done is set, and the icon should stay hidden for the 0.1
            // second delay.
            var icon = LoadingIcon.ShowLoading((RectTransform)parent.transform, () => done, 0.1f);
            // A second call on the same parent must return the existing icon rather than create
            // another.
            Assert.Same(icon, LoadingIcon.ShowLoading((RectTransform)parent.transform, () => true, 0.1f));
            // After one frame the 0.1 second delay has not passed, so Icon is still disabled.
            Host.Frame();
            Assert.False(icon.Icon.enabled);
            Assert.True(Host.RunUntil(() => icon.Icon.enabled, 5));
            // The icon may appear only after the delay has passed since the first ShowLoading
            // call.
            Assert.True(Time.time - start >= 0.1f);
            // The second call's check returns true at once, so a single entry is expected to
            // remain in Actions by the time the icon shows.
            Assert.Single(icon.Actions);
            done = true;
            Host.Frame();
            // Unity's overloaded == makes a destroyed object equal null, which Assert.Null would
            // not detect, so the icon's removal on the next frame is checked this way.
            Assert.True(icon == null);
        }
        finally { DestroyImmediate(parent); }
    }

    [Fact]
    public void ApplicationHandlerForwardsPauseAndFocus()
    {
        TestWorld.Ensure();
        var got = new List<string>();
        // Each listener records its event and value, so the assert also checks the order of
        // delivery.
        UnityEngine.Events.UnityAction<bool> pause = v => got.Add("pause " + v), focus = v => got.Add("focus " + v);
        ApplicationHandler.onApplicationPause.AddListener(pause);
        ApplicationHandler.onApplicationFocus.AddListener(focus);
        // SendMessage calls the behaviour's message methods directly, so the test needs no real
        // pause or focus change.
        ApplicationHandler.Instance.SendMessage("OnApplicationPause", true);
        ApplicationHandler.Instance.SendMessage("OnApplicationFocus", false);
        // The listeners are removed before the assert so that a failure does not leave them on the
        // static events for later tests.
        ApplicationHandler.onApplicationPause.RemoveListener(pause);
        ApplicationHandler.onApplicationFocus.RemoveListener(focus);
        Assert.Equal(new[] { "pause True", "focus False" }, got);
    }

    [Fact]
    public void InstanceMonoBehaviorCreatesOneInstanceAndANewOneAfterItsDestroyed()
    {
        TestWorld.Ensure();
        // The first GetInstance creates a GameObject named after the type.
        var first = TkSingle.GetInstance();
        Assert.Equal("TkSingle", first.name);
        Assert.Same(first, TkSingle.GetInstance());
        // A second one removes only itself.
        var other = new GameObject("tk other");
        other.AddComponent<TkSingle>();
        Host.Frames(2);
        // After two frames the duplicate component is gone, but its GameObject and the first
        // instance both remain.
        Assert.True(first != null && other != null && other.GetComponent<TkSingle>() == null);
        Assert.Same(first, TkSingle.GetInstance());
        DestroyImmediate(other);
        // Once the instance's object is destroyed and a frame has passed, GetInstance must build a
        // fresh one.
        DestroyImmediate(first.gameObject);
        Host.Frame();
        var second = TkSingle.GetInstance();
        Assert.True(second != null && second != first);
        DestroyImmediate(second.gameObject);
    }

    [Fact]
    public void TransformHelperFindsNamesTagsAndParents()
    {
        TestWorld.Ensure();
        var root = new GameObject("tk root", typeof(AudioSource));
        try
        {
            var a = Node("a", root, typeof(AudioSource));
            var b = Node("b", a);
            var target = Node("target", b);
            var c = Node("c", root);
            b.tag = target.tag = "tk";
            // FindChild searches below direct children: target sits three levels under root.
            Assert.Same(target.transform, TransformHelper.FindChild(root.transform, "target"));
            // Names are joined with "/" from the top; when an ancestor is passed, the path starts
            // below it and leaves that ancestor out.
            Assert.Equal("tk root/a/b/target", target.transform.GetFullName());
            Assert.Equal("b/target", target.transform.GetFullName(a.transform));
            // Traversal is depth first: a, then its child b, then a's sibling c; target is
            // excluded because its name is longer than one character.
            Assert.Equal(new[] { a, b, c }, TransformHelper.AllChild(root.transform, t => t.name.Length == 1).Select(t => t.gameObject));
            var tagged = new List<Transform>();
            root.transform.FindGameObjectsWithTagRecursive("tk", ref tagged);
            // The order target before b shows that descendants are added to the ref list before
            // the object they sit under.
            Assert.Equal(new[] { target.transform, b.transform }, tagged);

            // Target's ancestors, nearest first, are b, a and root; only a and root have an
            // AudioSource, and the asserts expect a for 1 and root for 2.
            Assert.Same(a.GetComponent<AudioSource>(), target.transform.GetComponentInParent<AudioSource>(1));
            Assert.Same(root.GetComponent<AudioSource>(), target.transform.GetComponentInParent<AudioSource>(2));
            Assert.Null(target.transform.GetComponentInParent<AudioSource>(1, 2));
        }
        finally { DestroyImmediate(root); }
    }

    [Fact]
    public void AroundFindKeepsTheCollidersInTheConeNearestFirst()
    {
        TestWorld.Ensure();
        // Every collider here sits on layer 29 and each search uses the mask 1 << 29, so colliders
        // elsewhere in the scene are not found.
        const int layer = 29;
        var group = new GameObject("tk colliders");
        Collider At(float x, float y, float z)
        {
            var go = Node("c", group, typeof(CapsuleCollider));
            go.layer = layer;
            go.transform.position = new Vector3(x, y, z);
            return go.GetComponent<Collider>();
        }
        try
        {
            var far = At(0, 0, 6);
            var near = At(0, 0, 3);
            var beside = At(6, 0, 0);
            At(0, 3, 4);   // above: too high
            At(0, 0, 20);  // out of reach
            // Near (3 units) comes before far (6 units); beside lies at 90 degrees from forward,
            // and the collider at 20 lies beyond the reach of 10.
            Assert.Equal(new[] { near, far }, TransformHelper.AroundFind(Vector3.zero, Vector3.forward, 10, 45, 1, 1 << layer));
            // From z = 100 looking forward, nothing lies within 10 units, and the result is null
            // rather than an empty array.
            Assert.Null(TransformHelper.AroundFind(new Vector3(0, 0, 100), Vector3.forward, 10, 45, 1, 1 << layer));
            // Facing right, only beside lies ahead within reach.
            Assert.Equal(new[] { beside }, TransformHelper.AroundFind(Vector3.zero, Vector3.right, 10, 45, 1, 1 << layer));
        }
        finally { DestroyImmediate(group); }
    }

    [Fact]
    public void ScreenRectsComeFromTheCornersSeenThroughTheCamera()
    {
        TestWorld.Ensure();
        var camera = new GameObject("tk camera").AddComponent<Camera>();
        var rect = (RectTransform)new GameObject("tk panel", typeof(RectTransform)).transform;
        var overlay = new GameObject("tk overlay", typeof(RectTransform)).AddComponent<Canvas>();
        try
        {
            camera.fieldOfView = 90;
            // The new camera sits at the origin looking along +z, so the panel is centred in view
            // 10 units away.
            rect.position = new Vector3(0, 0, 10);
            rect.sizeDelta = new Vector2(2, 2);
            // 2x2 at 10 units with tan(45°) = 1: a centred square a tenth of the screen high.
            float side = Screen.height / 10f;
            var expected = new Rect(Screen.width / 2f - side / 2, Screen.height / 2f - side / 2, side, side).ToString();
            Assert.Equal(expected, rect.ToScreenRect(camera).ToString());
            // RectTransfromToScreenRect must give the same rectangle as ToScreenRect.
            Assert.Equal(expected, rect.RectTransfromToScreenRect(camera).ToString());
            // Without a camera, under an overlay canvas, the corners are already screen points.
            rect.SetParent(overlay.transform, false);
            rect.position = new Vector3(100, 200, 0);
            // With the default centre pivot, a 2 by 2 rect at (100, 200) has corners from (99,
            // 199) to (101, 201).
            Assert.Equal(new Rect(99, 199, 2, 2).ToString(), rect.ToScreenRect().ToString());
        }
        finally
        {
            DestroyImmediate(camera.gameObject);
            DestroyImmediate(rect.gameObject);
            DestroyImmediate(overlay.gameObject);
        }
    }

    [Fact]
    public void AClickReachesPointerHandlerOnAnInvisibleRaycastTarget()
    {
        TestWorld.Ensure();
        var go = new GameObject("tk pointer", typeof(RectTransform));
        try
        {
            var target = go.AddComponent<RaycastTarget>();
            // A new RaycastTarget is fully transparent but still receives raycasts.
            Assert.Equal(Color.clear, target.color);
            Assert.True(target.raycastTarget);
            PointerEventData clicked = null;
            go.AddComponent<PointerHandlerBahavior>().OnPointerClick_Event += e => clicked = e;
            // Click must report that the event was handled, and the handler must have received the
            // event data.
            Assert.True(EventSystem.Click(go));
            Assert.NotNull(clicked);
        }
        finally { DestroyImmediate(go); }
    }

    [Fact]
    public void VersionTextAndBuildDateShowWhatThePlayerHolds()
    {
        TestWorld.Ensure();
        var go = new GameObject("tk version", typeof(RectTransform));
        try
        {
            var version = go.AddComponent<VersionText>();
            // {0} is replaced with Application.version.
            version.format = "v{0} build";
            // The text is only written after a frame, which the assert waits for.
            Host.Frame();
            Assert.Equal("v" + Application.version + " build", go.GetComponent<Text>().text);

            // With no "BuildDate" asset registered, buildData is null.
            Assert.Null(BuildDate.buildData);
            // The stored text has spaces and a newline around it; the value read back is trimmed.
            Registry.Register("BuildDate", new TextAsset(" 2024-05-06 \n"));
            Assert.Equal("2024-05-06", BuildDate.buildData);
        }
        finally { DestroyImmediate(go); }
    }

    [Fact]
    public void WebGLInternalCallMakesThePageCall()
    {
        // Console output is captured because these calls print an "ExternalCall" line in this
        // player; the original writer is restored in finally.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            // The string argument shows up quoted in the printed call.
            WebGLInternalCall.toLinkChart("7");
            WebGLInternalCall.HideLoading();
        }
        finally { Console.SetOut(console); }
        Assert.Contains("ExternalCall toLinkChart(\"7\")", printed.ToString());
        Assert.Contains("ExternalCall HideLoading()", printed.ToString());
    }

    [Fact]
    public void EventSystemCheckerAddsAnEventSystemOnlyWhenNoneIsActive()
    {
        TestWorld.Ensure();
        // Existing event systems are deactivated so the checker finds none active; the finally
        // block turns them back on.
        var existing = FindObjectsOfType<EventSystem>();
        var made = new List<GameObject>();
        try
        {
            foreach (var e in existing) e.gameObject.SetActive(false);
            made.Add(new GameObject("tk checker", typeof(EventSystemChecker)));
            // The EventSystem exists right after the checker is created, with no frame in between.
            var added = FindObjectOfType<EventSystem>();
            made.Add(added.gameObject);
            Assert.True(added.GetComponent<StandaloneInputModule>().forceModuleActive);
            // A second checker must not add another EventSystem, because one is now active.
            made.Add(new GameObject("tk checker 2", typeof(EventSystemChecker)));
            Assert.Single(FindObjectsOfType<EventSystem>());
        }
        finally
        {
            // The list includes the EventSystem that the checker added, so it is removed along
            // with both checkers.
            made.ForEach(DestroyImmediate);
            foreach (var e in existing) e.gameObject.SetActive(true);
        }
    }
}

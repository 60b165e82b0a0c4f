// The blank placeholder assets that the app's Resources folder would hold: just the children and
// components that the scripts look up, registered in UnityEngine.Resources (the stand-in's registry).
using System;
using System.Linq;
using ChildAPP.View;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Builds in code the objects the scripts load by path, each holding only the children and
    /// fields that lookups need.
    /// </summary>
    public static class Placeholders
    {
        /// <summary>The models the parent's pet list names; BundlePet comes only from an asset bundle.</summary>
        public static readonly string[] Models = { "Cat", "Dog" };
        /// <summary>
        /// Registered only under its bundle path (see Register), never as Pet/BundlePet.
        /// </summary>
        public const string BundleModel = "BundlePet";
        /// <summary>
        /// Each code becomes one PetMapPair in MapConf, with its own background sprite named "bg_"
        /// plus the code.
        /// </summary>
        public static readonly string[] MapCodes = { "M01", "M02", "M03" };
        /// <summary>Prop slots under FarBG/Props, named after the prop types.</summary>
        public static readonly string[] PropTypes = { "1", "2", "3" };

        /// <summary>A blank sprite on a tiny texture.</summary>
        public static Sprite Blank(string name)
        {
            // A 2x2 texture, a rect covering all of it and a centre pivot. The sprite's name is
            // set here because ScreenPrinter prints it, and an unnamed sprite would print as a web
            // image instead.
            var sprite = Sprite.Create(new Texture2D(2, 2) { name = name }, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>Call inside Host.Assets: the objects are prefabs, outside the scene.</summary>
        public static void Register()
        {
            // Keys are Resources-style paths without an extension; each builder runs once, so
            // every load of a path gets the same prefab object.
            Add("UI/Pop/AlertBox", AlertBox());
            Add("UI/LoadingIcon", LoadingIcon());
            Add("UI/ChangeName", ChangeName());
            Add("UI/PetInfoUI2", PetInfoUI());
            Add("Pet/FarBG", FarBG());
            Add("Pet/PetRoot", PetRoot());
            Add("Map/PetMapConf", MapConf());
            // With Models as given this adds Pet/Cat and Pet/Dog.
            foreach (var model in Models) Add("Pet/" + model, Pet(model));
            // Only the bundle pet/bundlepet.unity3d names it (assets/bundleassets/pet/bundlepet.prefab);
            // the pet loader's own path, Pet/BundlePet, finds nothing.
            Add("assets/bundleassets/pet/bundlepet", Pet(BundleModel));
        }

        static void Add(string path, UnityEngine.Object asset) => UnityEngine.Resources.Register(path, asset);

        /// <summary>A UI object (RectTransform) with the given components under parent.</summary>
        public static GameObject UI(string name, Transform parent, params Type[] components)
        {
            // RectTransform goes first in the list, so the object gets a RectTransform in place of
            // a plain Transform before the other components are added.
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            // worldPositionStays false keeps the local position and scale as built, so a child
            // sits relative to its new parent.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The same as UI but with a plain Transform, for objects outside any canvas.
        /// </summary>
        static GameObject Node(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        static void Stretch(GameObject go)
        {
            // Anchors at 0 and 1 with a zero sizeDelta make the rect exactly as large as its
            // parent, whatever that size is.
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }

        static GameObject AlertBox()
        {
            var box = UI("AlertBox", null, typeof(MessageBox));
            var toast = UI("Toast", box.transform, typeof(Image), typeof(ContentSizeFitter));
            UI("Text", toast.transform, typeof(Text));
            // The toast is linked through MessageBox's field, so the script reaches it without a
            // name lookup.
            box.GetComponent<MessageBox>().Toast = (RectTransform)toast.transform;
            return box;
        }

        static GameObject LoadingIcon()
        {
            var go = UI("LoadingIcon", null, typeof(LoadingIcon));
            var icon = go.GetComponent<LoadingIcon>();
            icon.Background = UI("Background", go.transform, typeof(Image)).GetComponent<Image>();
            icon.Icon = UI("Icon", go.transform, typeof(Image)).GetComponent<Image>();
            icon.Icon.sprite = Blank("spinner");
            // Stretched last, after its children are added; the children keep their own default
            // rects.
            Stretch(go);
            return go;
        }

        static GameObject ChangeName()
        {
            // Only a RectTransform; its NameInput child is the InputField that the type command
            // finds.
            var page = UI("ChangeName", null);
            Stretch(page);
            UI("NameInput", page.transform, typeof(InputField));
            return page;
        }

        static GameObject PetInfoUI()
        {
            // The page holds the ToggleGroup that Item joins below, so one toggle at a time can be
            // on.
            var page = UI("PetInfoUI2", null, typeof(ToggleGroup));
            Stretch(page);
            var info = UI("Info", page.transform);
            foreach (var text in new[] { "Name", "Level", "Time" }) UI(text, info.transform, typeof(Text));
            var scroll = UI("Scroll", page.transform, typeof(ScrollRect));
            // Viewport sits between Scroll and Content, and ScrollRect.content points at Content.
            var content = UI("Content", UI("Viewport", scroll.transform).transform);
            scroll.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
            // A single Item under Content, with BG and Pet images as its children.
            var item = UI("Item", content.transform, typeof(Toggle));
            item.GetComponent<Toggle>().group = page.GetComponent<ToggleGroup>();
            UI("BG", item.transform, typeof(Image));
            UI("Pet", item.transform, typeof(Image), typeof(AspectRatioFitter));
            return page;
        }

        static GameObject FarBG()
        {
            var bg = UI("FarBG", null);
            Stretch(bg);
            UI("BG", bg.transform, typeof(Image)).GetComponent<Image>().sprite = Blank("defBG");
            ((RectTransform)UI("Table", bg.transform).transform).anchoredPosition = new Vector2(0, -300);
            var props = UI("Props", bg.transform);
            // One Image slot per prop type, named "1", "2" and "3".
            foreach (var type in PropTypes) UI(type, props.transform, typeof(Image));
            return bg;
        }

        static GameObject PetRoot()
        {
            var root = Node("PetRoot", null);
            // Its distance from the camera; PetCtrl moves it onto the ray through the table.
            root.transform.position = new Vector3(0, 0, 8);
            // ModelHolder, Canvas and ShadowRoot are empty; they exist to be found by name.
            Node("ModelHolder", root.transform);
            UI("Canvas", root.transform, typeof(Canvas));
            Node("ShadowRoot", root.transform);
            return root;
        }

        static GameObject WaterPlant()
        {
            // Never registered by itself: it is reached only through the map configuration.
            var plant = UI("WaterPlant", null, typeof(Image));
            plant.GetComponent<Image>().sprite = Blank("plant");
            var rect = (RectTransform)plant.transform;
            rect.anchoredPosition = new Vector2(300, -200);
            rect.sizeDelta = new Vector2(200, 300);
            // Five children named Drop1 to Drop5, all sharing one sprite name, "drop".
            for (int i = 1; i <= 5; i++) UI("Drop" + i, plant.transform, typeof(Image)).GetComponent<Image>().sprite = Blank("drop");
            return plant;
        }

        static PetMapConf MapConf()
        {
            var conf = ScriptableObject.CreateInstance<PetMapConf>();
            var plant = WaterPlant();
            // For "M02" this gives MapCode ["M02"] and BG "bg_M02"; all three pairs share one
            // WaterPlant object.
            conf.list = MapCodes.Select(code => new PetMapConf.PetMapPair { MapCode = new[] { code }, BG = Blank("bg_" + code), WaterPlant = plant }).ToArray();
            return conf;
        }

        /// <summary>
        /// The same names serve as Animator triggers and as audio entry names, so each trigger has
        /// a clip of the same name.
        /// </summary>
        static readonly string[] Triggers = { "jump", "wave" };

        static GameObject Pet(string model)
        {
            var pet = Node(model, null, typeof(BasePetBehaviour), typeof(AudioSource));
            var animator = Node("Animator", pet.transform, typeof(Animator)).GetComponent<Animator>();
            // Two triggers, jump and wave, plus one bool, happy.
            animator.parameters = Triggers.Select(t => new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger })
                .Append(new AnimatorControllerParameter { name = "happy", type = AnimatorControllerParameterType.Bool }).ToArray();
            var body = Node("Body", pet.transform, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            // The centre is 0.5 up and the height 2, so in local space the body spans y from -0.5
            // to 1.5.
            body.localBounds = new Bounds(new Vector3(0, 0.5f, 0), new Vector3(1.2f, 2, 1.2f));
            // A bare child named Root serves as the renderer's root bone.
            body.rootBone = Node("Root", pet.transform).transform;
            // For model "Cat" the clips are "cat_jump" and "cat_wave": 44100 samples at 44100 Hz
            // on one channel, so each lasts one second, and none is streamed.
            pet.GetComponent<BasePetBehaviour>().audioList = Triggers.Select(t => new BasePetBehaviour.AudioDic
            { name = t, audioClip = AudioClip.Create(model.ToLower() + "_" + t, 44100, 1, 44100, false) }).ToArray();
            return pet;
        }
    }
}

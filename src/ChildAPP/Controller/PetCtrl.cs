/*
 * Drives the pet scene. When the init event arrives, it loads the map configuration, the
 * background canvas and the pet root in that order, then waits for the pet and prop lists before
 * refreshes do anything. A pet-info event hides the shown pet and loads that pet's model into a
 * cache keyed by model name, with a loading icon that closes when the load coroutine's field is
 * cleared. A mode event hides everything when the mode changes. Each frame the shadow follows the
 * shown pet, and a press that starts on the pet turns it by horizontal drag, while water plants
 * and prop images follow the current map and record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using ChildAPP.Model;
using ChildAPP.Manager;
using static ChildAPP.Controller.PetCtrl;
using static UnityEngine.UI.CanvasScaler;

namespace ChildAPP.Controller
{
    public class PetCtrl : BaseCtrl
    {
        GameObject PetRoot;

        private ChildAPP.Model.PetInfo currentPet;
        /// <summary>
        /// Cache of loaded pet behaviours keyed by model name; a null value marks a model whose
        /// load has started but has not produced a behaviour, so it is not requested twice.
        /// </summary>
        private Dictionary<string,BasePetBehaviour> _petbehaviorSave = new Dictionary<string, BasePetBehaviour>();
        private GameObject farBG;
        /// <summary>
        /// Table is used to place the pet root, Props holds one child per prop type, and
        /// waterTransform is the current map's water plant instance; all live under farBG.
        /// </summary>
        RectTransform table,Props,waterTransform;
        Image BG;
        GameObject shadow;

        UnityWebRequest unityWebRequest;

        Canvas petcanvas;
        /// <summary>
        /// The background image's first sprite, used again for map codes that have no map pair.
        /// </summary>
        Sprite defBG;

        /// <summary>
        /// Map code and model name are derived from currentPet by the app data, and are null when
        /// there is no app data.
        /// </summary>
        string MapCode => AppManager.Appdata?.GetMapCode(currentPet);

        string CurrentModelName=> AppManager.Appdata?.GetModelName(currentPet);
        PetMapConf CurrentPetMapConf=> AppManager.Appdata?.petMapConf;
        /// <summary>
        /// Null when there is no model name or the model has not finished loading, which the hide,
        /// update and activate paths all check.
        /// </summary>
        BasePetBehaviour CurrentPetBehaviour=> CurrentModelName == null ? null : _petbehaviorSave.TryGet(CurrentModelName);

        Coroutine prepareCoroutine, loadPetCoroutine;
        /// <summary>
        /// Listeners are added in Awake, which Unity runs before any Start in the scene, so events
        /// sent from Start methods are not missed.
        /// </summary>
        protected void Awake()
        {
            VELTALIX.EventCenter.Instance.AddListener("Mode", OnModeEnter);
            VELTALIX.EventCenter.Instance.AddListener("PetInfo", OnEventLoadPet);
            VELTALIX.EventCenter.Instance.AddListener("InitFinish", InitFinish);
        }
        void Start()
        {
        }

        void InitFinish(VELTALIX.EventInfo info)
        {
            // The loading icon stays up until Prepare sets prepareCoroutine back to null at its
            // end.
            prepareCoroutine = StartCoroutine(Prepare());
            LoadingIcon.ShowLoading((AppManager.UICtrl.transform as RectTransform), () => prepareCoroutine == null);
        }
        public override void Refresh()
        {
            base.Refresh();

            // While Prepare runs, the water and prop objects may not exist yet; Prepare calls
            // Refresh itself when it ends.
            if (prepareCoroutine != null)
                return;
            if (AppManager.Mode == PetMode.MyPet)
            {
                // In MyPet mode the water plant shows the record's water count and the props show
                // the student's items; other modes hide the water and leave props as they are.
                ShowWater(AppManager.Appdata.HelthRecord);
                ShowItems(AppManager.Appdata.studentPet?.prop);
            }
            else
            {
                ShowWater(-1);
            }
        }
        void OnEventLoadPet(VELTALIX.EventInfo info)
        {
            // The previous pet is hidden before currentPet changes, since HidePet finds it through
            // currentPet's model name.
            HidePet();
            // The event data must be a PetInfo or null; null only hides the pet and refreshes.
            currentPet = (ChildAPP.Model.PetInfo)info.data;
            if (currentPet != null)
            {
                // An earlier load still running is stopped, so it cannot clear loadPetCoroutine
                // and close the loading icon before this one ends.
                if (loadPetCoroutine != null)
                    StopCoroutine(loadPetCoroutine);
                loadPetCoroutine = StartCoroutine(LoadPet());
                LoadingIcon.ShowLoading((AppManager.UICtrl.transform as RectTransform), () => loadPetCoroutine == null);
            }

            Refresh();
        }
        PetMode lastMode;
        void OnModeEnter(VELTALIX.EventInfo info)
        {
            var mode = (PetMode)info.data;
            // Entering a mode clears the current pet, so CurrentPetBehaviour is null until the
            // next pet event.
            currentPet = null;

            // Only a real mode change hides pet, water and props; lastMode starts at PetMode's
            // default value, so a first event with that value hides nothing.
            if (lastMode != mode)
            {
                HideAll();
            }
            lastMode = mode;
        }

        private void Update()
        {
            bool hasPet = CurrentPetBehaviour != null && CurrentPetBehaviour.gameObject.activeInHierarchy;
            if (hasPet)
            {
                var ani = CurrentPetBehaviour.animator;

                // The shadow sits under the animator's root position at world height 0; when the
                // behaviour has a root bone, this is replaced below by the bone's position at the
                // pet root's height.
                if (shadow != null)
                {
                    var pos = ani.rootPosition;
                    shadow.transform.position = new Vector3(pos.x, 0, pos.z);
                }
            }
            if (shadow != null)
            {
                // The shadow is shown only while a pet object is active in the hierarchy.
                shadow.gameObject.SetActive(hasPet);
                if (hasPet && CurrentPetBehaviour.RootBone != null)
                {
                    shadow.transform.position = new Vector3(CurrentPetBehaviour.RootBone.transform.position.x, PetRoot.transform.position.y, CurrentPetBehaviour.RootBone.transform.position.z);
                }
            }

            // Touch takes priority over the mouse, and only the first touch is used.
            if (Input.touchCount > 0 || Input.GetMouseButton(0))
            {
                Vector2 mouse;
                if (Input.touchCount > 0)
                {
                    var touch = Input.GetTouch(0);
                    mouse = touch.position;
                }
                else
                {
                    mouse = Input.mousePosition;
                }
                // The raycast is tried only until a hit lands on the pet root or one of its
                // children, so hitOnPet stays true for the rest of the press even when the pointer
                // leaves the pet.
                if (!hitOnPet && PetRoot != null && Physics.Raycast(Camera.main.ScreenPointToRay(mouse), out var hit))
                {
                    hitOnPet = hit.transform.IsChildOf(PetRoot.transform);
                }

                if (hitOnPet)
                {
                    OnFingerDrag(mouse);
                }
            }
            else
            {
                // Releasing resets both values, so the next press must start on the pet again, and
                // its first frame does not rotate.
                hitOnPet = false;
                lastMouse = Vector2.zero;
            }
        }
        bool hitOnPet;
        Vector2 lastMouse;
        /// <summary>
        /// Turns the pet root's first child, which InitPet parents models under, around world up by
        /// the horizontal movement since the last frame. Example: moving 30 pixels right in a 0.02
        /// s frame gives -(30 × 0.02 × 10) = -6 degrees. A zero lastMouse is read as the first
        /// frame of a drag and only records the position.
        /// </summary>
        void OnFingerDrag(Vector2 pos)
        {
            if (lastMouse != Vector2.zero)
            {
                if (CurrentPetBehaviour?.gameObject != null && CurrentPetBehaviour.gameObject.activeInHierarchy)
                {
                    PetRoot.transform.GetChild(0).Rotate(Vector3.up, -(pos - lastMouse).x * Time.deltaTime * 10);
                }
            }
            lastMouse = pos;
        }

        /// <summary>
        /// The steps run in this order because LoadPetRootComplete places the pet root using the
        /// table found by LoadBgComplete; each step is skipped when its result already exists. Once
        /// the pet and prop lists exist, clearing prepareCoroutine closes the loading icon and lets
        /// Refresh and any waiting LoadPet go on.
        /// </summary>
        public IEnumerator Prepare()
        {
            if (CurrentPetMapConf == null)
                yield return StartCoroutine(loadMapConf());
            if (farBG == null)
                yield return StartCoroutine(loadBG());
            if (PetRoot == null)
                yield return StartCoroutine(LoadPetRoot());

            yield return new WaitUntil(() => AppManager.Appdata.PetInfoList != null && AppManager.Appdata.PropList != null);
            prepareCoroutine = null;
            Refresh();
        }
        IEnumerator loadMapConf()
        {
            // Only a loaded asset is stored in the shared app data, where CurrentPetMapConf reads
            // it.
            yield return Resources.LoadAsync<PetMapConf>("Map/PetMapConf", (o) =>
            {
                if (o != null)
                {
                    AppManager.Appdata.petMapConf = o;
                }
            });
        }
        /// <summary>
        /// Applies the current map code's pair to the background: its sprite and its water plant,
        /// or the default sprite when the code has no pair. The water plant instance is kept only
        /// while its name equals the pair's prefab name; otherwise it is destroyed and, if the pair
        /// has a prefab, a new one is made.
        /// </summary>
        PetMapConf.PetMapPair InstMap()
        {
            var pair = CurrentPetMapConf.GetMapPair(MapCode);
            if (pair != null)
            {
                BG.sprite = pair.BG;
                if (waterTransform != null && (pair.WaterPlant == null || waterTransform.name != pair.WaterPlant.name))
                {
                    Destroy(waterTransform.gameObject);
                    waterTransform = null;
                }
                if (waterTransform == null && pair.WaterPlant != null)
                {
                    var parent = Instantiate(pair.WaterPlant);
                    waterTransform = parent.transform as RectTransform;
                }
                if (waterTransform != null)
                {
                    // The instance goes under farBG with the prefab's own position and size, one
                    // sibling after the background image so it draws just above it.
                    waterTransform.SetParent(farBG.transform, false);
                    waterTransform.localScale = Vector3.one;
                    waterTransform.anchoredPosition = (pair.WaterPlant.transform as RectTransform).anchoredPosition;
                    waterTransform.sizeDelta = (pair.WaterPlant.transform as RectTransform).sizeDelta;
                    waterTransform.SetSiblingIndex(BG.transform.GetSiblingIndex() + 1);
                }
            }
            else
            {
                BG.sprite = defBG;
            }
            // Water starts hidden; Refresh later sets the count in MyPet mode.
            ShowWater(-1);
            return pair;
        }
        public IEnumerator loadBG()
        {
            //加载背景
            string bgpath = "Pet/FarBG";
            yield return Resources.LoadAsync<GameObject>(bgpath, LoadBgComplete);
        }
        private void LoadBgComplete(GameObject obj)
        {
            farBG = Instantiate(obj);
            // farBG goes under the canvas found below the main camera, whose scaler gets a 1080 x
            // 1920 reference resolution.
            var BG = Camera.main.GetComponentInChildren<Canvas>();
            BG.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1080, 1920);
            farBG.transform.SetParent(BG.transform, false);
            // The first match of each name is taken; BG is read at once below, so the prefab must
            // contain it.
            table = farBG.transform.FindRecursive<RectTransform>("Table", true).FirstOrDefault();
            Props = farBG.transform.FindRecursive<RectTransform>("Props", true).FirstOrDefault();
            this.BG = farBG.transform.FindRecursive<Image>("BG", true).FirstOrDefault();
            defBG = this.BG.sprite;
        }
        private IEnumerator LoadPetRoot()
        {
            //加载宠物根节点
            return Resources.LoadAsync<GameObject>("Pet/PetRoot", LoadPetRootComplete);
        }

        void LoadPetRootComplete(GameObject o)
        {
            if (o != null)
            {
                PetRoot = Instantiate(o);
                // The pet root keeps its prefab distance from the camera but is moved onto the
                // line from the camera through a world point taken from the table, so on screen it
                // appears over the table.
                var worldreapos = table.TransformPoint(table.anchoredPosition);
                var camray = new Ray(Camera.main.transform.position, worldreapos - Camera.main.transform.position);
                PetRoot.transform.position = camray.GetPoint((PetRoot.transform.position - Camera.main.transform.position).magnitude);
                // It stays hidden until ActivePet finds a loaded model for the current pet.
                PetRoot.gameObject.SetActive(false);
            }
        }

        #region Pet
        /// <summary>
        /// 展示宠物
        /// </summary>
        /// <returns></returns>
        IEnumerator LoadPet()
        {
            // Waiting on prepareCoroutine holds this load until Prepare has built the background
            // and pet root; when it is already null, the wait lasts one frame.
            yield return prepareCoroutine;
            if (currentPet == null)
                yield break;
            // The pet is captured so the load callback sets up the model for the pet this load
            // began with, even if currentPet changes meanwhile.
            ChildAPP.Model.PetInfo loadingPet = currentPet;
            InstMap();//显示当前MAP :加载地图
            if (PetRoot != null)
            {
                petcanvas = PetRoot.transform.GetComponentInChildren<Canvas>(true);
                petcanvas.gameObject.SetActive(false);
                if (shadow == null)
                {
                    // The shadow is looked up once and then moved by Update.
                    shadow = PetRoot.transform.Find("ShadowRoot").gameObject;
                }
            }
            var modelName = CurrentModelName;
            if (!string.IsNullOrEmpty(modelName) && !_petbehaviorSave.ContainsKey(modelName))
            {
                // A null placeholder is added before the load, so a later event for the same model
                // skips loading; if the load fails, the placeholder stays, the error is logged,
                // and that model is not requested again.
                _petbehaviorSave.Add(modelName, null);
                string petPath = "Pet/" + modelName;
                yield return Resources.LoadAsync<GameObject>(petPath, (GameObject o) =>
                    {
                        InitPet(Instantiate(o), loadingPet);
                    });
                if (_petbehaviorSave.TryGet(modelName) == null)
                {
                    Debug.LogError(modelName + "加载失败");
                }
            }
            // ActivePet runs whether the model was cached, just loaded or failed; an exception
            // there, such as from a missing pet root, is logged so loadPetCoroutine is still
            // cleared and the loading icon closes.
            try
            {
                ActivePet();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            loadPetCoroutine = null;
            Refresh();
        }

        /// <summary>
        /// 加载普通模型
        /// </summary>
        void InitPet(GameObject go, ChildAPP.Model.PetInfo petdata)
        {
            // The name comes from the pet the load began with, so the behaviour replaces that
            // model's placeholder even if another pet is now current.
            var modelName = AppManager.Appdata.GetModelName(petdata);
            _petbehaviorSave.AddValue(modelName, go.GetComponent<BasePetBehaviour>());
            go.SetActive(false);
            // Models hang under the pet root's first child, the same object OnFingerDrag turns,
            // and start inactive.
            go.transform.SetParent(PetRoot.transform.GetChild(0), false);
            go.transform.localPosition = Vector3.zero;
            //宠物加载完后需要显示
            if (modelName == CurrentModelName)
            {
                // If another pet became current during the load, this model waits inactive in the
                // cache until its pet is chosen.
                ActivePet();
            }
        }

        /// <summary>
        /// 隐藏宠物
        /// </summary>
        public void HidePet()
        {
            // The current behaviour gets Hide before it is deactivated; the loop then deactivates
            // every cached model, and the pet root last.
            if (CurrentPetBehaviour != null)
            {
                CurrentPetBehaviour.Hide();
                CurrentPetBehaviour.gameObject.SetActive(false);
            }
            foreach (var item in _petbehaviorSave)
            {
                if (item.Value != null && item.Value.gameObject != null)
                {
                    item.Value.gameObject.SetActive(false);
                }
            }
            if (PetRoot != null)
            {
                PetRoot.gameObject.SetActive(false);
            }

        }

        /// <summary>
        /// 显示当前宠物
        /// </summary>
        void ActivePet()
        {
            // Only the cached model matching the current model name becomes active, and the pet
            // root is shown only when that model has finished loading. The ActivePet event carries
            // that model's object, or null when none is loaded.
            bool hasActivePet = false;
            foreach (var item in _petbehaviorSave)
            {
                if (item.Value != null && item.Value.gameObject != null)
                {
                    if (item.Key == CurrentModelName)
                        hasActivePet = true;
                    item.Value.gameObject.SetActive(item.Key == CurrentModelName);
                }
            }
            PetRoot.gameObject.SetActive(hasActivePet);
            VELTALIX.EventCenter.Instance.DispatchEvent("ActivePet", CurrentPetBehaviour?.gameObject);
        }
        #endregion

        public void HideAll()
        {
            HidePet();
            ShowWater(-1);
            // An empty list hides the Props container and every prop slot.
            ShowItems(Array.Empty<ChildAPP.Model.PropItem>());
        }
        /// <summary>
        /// Shows one Props child per item on the current map, matching the item's type text to the
        /// child's name, and hides the container when no item is on this map. Each slot is first
        /// reset to the default sprite and white, so a reused slot shows the default image until
        /// its sprite load completes.
        /// </summary>
        public void ShowItems(ICollection<ChildAPP.Model.PropItem> items)
        {
            if (Props != null)
            {
                var props = items == null ? null : items.Where(i => i.mapNumber == MapCode).ToList();
                Props.gameObject.SetActive(props != null && props.Count > 0);

                for (int i = 0; i < Props.childCount; i++)
                {
                    var go = Props.GetChild(i).gameObject;
                    var image = go.GetComponent<Image>();
                    image.sprite = AppManager.UICtrl.defSprite;
                    image.canvasRenderer.SetColor(Color.white);
                    var prop = props == null ? null : props.FirstOrDefault(a => a.type.ToString() == go.name);
                    if (prop != null && prop.mapNumber == MapCode)
                    {
                        go.gameObject.SetActive(true);
                        if (image.sprite == null || image.sprite.name != prop.url)
                        {
                            // The sprite is requested by the item's url plus a fixed query suffix,
                            // and set on the image when the callback runs.
                            Resources.LoadAsync<Sprite>(prop.url + "?x-oss-process=image/resize,p_90", (Sprite sprite) =>
                            {
                                image.sprite = sprite;
                            });
                        }
                    }
                    else
                    {
                        go.gameObject.SetActive(false);
                    }
                }
            }
        }
        public void ShowWater(ChildAPP.Model.HealthRecord healthRecord)
        {
            // Nothing changes when there is no map code; a null record hides the water, otherwise
            // the number of water entries is shown.
            if (!string.IsNullOrEmpty(MapCode))
            {
                ShowWater(healthRecord == null ? -1 : healthRecord.water.Length);
            }
        }
        /// <summary>
        /// A negative length hides the water plant; otherwise the first waterLength children are
        /// shown. Example: 3 with five children shows children 0 to 2, while 0 shows the plant with
        /// none of them.
        /// </summary>
        public void ShowWater(int waterLength)
        {

            if (waterTransform != null)
            {
                waterTransform.gameObject.SetActive(waterLength >= 0);
                for (int i = 0; i < waterTransform.childCount; i++)
                {
                    waterTransform.GetChild(i).gameObject.SetActive(i < waterLength);
                }
            }

        }

    }
}

/*
 * Provides a base wrapper for UI panels bound to a scene GameObject, and a panel that lets the
 * user rename their pet. Awake binds the object and subscribes to named event-center messages. A
 * PetInfo message stores the pet data and shows the panel. An ActivePet message moves the name
 * field above the pet model's rendered height. Finishing an edit writes the new nickname back and
 * sends it to the platform.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using VELTALIX;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Linq;
namespace ChildAPP.View
{
    /// <summary>
    /// Awake must run before the other members are used, because transform and rectTransform are
    /// null until gameObject is set.
    /// </summary>
    public abstract class BaseUI
    {
        public GameObject gameObject;
        public virtual string path => this.GetType().Name;
        public Transform transform => gameObject?.transform;
        public RectTransform rectTransform => transform as RectTransform;
        public virtual void Awake(GameObject go)
        {
            gameObject = go;
        }
        public virtual void Show()
        {
            if (gameObject != null)
            {
                gameObject.SetActive(true);
            }
        }
        public virtual void Hide()
        {
            if (isActive())
            {
                gameObject.SetActive(false);
            }
        }
        public bool isActive()
        {
            return this.gameObject != null && this.gameObject.activeInHierarchy;
        }
    }
    public class ChangeName : BaseUI
    {
        private InputField changeNameInput;
        private PetInfo petInfo;
        string nickName => petInfo?.nickName;
        public override void Awake(GameObject go)
        {
            base.Awake(go);
            changeNameInput = transform.GetComponentInChildren<InputField>();
            changeNameInput.onValidateInput += OnValidateInput;
            changeNameInput.onEndEdit.AddListener(OnEndEdit);
            EventCenter.Instance.AddListener("PetInfo", OnEventPetInfo);
            EventCenter.Instance.AddListener("ActivePet", OnActivePet);
        }
        void OnEventPetInfo(EventInfo info)
        {
            petInfo = (PetInfo)info.data;
            Show();
        }
        public override void Show()
        {
            base.Show();
            // Pet data received through an event takes priority; only in MyPet mode with nothing
            // received does it fall back to the student's own pet.
            if (AppManager.Mode == PetMode.MyPet && petInfo == null)
            {
                petInfo = AppManager.Appdata.studentPet?.petInfo;
            }
            // The field is hidden outside MyPet mode and whenever the pet has no nickname.
            changeNameInput.gameObject.SetActive(AppManager.Mode == PetMode.MyPet && !string.IsNullOrEmpty(nickName));
            if (petInfo != null)
            {
                changeNameInput.text = nickName;
            }
            else
            {
                changeNameInput.text = "";
            }
        }
        void OnEndEdit(string text)
        {
            // Empty text and an unchanged name are ignored, so leaving the field without editing
            // sends nothing.
            if (!string.IsNullOrEmpty(text) && text != nickName)
            {
                petInfo.nickName = text;
                AppManager.PlatformInterface.SendChangeNickName(text);
            }
        }
        char OnValidateInput(string text, int charindex, char addedchar)
        {
            if (char.IsLetterOrDigit(addedchar))
            {
                return addedchar;
            }
            // Returning the null character makes the InputField drop the typed character, so
            // spaces and punctuation never enter the name.
            return '\0';
        }
        void OnActivePet(EventInfo info)
        {
            GameObject activePet = info.data as GameObject;
            if (activePet != null)
            {
                List<Renderer> renderers = new List<Renderer>();
                renderers.AddRange(activePet.GetComponentsInChildren<MeshRenderer>());
                renderers.AddRange(activePet.GetComponentsInChildren<SkinnedMeshRenderer>());
                // The bounds start as a zero-size box at the pet's pivot, so the pivot is always
                // inside the measured height.
                Bounds petBounds = new Bounds(activePet.transform.position, Vector3.zero);
                foreach (var item in renderers)
                {
                    if (item.gameObject.activeSelf && item.enabled)
                    {
                        // A renderer counts toward the height only if its bounds diagonal exceeds
                        // one unit and its name lacks the listed substrings.
                        if (item.bounds.size.magnitude > 1 && !item.name.Contains("hudie") && !item.name.Contains("cup") && !item.name.Contains("rice"))
                            petBounds.Encapsulate(item.bounds);
                    }
                }
                var worldPos = activePet.transform.position;
                // Example: a pet at y = 0 with bounds 2 units tall puts the field's target point
                // at y = 2.
                worldPos.y = activePet.transform.position.y + petBounds.size.y;
                var screenPos = RectTransformUtility.WorldToScreenPoint(Camera.current ?? Camera.main, worldPos);
                // A null camera converts the screen point as for an overlay canvas.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPos, null, out var anchoredPos);
                TransformHelper.RectTransform(changeNameInput).anchoredPosition = anchoredPos;
            }
        }
    }
}

/*
 * One pet entry in the pet list. Refresh sets the background from the map config for the pet's map
 * code, shows the default sprite while the pet image loads, and rebinds the toggle so turning it
 * on dispatches "PetInfo" with this pet. shown tracks the latest data, so an image arriving late
 * for a pet this reused entry no longer shows is dropped. Select turns the toggle on from code.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using VELTALIX;
using UnityEngine;
using UnityEngine.UI;

namespace ChildAPP.View
{
    public class ScrollItemPetInfo : ScrollItem<PetInfo>
    {
        private Image bg;
        private Image pet;
        private Toggle button;
        private PetInfo shown;

        protected override void Awake()
        {
            base.Awake();
            if (bg == null)
            {
                bg = transform.Find("BG").GetComponent<Image>();
            }
            if (pet == null)
            {
                pet = transform.Find("Pet").GetComponent<Image>();
            }
            button = GetComponent<Toggle>();
        }
        public override void Refresh(PetInfo data)
        {
            base.Refresh(data);
            var mapPair = AppManager.Appdata.petMapConf.GetMapPair(AppManager.Appdata.GetMapCode(data));
            if (mapPair != null)
            {
                bg.sprite = mapPair.BG;
            }
            pet.sprite = AppManager.UICtrl.defSprite;
            shown = data;
            Resources.LoadAsync<Sprite>(AppManager.Appdata.GetPetUrl(data), (sprite) =>
            {
                if (this.gameObject != null && this.gameObject.activeInHierarchy && shown == data)
                {
                    pet.sprite = sprite;
                    // Aspect ratio is width over height, e.g. 200 by 100 gives 2.
                    pet.GetComponent<AspectRatioFitter>().aspectRatio = sprite.rect.width / sprite.rect.height;

                }
            });
            // A reused entry must not keep dispatching the pet it showed before.
            button.onValueChanged.RemoveAllListeners();
            button.onValueChanged.AddListener((b) =>
            {
                if (b)
                {
                    OnClick(data);
                }
            });
        }
        private void OnClick(PetInfo data)
        {
            EventCenter.Instance.DispatchEvent("PetInfo", data);
        }
        public void Select()
        {
            button.isOn = true;
        }
    }
}

/*
 * Shows one pet's nickname, level and adoption date above a scrolling list of the student's
 * current and earlier pets. Awake finds the text fields and turns the list's first child into the
 * hidden template for a pool. Show subscribes to "PetInfo" events, sent by AppManager.ShowMode and
 * by list items when their toggle turns on, and fills the panel in HistoryPet mode; Hide
 * unsubscribes. The list's last step turns the first item's toggle on, which dispatches that pet,
 * so the info text follows the selection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ChildAPP.Manager;
using ChildAPP.Model;
using VELTALIX;

namespace ChildAPP.View
{
    public class PetInfoUI : BaseUI
    {
        private Text infoName;
        private Text infoLevel;
        private Text infoTime;

        /// <summary>
        /// base.path is a string, so this appends the character 2 to it.
        /// </summary>
        public override string path => base.path + 2;

        private PetInfo petInfo;
        private ScrollRect scrollRect;
        private GameObject scrollItem;
        private GameObjectPool scrollItemPool;
        private ToggleGroup toggleGroup;

        public override void Awake(GameObject go)
        {
            base.Awake(go);

            //查找text
            infoName = transform.FindRecursive<Text>("Name", true)[0];
            infoLevel = transform.FindRecursive<Text>("Level", true)[0];
            infoTime = transform.FindRecursive<Text>("Time", true)[0];
            toggleGroup = transform.GetComponent<ToggleGroup>();
            scrollRect = transform.GetComponentInChildren<ScrollRect>();
            // The template gets its component before being hidden and before the pool is built
            // from it.
            scrollItem = scrollRect.content.GetChild(0).gameObject;
            scrollItem.AddComponent<ScrollItemPetInfo>();
            scrollItem.gameObject.SetActive(false);
            scrollItemPool = new GameObjectPool(scrollItem);
        }
        /// <summary>
        /// Outside HistoryPet the info is cleared, so the MyPet "PetInfo" dispatch from ShowMode
        /// blanks this panel.
        /// </summary>
        private void OnEventPetInfo(EventInfo info)
        {
            if (AppManager.Mode != PetMode.HistoryPet)
            {
                petInfo = null;
                RefreshInfo();
                return;
            }
            else
            {
                petInfo = (PetInfo)info.data;
                RefreshInfo();
            }
        }
        public override void Show()
        {
            base.Show();
            EventCenter.Instance.AddListener("PetInfo", OnEventPetInfo, ListenerType.Default);
            // In MyPet mode Show only subscribes; text and list keep their last content.
            if (AppManager.Mode != PetMode.HistoryPet)
            {
                return;
            }
            RefreshInfo();
            RefreshScroll();
        }
        public override void Hide()
        {
            EventCenter.Instance.RemoveListener("PetInfo", OnEventPetInfo);
            base.Hide();
        }
        private void RefreshInfo()
        {
            if (petInfo != null)
            {
                PetInfo petdata = AppManager.Appdata.PetInfoList?.Find(p => p.petId == petInfo.petId);
                // An empty nickname falls back to the entry with the same petId in the full pet
                // list; level and time come from the shown pet.
                infoName.text = "昵称: " + (string.IsNullOrEmpty(petInfo.nickName) ? petdata?.nickName : petInfo.nickName);
                infoLevel.text = $"等级: Lv {petInfo.petLevel}";
                infoTime.text = $"领养时间: {petInfo.AdoptTime.ToString(Strings.DateFormat)}";
            }
            else
            {
                infoName.text = "";
                infoLevel.text = "";
                infoTime.text = "";
            }
        }

        private void RefreshScroll()
        {
            // All toggles go off first, so turning the first item on at the end is a real change
            // that fires its listener.
            toggleGroup?.SetAllTogglesOff();
            ScrollItemPetInfo selectPetInfo = null;
            List<PetInfo> petInfos = new List<PetInfo>();
            // Current pet first, then history pets in response order.
            if (AppManager.Appdata.studentPet?.petInfo != null)
            {
                petInfos.Add(AppManager.Appdata.studentPet.petInfo);
            }
            if (AppManager.Appdata.studentPet?.historyPetInfo != null)
            {
                petInfos.AddRange(AppManager.Appdata.studentPet?.historyPetInfo);
            }

            for (int i = 0; i < petInfos.Count; i++)
            {
                PetInfo item = petInfos[i];
                ScrollItemPetInfo scrollItem;
                // Existing children, the hidden template at index 0 among them, are reused before
                // the pool is asked for more. Extra children left over from a longer list are
                // hidden below.
                if (scrollRect.content.childCount > i)
                {
                    scrollItem = scrollRect.content.GetChild(i).GetComponent<ScrollItemPetInfo>();
                }
                else
                {
                    scrollItem = scrollItemPool.GetObject().GetComponent<ScrollItemPetInfo>();
                }
                scrollItem.Refresh(item);
                if (i == 0)
                {
                    selectPetInfo = scrollItem;
                }
                LayoutRebuilder.MarkLayoutForRebuild(scrollItem.RectTransform());
            }
            for (int i = petInfos.Count; i < scrollRect.content.childCount; i++)
            {
                scrollRect.content.GetChild(i).gameObject.SetActive(false);
            }
            // Marked items are rebuilt and canvases updated so the layout is final in this frame
            // before selection.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
            Canvas.ForceUpdateCanvases();
            if (selectPetInfo != null)
            {
                selectPetInfo.Select();
            }
        }
    }

}

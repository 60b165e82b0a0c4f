/*
 * Manages UI pages and an alert box on its canvas. Each page type has one instance, created on
 * first request and built from a prefab under UI/ when its asynchronous load completes. Refresh
 * picks pages by AppManager.Mode, and the Cancel button closes one alert at a time.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using ChildAPP.View;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChildAPP.Controller
{
    public class UICtrl : BaseCtrl
    {
        public Canvas canvas { get; private set; }
        public Sprite defSprite;
        MessageBox messageBox;
        private void Awake()
        {
            // Registering itself here gives other controllers AppManager.UICtrl, which PetCtrl
            // uses for its loading icon parent and default sprite.
            AppManager.UICtrl = this;
            canvas = GetComponent<Canvas>();
            var boxgo = Instantiate(Resources.Load<GameObject>("UI/Pop/AlertBox"), canvas.transform, false);
            messageBox = boxgo.GetComponent<MessageBox>();
            // A zero sizeDelta makes the alert box exactly the size of its anchor area.
            messageBox.RectTransform().sizeDelta = Vector2.zero;
        }
        void Start()
        {
        }

        PetInfoUI petInfoUI;
        ChangeName changeName;
        public override void Refresh()
        {
            if (AppManager.Mode == PetMode.HistoryPet)
            {
                petInfoUI = ShowUI<PetInfoUI>();
            }
            else if (petInfoUI != null && petInfoUI.gameObject == null)
            {
                // A page still loading cannot be hidden, so it is closed before its load shows it.
                CloseUI<PetInfoUI>();
            }
            else
            {
                petInfoUI?.Hide();
            }

            if (AppManager.Mode == PetMode.MyPet)
            {
                changeName = ShowUI<ChangeName>();
            }
            else
            {
                changeName?.Hide();
            }
        }
        List<BaseUI> pages = new List<BaseUI>();
        /// <summary>
        /// Returns the single page of type T. On the first call the page is created and its prefab
        /// load started, so the result may not have a gameObject yet. Later calls show it only once
        /// built, since load completion shows it anyway.
        /// </summary>
        public T ShowUI<T>() where T : BaseUI, new()
        {
            var page = pages.OfType<T>().FirstOrDefault();
            if (page == null)
            {
                page = new T();
                // Listed before loading, as a cached prefab completes the load at once.
                pages.Add(page);
                Resources.LoadAsync<GameObject>("UI/" + page.path, go => LoadUIComplete(page, go));
            }
            else
            {
                if (page.gameObject != null)
                {
                    page.Show();
                }
            }
            return page;
        }
        void LoadUIComplete(BaseUI page, GameObject obj)
        {
            // A page closed while it was loading is no longer in the list and is not built.
            if (obj != null && pages.Contains(page))
            {
                // The page is built under this controller and shown right away.
                var instobj = Instantiate(obj, transform);
                page.Awake(instobj);
                page.Show();
            }
        }
        public void CloseUI<T>() where T : BaseUI, new()
        {
            var page = pages.OfType<T>().FirstOrDefault();
            if (page != null)
            {
                Destroy(page.gameObject);
                // Removing the page also makes a still pending load skip building it.
                pages.Remove(page);
            }
        }
        private void Update()
        {
            if (Input.GetButtonDown("Cancel"))
            {
                // Each Cancel press closes one message box.
                messageBox.CloseOne();
            }
        }
        public void ShowAlertBox(string message)
        {
            messageBox.ShowAlertBox(message);
        }
    }
}

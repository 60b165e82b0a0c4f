/*
 * Shows short toast messages by cloning a hidden template and hiding each copy once it has been
 * visible longer than showTime seconds. ShowAlertBox reuses an expired copy before creating a new
 * one. Update and CloseOne read the same start-time dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Time = UnityEngine.Time;
namespace ChildAPP.View
{
    public class MessageBox : UIBehaviour
    {
        /// <summary>
        /// Maps each toast copy to the Time.time it was last shown; copies are kept for reuse
        /// rather than destroyed.
        /// </summary>
        Dictionary<RectTransform, float> toasts = new Dictionary<RectTransform, float>();
        public RectTransform Toast;
        public float showTime = 3; 
        RectTransform rectTransform => this.transform as RectTransform;
        protected override void Awake()
        {

        }
        protected override void Start()
        {
            base.Start();
            if (this.rectTransform != null)
            {
                this.rectTransform.anchorMin = Vector2.zero;
                this.rectTransform.anchorMax = Vector2.one;
                this.rectTransform.sizeDelta = Vector2.zero;
                this.rectTransform.anchoredPosition = Vector2.zero;
            }
            Toast.gameObject.SetActive(false);
            Debug.Log(Toast,Toast);
            Debug.Log(Toast.parent,Toast.parent);
        }
        void Update()
        {
            foreach (var item in toasts)
            {
                // Example: with showTime 3, a toast shown at time 10 is hidden once Time.time
                // passes 13.
                if (Time.time - item.Value > showTime)
                {
                    item.Key.gameObject.SetActive(false);
                }
            }
            // Moving to the last sibling every frame keeps the box drawn above UI added later
            // under the same parent.
            this.transform.SetAsLastSibling();
        }
        public void ShowAlertBox(string message)
        {
            RectTransform rectTransform = null;
            foreach (var item in toasts)
            {
                if (Time.time - item.Value > showTime)
                {
                    rectTransform = item.Key;
                    break;
                }
            }
            if (rectTransform == null)
            {
                rectTransform = Instantiate(Toast.gameObject).transform as RectTransform;
                rectTransform.SetParent(Toast.parent,false);
            }
            rectTransform.gameObject.SetActive(true);
            rectTransform.GetComponentInChildren<Text>().text = message;
            rectTransform.GetComponent<ContentSizeFitter>().SetLayoutVertical();
            toasts.AddValue(rectTransform, Time.time);
        }
        public bool CloseOne()
        {
            // Closes the earliest-shown toast that is still shown; closed or expired ones are
            // skipped, so each press closes one more.
            var click = toasts.Where(k => k.Key.gameObject.activeSelf).OrderBy(k => k.Value)
                .FirstOrDefault().Key;
            // When no toast is shown, FirstOrDefault yields a default pair whose Key is null, so
            // false is returned.
            if (click != null)
            {
                click.gameObject.SetActive(false);
                // A start time of zero makes this copy count as expired, so ShowAlertBox can reuse
                // it.
                toasts[click] = 0;
                return true;
            }
            return false;
        }
    }

}

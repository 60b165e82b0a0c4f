/*
 * Base types for list entries: Refresh makes the entry visible before subclasses fill it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ChildAPP.View
{
    public abstract class ScrollItem : UIBehaviour
    {
    }

    public class ScrollItem<T> : ScrollItem
    {
        public virtual void Refresh(T data)
        {
            this.gameObject.SetActive(true);
        }
    }
}

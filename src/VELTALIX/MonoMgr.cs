/*
 * Gives non-MonoBehaviour code a per-frame update hook and a coroutine host through one persistent
 * MonoControl component. The static constructor creates it on first use of MonoMgr, and every
 * update and coroutine method routes to that component, so StopAllCoroutines stops coroutines
 * started by every caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VELTALIX
{
    public class MonoMgr
    {
        static readonly MonoControl monoControl;

        static MonoMgr()
        {
            monoControl = new GameObject("MonoMgr").AddComponent<MonoControl>();
            UnityEngine.Object.DontDestroyOnLoad(monoControl);
        }

        public static void AddUpdateAction(Action update)
        {
            // Delegate equality compares target and method, so the same method on the same object
            // is added once; a second add is logged and ignored.
            if (monoControl.update != null && monoControl.update.GetInvocationList().Contains(update))
            {
                Debug.Log("Method \"<color=yellow>" + update.Method.Name + "</color>\" is already in @update's invocationlist.");
                return;
            }
            monoControl.update += update;
        }

        public static void RemoveUpdateAction(Action action)
        {
            if (action != null && monoControl.update != null)
            {
                monoControl.update -= action;
            }
        }

        /// <summary>
        /// Removes each entry of the invocation list in turn, leaving update null.
        /// </summary>
        public static void RemoveAllUpdateAction()
        {
            if (monoControl.update != null)
            {
                var invocationlist = monoControl.update.GetInvocationList();
                Debug.Log("invocationlist count:" + invocationlist.Length);
                foreach (var item in invocationlist)
                {
                    monoControl.update -= item as Action;
                }
            }
            else
            {
                Debug.Log("No action on @update.");
            }
        }


        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return monoControl.StartCoroutine(routine);
        }

        public static Coroutine StartCoroutine(IEnumerator iEnum, Action callback, float delay = 0)
        {
            return monoControl.StartCoroutine(DoCoroutine(iEnum, callback, delay));
        }

        /// <summary>
        /// Runs iEnum to its end as a nested coroutine, then waits delay seconds and calls action;
        /// a null action ends right after iEnum.
        /// </summary>
        private static IEnumerator DoCoroutine(IEnumerator iEnum, Action action, float delay = 0)
        {
            yield return monoControl.StartCoroutine(iEnum);
            if (action == null)
                yield break;
            yield return new WaitForSeconds(delay);
            action.Invoke();
        }

        public static void StopAllCoroutines()
        {
            if (monoControl != null)
            {
                monoControl.StopAllCoroutines();
            }
        }
        public static void StopCoroutine(IEnumerator iEnumerator)
        {
            if (iEnumerator != null)
            {
                monoControl.StopCoroutine(iEnumerator);
            }
        }
        public static void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                monoControl.StopCoroutine(routine);
            }
        }
    }

    public class MonoControl : MonoBehaviour
    {
        /// <summary>
        /// Called once per frame from Update with every registered action; a handler that throws
        /// stops the ones after it for that frame.
        /// </summary>
        public Action update;
        private void Update()
        {
            if (update != null)
                update();
        }
    }
}

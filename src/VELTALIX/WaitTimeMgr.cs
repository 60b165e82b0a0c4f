/*
 * Runs delayed and conditional callbacks as coroutines on one persistent WaitTimeBehaviour created
 * by the static constructor on first use. The returned Coroutine handles can be passed to
 * CancelWait or StopCoroutine, while StopAllCoroutine and CancelAllWait stop every pending wait
 * from all callers at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;


namespace VELTALIX
{
    public class WaitTimeMgr
    {

        #region 自定义返回监听
        /// <summary>
        /// Empty component that exists only to host the coroutines.
        /// </summary>
        class WaitTimeBehaviour : MonoBehaviour
        {
            public WaitTimeBehaviour()
            {

            }
        }

        static readonly WaitTimeBehaviour waitBehaviour;
        static WaitTimeMgr()
        {
            if (waitBehaviour == null)
            {
                var go = new GameObject("WaitTimeBehaviour");
                UnityEngine.Object.DontDestroyOnLoad(go);
                waitBehaviour = go.AddComponent<WaitTimeBehaviour>();
            }
        }


        /// <summary>
        ///延时返回
        /// </summary>
        /// <param name="delay">延时时间</param>
        /// <param name="callback">返回事件</param>
        public static Coroutine WaitTime(float delay, UnityAction callback)
        {
            return waitBehaviour.StartCoroutine(Coroutine(delay, callback));
        }

        public static void StopAllCoroutine()
        {
            waitBehaviour.StopAllCoroutines();
        }


        /// <summary>
        /// 取消
        /// </summary>
        public static void CancelWait(ref Coroutine coroutine)
        {
            if (coroutine != null)
            {
                waitBehaviour.StopCoroutine(coroutine);
                // Nulling through ref empties the caller's handle, so a second cancel on it does
                // nothing.
                coroutine = null;
            }
        }

        /// <summary>
        /// 满足条件返回
        /// </summary>
        /// <param name="func">满足条件</param>
        /// <param name="action">返回事件</param>
        public static Coroutine WaitUntil(WaitUntil func, UnityAction action)
        {
            return waitBehaviour.StartCoroutine(Coroutine(func, action));
        }

        /// <summary>
        /// 取消
        /// </summary>
        public static void CancelAllWait()
        {
            waitBehaviour.StopAllCoroutines();
        }

        /// <summary>
        /// 协程
        /// </summary>
        static IEnumerator Coroutine(float delay, UnityAction callback)
        {
            // WaitForSeconds counts scaled time, so a timeScale of 0 holds the callback until time
            // runs again.
            yield return new WaitForSeconds(delay);

            if (callback != null)
                callback();
        }

        static IEnumerator Coroutine(WaitUntil until, UnityAction callback)
        {
            // Yields the caller's WaitUntil object, which Unity checks each frame until its
            // condition is true.
            yield return until;
            if (callback != null)
                callback();
        }
        #endregion
        /// <summary>
        /// Stops one wait but, unlike CancelWait, leaves the caller's handle set.
        /// </summary>
        public static void StopCoroutine(Coroutine waitTime)
        {
            if (waitTime != null)
                waitBehaviour.StopCoroutine(waitTime);
        }
    }
}

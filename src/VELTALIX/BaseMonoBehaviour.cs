/*
 * Generic MonoBehaviour base giving T a lazily found or created instance, plus a helper that plays
 * a sound through AudioMgr and runs an action once it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VELTALIX
{
    public class BaseMonoBehaviour<T> : MonoBehaviour where T : Component
    {
        private static T _instance;
        public static T Instance
        {
            get
            {
                if(_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }
                if(_instance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }
        public static T GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Each Awake overwrites the stored instance, so with several copies the last one awakened
        /// wins; none is destroyed.
        /// </summary>
        public virtual void Awake()
        {
            _instance = this as T;
        }

        Coroutine cor;
        /// <summary>
        /// Only one pending call per component: a new call stops the previous coroutine, whose
        /// action then never runs.
        /// </summary>
        public void PlayAndCall(string name, Action action, float delayTime = 0)
        {
            if (cor != null)
                StopCoroutine(cor);
            cor = StartCoroutine(CallAction(name, action, delayTime));
        }

        public IEnumerator CallAction(string name, Action action, float delayTime = 0)
        {
            // Rewinds the AudioMgr sound source first; an empty name skips the sound and waits
            // delayTime only, any other name waits the float PlaySound returns plus delayTime.
            AudioMgr.Instance.s_asSound.time = 0;
            float waitTime = 0;
            if(name == "")
            {
                waitTime = delayTime;
            }
            else
            {
                float length = AudioMgr.Instance.PlaySound(name);
                waitTime = length + delayTime;
            }
            yield return new WaitForSeconds(waitTime);
            cor = null;
            action();
        }
        public void StopPlayAndCall()
        {
            AudioMgr.Instance.StopSound();
            if (cor != null)
                StopCoroutine(cor);
        }
    }
}

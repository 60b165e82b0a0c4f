/*
 * Gives each subclass T one tracked component instance: GetInstance finds an existing T in the
 * loaded scenes or creates a GameObject for it, Awake rejects extra copies, and OnDestroy clears
 * the stored reference.
 */
using UnityEngine;
using System.Linq;

namespace CommonTool
{
    public abstract class InstanceMonoBehavior<T> : MonoBehaviour where T : InstanceMonoBehavior<T>
    {
        static T _instance;
        public static T GetInstance()
        {
            if (_instance == null)
            {
                // Takes the first T found among active objects; nothing here chooses which one
                // that is.
                _instance = FindObjectsOfType<T>().FirstOrDefault();
                if (_instance != null)
                {
                    return _instance;
                }
                if (_instance == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    _instance = go.AddComponent<T>();
                }
            }
            return _instance;
        }
        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                // Only the duplicate component is destroyed; its GameObject and any other
                // components on it stay.
                Destroy(this);
                return;
            }
            _instance = this as T;
        }
        /// <summary>
        /// Destroys the stored instance and its GameObject and clears the stored reference, only
        /// when the stored instance itself is destroyed; a second instance leaves them.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (_instance == this)
            {
                GameObject go = _instance.gameObject;
                Destroy(_instance);
                if (go != null)
                    Destroy(go);
                _instance = default(T);
            }
        }
    }
}

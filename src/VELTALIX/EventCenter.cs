/*
 * Routes named events to registered callbacks through one lazily created shared instance. Each
 * event key maps to a list of listeners, and each listener is identified by a name derived from
 * the handler's type and method; AddListener uses that name to reject duplicates and
 * RemoveListener uses it to find the entry. DispatchEvent calls the listeners in registration
 * order and then drops those registered as Single. A key appears on its first AddListener and
 * stays, even with an empty list, until RemoveListener(key) or RemoveAllListener drops it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VELTALIX
{
    public class EventCenter
    {
        static EventCenter _instance;
        public static EventCenter Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventCenter();
                }
                return _instance;
            }
        }
        // 事件Key = 监听者集合
        private Dictionary<string, List<EventListener>> dicEventListener = new Dictionary<string, List<EventListener>>();

        /// <summary>
        /// 添加时间监听
        /// </summary>
        public void AddListener(string eventKey, OnEventDelegate onEventDelegate, ListenerType listenerType = ListenerType.Default)
        {
            //添加事件
            if (!IsHaveEvent(eventKey))
            {
                // The list is created on the first registration for the key, so dispatching before
                // any AddListener finds no event.
                dicEventListener.Add(eventKey, new List<EventListener>());
            }

            string listenerName = GetListenerName(onEventDelegate);
            // The name leaves out the target instance, so a second object of the same class
            // registering the same method is logged and skipped rather than added.
            if (!IsHaveListener(dicEventListener[eventKey], listenerName))
            {
                EventListener el = new EventListener(listenerName, onEventDelegate.Target, onEventDelegate, listenerType);
                dicEventListener[eventKey].Add(el);
            }
            else
            {
                Debug.Log("Listener:" + listenerName + " is already in list of event:" + eventKey);
            }
        }
        /// <summary>
        /// 是否拥有此监听
        /// </summary>
        /// <param name="list"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool IsHaveListener(List<EventListener> list, string name)
        {
            // Linear scan by name; an empty list gives false.
            if (list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].listenerName.Equals(name))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The key joins the target's full type name (for a static method, its declaring type's), its
        /// type GUID and the method name. The target instance is not part of it.
        /// </summary>
        private string GetListenerName(OnEventDelegate e)
        {
            //Target - 由其定义方法的类的实例或空的静态方法
            //GUID - 为此实例生成的GUID
            var type = e.Target == null ? e.Method.DeclaringType : e.Target.GetType();
            // For example, method OnStart on an instance of Game.Menu gives "Game.Menu_" plus that
            // type's GUID plus "_OnStart".
            return type.FullName + "_" + type.GUID + "_" + e.Method.Name;
        }

        /// <summary>
        /// 删除事件监听
        /// </summary>
        /// <param name="eventKey"></param>
        /// <param name="onEventDelegate"></param>
        /// <returns></returns>
        public bool RemoveListener(string eventKey, OnEventDelegate onEventDelegate)
        {
            if (!IsHaveEvent(eventKey)) return false;
            string listenerName = GetListenerName(onEventDelegate);
            if (IsHaveListener(dicEventListener[eventKey], listenerName))
            {
                // Removes only the first entry with the name, which may have been registered by a
                // different instance of the same class.
                for (int i = 0; i < dicEventListener[eventKey].Count; i++)
                {
                    if (dicEventListener[eventKey][i].listenerName.Equals(listenerName))
                    {
                        dicEventListener[eventKey].Remove(dicEventListener[eventKey][i]);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 移除指定事件及监听者
        /// </summary>
        /// <param name="eventKey"></param>
        /// <returns></returns>
        public bool RemoveListener(string eventKey)
        {
            if (!IsHaveEvent(eventKey)) return false;

            dicEventListener[eventKey] = null;
            // Drops the key and its listeners together; later dispatches to it do nothing until a
            // listener is added again.
            dicEventListener.Remove(eventKey);
            return true;
        }
        /// <summary>
        /// 移除所有监听
        /// </summary>
        public void RemoveAllListener()
        {
            // Clears every key; the log line is written even when there was nothing to clear.
            if (dicEventListener.Count > 0)
            {
                dicEventListener.Clear();
            }
            Debug.Log("Remove all listener.");
        }
        /// <summary>
        /// 派发事件
        /// </summary>
        /// <param name="eventKey"></param>
        /// <param name="info"></param>
        public void DispatchEvent(string eventKey, EventInfo info)
        {
            // Unlike the other overload, this one logs a missing key.
            if (!IsHaveEvent(eventKey))
            {
                Debug.Log(eventKey + " not exsist in Dictionary.");
                return;
            }

            List<EventListener> delList = new List<EventListener>();
            // Count is read on every pass, so a listener added by a callback during dispatch is
            // called in the same dispatch. The same info object goes to every listener, so changes
            // one callback makes to it are seen by the next.
            for (int i = 0; i < dicEventListener[eventKey].Count; i++)
            {
                dicEventListener[eventKey][i].callback(info);
                // A callback may remove this event. Dispatch then stops, as in the other overload.
                if (!IsHaveEvent(eventKey))
                {
                    return;
                }
                if (dicEventListener[eventKey][i].listenerType.Equals(ListenerType.Single))
                {
                    delList.Add(dicEventListener[eventKey][i]);
                }
            }
            // Single listeners are removed only after the loop, so removal does not shift the
            // indexes being walked.
            if (delList.Count > 0)
            {
                for (int i = 0; i < delList.Count; i++)
                {
                    dicEventListener[eventKey].Remove(delList[i]);
                    Debug.Log("Removed:" + delList[i].listenerName);
                }
            }
            delList.Clear();
        }
        /// <summary>
        /// 派发时间
        /// </summary>
        /// <param name="eventKey"></param>
        /// <param name="param"></param>
        public void DispatchEvent(string eventKey, object param = null)
        {
            // A missing key returns without a log.
            if (!IsHaveEvent(eventKey))
            {
                return;
            }

            //处理Single监听者
            List<EventListener> delList = new List<EventListener>();
            for (int i = 0; i < dicEventListener[eventKey].Count; i++)
            {
                // Each listener gets its own EventInfo, with an empty eventType and param as data.
                dicEventListener[eventKey][i].callback(new EventInfo(param));
                // A callback that removes this event ends the dispatch here, and any Single
                // listeners already called stay registered.
                if (!IsHaveEvent(eventKey))
                {
                    return;
                }
                if (dicEventListener[eventKey][i].listenerType.Equals(ListenerType.Single))
                {
                    delList.Add(dicEventListener[eventKey][i]);
                }
            }
            //去掉已发送过的Single监听
            if (delList.Count > 0)
            {
                for (int i = 0; i < delList.Count; i++)
                {
                    dicEventListener[eventKey].Remove(delList[i]);
                    Debug.Log("Removed:" + delList[i].listenerName);
                }
            }
            delList.Clear();
        }
        /// <summary>
        /// 是否拥有此事件监听
        /// </summary>
        /// <param name="eventKey"></param>
        /// <returns></returns>
        private bool IsHaveEvent(string eventKey)
        {
            return dicEventListener.ContainsKey(eventKey);
        }


    }
}

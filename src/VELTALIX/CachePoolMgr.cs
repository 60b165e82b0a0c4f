/*
 * Keeps named pools of instantiated copies of a prefab, shared statically across the program. Each
 * pool lists every instance it made and parks idle ones under a holder object placed far from the
 * origin; an instance counts as free exactly while its parent is that holder. GetOne hands out a
 * free instance or makes a new one, the caller takes it by reparenting it, and RemoveObject
 * returns it by parenting it back. ClearCachePool destroys the instances and forgets the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VELTALIX
{
    public class CachePoolMgr
    {
        /// <summary>
        /// Pool name to pool, with one pool per name.
        /// </summary>
        private static Dictionary<string, PoolInfo> dicPool = new Dictionary<string, PoolInfo>();
        /// <summary>
        /// 创建对象池
        /// </summary>
        /// <param name="poolName"></param>
        /// <param name="obj"></param>
        /// <param name="count"></param>
        public static void CreateObjectPool(string poolName, GameObject obj, int count)
        {
            if (!dicPool.ContainsKey(poolName))
            {
                PoolInfo pool = new PoolInfo(poolName, obj, count);
                dicPool.AddValue(poolName, pool);
            }
            else
            {
                // For an existing name the obj argument is not used: count more copies of the
                // prefab the pool was first created with are added.
                PoolInfo pool = dicPool[poolName];
                for (int i = 0; i < count; i++)
                {
                    pool.CreateObject();
                }
            }
        }
        /// <summary>
        /// 获取对象池里要移除的对象
        /// </summary>
        /// <param name="poolName"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool RemoveObject(string poolName, GameObject obj)
        {
            // False when the pool name is unknown or the object was not created by that pool.
            if (dicPool.ContainsKey(poolName) && dicPool[poolName].RemoveObj(obj))
                return true;
            return false;
        }
        /// <summary>
        /// 移除对象池里的所有对象
        /// </summary>
        /// <param name="poolName"></param>
        /// <returns></returns>
        public static bool RemovePoolObject(string poolName)
        {
            if (dicPool.ContainsKey(poolName))
            {
                // Parents every instance back under the holder, so all of them become free.
                // Returns true whenever the pool exists, even if it is empty.
                foreach (GameObject item in dicPool[poolName].poolList)
                {
                    dicPool[poolName].RemoveObj(item);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取对象池里的一个对象
        /// </summary>
        /// <param name="poolName"></param>
        /// <returns></returns>
        public static GameObject GetOne(string poolName)
        {
            if (dicPool.ContainsKey(poolName))
            {
                // Null for an unknown pool name. A known pool never returns null, because it
                // instantiates a new copy when none is free.
                return dicPool[poolName].GetOne();
            }
            return null;
        }
        /// <summary>
        /// 清除对象池列表
        /// </summary>
        /// <param name="poolName"></param>
        public static void ClearCachePool(string poolName)
        {
            if (!dicPool.ContainsKey(poolName))
                return;
            // Destroys the instances before dropping the entry, so a later CreateObjectPool with
            // this name starts a fresh pool.
            dicPool[poolName].ClearPool();
            dicPool.Remove(poolName);
        }
        /// <summary>
        /// 清除对象池
        /// </summary>
        public static void ClearCachePool()
        {
            foreach (var item in dicPool.Values)
            {
                item.ClearPool();
            }
            dicPool.Clear();
        }

    }
    public class PoolInfo
    {
        public GameObject obj;
        /// <summary>
        /// The count given at construction; later CreateObject calls don't change it.
        /// </summary>
        public int count;
        public string poolName;
        private Transform parent = null;
        public List<GameObject> poolList = new List<GameObject>();

        public PoolInfo(string name, GameObject go, int num)
        {
            poolName = name;
            obj = go;
            count = num;

            for (var i = 0; i < count; i++)
            {
                CreateObject();
            }
        }
        /// <summary>
        /// 创建对象池
        /// </summary>
        /// <returns></returns>
        public GameObject CreateObject()
        {
            //相当于创建空容器存储对象
            if (parent == null)
            {
                // The holder is made on first use and shared by every instance of the pool. It
                // sits at 9999 on each axis, keeping parked objects far from the origin.
                parent = new GameObject(poolName).transform;
                parent.position = Vector3.one * 9999;
            }
            GameObject gameobj = GameObject.Instantiate(obj);
            gameobj.transform.SetParent(parent);
            gameobj.transform.localPosition = Vector3.zero;
            poolList.Add(gameobj);
            return gameobj;
        }
        /// <summary>
        /// 获取对象
        /// </summary>
        /// <returns></returns>
        public GameObject GetOne()
        {
            //逈历容器，寻找其是否有可用元素
            for (int i = 0; i < poolList.Count; i++)
            {
                // Returns the first instance still parked under the holder without moving it, so
                // the caller must reparent it; until then, repeated calls return the same
                // instance. A pool with none free grows by one.
                if (poolList[i].transform.parent == parent)
                {
                    return poolList[i];
                }
            }
            return CreateObject();
        }
        /// <summary>
        /// 移除对象
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool RemoveObj(GameObject obj)
        {
            //判定隐藏对象是否在容器中
            if (poolList.Contains(obj))
            {
                //设置父容器
                obj.transform.SetParent(parent);
                // Resetting the local position puts the returned object at the holder's position;
                // its active state is left as it is.
                obj.transform.localPosition = Vector3.zero;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 清除对象池所有对象
        /// </summary>
        public void ClearPool()
        {
            // Removes entries from the front until the list is empty. Destroy takes effect at the
            // end of the frame, but the list entries go at once.
            while (poolList.Count > 0)
            {
                GameObject.Destroy(poolList[0]);
                poolList.RemoveAt(0);
            }
        }

    }
}

/*
 * Keeps reusable objects. GetObject pops an idle one off a stack, or makes one through the Create
 * delegate, then runs ToAlive on it and returns it. ReleaseObj runs Release and pushes the object
 * back. Every object the pool makes stays in objects, and only those objects can be released. The
 * three delegates must be set, by the three-argument constructor or by a subclass, before objects
 * are requested; GameObjectPool fills them with prefab cloning, deactivation and activation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectPool<T> where T : class
{
    protected Func<T> Create;
    protected Action<T> Release;
    protected Action<T> ToAlive;

    /// <summary>
    /// objects lists every instance the pool has made, in use or idle; disableObj holds only the
    /// idle ones.
    /// </summary>
    protected List<T> objects = new List<T>();
    protected Stack<T> disableObj = new Stack<T>();

    public ObjectPool()
    {
    }

    public ObjectPool(Func<T> create, Action<T> release, Action<T> alive)
    {
        Create = create;
        Release = release;
        ToAlive = alive;
    }

    public T GetObject()
    {
        T go = default(T);
        try
        {
            // Idle objects are reused first; a null popped from the stack is dropped and the next
            // one is tried, so a destroyed entry never reaches the caller (a destroyed Unity
            // object equals null only through Equals here, as T is generic).
            if (disableObj.Count > 0)
            {
                go = disableObj.Pop();
                if (go != null && !go.Equals(null))
                {
                    ToAlive(go);
                    return go;
                }
                else
                {
                    return GetObject();
                }
            }
            else
            {
                go = Create();
                objects.Add(go);
                ToAlive(go);
                return go;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        // Reached only after a delegate threw: go is null if Create failed, or the popped or newly
        // made object if ToAlive failed.
        return go;
    }

    public void ReleaseObj(T obj)
    {
        if (objects.Contains(obj))
        {
            try
            {
                Release(obj);
                // The check keeps a double release from pushing one object twice, which would let
                // two later callers receive the same instance.
                if (!disableObj.Contains(obj))
                {
                    disableObj.Push(obj);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public void ReleaseAll()
    {
        foreach (var o in objects)
            ReleaseObj(o);
    }

    public void Prepare(int count)
    {
        // Counts every object already made, in use or not: with 3 made and count 5, two are
        // created and parked idle, and a count of 3 or less does nothing.
        for (int i = objects.Count; i < count; i++)
        {
            T t = Create();
            objects.Add(t);
            ReleaseObj(t);
        }
    }
}

public class GameObjectPool : ObjectPool<GameObject>
{
    GameObject prefab;

    private GameObjectPool()
    {
    }

    public GameObjectPool(GameObject prefab)
    {
        this.prefab = prefab;
        // Clones keep the prefab's inactive state, so they stay hidden until Alive activates them.
        prefab.gameObject.SetActive(false);
        Create = CreateObject;
        Release = ReleaseObject;
        ToAlive = Alive;
    }

    void Alive(GameObject obj)
    {
        obj.gameObject.SetActive(true);
    }

    void ReleaseObject(GameObject obj)
    {
        if (obj != null)
            obj.SetActive(false);
    }

    GameObject CreateObject()
    {
        return UnityEngine.Object.Instantiate(prefab, prefab.transform.parent, false);
    }

    public void Destroy(bool destroyPrefab = false)
    {
        // Releasing first deactivates every instance; clearing both collections afterwards lets
        // the pool start over from the same prefab.
        ReleaseAll();
        foreach (var o in objects)
        {
            if (o != null)
                GameObject.Destroy(o);
        }

        objects.Clear();
        disableObj.Clear();
        if (destroyPrefab && prefab != null)
            GameObject.Destroy(prefab);
    }
}

/*
 * Static helpers for searching Unity transform hierarchies, reading components up the parent
 * chain, turning 3D and UI positions into screen-space or sector queries, and small GameObject
 * utilities. Most searches recurse through `Transform.childCount` and `GetChild`, and many build
 * and return a new list on each call. One exception is `AllChild`, which fills and returns a
 * single static list shared by every caller. The generic parent lookups call each other:
 * `GetComponentsInParent` repeatedly uses `GetComponentInParent` and restarts from each match.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

//索引相键方法,多为静态方法;

public static class TransformHelper
{
    /// <summary>
    /// Checks the direct children with `Transform.Find` first, then descends depth-first child by
    /// child, so a match at the first level wins over any deeper one.
    /// </summary>
    public static Transform FindChild(Transform trans, string goName)
    {
        //在指定物体trans下，寻找子物体名称serchName的方法;
        //Transform.Find方法只能找到当前层级的下级物体，无法跨层级寻找；
        Transform child = trans.Find(goName);
        if (child != null)
            return child;
        Transform goChild = null;
        for (int i = 0; i < trans.childCount; i++)
        {
            child = trans.GetChild(i);
            goChild = FindChild(child, goName);
            if (goChild != null)
                return goChild;
        }
        return null;
    }

    //获取GameObject的全层次结构名称；
    public static string GetFullName(this Transform go, Transform root = null)
    {
        string name = go.gameObject.name;
        Transform parent = go;
        // Climbs until it reaches `root` or passes the top, and does not prepend `root`'s own
        // name. For A/B/C with go = C: root = A gives "B/C", and a null root gives "A/B/C".
        while (parent != root && parent != null)
        {
            parent = parent.parent;
            if (parent != root && parent != null)
                name = parent.gameObject.name + "/" + name;
        }
        return name;
    }

    /// <summary>
    /// Shared buffer: every call to `AllChild` clears and refills this same instance, so a list
    /// returned earlier changes on the next call.
    /// </summary>
    static List<Transform> list_TransformAllChild = new List<Transform>();
    public static List<Transform> AllChild(Transform trans, Func<Transform, bool> deligate)
    {
        list_TransformAllChild.Clear();
        recurrence(trans, list_TransformAllChild, deligate);
        return list_TransformAllChild;
    }
    /// <summary>
    /// Pre-order walk over all descendants of `trans` (not `trans` itself), adding each one the
    /// predicate accepts.
    /// </summary>
    static void recurrence(Transform trans, List<Transform> tempList, Func<Transform, bool> deligate)
    {
        int cnt = trans.childCount;
        for (int i = 0; i < cnt; i++)
        {
            var child = trans.GetChild(i);
            if (deligate(child))
                tempList.Add(child);
            recurrence(child, tempList, deligate);
        }
    }

    /// <summary>
    /// 让自身朝向目标点;
    /// </summary>
    /// <param name="targetDirection">目标方向;</param>
    /// <param name="transform">自身变换;</param>
    /// <param name="rotationSpeed">朝向速度;</param>
    public static void LookAtTarget(Vector3 targetDirection, Transform transform, float rotationSpeed)
    {
        // A zero vector gives `LookRotation` no direction to face, so the rotation is left
        // unchanged.
        if (targetDirection != Vector3.zero)
        {
            Quaternion targetRotation = Quaternion.LookRotation(targetDirection, Vector3.up);
            // `rotationSpeed` is the Lerp fraction and is clamped to 0..1, so 0.1 turns 10% of the
            // remaining angle per call and 1 snaps to the target.
            transform.rotation = Quaternion.Lerp(transform.rotation, targetRotation, rotationSpeed);
        }
    }

    /// <summary>
    /// 扇形检索,返回在指定扇形区域内的碰撞体集合,有序按照与指定点的距离从小到大排序;
    /// </summary>
    public static Collider[] AroundFind(Vector3 centure, Vector3 dirction, float radius, float halfAngle, float hight, LayerMask layerMask)
    {
        //投影压缩到水平面;
        dirction = Vector3.ProjectOnPlane(dirction, Vector3.up);
        // Returns null, not an empty array, when nothing lies in the sphere.
        Collider[] sphereHits = Physics.OverlapSphere(centure, radius, layerMask);
        if (sphereHits.Length == 0)
            return null;

        Collider[] angularHits = CollectionHelper.FindAll(sphereHits, p =>
        {
            //从扇形的中心点连向扇形区域的射线,顶点不在水平面上,我们要压缩到水平面,方便之后的角度计算;
            var dir = p.transform.position;
            dir.y = centure.y;
            // The offset is flattened to `centure`'s height, so the angle, in degrees, is
            // horizontal only, and height is tested separately against `hight`. Both tests use
            // strict less-than.
            var currentAngle = Vector3.Angle(dir - centure, dirction);
            var currentHight = Mathf.Abs(p.transform.position.y - centure.y);
            return currentAngle < halfAngle && currentHight < hight;
        });
        if (angularHits == null)
            return null;
        CollectionHelper.OrderBy(angularHits, p =>
        {
            // Sorting uses the squared full 3D distance, including the vertical offset ignored in
            // the angle test.
            return (p.transform.position - centure).sqrMagnitude;
        });
        return angularHits;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<Transform> GetChildCollection(this Transform obj)
    {
        // Holds only the direct children, in sibling order.
        List<Transform> objList = new List<Transform>();
        for (int i = 0; i < obj.childCount; i++)
        {
            objList.Add(obj.GetChild(i));
        }
        return objList;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<GameObject> GetChildCollection(this GameObject obj)
    {
        return obj.transform.GetChildCollection().ConvertAll(T => T.gameObject);
    }

    public static Transform GetRootParent(this Transform obj)
    {
        Transform current = obj;
        // Walks up to the topmost ancestor; returns `obj` itself when it has no parent.
        while (current.parent != null)
        {
            current = current.parent;
        }
        return current;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static void CopyComponent(GameObject origin, GameObject target)
    {
        var components = origin.GetComponents<Component>();
        foreach (var component in components)
        {
            // Adds one component of each type found on `origin`; field values are not copied.
            target.AddComponent(component.GetType());
        }
    }

    public static void ChangeScriptTo(this MonoBehaviour origin, MonoBehaviour target)
    {
        // `target` is enabled before `origin` is disabled.
        target.enabled = true;
        origin.enabled = false;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static void FindGameObjectsWithTagRecursive(this Transform obj, string tag, ref List<Transform> transList)
    {
        foreach (Transform child in obj.transform.GetChildCollection())
        {
            // Descendants are checked before the child itself, so deeper matches are appended
            // first. `obj` itself is never tested, and `transList` is appended to rather than
            // cleared.
            if (child.childCount > 0)
            {
                child.FindGameObjectsWithTagRecursive(tag, ref transList);
            }
            if (child.tag == tag)
            {
                transList.Add(child);
            }
        }
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<Transform> FindRecursive(this Transform obj, string name, bool ignoreCase = false)
    {
        // With T = Transform every child passes the type test, so only the name filters. Unlike
        // the generic version, comparison defaults to case-sensitive.
        return FindRecursive<Transform>(obj, name, ignoreCase);
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<Transform> FindRecursive(this Transform obj, Predicate<Transform> match)
    {
        List<Transform> list = new List<Transform>();
        // Unlike the other searches, this one also tests `obj` itself, adding it before its
        // descendants.
        if (match(obj))
        {
            list.Add(obj);
        }
        for (int i = 0; i < obj.childCount; i++)
        {
            list.AddRange(FindRecursive(obj.GetChild(i), match));
        }
        return list;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<T> FindRecursive<T>(this Transform obj, string name, bool ignoreCase = true) where T : Component
    {
        List<T> list = new List<T>();

        for (int i = 0; i < obj.transform.childCount; i++)
        {
            Transform child = obj.transform.GetChild(i);
            if (child is T || child.GetComponents<T>().Length >= 1)
            {
                // A null or empty `name` accepts every child that has a T.
                if (string.IsNullOrEmpty(name) || string.Equals(child.gameObject.name, name, ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.Ordinal))
                {
                    // Adds only the first T on the child, even when it has several.
                    list.Add(child.GetComponent<T>());
                }
            }

            if (child.childCount > 0)
            {
                list.AddRange(child.FindRecursive<T>(name, ignoreCase));
            }
        }
        return list;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static void FindGameObjectsWithTagRecursive(this GameObject obj, string tag, ref List<GameObject> objList)
    {
        List<Transform> transList = new List<Transform>();
        obj.transform.FindGameObjectsWithTagRecursive(tag, ref transList);
        objList.AddRange(transList.ConvertAll(T => T.gameObject));
    }

    public static T GetComponentInParent<T>(this Component com, int parentLevel = 1, int searchDepth = int.MaxValue) where T : Component
    {
        // `searchDepth` is decremented before the test, so a value n examines n-1 ancestors. For
        // example, 3 checks the parent and grandparent and then returns null.
        searchDepth--;
        if (com != null && searchDepth > 0)
        {
            var parent = com.transform.parent;
            if (parent != null)
            {
                T t = parent.GetComponent<T>();

                if (t != null)
                {
                    // `parentLevel` counts matching ancestors, so 2 skips the nearest parent
                    // holding a T and returns the next one up.
                    parentLevel--;
                    if (parentLevel == 0)
                        return t;
                }
            }
            return com.transform.parent.GetComponentInParent<T>(parentLevel, searchDepth);
        }

        return null;
    }

    /// <summary>
    /// 此方法会产生GC,使用前记得判空;
    /// </summary>
    public static List<T> GetComponentsInParent<T>(this Component com, int parentLevel = 1, int searchDepth = int.MaxValue) where T : Component
    {
        List<T> list = new List<T>();
        searchDepth--;
        // Finds the next qualifying ancestor, then recurses from that match, so results run from
        // nearest to farthest.
        var t = com.GetComponentInParent<T>(parentLevel, searchDepth);
        if (t != null)
        {
            list.Add(t);
            if (t.transform.parent != null)
            {
                list.AddRange(t.GetComponentsInParent<T>(parentLevel, searchDepth));
            }
        }
        return list;
    }

    public static void SendMessage<T>(this GameObject go, UnityAction<T> action)
    {
        // T has no Component constraint, so an interface type also works here. Every component of
        // that type receives `action`.
        var arr = go.GetComponents<T>();
        if (arr == null || arr.Length == 0)
        {
            Debug.LogError(go.name + " does not have component of " + typeof(T).Name);
            return;
        }

        for (int i = 0; i < arr.Length; i++)
        {
            var item = arr[i];
            action(item);
        }
    }

    public static RectTransform RectTransform(this UIBehaviour obj)
    {
        return obj.transform as RectTransform;
    }

    public static Rect RectTransfromToScreenRect(this RectTransform rectTransform, Camera camera)
    {
        // Rect min and max are local corners. They are mapped to world space and then to the
        // screen, and width and height are the differences of those screen points.
        var c1 = rectTransform.rect.min;
        var c2 = rectTransform.rect.max;

        var c1W = rectTransform.TransformPoint(c1);
        var c2W = rectTransform.TransformPoint(c2);

        var c1S = RectTransformUtility.WorldToScreenPoint(camera, c1W);
        var c2S = RectTransformUtility.WorldToScreenPoint(camera, c2W);



        return new Rect(c1S.x, c1S.y, c2S.x - c1S.x, c2S.y - c1S.y);
    }

    public static Canvas Canvas(this UIBehaviour obj)
    {
        // Reads the `Canvas` only from the hierarchy's topmost transform, giving null when that
        // root has none.
        return obj.transform.root.GetComponent<Canvas>();
    }

    public static Rect ToScreenRect(this RectTransform rectTransform, Camera camera = null)
    {
        // With no arguments this call resolves to Unity's own `Component.GetComponentInParent`,
        // which also checks the object itself, rather than the extension above.
        var canvas = rectTransform.GetComponentInParent<Canvas>();
        var corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        var screenRect = new Rect();
        // An overlay canvas has no camera: its world corners are already screen points.
        if (camera == null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            camera = canvas.worldCamera ?? Camera.main;
        // `GetWorldCorners` orders corners from bottom-left clockwise, so index 0 is bottom-left
        // and index 2 is top-right.
        var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        var max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        screenRect.min = min;
        screenRect.max = max;
        return screenRect;
    }
}

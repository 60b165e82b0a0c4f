/*
 * Shows a spinning busy indicator over a UI parent until a set of completion checks all report
 * true. ShowLoading reuses the icon already under that parent, or instantiates the UI/LoadingIcon
 * prefab, and adds the caller's check, so several waits share one icon. Each frame after the
 * delay, Update polls the checks, drops those that return true, and destroys the icon when none
 * remain; the static list is the registry of live icons.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;

public class LoadingIcon : UIBehaviour
{
    public bool showLog;
    public Image Background;
    public Image Icon;
    public float delay;

    const float constDalay = 0.2f;
    const float constBGAlpha = 0.2f;
    public List<Func<bool>> Actions = new List<Func<bool>>();

    private static List<LoadingIcon> list = new List<LoadingIcon>();

    float curTime;
    void Update()
    {
        // Until curTime reaches delay both images stay hidden, so short waits never flash the
        // icon.
        if (curTime < delay)
        {
            Icon.enabled = false;
            Background.enabled = false;
        }
        else
        {
            Icon.enabled = true;
            Background.enabled = true;
            TransformHelper.RectTransform(this).offsetMax = TransformHelper.RectTransform(this).offsetMin = Vector2.zero;
            float t = Time.time % 1;
            float mt = Mathf.Sin(t * 0.5f * Mathf.PI) * 2;
            // Eased spin: at t=0 the angle is 0, at t=0.5 it is (0.5+1.414)/3*2 ≈ 1.28 turns, and
            // near t=1 it nears 2 turns (-720°), which looks the same as 0, so the wrap each
            // second is seamless.
            t = (t + mt) / 3 * 2;
            Icon.rectTransform.eulerAngles = new Vector3(0, 0, -360 * t);
            // Iterating a copy lets finished checks be removed from Actions inside the loop.
            foreach (var item in Actions.ToArray())
            {
                if (showLog)
                    Debug.Log(item.Method.DeclaringType + "." + item.Method);
                if (item() == true)
                {
                    Actions.Remove(item);
                }
            }

            // Keeps the icon drawn above its sibling UI.
            transform.SetAsLastSibling();
            if (Actions.Count == 0)
            {
                lock (list)
                {
                    list.Remove(this);
                }
                DestroyImmediate(gameObject);
            }
        }
        curTime += Time.deltaTime;
    }

    protected override void OnDisable()
    {
        if (Actions.Count > 0)
        {
            StringBuilder logBuilder = new StringBuilder();
            logBuilder.Append("loadingicon 在未完成时隐藏");
            foreach (var item in Actions)
            {
                logBuilder.AppendLine(item.Method.DeclaringType + "." + item.Method);
            }
            Debug.LogWarning(logBuilder);
        }
        Actions.Clear();
        lock (list)
        {
            if (list.Contains(this))
            {
                list.Remove(this);
            }
        }
    }
    static LoadingIcon Create(RectTransform parent)
    {
        lock (list)
        {
            foreach (var item in list)
            {
                if (item != null && item.transform.parent == parent)
                {
                    return item;
                }
            }
        }

        return Instantiate(Resources.Load<GameObject>("UI/LoadingIcon"), parent, false).GetComponent<LoadingIcon>();
    }

    public static LoadingIcon ShowLoading(RectTransform parent, Func<bool> IsComplete, float delay = constDalay, float bgAlpha = constBGAlpha)
    {
        var loadingIcon = Create(parent);
        loadingIcon.gameObject.SetActive(true);
        if (!list.Contains(loadingIcon))
            list.Add(loadingIcon);
        loadingIcon.Actions.Add(IsComplete);
        loadingIcon.delay = delay;
        loadingIcon.Background.color = new Color(0, 0, 0, bgAlpha);

        return loadingIcon;
    }
}

/*
 * Extension helpers for Unity UI, XML configuration, file search and textures.
 * AddEventTriggerEvent and SetImageAndAspectRatio both add missing components through the
 * AddComponent extension on Component. GetValue and GetValues read child elements' name and value
 * attributes. FindFiles walks a directory tree recursively. The two ScaleTexture overloads share
 * one bilinear resampling loop and differ only in how the output size is chosen.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;


public static class ExtentionMethod
{
    /// <summary>
    /// Reuses the first existing entry for eventType, or else creates and registers one. With
    /// removeAll true, earlier listeners are cleared, so the callback replaces them. With false,
    /// listeners pile up, and the same callback passed twice fires twice.
    /// </summary>
    public static void AddEventTriggerEvent(this UIBehaviour uiBehaviour, EventTriggerType eventType,UnityEngine.Events.UnityAction<BaseEventData> callback,bool removeAll=true)
    {
        EventTrigger.Entry entry = null;
        EventTrigger eventTrigger = uiBehaviour.GetComponent<EventTrigger>();
        if (eventTrigger!=null)
        {
            foreach (var item in eventTrigger.triggers)
            {
                if (item.eventID== eventType)
                {
                    entry = item;
                    break;
                }
            }
        }
        else
        {
            // UIBehaviour is a Component, so this goes through the AddComponent extension below.
            eventTrigger = uiBehaviour.AddComponent<EventTrigger>();
        }

        if (entry==null)
        {
            entry = new EventTrigger.Entry();
            entry.eventID = eventType;
            entry.callback = new EventTrigger.TriggerEvent();
            eventTrigger.triggers.Add(entry);
        }

        if (removeAll)
        {
            entry.callback.RemoveAllListeners();
        }
        entry.callback.AddListener(callback);

    }
    /// <summary>
    /// Returns the value attribute of the first "key" child whose name matches, ignoring case. A
    /// lookup that finds nothing is logged and returns the empty string, which is the same result
    /// as a match with no value attribute.
    /// </summary>
    public static string GetValue(this XmlNode xmlElement, string keys)
    {
        XmlNodeList xnl = xmlElement.SelectNodes("key");
        if (xnl != null)
        foreach (XmlElement rss in xnl)
        {
            if (rss.HasAttributes)
            {
                string key = rss.GetAttribute("name");
                if (!string.IsNullOrEmpty(key)&& string.Equals(key,keys,StringComparison.CurrentCultureIgnoreCase)) {
                    return rss.GetAttribute("value");
                }
            }
        }
        Debug.Log("没有找到xml:"+xmlElement.Name+"对应值:"+keys);
        return string.Empty;
    }
    /// <summary>
    /// Unlike GetValue, keys are case-sensitive here. A repeated name makes Dictionary.Add throw,
    /// so the element names must be unique.
    /// </summary>
    public static Dictionary<string,string> GetValues(this XmlNode xmlElement, string elementname="key")
    {
        Dictionary<string, string> dic = new Dictionary<string, string>();
        XmlNodeList xnl = xmlElement.SelectNodes(elementname);
        if (xnl != null)
        foreach (XmlElement rss in xnl)
        {
            if (rss.HasAttributes)
            {
                string key = rss.GetAttribute("name");
                string value =  rss.GetAttribute("value");
                dic.Add(key, value);
            }
        }
        return dic;
    }

    /// <summary>
    /// A file is kept when its name contains key or matches it as a regex, and contains none of the
    /// ex strings (ignoring case). A subdirectory whose name contains an ex string is skipped
    /// together with its whole subtree.
    /// </summary>
    public static FileInfo[] FindFiles(this DirectoryInfo directory,string key,string[] ex=null)
    {
        List<FileInfo> list = new List<FileInfo>();
        // A key that is no valid pattern is matched as plain text only.
        try { new Regex(key); } catch (ArgumentException) { key = Regex.Escape(key); }
        foreach (FileInfo item in directory.GetFiles())
        {
            // Once a key has been escaped, it appears in file names without its backslashes, so
            // the Regex branch is what finds those names.
            if (item.Name.IndexOf(key)>=0|| Regex.IsMatch(item.Name, key))
            {
                bool bf = false;
                if (ex!=null)
                {
                    foreach (var exItem in ex)
                    {
                        bf|= item.Name.IndexOf(exItem, StringComparison.CurrentCultureIgnoreCase) >= 0;
                    }
                }
                if (!bf) {
                    list.Add(item);
                }
                
            }
        }
        foreach (DirectoryInfo item in directory.GetDirectories())
        {
            bool bf = false;
            if (ex != null)
            {
                foreach (var exItem in ex)
                {
                    bf |= item.Name.IndexOf(exItem, StringComparison.CurrentCultureIgnoreCase) >= 0;
                }
            }
            if (!bf)
            {
                // Passes down the key as possibly escaped, so every level matches it the same way.
                list.AddRange(item.FindFiles(key, ex));
            }
        }
        return list.ToArray();
    }
    public static string ToLongString(this Vector3 vector)
    {
        // Each axis gets five decimals, so (1, 2.5, 0) gives "(1.00000,2.50000,0.00000)". The
        // decimal separator follows the current culture.
        return "(" + vector.x.ToString("f5") + "," + vector.y.ToString("f5") + "," + vector.z.ToString("f5") + ")";
    }

    public static T AddComponent<T>(this Component c) where T:Component
    {
        return c.gameObject.AddComponent<T>();
    }
    public static void SetImageAndAspectRatio(this Image image, Sprite s)
    {
        if (image==null)
        {
            return;
        }
        image.sprite = s;
        AspectRatioFitter ratio = image.GetComponent<AspectRatioFitter>();
        if (ratio==null)
        {
            ratio = image.AddComponent<AspectRatioFitter>();
            // Only a newly created fitter gets FitInParent; an existing one keeps its own mode.
            ratio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
          
        }
        if (s!=null)
        {
            // A 200×100 sprite gives 2.
            ratio.aspectRatio = s.rect.width / s.rect.height;
        }
        else
        {
            ratio.aspectRatio = 1f;
        }
        

    }

    
    /// <summary>
    /// size scales both sides and rounds up, so a 101×51 source at 0.5 gives 51×26. Pixels are
    /// sampled bilinearly at normalized coordinates j/width and i/height. This requires a readable
    /// source texture.
    /// </summary>
    public static Texture2D ScaleTexture(this Texture2D source, float size)
    {
        Texture2D result = new Texture2D(Mathf.CeilToInt(source.width * size), Mathf.CeilToInt(source.height * size), source.format, false);

        for (int i = 0; i < result.height; i++)
        {
            for (int j = 0; j < result.width; j++)
            {
                Color newColor = source.GetPixelBilinear((float)j / result.width, (float)i / result.height);
                result.SetPixel(j, i, newColor);
            }
        }
        // Uploads the written pixels to the GPU; without this the result would not show the new
        // pixels.
        result.Apply();
        return result;
    }
    /// <summary>
    /// Same resampling as the other overload, but the output size is given directly and may change
    /// the aspect ratio.
    /// </summary>
    public static Texture2D ScaleTexture(this Texture2D source, int targetWidth, int targetHeight)
    {
        Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, false);

        for (int i = 0; i < result.height; i++)
        {
            for (int j = 0; j < result.width; j++)
            {
                Color newColor = source.GetPixelBilinear((float)j / result.width, (float)i / result.height);
                result.SetPixel(j, i, newColor);
            }
        }
        result.Apply();
        return result;
    }
}

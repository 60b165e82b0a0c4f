/*
 * Sends Unity-side events to the Android host activity. Each outgoing call wraps its work in a
 * Runable, a proxy that Java sees as java.lang.Runnable, and posts it with runOnUiThread so the
 * activity method runs on Android's UI thread rather than Unity's. The activity reference is
 * looked up once from UnityPlayer and cached.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using LitJson;
using System;
using UnityEngine;

public class AndroidPlatformInterface : IPlatformInterface
{
    public class Runable : AndroidJavaProxy
    {
        readonly Action action;

        public Runable(Action action) : base("java.lang.Runnable")
        {
            this.action = action;
        }

        public void run()
        {
            // Exceptions are logged here instead of escaping into the Java thread that invoked
            // run.
            try
            {
                action();

            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
    static AndroidJavaObject currentActivity = null;

    public static AndroidJavaObject CurrentActivity
    {
        get
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                return null;
            }
            if (currentActivity == null)
            {
                currentActivity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
            }
            return currentActivity;
        }
    }

    protected override void OnInit()
    {
        CurrentActivity.Call("runOnUiThread", new Runable(() =>
        {
            CurrentActivity.Call("unityInitFinish");
        }));
    }
    public override void SendChangeNickName(string value)
    {
        CurrentActivity.Call("runOnUiThread", new Runable(() =>
        {
            CurrentActivity.Call("changeNickName", value);
        }));
    }
}

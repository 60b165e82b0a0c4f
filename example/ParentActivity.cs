// The Android parent app's current activity, as the scripts reach it through the Android bridge
// (UnityPlayer.currentActivity): it runs runnables on its own UI thread and answers the two calls
// the scripts make, printing each call and recording it for tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Example
{
    public sealed class ParentActivity : AndroidJavaObject
    {
        readonly BlockingCollection<AndroidJavaProxy> queue = new BlockingCollection<AndroidJavaProxy>();
        readonly Thread uiThread;
        readonly List<string> calls = new List<string>();
        int pending;

        public ParentActivity()
        {
            uiThread = new Thread(RunUiThread) { IsBackground = true, Name = "parent UI thread" };
            uiThread.Start();
        }

        /// <summary>The calls so far ("runOnUiThread", "unityInitFinish", "changeNickName NAME"), each marked " (UI thread)" when made there.</summary>
        public string[] Calls
        {
            get { lock (calls) return calls.ToArray(); }
        }

        /// <summary>Waits until the UI thread has run every runnable posted so far.</summary>
        public void WaitIdle()
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref pending) == 0, 5000);
        }

        void Record(string call)
        {
            if (Thread.CurrentThread == uiThread) call += " (UI thread)";
            lock (calls) calls.Add(call);
            Console.WriteLine("[parent] " + call);
        }

        // The Java methods the scripts call through AndroidJavaObject.Call.
        void runOnUiThread(AndroidJavaProxy runnable)
        {
            Record("runOnUiThread");
            Interlocked.Increment(ref pending);
            queue.Add(runnable);
        }
        void unityInitFinish() => Record("unityInitFinish");
        void changeNickName(string name) => Record("changeNickName " + name);

        void RunUiThread()
        {
            foreach (var runnable in queue.GetConsumingEnumerable())
            {
                try { runnable.Invoke("run", new object[0]); }
                catch (Exception e) { Console.WriteLine("[parent] " + e.GetType().Name + ": " + e.Message); }
                Interlocked.Decrement(ref pending);
            }
        }
    }
}

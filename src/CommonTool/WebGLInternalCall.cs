/*
 * Calls JavaScript functions of the page hosting a WebGL build through Application.ExternalCall;
 * each public method names one function, and every call is logged first.
 */
using UnityEngine;

namespace CommonTool
{
    public class WebGLInternalCall
    {
        public static void UnityLog(string text)
        {
            ExternalCall("UnityLog", text);
        }


        public static void WebCallTest(string text)
        {
            ExternalCall("WebCallTest", text);
        }

       


        public static void HideLoading()
        {
            ExternalCall("HideLoading");
        }

        public static void Call(string text)
        {
            ExternalCall("Call", text);
        }

        public static void toLinkChart(string text)
        {
            ExternalCall("toLinkChart", text);
        }
        public static void toLinkChart()
        {
            ExternalCall("toLinkChart");
        }
        public static void toLinkWarning(string text)
        {
            ExternalCall("toLinkWarning", text);
        }
        public static void toLinkWarning()
        {
            ExternalCall("toLinkWarning");
        }
        public static void toLinkBreak(string text)
        {
            ExternalCall("toLinkBreak", text);
        }
        public static void toLinkBreak()
        {
            ExternalCall("toLinkBreak");
        }

        /// <summary>
        /// With null data the function is called with no argument, otherwise the text is its single
        /// argument; the overloads without text, such as toLinkChart(), reach the no-argument
        /// branch.
        /// </summary>
        public static void ExternalCall(string method, string data = null)
        {
            Debug.Log("Unity ExternalCall,method:" + method + ",data:" + (data == null ? "" : data));
            if (data == null)
                Application.ExternalCall(method);
            else
                Application.ExternalCall(method, data);
        }
    }

}

// Stand-in for Unity's Android bridge (not Unity's code); there is no Java here, the host plays its part:
// AndroidJavaClass.RegisterStatic sets what GetStatic returns; Call runs the method of that name on a host
// subclass of AndroidJavaObject; the host runs an AndroidJavaProxy through its Invoke.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        protected AndroidJavaObject() { }

        public void Call(string methodName, params object[] args) => Run(this, methodName, args);

        internal static object Run(object target, string methodName, object[] args)
        {
            args ??= new object[0];
            // Matches by name and parameter count alone, ignoring argument types, whereas Unity
            // builds a Java signature from those types.
            var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length
                    && m.DeclaringType != typeof(AndroidJavaObject) && m.DeclaringType != typeof(AndroidJavaProxy) && m.DeclaringType != typeof(object));
            // Throws a plain Exception here, and GetStatic does the same; Unity throws
            // AndroidJavaException.
            if (method == null)
                throw new Exception("java.lang.NoSuchMethodError: no method with name='" + methodName + "' in " + target.GetType().Name);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        static readonly Dictionary<(string, string), object> statics = new Dictionary<(string, string), object>();
        readonly string className;

        public AndroidJavaClass(string className) { this.className = className; }

        public static void RegisterStatic(string className, string fieldName, object value)
        {
            lock (statics) statics[(className, fieldName)] = value;
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            lock (statics)
            {
                if (statics.TryGetValue((className, fieldName), out var value)) return (FieldType)value;
            }
            throw new Exception("java.lang.NoSuchFieldError: no static field with name='" + fieldName + "' in " + className);
        }
    }

    public class AndroidJavaProxy
    {
        public AndroidJavaProxy(string javaInterface) { }

        public virtual AndroidJavaObject Invoke(string methodName, object[] args) => AndroidJavaObject.Run(this, methodName, args) as AndroidJavaObject;
    }
}

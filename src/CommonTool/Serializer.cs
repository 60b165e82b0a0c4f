/*
 * Turns objects into XML or JSON text and back. Serializer writes with the XML implementation by
 * default and, when reading, picks JSON or XML by the first character of the text; both
 * implementations sit behind ISerializerInterface, XML through XmlSerializer and JSON through
 * Unity's JsonUtility with LitJson as a fallback.
 */
using LitJson;
using System;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace CommonTool
{
    public class Serializer 
    {
        public static ISerializerInterface Xml = new SerializerXML();
        public static ISerializerInterface Json = new SerializerJson();

        /// <summary>
        /// Used only for writing; reading ignores it and chooses by content.
        /// </summary>
        private static ISerializerInterface defaultSerializer = Xml;

        public static string ToDataString<T>(T obj)
        {
            return defaultSerializer.ToDataString<T>(obj);
        }
        public static string ToDataString(object obj,Type type)
        {
            return defaultSerializer.ToDataString(obj, type);
        }

        /// <summary>
        /// A leading '{' goes to JSON and '&lt;' to XML; any other start, including leading
        /// whitespace, a null value or a parse failure is logged and yields default(T).
        /// </summary>
        public static T FromData<T>(string value)
        {
            try
            {
                if (value.StartsWith("{"))
                {
                    return Json.FromData<T>(value);
                }
                else if (value.StartsWith("<"))
                {
                    return Xml.FromData<T>(value);
                }
                throw new System.TypeLoadException("数据串未包含{ 或< 开头");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return default(T);
        }
        /// <summary>
        /// Same dispatch, but StartsWith runs outside the try blocks, so a null value throws here;
        /// any other failure is logged with the type name and returns null.
        /// </summary>
        public static object FromData(string value,Type type)
        {
            if (value.StartsWith("{"))
            {
                try
                {
                    return Json.FromData(value, type);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            else if (value.StartsWith("<"))
            {
                try
                {
                    return Xml.FromData(value, type);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            Debug.LogError("数据反序列化失败"+type.Name);
            return null;
        }
    }

    public interface ISerializerInterface
    {
        T FromData<T>(string value);
        string ToDataString<T>(T obj);
        object FromData(string value, Type type);
        string ToDataString(object obj, Type type);
    }

    public static class XMLUtils
    {
        /// <summary>
        /// A new XmlSerializer is built for the given type on every call, so the type must be one
        /// XmlSerializer can handle, such as one with a public parameterless constructor.
        /// </summary>
        public static string SerializeObject(object obj, Type type)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static object DeserializeObject(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }

    internal class SerializerXML : ISerializerInterface
    {
        public T FromData<T>(string value)
        {
            return (T)FromData(value, typeof(T));
        }

        public string ToDataString<T>(T obj)
        {
            return ToDataString(obj, typeof(T));
        }
        public object FromData(string value, Type type)
        {
            return XMLUtils.DeserializeObject(value, type);
        }

        public string ToDataString(object obj, Type type)
        {
            return XMLUtils.SerializeObject(obj, type);
        }

    }

    internal class SerializerJson : ISerializerInterface
    {
        /// <summary>
        /// Tries JsonUtility, then LitJson's JsonMapper, then the non-generic path, which calls
        /// JsonUtility again; only the last failure is logged, and default(T) comes back if all
        /// three throw.
        /// </summary>
        public T FromData<T>(string value)
        {
            try
            {
                return JsonUtility.FromJson<T>(value);
            }
            catch (Exception)
            {
            }
            try
            {
                return JsonMapper.ToObject<T>(value);
            }
            catch (Exception)
            {
            }
            try
            {
                return (T)FromData(value, typeof(T));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return default(T);


        }

        /// <summary>
        /// The generic form pretty-prints; the non-generic form writes compact JSON and does not
        /// use its type argument.
        /// </summary>
        public string ToDataString<T>(T obj)
        {
            return JsonUtility.ToJson(obj, true);
        }
        public object FromData(string value, Type type)
        {
            try
            {
                return JsonUtility.FromJson(value, type);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string ToDataString(object obj, Type type)
        {
            return JsonUtility.ToJson(obj);
        }
    }
}

/*
 * Reads the text asset named BuildDate from Resources on first access and caches its trimmed text;
 * without the asset the property returns null and the load is retried on the next read.
 */
using UnityEngine;

namespace CommonTool
{
    public class BuildDate
    {
        static string _buildData;
        public static string buildData
        {
            get
            {
                if (_buildData == null)
                {
                    var f = Resources.Load<TextAsset>("BuildDate");
                    if (f != null)
                    {
                        _buildData = f.text.Trim();
                    }

                }
                return _buildData;
            }
        }
    }
}

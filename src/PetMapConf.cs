/*
 * A ScriptableObject asset that maps map codes to a background sprite and a water-plant object,
 * looked up through GetMapPair.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 小夥伴的项目配置
/// </summary>
[Serializable]
public class PetMapConf : ScriptableObject
{
    /// <summary>
    /// 返回配置对
    /// </summary>
    public PetMapPair GetMapPair(string mapCode)
    {

        // Pairs are scanned in array order and codes compared ignoring case, so the first pair
        // listing a code wins. An unknown code is logged as an error and gives null.
        foreach (var item in list)
        {
            foreach (var code in item.MapCode)
            {
                if (string.Equals(mapCode, code, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    return item;
                }
            }

        }
        Debug.LogError("PetMapConf 不含\"" + mapCode + "\"");
        return null;

    }
    public PetMapPair[] list=new PetMapPair[0];
    [Serializable]
    public  class PetMapPair
    {
        public string[] MapCode=new string[1];
        public Sprite BG;
        public GameObject WaterPlant;

    }
}

/*
 * Holds the app's data. Appdata keeps the server base URLs, the image cache folder and the latest
 * responses stored by AppManager's callbacks, and its lookup helpers fill a pet's empty fields
 * from the full pet list. HealthRecord, PetInfo, PropItemList, StudentPet and PropItem are the
 * response shapes; PetInfo and PropItem define the sort orders AppManager applies to the lists.
 * Strings holds the date formats, an image URL helper and the host pattern the image loader uses.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ChildAPP.Model
{
    /// <summary>
    /// AppManager.ShowMode switches between these; PetInfoUI fills itself only in HistoryPet.
    /// </summary>
    public enum PetMode { MyPet, HistoryPet }

    public class Appdata
    {
        //远程服务器
        public string uploadUrl = "http://file.petapp.example";
        public string AssetUrl = "http://file.petapp.example/yoyo_project/parentAssets";
        /// <summary>
        /// The same folder AppManager.CleanOldCache prunes and the image loader writes to.
        /// </summary>
        public string cachePath = Application.temporaryCachePath;
        public PropItemList PropList;
        public List<PetInfo> PetInfoList;
        public StudentPet studentPet;
        public HealthRecord HelthRecord;
        public PetMapConf petMapConf;
        /// <summary>
        /// The pet's own map number wins; if empty, the entry with the same petId in PetInfoList is
        /// used, else an empty string. The fallback needs PetInfoList loaded.
        /// </summary>
        public string GetMapCode(PetInfo currentPet)
        {
            if (currentPet == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(currentPet.mapNumber))
            {
                return currentPet.mapNumber;
            }
            var petinfo = PetInfoList.Find(p => p.petId == currentPet.petId);
            if (petinfo != null)
            {
                return petinfo.mapNumber;
            }
            return string.Empty;
        }
        /// <summary>
        /// Same fallback as GetMapCode, for the model name.
        /// </summary>
        public string GetModelName(PetInfo currentPet)
        {
            if (currentPet == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(currentPet.modelName))
            {
                return currentPet.modelName;
            }
            var petinfo = PetInfoList.Find(p => p.petId == currentPet.petId);
            if (petinfo != null)
            {
                return petinfo.modelName;
            }
            return string.Empty;
        }
        /// <summary>
        /// Same fallback as GetMapCode, for the image path passed to the image loader.
        /// </summary>
        public string GetPetUrl(PetInfo currentPet)
        {
            if (currentPet == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(currentPet.petUrl))
            {
                return currentPet.petUrl;
            }
            var petinfo = PetInfoList.Find(p => p.petId == currentPet.petId);
            if (petinfo != null)
            {
                return petinfo.petUrl;
            }
            return string.Empty;
        }

        /// <summary>
        /// One shared Strings instance for all Appdata objects.
        /// </summary>
        public static Strings Strings = new Strings();
    }

    [Serializable]
    public class HealthRecord
    {
        public string[] water = { };
    }
#pragma warning disable 0649
    public class PetInfo : IComparable<PetInfo>
    {
        public int petId;
        public string nickName;
        public string petUrl;
        public int petLevel;
        public string modelName;
        public string mapNumber;
        public string adoptTime;
#pragma warning restore 0649
        /// <summary>
        /// Parsed with the current culture, set to zh-cn by AppManager.Init; missing or unparsable
        /// text gives the default DateTime.
        /// </summary>
        public DateTime AdoptTime
        {
            get
            {
                DateTime time = default;
                DateTime.TryParse(adoptTime, out time);
                return time;
            }
        }
        public int CompareTo(PetInfo other)
        {
            if (this == other) return 0;
            if (other == null) return 1;
            // Ordinal comparison of map numbers, so "10" sorts before "9", and a null map number
            // sorts before any string.
            return string.Compare(mapNumber, other.mapNumber, StringComparison.Ordinal);
        }
    }
#pragma warning disable 0649
    [Serializable]
    public class PropItemList
    {
        public int studentGold;
        public List<PropItem> allProp = new List<PropItem>();
        public int[] studentProp = { };
    }
    [Serializable]
    public class StudentPet
    {
        public PetInfo petInfo;
        public List<PropItem> prop = new List<PropItem>();
        public List<PetInfo> historyPetInfo = new List<PetInfo>();
    }
    [Serializable]
    public class PropItem : IComparable
    {
        public int level;
        public string name;
        public string type;
        public string url;
        public string mapNumber;
#pragma warning restore 0649
        /// <summary>
        /// Orders by type, then level ascending, then name by ordinal comparison; e.g. two items of
        /// one type with levels 2 and 1 put level 1 first.
        /// </summary>
        static int ComparerMethod1(PropItem x, PropItem y)
        {
            if (x == y) return 0;
            if (y == null) return 1;
            var type = x.type.CompareTo(y.type);
            if (type != 0)
            {
                return type;
            }
            var level = x.level.CompareTo(y.level);
            if (level != 0)
            {
                return level;
            }
            return string.Compare(x.name, y.name, StringComparison.Ordinal);
        }
        static int ComparerMethod2(PropItem x, PropItem y)
        {
            if (x == y) return 0;
            if (y == null) return 1;
            var type = x.type.CompareTo(y.type);
            if (type != 0)
            {
                return type;
            }
            var level = x.level.CompareTo(y.level);
            if (level != 0)
            {
                return level;
            }
            return string.Compare(x.name, y.name, StringComparison.Ordinal);
        }
        public override string ToString()
        {
            return name + "_" + level;
        }

        /// <summary>
        /// The argument is cast to PropItem, so any other type throws InvalidCastException.
        /// </summary>
        public int CompareTo(object other)
        {
            return ComparerMethod1(this, (PropItem)other);
        }
    }
    public class Strings
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Empty photo gives ""; http paths are kept; otherwise host and photo are joined and
        /// backslashes turned to slashes, e.g. "h" and "img/a.png" give "h/img/a.png".
        /// </summary>
        public static string CombineImageUrl(string host, string photo)
        {
            if (string.IsNullOrEmpty(photo)) return "";
            if (photo.StartsWith("http"))
                return photo;
            return Path.Combine(host, photo).Replace("\\", "/");
        }
        public const string regex_host = @"^((http(s){0,1})?:\/\/)[^/]+";
        private int ToSaveTime;
        private JsonData dic;
    }
}

/*
 * Base for the host bridge: the host platform pushes JSON strings into the Get* methods and a mode
 * name into SetMode, and each one turns its input into a model object and hands it to AppManager
 * on the thread captured in Awake. Empty input or the literal text "null" yields a fresh empty
 * object instead of a parse. Subclasses supply OnInit, run whenever InitFinish fires, and the
 * outgoing SendChangeNickName.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using LitJson;
using VELTALIX;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

//平台和Unity交互接口
public abstract class IPlatformInterface : MonoBehaviour
{
    /// <summary>
    /// Set in Awake from the thread Unity calls it on; every incoming message is marshalled back
    /// through it.
    /// </summary>
    SynchronizationContext context = null;
    /// <summary>
    /// Kept so OnDestroy can remove the same delegate it added.
    /// </summary>
    OnEventDelegate onInitFinish;
    /// <summary>
    /// Captures the main thread's context; host messages are handed to AppManager on that
    /// thread.
    /// </summary>
    protected virtual void Awake()
    {
        context = SynchronizationContext.Current;
        // OnInit runs each time the InitFinish event fires, until this component is destroyed.
        EventCenter.Instance.AddListener("InitFinish", onInitFinish = (info) =>
        {
            OnInit();
        }, ListenerType.Default);
    }

    protected virtual void OnDestroy()
    {
        EventCenter.Instance.RemoveListener("InitFinish", onInitFinish);
    }

    protected abstract void OnInit();

    public abstract void SendChangeNickName(string value);

    public virtual void GetStudentPetInfo(string json)
    {
        StudentPet studentpet;
        Debug.Log("GetMsg GetStudentPetInfo\n" + json);
        if (string.IsNullOrEmpty(json) || json == "null")
        {
            studentpet = new StudentPet();
        }
        else
        {
            studentpet = JsonMapper.ToObject<StudentPet>(json);
        }
        // Send is synchronous: the method returns only after AppManager has handled the data on
        // the context captured in Awake.
        context.Send((state) =>
        {
            AppManager.GetStudetPetInfo(studentpet);
        }, null);
    }
    public virtual void GetPetList(string json)
    {
        List<PetInfo> list;
        Debug.Log("GetMsg GetPetList\n" + json);
        if (string.IsNullOrEmpty(json) || json == "null")
        {
            list = new List<PetInfo>();
        }
        else
        {
            // The raw text is saved only once it parses, so a bad list never replaces the cached
            // one that the next start reads.
            list = JsonMapper.ToObject<List<PetInfo>>(json);
            File.WriteAllText(Application.persistentDataPath + "/PetInfoList.json", json);
        }
        context.Send((state) =>
        {
            AppManager.GetPetList(list);
        }, null);
    }
    public virtual void GetStudentHealthRecord(string json)
    {
        HealthRecord record;
        Debug.Log("GetMsg GetStudentHealthRecord\n" + json);
        if (string.IsNullOrEmpty(json) || json == "null")
        {
            record = new HealthRecord();
        }
        else
        {
            record = JsonMapper.ToObject<HealthRecord>(json);
        }
        context.Send((state) =>
        {
            AppManager.GetStudentHealthRecord(record);
        }, null);
    }
    public virtual void GetPropDataList(string json)
    {
        PropItemList lst;
        Debug.Log("GetMsg GetPropDataList" + json);
        if (string.IsNullOrEmpty(json) || json == "null")
        {
            lst = new PropItemList();
        }
        else
        {
            lst = JsonMapper.ToObject<PropItemList>(json);
            // As with the pet list, the raw prop JSON is written to PropList.json only after it
            // parses.
            File.WriteAllText(Application.persistentDataPath + "/PropList.json", json);
        }
        context.Send((state) =>
        {
            AppManager.GetPropList(lst);
        }, null);

    }
    public virtual void SetMode(string mode)
    {
        PetMode modeEnum;
        Debug.Log("GetMsg SetMode" + mode);
        // Matching ignores case; if the text matches no PetMode name, TryParse leaves modeEnum at
        // default(PetMode) and that value is still shown.
        Enum.TryParse(mode, true, out modeEnum);
        context.Send((state) =>
        {
            AppManager.ShowMode(modeEnum);
        }, null);
    }
}

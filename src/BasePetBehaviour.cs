/*
 * Drives a clickable pet: a tap plays a random Animator trigger with a matching sound, and Hide or
 * ResetAnimator force the Animator back to idle. OnEnable records the starting state that gates
 * later clicks, and sounds are found in audioList by trigger name and played through AudioMgr.
 */
using ChildAPP.Manager;
using ChildAPP.Model;
using VELTALIX;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public class BasePetBehaviour : MonoBehaviour, IPointerClickHandler
{
    [Serializable]
    public struct AudioDic
    {
        public string name;
        public AudioClip audioClip;
    }

    public static bool showUI = false;

    public Transform RootBone;
    public PetInfo petInfo;
    public Animator animator;
    public AudioSource audioSource;
    public AnimatorControllerParameter[] triggerParam;
    public AnimatorControllerParameter[] boolParam;
    public AnimatorControllerParameter[] intParam;
    public AnimatorControllerParameter[] floatParam;
    EventTrigger eventTrigger;
    Collider collider;
    public AudioDic[] audioList;

    void Awake()
    {
        animator = GetComponentInChildren<Animator>();

        // Split once by type; in this class only triggerParam is read, as the pool of click
        // reactions.
        triggerParam = animator.parameters.Where(s => s.type == AnimatorControllerParameterType.Trigger).ToArray();
        boolParam = animator.parameters.Where(s => s.type == AnimatorControllerParameterType.Bool).ToArray();
        intParam = animator.parameters.Where(s => s.type == AnimatorControllerParameterType.Int).ToArray();
        floatParam = animator.parameters.Where(s => s.type == AnimatorControllerParameterType.Float).ToArray();

        collider = GetComponent<Collider>();
        // Without a collider, pointer clicks on a 3D object never reach OnPointerClick, so a
        // capsule two units tall is added.
        if (GetComponent<Collider>() == null)
        {
            collider = gameObject.AddComponent<CapsuleCollider>();
            ((CapsuleCollider)collider).height = 2;
        }
        audioSource = GetComponent<AudioSource>();
    }

    AnimatorStateInfo firstState;
    void OnEnable()
    {
        firstState = animator.GetCurrentAnimatorStateInfo(0);
    }

    void OnDisable()
    {
    }

    int clickedFrame = -1;
    public virtual void OnPointerClick(PointerEventData eventData)
    {
        // Ignores a second click event delivered in the same frame.
        if (clickedFrame == Time.frameCount)
            return;

        clickedFrame = Time.frameCount;

        Debug.Log("Pointer Click " + gameObject.name);

        var curState = animator.GetCurrentAnimatorStateInfo(0);
        // A reaction starts only in the state recorded on enable with no transition pending (next
        // hash 0), so taps mid-reaction are ignored.
        if (curState.fullPathHash == firstState.fullPathHash)
        {
            if (animator.GetNextAnimatorStateInfo(0).fullPathHash == 0)
            {
                if (triggerParam != null && triggerParam.Length > 0)
                {
                    var index = UnityEngine.Random.Range(0, triggerParam.Length);
                    Play(triggerParam[index].name);
                }
            }
        }
    }

    /// <summary>
    /// 播放动画。
    /// </summary>
    public void Play(string aniTrigger)
    {
        animator.SetTrigger(aniTrigger);

        if (audioSource.isPlaying)
        {
            audioSource.Stop();
        }

        var clip = FindClip(aniTrigger);

        if (clip != null)
        {
            AudioMgr.Instance.PlaySoundEffect(clip, false, 1);
        }
        
    }

    public virtual AudioClip FindClip(string name)
    {
        // audioList holds structs, so with no match FirstOrDefault returns a default entry and the
        // result is a null clip, which Play skips.
        return audioList.FirstOrDefault(i => i.name == name).audioClip;
    }

    internal void Hide()
    {
        if (audioSource.isPlaying)
        {
            audioSource.Stop();
        }
        audioSource.clip = null;
        if (gameObject.activeInHierarchy)
        {
            StopAllCoroutines();
            StartCoroutine(WaitHide());
        }
    }

    IEnumerator WaitHide()
    {
        animator.SetTrigger("idle");
        // Advancing the Animator by one second right away processes the idle trigger before the
        // GameObject is deactivated in the same call.
        animator.Update(1);
        Debug.Log(this + " SetActive false");
        gameObject.SetActive(false);
        yield break;
    }

    public void ResetAnimator()
    {
        // Jumps straight to the start of idle on layer 0; Update(0) applies that pose immediately
        // instead of on the next frame.
        animator.Play("idle", 0, 0);
        animator.Update(0);
    }

    void LateUpdate()
    {
        if (RootBone == null)
        {
            // RootBone is cached once, from the first active skinned mesh, as soon as the Animator
            // is in idle.
            if (animator.GetCurrentAnimatorStateInfo(0).IsName("idle"))
            {
                var a = TransformHelper.FindRecursive<SkinnedMeshRenderer>(transform, "", true).First(s => s.gameObject.activeInHierarchy);
                RootBone = a.rootBone;
            }
        }
    }
}

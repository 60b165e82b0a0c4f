/*
 * Plays audio through three fixed AudioSource channels (background music, a single sound and a
 * single effect) plus a growing set of extra effect sources for overlapping effects. The
 * constructor builds a root GameObject with one child per channel and keeps it across scene loads.
 * Each play method that takes a name loads a clip from Resources at the base path plus that name
 * and hands it to the matching clip overload. Starting a clip on a fixed channel replaces whatever
 * that channel was playing, while the extra effect sources let several effects sound at once. The
 * Playing, Stop, Pause and Play methods read or change these same sources.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VELTALIX
{
    public class AudioMgr : Singleton<AudioMgr>
    {
        public AudioSource s_asSoundBGM;
        public AudioSource s_asSound;
        public AudioSource s_asSoundEffect;

        /// <summary>
        /// Extra AudioSources added to the effect channel's GameObject by PlaySoundEffect1. The
        /// list only grows, up to the largest number of those effects that have played at once.
        /// </summary>
        public List<AudioSource> soundEffect1List = new List<AudioSource>();

        /// <summary>
        /// Root object holding the three channel children. Marking it with DontDestroyOnLoad
        /// carries the children along, since they are parented to it.
        /// </summary>
        private GameObject mgr;
        /// <summary>
        /// Prefix joined to every clip name with no separator, so it must end in a slash: "Sound/"
        /// + "click" loads Resources/Sound/click.
        /// </summary>
        private string audioBasePath = "Sound/";
        public AudioMgr()
        {
            // InitAudioSource has to run before any play method, because every channel field is
            // assigned there and stays null until it runs.
            mgr = InitAudioSource();
            GameObject.DontDestroyOnLoad(mgr);
        }
        public GameObject InitAudioSource()
        {
            // Each channel gets its own child GameObject and AudioSource, so setting clip, loop or
            // volume on one never changes another.
            GameObject ga = new GameObject("AudioMgr");
            GameObject _BGM_GameObject = new GameObject("BGMLY");
            GameObject _Sound_GameObject = new GameObject("SoundLY");
            GameObject _SoundEffect_GameObject = new GameObject("SoundEffectLY");
            _BGM_GameObject.transform.SetParent(ga.transform);
            s_asSoundBGM = _BGM_GameObject.AddComponent<AudioSource>();
            _Sound_GameObject.transform.SetParent(ga.transform);
            s_asSound = _Sound_GameObject.AddComponent<AudioSource>();
            _SoundEffect_GameObject.transform.SetParent(ga.transform);
            s_asSoundEffect = _SoundEffect_GameObject.AddComponent<AudioSource>();
            return ga;
            
        }

        /// <summary>
        /// 默认资源目录为：Resources/Sound/
        /// </summary>
        public void SetAudioBasePath(string basePath)
        {
            // Replaces the prefix used by every later load; clips already playing are not
            // affected.
            audioBasePath = basePath;
        }

        //BGM
        public void PlayBGM(string name, float volume = 0.5f, bool loop = true)
        {
            // When no clip is found at the prefix plus name, only a log line is written and the
            // current music keeps playing.
            AudioClip clip = Resources.Load<AudioClip>(audioBasePath + name);
            if (clip != null)
            {
                s_asSoundBGM.clip = clip;
                s_asSoundBGM.loop = loop;
                s_asSoundBGM.playOnAwake = true;
                s_asSoundBGM.volume = volume;
                s_asSoundBGM.Play();
            }
            else
            {
                Debug.Log(string.Concat("AudioClip not exsist! Please put ", "\"", name, "\" ",
                    "in folder:\"Resources/", audioBasePath + "\"."));
            }
        }

        //Sound
        public float PlaySound(string name, float volume = 1, bool loop = false)
        {
            // Returns the clip length in seconds from the clip overload, or 0 when nothing was
            // found, so a caller can wait that long for the sound to end.
            AudioClip clip = Resources.Load<AudioClip>(audioBasePath + name);
            if (clip != null)
            {
                return PlaySound(clip, volume, loop);
            }
            else
            {
                Debug.Log(string.Concat("AudioClip not exsist! Please put ", "\"", name, "\" ",
                    "in folder:\"Resources/Sound\"."));
                return 0;
            }
        }

        public float PlaySound(AudioClip clip, float volume = 1, bool loop = false)
        {
            if (clip != null)
            {
                s_asSound.clip = clip;
                s_asSound.loop = loop;
                s_asSound.playOnAwake = true;
                s_asSound.volume = volume;
                // Resetting time makes a replayed clip start at its beginning rather than where
                // the channel left off.
                s_asSound.time = 0;
                s_asSound.Play();
                return clip.length;//返回音频长度
            }
            else
            {
                Debug.LogError("Audio Clip null");
                return 0;
            }
        }

        public void PlaySoundEffect(string name, bool loop = false, float volume = 1f)
        {
            // A missing clip is only logged; the effect channel is left as it was.
            AudioClip clip = Resources.Load<AudioClip>(audioBasePath + name);
            if (clip != null)
            {
                PlaySoundEffect(clip, loop, volume);
            }
            else
            {
                Debug.Log(string.Concat("AudioClip not exsist! Please put ", "\"", name, "\" ",
                    "in folder:\"Resources/Sound\"."));
            }
        }

        public void PlaySoundEffect(AudioClip clip, bool loop = false, float volume = 1f)
        {
            if (clip != null)
            {
                // One source backs this channel, so a new effect cuts off the previous one;
                // PlaySoundEffect1 is the overlapping variant.
                s_asSoundEffect.clip = clip;
                s_asSoundEffect.loop = loop;
                s_asSoundEffect.playOnAwake = true;
                s_asSoundEffect.volume = volume;
                s_asSoundEffect.Play();
            }
        }

        public void PlaySoundEffect1(string name, bool loop = false, float volume = 1f)
        {
            AudioClip clip = Resources.Load<AudioClip>(audioBasePath + name);
            if (clip != null)
            {
                PlaySoundEffect1(clip, loop, volume);
            }
            else
            {
                Debug.Log(string.Concat("AudioClip not exsist! Please put ", "\"", name, "\" ",
                    "in folder:\"Resources/Sound\"."));
            }
        }

        public void PlaySoundEffect1(AudioClip clip, bool loop = false, float volume = 1f)
        {
            if (clip != null)
            {
                // Reuses the first extra source that is not playing, and adds a new one only when
                // all are busy. With three effects overlapping, the list holds three sources, and
                // a fourth effect started after one of them ends reuses that one.
                var temp = soundEffect1List.FirstOrDefault(a => !a.isPlaying);
                if (temp == null)
                {
                    temp = s_asSoundEffect.gameObject.AddComponent<AudioSource>();
                    soundEffect1List.Add(temp);
                }
                temp.clip = clip;
                temp.loop = loop;
                temp.playOnAwake = true;
                temp.volume = volume;
                temp.Play();
            }
        }

        /// <summary>
        /// 正在播放BGM
        /// </summary>
        /// <returns></returns>
        public bool BGMPlaying()
        {
            if (s_asSoundBGM.isPlaying)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 正在播放Sound
        /// </summary>
        /// <returns></returns>
        public bool SoundPlaying()
        {
            if (s_asSound != null && s_asSound.isPlaying)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 正在播放SoundEffect1
        /// </summary>
        /// <returns></returns>
        public bool SoundEffect1Playing()
        {
            // True when any extra effect source is playing; an empty list gives false.
            if (soundEffect1List.Any(a => a != null && a.isPlaying))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 正在播放SoundEffect
        /// </summary>
        /// <returns></returns>
        public bool SoundEffectPlaying()
        {
            if (s_asSoundEffect != null && s_asSoundEffect.isPlaying)
            {
                return true;
            }
            return false;
        }

        public void StopBGM()
        {
            // Stops and clears the clip only while music is playing. With the clip cleared, a
            // later PlayAllSound has no music to start.
            if (s_asSoundBGM != null && s_asSoundBGM.isPlaying)
            {
                s_asSoundBGM.Stop();
                s_asSoundBGM.clip = null;
            }
        }

        public void StopSound()
        {
            if (SoundPlaying())
            {
                s_asSound.Stop();
                s_asSound.clip = null;
            }
        }

        public void StopSoundEffect()
        {
            if (SoundEffectPlaying())
            {
                s_asSoundEffect.Stop();
                s_asSoundEffect.clip = null;
            }
        }

        public void StopSoundEffect1()
        {
            if (SoundEffect1Playing())
            {
                // Stops every extra source but leaves their clips set, so a later PlayAllSound
                // starts them again.
                foreach (var item in soundEffect1List)
                {
                    item.Stop();
                }
            }
        }

        public void PauseAllSound()
        {
            // Pauses the three channels and all extra effect sources, the same set PlayAllSound
            // later calls Play on.
            s_asSoundBGM.Pause();
            s_asSound.Pause();
            s_asSoundEffect.Pause();
            foreach (var item in soundEffect1List)
            {
                item.Pause();
            }
        }

        public void PlayAllSound()
        {
            // Calls Play on every source whether or not it was paused; a source whose clip was
            // cleared by a Stop method has nothing to play.
            s_asSoundBGM.Play();
            s_asSound.Play();
            s_asSoundEffect.Play();
            foreach (var item in soundEffect1List)
            {
                item.Play();
            }
        }
    }

}

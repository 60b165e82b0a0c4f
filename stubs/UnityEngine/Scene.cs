// Stand-in for Unity's scene components (not Unity's code): Camera, Physics, colliders, renderers, Animator, AudioSource.
// Bounds are boxes from Renderer.localBounds and the colliders' sizes (no meshes, no physics engine). A triggered
// Animator state lasts stateLength seconds, then it rests (restState); an AudioClip is silent, of a given length.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current => null; // only set while rendering, and nothing renders here
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        float TanHalf => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var t = TanHalf;
            var local = new Vector3((2f * pos.x / Screen.width - 1f) * t * aspect, (2f * pos.y / Screen.height - 1f) * t, 1f);
            // The ray's origin is the camera's position, while Unity places it on the near clip
            // plane.
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var t = TanHalf;
            return new Vector3((local.x / (local.z * t * aspect) + 1f) * 0.5f * Screen.width,
                               (local.y / (local.z * t) + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }

    /// <summary>
    /// Unity's RaycastHit also reports point, normal and distance; here only the collider, and the
    /// transform taken from it, are set.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int layerMask) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (var c in Colliders(~(1 << 2))) // every layer but Ignore Raycast
            {
                if (c.bounds.IntersectRay(ray, out var d) && d < best)
                {
                    best = d;
                    hitInfo = new RaycastHit { collider = c };
                }
            }
            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Colliders(layerMask).Where(c =>
            {
                Vector3 min = c.bounds.min, max = c.bounds.max;
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray();
        }

        // World-space axis-aligned box around a local box carried through the transform.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }
    }

    public class Collider : Component
    {
        public Bounds bounds => Physics.WorldBox(transform, LocalCenter, LocalSize);
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalSize => Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 1f;
        public int direction = 1; // 0 = X, 1 = Y, 2 = Z

        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalSize
        {
            get
            {
                float d = 2f * radius, h = MathF.Max(height, d);
                return direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] Bounds m_LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        /// <summary>
        /// Always true and read-only here; Unity's Renderer.enabled can be set to stop drawing.
        /// </summary>
        public bool enabled => true;
        public Bounds localBounds { get => m_LocalBounds; set => m_LocalBounds = value; }
        public Bounds bounds => Physics.WorldBox(transform, m_LocalBounds.center, m_LocalBounds.size);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform m_RootBone;
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        [SerializeField] string m_Name = "";
        [SerializeField] AnimatorControllerParameterType m_Type;
        public string name { get => m_Name; set => m_Name = value; }
        public AnimatorControllerParameterType type { get => m_Type; set => m_Type = value; }
    }

    public struct AnimatorStateInfo
    {
        string m_Name;
        public int fullPathHash => m_Name == null ? 0 : Hash("Base Layer." + m_Name);
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => m_Name != null && (name == m_Name || name == "Base Layer." + m_Name);
        internal AnimatorStateInfo(string name, float normalizedTime) { m_Name = name; this.normalizedTime = normalizedTime; }

        static int Hash(string s) // FNV-1a, never 0 for a state
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h == 0 ? 1 : (int)h;
        }
    }

    public class Animator : Behaviour
    {
        [SerializeField] AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];
        public string restState = "idle";
        public float stateLength = 1f;

        string state;         // null while resting
        float stateStart, advanced;

        public AnimatorControllerParameter[] parameters { get => m_Parameters.ToArray(); set => m_Parameters = value ?? new AnimatorControllerParameter[0]; }
        public string lastTrigger { get; private set; }
        public Vector3 rootPosition => transform.position;

        float Elapsed => Time.time - stateStart + advanced;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (state != null && Elapsed >= stateLength) state = null;
            var name = state ?? restState;
            return new AnimatorStateInfo(name, state == null ? 0f : Elapsed / stateLength);
        }

        /// <summary>
        /// Always the empty default, as nothing here models transitions; Unity fills it with the
        /// target state while a transition runs.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public void SetTrigger(string name)
        {
            lastTrigger = name;
            Play(name, 0, 0f);
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            state = string.Equals(stateName, restState, StringComparison.Ordinal) ? null : stateName;
            stateStart = Time.time;
            advanced = normalizedTime * stateLength;
        }

        public void Update(float deltaTime) => advanced += deltaTime;
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        /// <summary>
        /// channels and stream are dropped, and the clip has no channels property; Unity's length
        /// is likewise samples per channel over frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        public bool loop;
        /// <summary>
        /// Only stored: nothing here starts the clip when the source wakes, whereas Unity plays it
        /// on awake when this is set.
        /// </summary>
        public bool playOnAwake = true;
        public float volume = 1f;

        bool playing;
        float position, startedAt; // position while stopped or paused; Time.time at position 0 while playing

        public AudioClip clip { get => m_Clip; set { if (value != m_Clip) { Stop(); m_Clip = value; } } }

        public bool isPlaying
        {
            get
            {
                if (playing && !loop && (m_Clip == null || Time.time - startedAt >= m_Clip.length)) Stop();
                return playing;
            }
        }

        public float time
        {
            get
            {
                if (!isPlaying) return position;
                var t = Time.time - startedAt;
                return m_Clip.length > 0 ? t % m_Clip.length : 0f;
            }
            set { position = value; startedAt = Time.time - value; }
        }

        // Restarts a playing source; a paused one resumes where it stopped.
        public void Play()
        {
            if (m_Clip == null) return;
            startedAt = Time.time - (playing ? 0f : position);
            playing = true;
        }

        public void Stop() { playing = false; position = 0f; }

        public void Pause()
        {
            if (!isPlaying) return;
            position = time;
            playing = false;
        }
    }
}

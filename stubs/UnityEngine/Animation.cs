// Stand-in for Unity's Animator and animation assets, AnimationCurve/Keyframe, Gradient and AudioSource
// (UnityEngine.AnimationModule/CoreModule/AudioModule): parameters and settings are held; curves and gradients evaluate for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }


    public partial class Animator
    {
        readonly Dictionary<int, AnimatorControllerParameter> m_params = new Dictionary<int, AnimatorControllerParameter>();
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        readonly Dictionary<int, float> m_layerWeights = new Dictionary<int, float>();
        int m_state; float m_stateTime;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => m_params.Values.ToArray();
        public static int StringToHash(string name)
        {
            unchecked { uint h = 0xFFFFFFFF; foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; for (int k = 0; k < 8; k++) h = (h & 1) != 0 ? 0xEDB88320 ^ (h >> 1) : h >> 1; } return (int)~h; }
        }
        void Set(int id, string name, AnimatorControllerParameterType type, object v)
        {
            // A parameter is created the first time any name or id is set, whereas Unity knows
            // only the parameters defined in its controller and warns on unknown names; with an id
            // the stored name is "#" followed by the id.
            if (!m_params.ContainsKey(id)) m_params[id] = new AnimatorControllerParameter { name = name ?? "#" + id, type = type };
            m_values[id] = v;
        }
        T Get<T>(int id) { return m_values.TryGetValue(id, out var v) && v is T t ? t : default; }
        public void SetBool(string name, bool value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Bool, value); }
        public void SetBool(int id, bool value) { Set(id, null, AnimatorControllerParameterType.Bool, value); }
        public bool GetBool(string name) { return Get<bool>(StringToHash(name)); }
        public bool GetBool(int id) { return Get<bool>(id); }
        public void SetFloat(string name, float value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Float, value); }
        public void SetFloat(int id, float value) { Set(id, null, AnimatorControllerParameterType.Float, value); }
        /// <summary>
        /// The damped overload ignores dampTime and deltaTime and sets the value at once, whereas
        /// Unity moves the parameter toward the target over time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(name, value); }
        public float GetFloat(string name) { return Get<float>(StringToHash(name)); }
        public float GetFloat(int id) { return Get<float>(id); }
        public void SetInteger(string name, int value) { Set(StringToHash(name), name, AnimatorControllerParameterType.Int, value); }
        public void SetInteger(int id, int value) { Set(id, null, AnimatorControllerParameterType.Int, value); }
        public int GetInteger(string name) { return Get<int>(StringToHash(name)); }
        public int GetInteger(int id) { return Get<int>(id); }
        /// <summary>
        /// The trigger stays true until it is set again, since no state transition here consumes or
        /// resets it as Unity's does.
        /// </summary>
        public void SetTrigger(string name) { Set(StringToHash(name), name, AnimatorControllerParameterType.Trigger, true); }
        public void SetTrigger(int id) { Set(id, null, AnimatorControllerParameterType.Trigger, true); }
        /// <summary>
        /// Only the state clock advances, scaled by speed (for example 0.5 seconds at speed 2 adds
        /// 1), while Unity evaluates states and transitions here; no parameters or clips are
        /// applied.
        /// </summary>
        public void Update(float deltaTime) { m_stateTime += deltaTime * speed; }
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { Play(StringToHash(stateName), layer, normalizedTime); }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { m_state = stateNameHash; m_stateTime = normalizedTime; }
    }


    public partial class AnimationClip
    {
        public float length { get; set; } = 1f;
        public bool legacy { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public Bounds localBounds { get; set; }
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public partial class RuntimeAnimatorController
    {
        internal AnimationClip[] m_clips = new AnimationClip[0];
        public virtual AnimationClip[] animationClips => (AnimationClip[])m_clips.Clone();
    }

    public partial class AnimatorOverrideController
    {
        readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();
        RuntimeAnimatorController m_controller;
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set { m_controller = value; m_overrides.Clear(); } }
        AnimationClip[] Originals => m_controller != null ? m_controller.animationClips.Where(c => c != null).Distinct().ToArray() : new AnimationClip[0];
        public override AnimationClip[] animationClips => Originals.Select(c => m_overrides.TryGetValue(c, out var o) && o != null ? o : c).ToArray();
        public AnimationClip this[string name]
        {
            get { var c = Originals.FirstOrDefault(o => o.name == name); return c == null ? null : this[c]; }
            set { var c = Originals.FirstOrDefault(o => o.name == name); if (c != null) this[c] = value; }
        }
        public AnimationClip this[AnimationClip clip] { get => clip != null && m_overrides.TryGetValue(clip, out var o) ? o : null; set { if (clip != null) m_overrides[clip] = value; } }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in Originals) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var kv in overrides) this[kv.Key] = kv.Value; }
    }

    public partial struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        List<Keyframe> m_keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => m_keys.ToArray(); set => m_keys = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToList(); }
        public int length => m_keys.Count;
        public Keyframe this[int index] => m_keys[index];
        public float Evaluate(float time)
        {
            if (m_keys.Count == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            var last = m_keys[m_keys.Count - 1]; if (time >= last.time) return last.value;
            for (int i = 0; i < m_keys.Count - 1; i++)
            {
                var a = m_keys[i]; var b = m_keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time; if (dt <= 0) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return last.value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0 : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) { return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value)); }
    }

    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public partial struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] m_colors = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] m_alphas = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colors.Clone(); set => m_colors = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphas.Clone(); set => m_alphas = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            var c = Sample(m_colors.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            var a = Sample(m_alphas.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time);
            return new Color(c.x, c.y, c.z, a.x);
        }
        /// <summary>
        /// PerceptualBlend takes the same linear Lerp as Blend here, whereas Unity blends it in a
        /// perceptual colour space; Fixed returns the first key at or after time, as Unity does.
        /// </summary>
        Vector4 Sample((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                    return mode == GradientMode.Fixed ? keys[i].v : Vector4.Lerp(keys[i - 1].v, keys[i].v, (time - keys[i - 1].t) / Mathf.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
    }

    public partial class AudioSource
    {
        float m_playUntil = -1;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float time { get; set; }
        public bool isPlaying => m_playUntil >= 0 && (loop || Time.time < m_playUntil);
        /// <summary>
        /// Duration is clip length only: pitch and time are not applied, and with a loop isPlaying
        /// stays true until Stop.
        /// </summary>
        public void Play() { m_playUntil = Time.time + (clip != null ? clip.length : 0f); }
        /// <summary>
        /// The delay is ignored and playback starts at once.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        /// <summary>
        /// PlayOneShot plays nothing and leaves isPlaying unchanged, unlike Unity.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_playUntil = -1; }
        /// <summary>
        /// Pause does nothing, so isPlaying stays true, unlike Unity.
        /// </summary>
        public void Pause() { }
    }
}

// Stand-in for Unity's animation, audio and rendering components. The art is missing: clips are
// blank placeholders that keep their timed events; renderers only say where they are.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>A placeholder clip: a length and the animation events Unity would call on the Animator's object.</summary>
    public partial class AnimationClip : Object
    {
        public float length = 1f;
        public bool loopWhileMoving;
        public List<(float time, string function, int? intParameter)> events = new List<(float, string, int?)>();
    }

    public partial class Animator : Behaviour
    {
        /// <summary>Stand-in only: trigger name → clip played when it is set; a clip with loopWhileMoving plays while Speed > 0.1.</summary>
        public AnimationClip[] clips = new AnimationClip[0];
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly HashSet<string> _triggers = new HashSet<string>();
        readonly List<(AnimationClip clip, float start)> _playing = new List<(AnimationClip, float)>();
        float _locoTime;

        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetFloat(string n, float v, float dampTime, float deltaTime) =>
            _floats[n] = dampTime <= 0 ? v : Mathf.Lerp(GetFloat(n), v, deltaTime / dampTime);
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetBool(string n, bool v) => _bools[n] = v;
        public void ResetTrigger(string n) => _triggers.Remove(n);
        public void SetTrigger(string n)
        {
            // A trigger whose name matches a clip starts that clip at once and is not kept as set.
            // Unity's Animator keeps a trigger set until a transition consumes it or ResetTrigger
            // clears it.
            var clip = clips.FirstOrDefault(c => c != null && c.name == n);
            if (clip != null) _playing.Add((clip, Time.time));
            else _triggers.Add(n);
        }

        /// <summary>Fires the events whose time fell in this frame, as Unity calls a clip's events.</summary>
        internal void Tick()
        {
            float now = Time.time, prev = now - Time.deltaTime;
            foreach (var p in _playing.ToList())
            {
                foreach (var e in p.clip.events)
                    if (p.start + e.time > prev && p.start + e.time <= now) Fire(e.function, e.intParameter);
                if (now - p.start >= p.clip.length) _playing.Remove(p);
            }
            var loco = clips.FirstOrDefault(c => c != null && c.loopWhileMoving);
            if (loco == null || GetFloat("Speed") <= 0.1f) { _locoTime = 0; return; }
            float t0 = _locoTime; _locoTime += Time.deltaTime;
            foreach (var e in loco.events)
                for (float k = (float)Math.Floor(t0 / loco.length); k * loco.length <= _locoTime; k++)
                    if (k * loco.length + e.time > t0 && k * loco.length + e.time <= _locoTime) Fire(e.function, e.intParameter);
        }

        void Fire(string function, int? arg)
        {
            // A function that no behaviour has is skipped silently. Unity logs an error for an
            // animation event that has no receiver.
            foreach (var b in gameObject.GetComponents<Behaviour>())
                if (arg.HasValue ? b.Send(function, arg.Value) : b.Send(function)) { }
        }
    }

    public partial class AudioClip : Object { public float length = 1f; }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool loop, playOnAwake = true;
        public float spatialBlend, maxDistance = 500f, pitch = 1f, volume = 1f;
        float _playStart = float.NegativeInfinity;
        bool _played;
        readonly List<(AudioClip clip, float end)> _oneShots = new List<(AudioClip, float)>();

        public void Play() { _playStart = Time.time; _played = true; }
        public void Stop() { _played = false; _oneShots.Clear(); }
        /// <summary>
        /// volumeScale is ignored here. Unity multiplies the one-shot's loudness by it.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c != null) _oneShots.Add((c, Time.time + c.length)); }
        /// <summary>
        /// A non-looping clip counts as playing for clip.length seconds, whatever pitch is set. In
        /// Unity, pitch changes playback speed and so how long the clip lasts.
        /// </summary>
        bool ClipPlaying => _played && clip != null && (loop || Time.time - _playStart < clip.length);
        public bool isPlaying => ClipPlaying || _oneShots.Any(o => o.end > Time.time);
        internal IEnumerable<string> PlayingClips() =>
            (ClipPlaying ? new[] { clip.name } : new string[0]).Concat(_oneShots.Where(o => o.end > Time.time).Select(o => o.clip.name));
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Material(string name, params string[] properties) { this.name = name; foreach (var p in properties) _props[p] = null; }
        public Material(Material source) { name = source.name; foreach (var p in source._props) _props[p.Key] = p.Value; }
        public bool HasProperty(string n) => _props.ContainsKey(n);
        /// <summary>
        /// SetColor and SetFloat add a name that was not declared, so HasProperty turns true for it
        /// afterwards. In Unity, HasProperty answers only from the shader's properties.
        /// </summary>
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetFloat(string n, float f) => _props[n] = f;
        public override string ToString() => string.Join(" ", _props.Where(p => p.Value != null).Select(p => $"{p.Key}={(p.Value is float f ? f.ToString("F1") : p.Value)}"));
    }

    public partial class Renderer : Component
    {
        [SerializeField] bool m_Visible = true;
        public Material[] sharedMaterials = new Material[0];
        Material[] _instanced;
        public bool enabled { get => m_Visible; set => m_Visible = value; }
        /// <summary>Per-renderer copies, made on first use.</summary>
        public Material[] materials => _instanced ??= sharedMaterials.Select(m => new Material(m)).ToArray();
        internal Material[] Shown => _instanced ?? sharedMaterials;
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class TrailRenderer : Renderer
    {
        public float time = 0.2f;
        readonly List<Vector3> _points = new List<Vector3>();
        public void Clear() => _points.Clear();
        public void AddPosition(Vector3 p) => _points.Add(p);
    }
    public partial class ParticleSystem : Component
    {
        public float lastPlayed = float.NegativeInfinity;
        public void Play() => lastPlayed = Time.time;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { public AudioMixer audioMixer; }

    /// <summary>Groups by path ("Master/SFX") and exposed parameters (dB).</summary>
    public partial class AudioMixer : Object
    {
        internal static readonly List<AudioMixer> Loaded = new List<AudioMixer>();
        internal readonly SortedDictionary<string, float> _params = new SortedDictionary<string, float>();
        readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();
        public AudioMixer(string name, string[] groups, string[] exposed)
        {
            this.name = name;
            foreach (var g in groups) _groups.Add(new AudioMixerGroup { name = g, audioMixer = this });
            foreach (var p in exposed) _params[p] = 0f;
            Loaded.Add(this);
        }
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => _groups.Where(g => g.name.Split('/').Last().StartsWith(subPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        public bool SetFloat(string n, float v) { if (!_params.ContainsKey(n)) return false; _params[n] = v; return true; }
        public bool GetFloat(string n, out float v) => _params.TryGetValue(n, out v);
    }
}

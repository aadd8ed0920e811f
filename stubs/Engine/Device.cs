// Stand-in for the keyboard, mouse and monitor: commands read from standard input, one a line
// (wait, key, hold, release, mouse, axis, click, type, set, screen, quit), and `screen`, which prints
// what a player would see.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter, UpArrow, DownArrow, RightArrow, LeftArrow, LeftShift, RightShift, LeftControl, LeftAlt
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();
        static readonly bool[] _mouse = new bool[3], _mouseDown = new bool[3], _mouseUp = new bool[3];
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode k) => _held.Contains(k) || _down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        public static bool GetMouseButton(int b) => _mouse[b] || _mouseDown[b];
        public static bool GetMouseButtonDown(int b) => _mouseDown[b];
        public static bool GetMouseButtonUp(int b) => _mouseUp[b];
        /// <summary>
        /// An axis that was never set gives 0 in this stub, unlike Unity, which throws an
        /// ArgumentException for an axis not defined in its input settings. A value set here also
        /// stays until the next axis command, with none of Unity's smoothing for key axes and no
        /// drop back to zero each frame, as Unity's mouse deltas do.
        /// </summary>
        public static float GetAxis(string name) => _axes.TryGetValue(name, out var v) ? v : 0f;

        internal static void EndFrame() { _down.Clear(); Array.Clear(_mouseDown); Array.Clear(_mouseUp); }
        internal static void Press(KeyCode k) => _down.Add(k);
        internal static void Hold(KeyCode k) { if (_held.Add(k)) _down.Add(k); }
        internal static void Release(KeyCode k) => _held.Remove(k);
        internal static void Mouse(int b, bool down) { if (_mouse[b] == down) return; _mouse[b] = down; (down ? _mouseDown : _mouseUp)[b] = true; }
        internal static void SetAxis(string name, float v) => _axes[name] = v;
    }

    /// <summary>Reads the command script; one command a frame, `wait S` lets S seconds of game time pass.</summary>
    public static partial class Device
    {
        static readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        static float _waitUntil;

        public static void ReadCommands(TextReader reader)
        {
            new Thread(() => { string l; while ((l = reader.ReadLine()) != null) _lines.Enqueue(l); }) { IsBackground = true }.Start();
            EngineLoop.InputPhase = Step;
        }

        static void Step()
        {
            if (Time.time < _waitUntil || !_lines.TryDequeue(out var line)) return;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            try { Run(line); } catch (Exception e) { Debug.LogError($"command '{line}': {e.Message}"); }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        public static void Run(string line)
        {
            var parts = line.Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1] : "";
            var args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "wait": _waitUntil = Time.time + F(arg); break;
                case "key": Input.Press(Key(arg)); break;
                case "hold": Input.Hold(Key(arg)); break;
                case "release": Input.Release(Key(arg)); break;
                case "mouse": Input.Mouse(int.Parse(args[0]), args[1] == "down"); break;
                case "axis": Input.SetAxis(arg.Substring(0, arg.LastIndexOf(' ')), F(args[^1])); break;
                case "click":
                    var button = Scene.ActiveComponents<Button>().FirstOrDefault(b => b.name == arg && b.interactable);
                    if (button == null) Debug.LogWarning($"click: no active, interactable button '{arg}'");
                    else button.onClick.Invoke();
                    break;
                case "type":
                    var field = Scene.ActiveComponents<TMP_InputField>().FirstOrDefault(f => f.isFocused);
                    if (field == null) Debug.LogWarning("type: no focused input field");
                    else field.text += arg;
                    break;
                case "set":
                    string target = arg.Substring(0, arg.LastIndexOf(' '));
                    var go = Scene.ActiveObjects().FirstOrDefault(g => g.name == target);
                    if (go?.GetComponent<Slider>() is Slider s) s.value = F(args[^1]);
                    else if (go?.GetComponent<TMP_Dropdown>() is TMP_Dropdown d) d.value = int.Parse(args[^1]);
                    else Debug.LogWarning($"set: no slider or dropdown '{target}'");
                    break;
                case "screen": Console.Out.Write(Print()); break;
                case "quit": Application.Quit(); break;
                default: Debug.LogWarning($"unknown command '{line}'"); break;
            }
        }

        /// <summary>What a player would see: active objects with their texts, buttons, images, fields, sources and renderers.</summary>
        public static string Print()
        {
            var sb = new StringBuilder($"=== screen t={Time.time:F2}\n");
            void Walk(GameObject g, int depth)
            {
                if (!g._activeSelf) return;
                var parts = new List<string>();
                foreach (var c in g._components) { var d = Describe(c); if (d != null) parts.Add(d); }
                if (parts.Count > 0 || g.name.EndsWith("Panel") || depth == 0)
                    sb.Append(new string(' ', depth * 2)).Append(g.name).Append(parts.Count > 0 ? " " + string.Join(" ", parts) : "").Append('\n');
                foreach (var ch in g.transform._children) Walk(ch.gameObject, depth + 1);
            }
            foreach (var root in Scene.Roots.ToList()) Walk(root, 0);
            sb.Append($"cursor lock={Cursor.lockState} visible={Cursor.visible}\n");
            sb.Append($"resolution {Screen.width}x{Screen.height} {Screen.fullScreenMode}\n");
            foreach (var m in AudioMixer.Loaded) sb.Append($"mixer {m.name} {string.Join(" ", m._params.Select(p => $"{p.Key}={p.Value:F2}"))}\n");
            return sb.Append("=== end\n").ToString();
        }

        static string Describe(Component c)
        {
            switch (c)
            {
                case TextMeshProUGUI t: return $"[text \"{t.text?.Replace("\n", "\\n")}\" color={t.color}]";
                case Button b: return $"[button interactable={b.interactable}]";
                case Image i: return $"[image color={i.color} fill={i.fillAmount:F2}]";
                case CanvasGroup cg: return $"[canvas alpha={cg.alpha:F2}]";
                case TMP_InputField f: return $"[input \"{f.text}\" focused={f.isFocused}]";
                case Slider s: return $"[slider {s.value:F2}]";
                case TMP_Dropdown d: return $"[dropdown {d.value}]";
                case Camera cam: return cam.enabled ? $"[camera pos={cam.transform.position} fov={cam.fieldOfView:F1}]" : null;
                case AudioSource a: return a.isPlaying ? $"[audio {string.Join(",", a.PlayingClips())} group={a.outputAudioMixerGroup?.name ?? "none"}]" : null;
                case Renderer r: return r.enabled && r.transform.lossyScale != Vector3.zero ? $"[render pos={r.transform.position}{string.Concat(r.Shown.Select(m => " " + m))}]" : null;
                default: return null;
            }
        }
    }
}

/*
 * Editor logging helpers that add a coloured rich-text tag to each message. Info, Net and System
 * are marked Conditional on UNITY_EDITOR, so builds without that symbol drop the calls along with
 * their argument expressions. Even in the editor, these three print only while EnableDebugLogs is
 * true. Warning and Error always log.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class DevLog
{
    private const string ColorNet = "#40E0D0";
    private const string ColorLogic = "#FFFFFF";
    private const string ColorSystem = "#ADFF2F";

    /// <summary>
    /// A runtime switch that affects only the three conditional methods.
    /// </summary>
    public static bool EnableDebugLogs = true;

    [Conditional("UNITY_EDITOR")]
    public static void Info(object message)
    {
        if (!EnableDebugLogs)
        {
            return;
        }
        Debug.Log($"<color={ColorLogic}>[INFO]</color> {message}");
    }

    [Conditional("UNITY_EDITOR")]
    public static void Net(object message)
    {
        if (!EnableDebugLogs) return;
        Debug.Log($"<color={ColorNet}>[NETWORK]</color> {message}");
    }
    [Conditional("UNITY_EDITOR")]
    public static void System(object message)
    {
        if (!EnableDebugLogs) return;
        Debug.Log($"<color={ColorSystem}>[SYSTEM]</color> {message}");
    }

    /// <summary>
    /// Not conditional and not gated, so warnings and errors also appear in player builds.
    /// </summary>
    public static void Warning(object message)
    {
        Debug.LogWarning($"<color=yellow>[WARNING]</color> {message}");
    }

    public static void Error(object message)
    {
        Debug.LogError($"<color=red>[ERROR]</color> {message}");
    }
}

// Stand-in for Unity's Debug, Application, serialization attributes and scenes (UnityEngine.CoreModule): logs go to stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static partial class Debug
    {
        static void Write(LogType type, object message, Object context)
        {
            var text = message?.ToString() ?? "Null";
            Console.Out.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.Raise(text, type == LogType.Exception || type == LogType.Error ? Environment.StackTrace : "", type);
        }
        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, context); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, context); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args), null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, context); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args), null); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception, null); }
        public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception, context); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void Raise(string c, string s, LogType t) { logMessageReceived?.Invoke(c, s, t); logMessageReceivedThreaded?.Invoke(c, s, t); }
        /// <summary>
        /// Fixed to true in this stub, while Unity returns false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isBatchMode => false;
        public static bool isFocused => true;
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "valheim_Data");
        public static string version => "0.220.5";
        public static string identifier => "com.IronGate.Valheim";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Only raises the quitting event here, whereas Unity's Application.Quit also shuts the
        /// running player down.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
        /// <summary>
        /// Only logs the URL, unlike Unity, which hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }
    }


    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
}

namespace UnityEngine.SceneManagement
{

    public struct Scene
    {
        internal string m_name;
        public string name => m_name ?? "main";
        public bool isLoaded => true;
        /// <summary>
        /// Always true in this stub, while Unity reports a default-constructed Scene as invalid.
        /// </summary>
        public bool IsValid() { return true; }
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return !(a == b); }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return name.GetHashCode(); }
    }

}

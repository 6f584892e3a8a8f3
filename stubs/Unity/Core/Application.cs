// Stand-in for the Unity engine: Debug (engine log), Application, script attributes.
using System;

namespace UnityEngine
{
    /// <summary>Kind of an engine log message.</summary>
    public enum LogType { Error, Warning, Log, Exception }

    /// <summary>Writes to the engine log; it prints nothing itself (see Application.logMessageReceived).</summary>
    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message, LogType.Log);

        public static void LogWarning(object message) => Application.Emit(message, LogType.Warning);

        public static void LogError(object message) => Application.Emit(message, LogType.Error);

        public static void LogException(Exception exception) =>
            Application.Emit(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace);
    }

    /// <summary>Application state and the engine log event.</summary>
    public static class Application
    {
        /// <summary>Receives an engine log message.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Every Debug.Log/LogWarning/LogError/LogException message.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Emit(object message, LogType type, string stackTrace = null)
        {
            var text = message == null ? "Null" : message is Object o && o == null ? "null" : message.ToString();
            logMessageReceived?.Invoke(text, stackTrace ?? "", type);
        }
    }

    /// <summary>Marks a private field as serialized.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Inspector slider range for a field (no inspector here).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}

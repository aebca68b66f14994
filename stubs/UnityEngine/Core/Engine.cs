// Stand-in for the host: the Unity engine's Debug log, Application, SystemInfo, exceptions and attributes.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[unity] warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[unity] error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[unity] exception: " + exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static partial class Application
    {
        public static bool isPlaying => true;
        /// <summary>False: the example runs as a windowed game, so presentation code runs.</summary>
        public static bool isBatchMode => false;
        public static bool isFocused => true;
    }

    public static partial class SystemInfo
    {
        /// <summary>A real device (not Null), so drawing code runs against the rendering stand-ins.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}

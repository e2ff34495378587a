// Stand-in for the game engine's API (UnityEngine), not the engine itself: only the members the
// project calls, writing to the console, plus MonoBehaviour.RunFrame for the host's frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Application
    {
        public static string productName { get; set; } = "GameServer (stand-in)";
        public static string version { get; set; } = "1.0.0";
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static string graphicsDeviceName => "none";
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Object
    {
        /// <summary>The stand-in has one scene that is never unloaded, so every object is kept.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            MonoBehaviour.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        private static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour)
        {
            lock (_live) _live.Add(behaviour);
        }

        /// <summary>
        /// One frame: runs Update() of every live MonoBehaviour. The host calls it on its main thread;
        /// an exception is logged and the frame goes on, as in the engine.
        /// </summary>
        public static void RunFrame()
        {
            MonoBehaviour[] live;
            lock (_live) live = _live.ToArray();
            foreach (var b in live)
            {
                var update = b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { update?.Invoke(b, null); }
                catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); }
            }
        }
    }
}

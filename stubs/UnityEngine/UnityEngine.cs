// Stand-in of the Unity engine, which cannot be had from a registry: only the members that the
// plugin, the game's stand-in and the host call. Components live on plain game objects, and the
// GUI draws to the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Destroys a game object: its components get OnDestroy.</summary>
        public static void Destroy(Object obj) => ((GameObject)obj).SendMessage("OnDestroy");
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        /// <summary>Creates the component and runs its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            _components.Add(component);
            Run(component, "Awake");
            return component;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>Runs the method of that name on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in _components.ToArray())
                Run(component, methodName);
        }

        private static void Run(Component component, string methodName) =>
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class PlayerPrefs
    {
        /// <summary>No preferences are saved here, so every key has its default.</summary>
        public static string GetString(string key, string defaultValue) => defaultValue;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class GUILayout
    {
        /// <summary>What the user types into the next text field; null leaves the field as drawn.</summary>
        public static string Typed;

        public static void Label(string text) => Console.WriteLine(text);

        public static string TextField(string text)
        {
            Console.WriteLine("[" + text + "]" + (Typed == null ? "" : " <- " + Typed));
            string typed = Typed ?? text;
            Typed = null;
            return typed;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text { get; set; }
    }
}

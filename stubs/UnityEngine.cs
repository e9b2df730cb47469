// Stand-in for the Unity engine (UnityEngine): plain objects, components, coroutines, maths, colour
// parsing and asset bundles read from a plain-text placeholder. No rendering. The host calls
// Frame.Run() once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using YamlDotNet.Serialization;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        bool _destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj._destroyed;

        /// <summary>
        /// Destruction happens at once here, OnDestroy included; Unity delays it to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj._destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.Components) Destroy(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                behaviour.Send("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>Components added while inactive wake when the object is activated.</summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (value) Components.ToList().ForEach(component => component.Wake());
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (_active) component.Wake();
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        bool _awake;

        internal void Wake()
        {
            if (_awake) return;
            _awake = true;
            if (this is MonoBehaviour behaviour) behaviour.Send("Awake");
        }
    }

    public class MonoBehaviour : Component
    {
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);

        /// <summary>Runs the routine to its first yield; each Frame.Run() moves it on one step.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // What a routine yields is ignored, so each yield waits exactly one frame; Unity
            // honours yield instructions such as WaitForSeconds.
            if (routine.MoveNext()) Frame.Coroutines.Add(routine);
        }
    }

    public static class Frame
    {
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
        static readonly Queue<Action> Queued = new Queue<Action>();

        internal static void Post(Action action)
        {
            lock (Queued) Queued.Enqueue(action);
        }

        /// <summary>One frame on the main thread: the calls queued from other threads, then one step of each coroutine started before this frame.</summary>
        public static void Run()
        {
            var routines = Coroutines.ToList();
            while (true)
            {
                Action action;
                lock (Queued)
                {
                    if (Queued.Count == 0) break;
                    action = Queued.Dequeue();
                }
                action();
            }

            foreach (var routine in routines)
            {
                if (!routine.MoveNext()) Coroutines.Remove(routine);
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            var hex = htmlString.Substring(1);
            if (!hex.All(Uri.IsHexDigit)) return false;
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(digit => $"{digit}{digit}"));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8) return false;
            float Channel(int index) => Convert.ToInt32(hex.Substring(index * 2, 2), 16) / 255f;
            color = new Color { r = Channel(0), g = Channel(1), b = Channel(2), a = Channel(3) };
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    }

    /// <summary>
    /// A bundle here is plain YAML: prefab name, then component type name, then that component's
    /// fields.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var deserializer = new DeserializerBuilder().Build();
            var serializer = new SerializerBuilder().Build();
            var text = new StreamReader(stream).ReadToEnd();
            var bundle = new AssetBundle();
            foreach (var (prefabName, components) in deserializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(text))
            {
                var prefab = new GameObject(prefabName);
                foreach (var (typeName, fields) in components)
                {
                    prefab.Add((Component)deserializer.Deserialize(serializer.Serialize(fields), Type.GetType(typeName, true)));
                }

                bundle._prefabs[prefabName] = prefab;
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => _prefabs.TryGetValue(name, out var prefab) ? prefab as T : null;
    }
}

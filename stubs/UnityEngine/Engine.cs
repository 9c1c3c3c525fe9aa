// A stand-in for the Unity engine: its objects, behaviours, frame loop and player settings, as the launcher uses them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class GameObject
    {
        public string name;
        public string tag;
        public Transform transform;
        public bool activeSelf { get; private set; } = true;
        internal GameObject parent;
        internal List<GameObject> children = new List<GameObject>();
        List<Component> components = new List<Component>();

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
            parent?.children.Add(this);
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Unity calls Awake on an active object during AddComponent; this stub defers Awake to
            // the next Engine.Frame.
            if (component is MonoBehaviour behaviour)
                Engine.behaviours.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // On the object or below it
        public T GetComponentInChildren<T>()
        {
            T component = GetComponent<T>();
            return component != null ? component : children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.objects.Where(o => o.tag == tag && o.activeInHierarchy).ToArray();
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        // A child by name, active or not
        public Transform Find(string name) => gameObject.children.FirstOrDefault(c => c.name == name)?.transform;
    }

    public class AsyncOperation
    {
        public volatile bool isDone;
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;

        public void StartCoroutine(IEnumerator routine) => Engine.Step(routine);

        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    // The frame loop that the engine runs
    public static class Engine
    {
        class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));
        }

        internal static List<GameObject> objects = new List<GameObject>();
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static List<(IEnumerator routine, int frame)> coroutines = new List<(IEnumerator, int)>();
        static ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static Context context = new Context();
        static Stopwatch clock = Stopwatch.StartNew();
        static int frame;

        public static bool quit;

        // Runs on the loop's thread between frames
        public static void Post(Action action) => posted.Enqueue(action);

        // A fresh scene: no objects, behaviours, coroutines or callbacks, and the settings read again
        public static void Reset()
        {
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            posted.Clear();
            PlayerPrefs.values = null;
            quit = false;
        }

        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            frame++;

            while (posted.TryDequeue(out Action action))
                Run(action);

            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.awoken && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.awoken = true;
                    Run(() => behaviour.Call("Awake"));
                }
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.awoken && behaviour.gameObject.activeInHierarchy)
                    Run(() => behaviour.Call("Update"));
            }

            // Unity stops a behaviour's coroutines when its object is deactivated; this stub keeps
            // stepping them.
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.frame < frame && !(coroutine.routine.Current is AsyncOperation operation && !operation.isDone))
                {
                    coroutines.Remove(coroutine);
                    Step(coroutine.routine);
                }
            }
        }

        // Runs a coroutine up to its next yield
        internal static void Step(IEnumerator routine)
        {
            bool more = false;
            Run(() => more = routine.MoveNext());
            if (more)
                coroutines.Add((routine, frame));
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException ? e.InnerException : e);
            }
        }
    }

    public static class Application
    {
        public static string persistentDataPath;
        public static string version;
        public static RuntimePlatform platform;

        /// <summary>
        /// Unity opens the URL in a browser; this stub only prints it, and the tests read that line
        /// from the console.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("Opening URL: " + url);

        public static void Quit()
        {
            // This only sets Engine.quit for the loop to see, and frames can still run afterwards,
            // unlike a Unity player, which exits.
            Console.WriteLine("The launcher quits.");
            Engine.quit = true;
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer
    }

    // Settings kept in a file under persistentDataPath
    public static class PlayerPrefs
    {
        internal static Dictionary<string, float> values;

        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, float> Values => values ??= System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<Dictionary<string, float>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, float>();

        public static bool HasKey(string key) => Values.ContainsKey(key);
        /// <summary>
        /// Ints are kept as floats here, so GetFloat reads a key set by SetInt; Unity stores the
        /// two types apart and does not.
        /// </summary>
        public static int GetInt(string key) => (int)GetFloat(key);
        public static float GetFloat(string key) => Values.TryGetValue(key, out float value) ? value : 0;
        public static void SetInt(string key, int value) => SetFloat(key, value);

        /// <summary>
        /// Each set writes the file at once, whereas Unity writes on PlayerPrefs.Save or on
        /// quitting.
        /// </summary>
        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
            Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }

        static void Save() => System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(values));
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public class ContextMenuAttribute : Attribute
    {
        public string menuItem;

        public ContextMenuAttribute(string itemName) => menuItem = itemName;
    }
}

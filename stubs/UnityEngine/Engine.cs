// Stand-in for the Unity engine's scene and player loop, not Unity itself: game objects, components,
// the messages Awake, Start, Update, OnApplicationQuit and OnDestroy, and coroutines. The host builds
// its scene in code and calls Application.RunFrame and Application.Quit. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null);
        }

        // There are no scene loads here, so every object already lives until the player quits.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        // Awake comes with the next frame, so the host can set inspector fields first.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            if (component is Transform t)
            {
                // A RectTransform takes the place of the plain Transform.
                m_components.Remove(transform);
                transform = t;
            }
            m_components.Add(component);
            PlayerLoop.s_toAwake.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.m_children.Count; i++)
            {
                found = transform.m_children[i].gameObject.GetComponentInChildren<T>();
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to the first yield at once, then resumes once a frame; a yielded request waits until it is done.
        public void StartCoroutine(IEnumerator routine)
        {
            PlayerLoop.StartCoroutine(routine);
        }
    }

    // Position and scale only; there is no rotation here.
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        Transform m_parent;
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public void SetParent(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get { return Matrix4x4.TranslateScale(position, localScale); }
        }
    }

    public static class Time
    {
        // Seconds since the first frame of this launch, read at the start of each frame.
        public static float time { get; internal set; }
    }

    public static class Application
    {
        static string s_persistentDataPath = Directory.GetCurrentDirectory();

        // The host chooses the folder.
        public static string persistentDataPath
        {
            get { return s_persistentDataPath; }
            set
            {
                Directory.CreateDirectory(value);
                s_persistentDataPath = value;
            }
        }

        public static void RunFrame()
        {
            PlayerLoop.RunFrame();
        }

        // Sends OnApplicationQuit, then OnDestroy as the scene is destroyed, saves PlayerPrefs and clears the
        // scene, so that the host may launch again.
        public static void Quit()
        {
            PlayerLoop.Quit();
        }
    }

    static class PlayerLoop
    {
        internal static readonly List<Component> s_toAwake = new List<Component>();
        static readonly List<Component> s_running = new List<Component>();
        static readonly List<IEnumerator> s_coroutines = new List<IEnumerator>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch s_clock = new Stopwatch();

        // Awake for every new component (those added during Awake too), then Start once each, then
        // Update, then coroutines resume; at the end each enabled camera renders.
        internal static void RunFrame()
        {
            s_clock.Start();
            Time.time = (float)s_clock.Elapsed.TotalSeconds;

            List<Component> toStart = new List<Component>();
            while (s_toAwake.Count > 0)
            {
                Component component = s_toAwake[0];
                s_toAwake.RemoveAt(0);
                Send(component, "Awake");
                toStart.Add(component);
            }
            foreach (Component component in toStart)
            {
                Send(component, "Start");
                s_running.Add(component);
            }

            foreach (Component component in s_running.ToArray())
            {
                if (!(component is Behaviour behaviour) || behaviour.enabled)
                {
                    Send(component, "Update");
                }
            }

            foreach (IEnumerator routine in s_coroutines.ToArray())
            {
                if (!(routine.Current is CustomYieldInstruction request && request.keepWaiting)
                    && !(routine.Current is AsyncOperation operation && !operation.isDone))
                {
                    Step(routine);
                }
            }

            foreach (Component component in s_running)
            {
                if (component is Camera camera && camera.enabled)
                {
                    Camera.current = camera;
                }
            }
        }

        internal static void Quit()
        {
            foreach (Component component in s_running.ToArray())
            {
                Send(component, "OnApplicationQuit");
            }
            foreach (Component component in s_running.ToArray())
            {
                Send(component, "OnDestroy");
            }
            PlayerPrefs.Close();
            s_toAwake.Clear();
            s_running.Clear();
            s_coroutines.Clear();
            s_clock.Reset();
            Time.time = 0;
            Camera.current = null;
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            s_coroutines.Add(routine);
            Step(routine);
        }

        // As in the engine, an exception is logged and ends only the coroutine or message that threw it.
        static void Step(IEnumerator routine)
        {
            bool more = false;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }
            if (!more)
            {
                s_coroutines.Remove(routine);
            }
        }

        static void Send(Component component, string message)
        {
            MethodInfo method = FindMessage(component.GetType(), message);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        // Found by name on the class and its base classes, private ones included.
        static MethodInfo FindMessage(Type type, string message)
        {
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            return method;
        }
    }
}

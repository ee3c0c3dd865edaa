// Stand-in for the Unity engine: objects, components, the scene and its frame loop. A plain
// stand-in, not a rebuilt engine: it holds what the scripts call, under Unity's names, and a few
// members marked "Host side" with which a host program or a test does the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool m_destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (!a || !b)
                return !a && !b;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        public static Object Instantiate(Object original)
        {
            return original.Clone();
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = (GameObject)original.Clone();
            clone.transform.parent = parent;
            return clone;
        }

        public static void Destroy(Object obj)
        {
            // Destroys at once, while Unity delays the destruction until after the current frame's
            // Update.
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                obj.OnDestroyed();
        }

        /// <summary>A copy named as Unity names clones; GameObject and Material copy deeper.</summary>
        protected virtual Object Clone()
        {
            Object clone = (Object)MemberwiseClone();
            clone.name = name + "(Clone)";
            return clone;
        }

        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            s_all.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy)
                component.Enable();
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            CollectComponents(found);
            return found.ToArray();
        }

        void CollectComponents<T>(List<T> found)
        {
            if (!activeInHierarchy)
                return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
                child.gameObject.CollectComponents(found);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (wasActive != activeInHierarchy)
                SendActivation(value);
        }

        void SendActivation(bool active)
        {
            foreach (Component component in m_components.ToArray())
            {
                if (active)
                    component.Enable();
                else
                    component.SendMessage("OnDisable");
            }
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf)
                    child.gameObject.SendActivation(active);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            // A tag that is not defined gives null in this stub, unlike Unity, which throws.
            return s_all.FirstOrDefault(go => go.tag == tag && go.activeInHierarchy);
        }

        public static GameObject FindWithTag(string tag)
        {
            return FindGameObjectWithTag(tag);
        }

        /// <summary>Copies the object, its children and each component's public fields; the
        /// copies wake as added components do.</summary>
        protected override Object Clone()
        {
            GameObject clone = new GameObject(name + "(Clone)");
            clone.tag = tag;
            clone.layer = layer;
            clone.m_activeSelf = m_activeSelf;
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localEulerAngles = transform.localEulerAngles;
            foreach (Component component in m_components.Skip(1))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                // Only public fields are copied and references are not remapped, whereas Unity
                // also copies serialized private fields and points references within the copied
                // hierarchy at the copies.
                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    field.SetValue(copy, field.GetValue(component));
                clone.Attach(copy);
            }
            foreach (Transform child in transform.m_children)
                ((GameObject)child.gameObject.Clone()).transform.parent = clone.transform;
            return clone;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (Component component in m_components.ToArray())
                component.OnDestroyed();
            transform.parent = null;
            s_all.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        bool m_awake;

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

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        /// <summary>Calls the component's own method of that name with no arguments, public or not.</summary>
        internal void SendMessage(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null)
                info.Invoke(this, null);
        }

        /// <summary>Awake the first time the component's object is active, then OnEnable.</summary>
        internal void Enable()
        {
            if (!m_awake)
            {
                m_awake = true;
                SendMessage("Awake");
            }
            SendMessage("OnEnable");
        }

        internal override void OnDestroyed()
        {
            if (gameObject.activeInHierarchy)
                SendMessage("OnDisable");
            // OnDestroy is sent even to a component that never woke, while Unity sends it only to
            // objects that were once active.
            SendMessage("OnDestroy");
            gameObject.m_components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine, frame = Time.frameCount };
            if (routine.MoveNext())
                Host.s_coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            // Only the parents' positions are summed, with no rotation or scale, unlike Unity,
            // which composes each parent's full transform.
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                // localPosition is kept, so the world position changes, whereas Unity's parent
                // setter keeps the world position and adjusts the local one.
                if (m_parent != null)
                    m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null)
                    value.m_children.Add(this);
            }
        }

        /// <summary>A child by name, or by a path of names joined with '/'.</summary>
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
            {
                found = found.m_children.FirstOrDefault(child => child.gameObject.name == name);
                if (found == null)
                    return null;
            }
            return found;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void LogFormat(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        /// <summary>Setters are host side.</summary>
        public static string dataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        public static string persistentDataPath { get; set; }
    }

    /// <summary>Host side: what the engine does between the scripts' calls.</summary>
    public static class Host
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        /// <summary>Runs one frame of the given length: Start for components not yet started,
        /// Update, coroutines, then those waiting for the frame's end.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            Time.realtimeSinceStartup += deltaTime;

            List<Component> live = GameObject.s_all.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components).ToList();
            foreach (MonoBehaviour behaviour in live.OfType<MonoBehaviour>())
            {
                if (behaviour && !behaviour.m_started && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.m_started = true;
                    behaviour.SendMessage("Start");
                }
            }
            foreach (Component component in live)
            {
                if (component && component.gameObject.activeInHierarchy)
                    component.SendMessage("Update");
            }
            StepCoroutines(false);
            StepCoroutines(true);
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    s_coroutines.Remove(coroutine);
                    continue;
                }
                // A coroutine resumes once a frame after the frame it last ran in, or at the frame's
                // end, or once its operation is done.
                object current = coroutine.routine.Current;
                bool atEnd = current is WaitForEndOfFrame;
                // Any other yielded value, such as a Coroutine, resumes the next frame, whereas
                // Unity waits for a yielded Coroutine to finish.
                if (atEnd != endOfFrame || (!atEnd && coroutine.frame == Time.frameCount) || (current is AsyncOperation op && !op.isDone))
                    continue;
                coroutine.frame = Time.frameCount;
                if (!coroutine.routine.MoveNext())
                    s_coroutines.Remove(coroutine);
            }
        }

        /// <summary>Destroys every object and clears the clock, input and user layers, for a fresh scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go.transform.parent == null)
                    Object.DestroyImmediate(go);
            s_coroutines.Clear();
            Time.deltaTime = 0;
            Time.frameCount = 0;
            Time.realtimeSinceStartup = 0;
            Input.touches.Clear();
            Input.anyKeyDown = false;
            EventSystems.EventSystem.uiAreas.Clear();
            Array.Clear(LayerMask.layerNames, 8, 24);
        }
    }
}

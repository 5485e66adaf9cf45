// Stand-in for Unity's engine (UnityEngine): objects with Unity's fake null, game objects and
// components, and the player loop that the stand-in game runs. Rendering lives in Rendering.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal static readonly List<Object> Live = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;
        public string name { get; set; }
        public Object() { Live.Add(this); }
        public int GetInstanceID() => id;
        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Destroys at once: during this call the object turns null, leaves Live and its parent,
        /// and gets OnDestroy. Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target) { if (target != null) target.OnDestroyed(); }
        internal virtual void OnDestroyed() { destroyed = true; Live.Remove(this); }
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Component AddComponent(Type type) {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            // The name is copied once, when the component is added. In Unity a component's name is
            // always its game object's name, so renaming one renames the other.
            component.name = name;
            components.Add(component);
            PlayerLoop.Send(component, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Tree().SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T)).Cast<T>().ToArray();
        IEnumerable<GameObject> Tree() => transform.children.SelectMany(child => child.gameObject.Tree()).Prepend(this);
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var primitive = new GameObject(type.ToString());
            // Only a Renderer is added here. Unity's quad also gets a MeshFilter, a MeshRenderer
            // and a MeshCollider.
            primitive.AddComponent<Renderer>();
            return primitive;
        }
        internal override void OnDestroyed() {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            base.OnDestroyed();
        }
    }

    public enum PrimitiveType { Quad }

    public class Component : Object {
        internal GameObject owner;
        /// <summary>
        /// Unity throws a MissingReferenceException with this message, not a
        /// NullReferenceException.
        /// </summary>
        public GameObject gameObject => this == null
            ? throw new NullReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.")
            : owner;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type);
        internal override void OnDestroyed() {
            PlayerLoop.Send(this, "OnDestroy");
            base.OnDestroyed();
            owner?.components.Remove(this);
        }
    }

    public sealed class Transform : Component, IEnumerable {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position, localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored, and position is never recomputed on a parent change. In
        /// Unity, when the flag is true, the local transform is adjusted to keep the world
        /// position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true) {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
        /// <summary>
        /// Only a direct child's name is matched here. Unity's Find also accepts a slash-separated
        /// path to a deeper child.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal override void OnDestroyed() { SetParent(null); base.OnDestroyed(); }
    }

    public class Behaviour : Component {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this != null;
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public sealed class WaitForSecondsRealtime {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public static class Time {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>
    /// The stand-in's player loop: Start (a coroutine when it returns IEnumerator), Update, coroutine
    /// steps, LateUpdate, then the canvas render step. An exception in a message is logged and the
    /// game goes on, as in Unity.
    /// </summary>
    public static class PlayerLoop {
        public static void Frame() {
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled && !b.started) {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator routine) { b.routine = routine; Resume(b); }
                }
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in behaviours) if (b.routine != null && b != null && Time.realtimeSinceStartup >= b.resumeAt) Resume(b);
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            foreach (var label in Object.Live.OfType<TMPro.TextMeshProUGUI>().ToArray())
                if (label.isActiveAndEnabled) Send(label, "OnPreRenderCanvas");
        }

        /// <summary>At the end of the game every game object is destroyed, the last made first.</summary>
        public static void Quit() {
            foreach (var gameObject in Object.Live.OfType<GameObject>().Reverse().ToArray()) Object.Destroy(gameObject);
        }

        static void Resume(MonoBehaviour b) {
            try {
                if (!b.routine.MoveNext()) { b.routine = null; return; }
            } catch (Exception e) { b.routine = null; Log(e); return; }
            // null waits a frame; WaitForSecondsRealtime waits real time.
            b.resumeAt = b.routine.Current is WaitForSecondsRealtime wait ? Time.realtimeSinceStartup + wait.seconds : 0f;
        }

        internal static object Send(object target, string message) {
            var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try {
                return method?.Invoke(target, null);
            } catch (TargetInvocationException e) { Log(e.InnerException); return null; }
        }

        static void Log(Exception e) => Console.WriteLine("[Error  : Unity Log] " + e);
    }
}

// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): game objects and components,
// the engine's calls of the MonoBehaviour messages and a way to run one frame, and the transform
// sums the plugin reads. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }

        // As in Unity, a destroyed object compares equal to null and tests false.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This takes effect at once, and a GameObject leaves its parent straight away; Unity
        /// delays destruction until after the current Update loop and then sends OnDestroy, which
        /// is never sent here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (!(obj is GameObject go))
                return;
            foreach (var behaviour in go.components.OfType<MonoBehaviour>())
                if (go.activeInHierarchy)
                    behaviour.Call("OnDisable");
            go.transform.SetParent(null, false);
            foreach (var child in go.transform.children.ToList())
                Destroy(child.gameObject);
            foreach (var component in go.components)
                component.destroyed = true;
        }

        // There is one scene, and nothing is unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        // Copies the original's GameObject with its components and children under the parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Copies never get Awake or OnEnable and never join the frame list, so they get no
            // Start or Update either, where Unity sends these to active clones.
            if (original is GameObject go)
                return (T)(Object)go.Copy(parent);
            var component = (Component)(Object)original;
            var index = component.gameObject.components.IndexOf(component);
            return (T)(Object)component.gameObject.Copy(parent).components[index];
        }

        /// <summary>
        /// Inactive objects are included, unlike in Unity, whose FindObjectsOfType leaves them out;
        /// clones are absent, since they are not in the frame list.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            MonoBehaviour.live.OfType<T>().Where(obj => obj).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            foreach (var type in components.Where(type => type != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even on an inactive object, where Unity waits until it becomes active.
            if (component is MonoBehaviour behaviour)
                behaviour.Attach();
            return component;
        }

        /// <summary>
        /// The transform is not in this list, so GetComponent&lt;Transform&gt;() gives null, unlike
        /// in Unity.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return default;
            return components.OfType<T>().Concat(transform.children
                .Select(child => child.gameObject.GetComponentInChildren<T>(includeInactive))
                .Where(found => found != null)).FirstOrDefault();
        }

        // Only this object's behaviours hear OnEnable and OnDisable; children keep their state.
        public void SetActive(bool value)
        {
            if (value == activeSelf)
                return;
            activeSelf = value;
            // They hear OnEnable even under an inactive parent, where Unity sends nothing until
            // the object is active in the hierarchy.
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
                behaviour.Call(value ? "OnEnable" : "OnDisable");
        }

        internal GameObject Copy(Transform parent)
        {
            // Every copied child gets (Clone) too; Unity appends it only to the root's name.
            var copy = new GameObject(name + "(Clone)") { activeSelf = activeSelf, hideFlags = hideFlags };
            copy.transform = (Transform)transform.CopyTo(copy);
            copy.transform.SetParent(parent, false);
            copy.components.AddRange(components.Select(component => component.CopyTo(copy)));
            foreach (var child in transform.children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Calls the named method on each behaviour of this GameObject that has one.
        public void SendMessage(string methodName, object value)
        {
            // A method name that no behaviour has is ignored here; Unity's SendMessage by default
            // logs an error when no receiver is found.
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                behaviour.Call(methodName, value);
        }

        internal virtual Component CopyTo(GameObject owner)
        {
            // A shallow copy: reference fields, such as a Button's onClick, are shared with the
            // original, where Unity gives a clone its own copies without the listeners added at
            // run time.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private bool started;

        // The engine's frame: each active behaviour gets Start once, then Update.
        public static void RunFrame()
        {
            foreach (var behaviour in live.ToList())
            {
                if (!behaviour || !behaviour.gameObject.activeInHierarchy)
                    continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
                behaviour.Call("Update");
            }
            live.RemoveAll(behaviour => !behaviour);
        }

        internal void Attach()
        {
            live.Add(this);
            Call("Awake");
            if (gameObject.activeInHierarchy)
                Call("OnEnable");
        }

        internal void Call(string methodName, params object[] args)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 position => parent == null ? localPosition : parent.TransformPoint(localPosition);
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches direct children by name only; Unity's Find also takes paths such as a/b.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(child => child.name == n);

        // The local values are kept, as Unity does when worldPositionStays is false.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays true is ignored as well, where Unity changes the local values to
            // keep the world pose.
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Transform)base.CopyTo(owner);
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    // Anchors sit at the parent's centre, so the anchored position is the local position's x and y,
    // and the rect is sizeDelta around the pivot.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public float sqrMagnitude => x * x + y * y;

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // Rotates v: v + 2w(q x v) + 2q x (q x v).
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var t = new Vector3(2f * (q.y * v.z - q.z * v.y), 2f * (q.z * v.x - q.x * v.z), 2f * (q.x * v.y - q.y * v.x));
            return v + t * q.w + new Vector3(q.y * t.z - q.z * t.y, q.z * t.x - q.x * t.z, q.x * t.y - q.y * t.x);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private Action listeners;

            public void AddListener(Action call) => listeners += call;
            public void Invoke() => listeners?.Invoke();
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";
        public float fontSize = 36f;

        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
    }
}

// Stand-in for the Unity engine core: objects, messages, transforms and rect geometry, screen, time and
// resources, written from what src/ and the other stand-ins call. It does no rendering and no layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);

        public void RemoveListener(UnityAction call) => calls.Remove(call);

        public void RemoveAllListeners() => calls.Clear();

        // A snapshot, so a listener may add or remove listeners.
        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => calls.Add(call);

        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

        public void RemoveAllListeners() => calls.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Exact component equality, unlike Unity, where == on Vector2 is also true for vectors
        /// that are only approximately equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        // Component-wise product, used by the rect relations.
        internal static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>
        /// Exact, unlike Unity's Vector3 ==, which also accepts approximately equal vectors.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        internal static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        // A zero scale axis maps everything to one point, so it divides to 0 rather than infinity.
        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);

        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp(v, 0f, 1f) * 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
    }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    // Engine bookkeeping fields are [NonSerialized] so Instantiate leaves them out of the field copy.
    public class Object
    {
        [NonSerialized] internal bool destroyed;

        [field: NonSerialized]
        public virtual string name { get; set; }

        private static bool Alive(Object o) => !(o is null) && !o.destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null || b is null) && !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the name alone, unlike Unity, whose Object.ToString appends the type in
        /// parentheses.
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject root = GameObject.CopyTree(source, copies);
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component component)
                {
                    CopyFields(component, (Component)pair.Value, copies);
                }
            }
            root.name = source.name + "(Clone)";
            Engine.scene.AddRange(root.Tree());
            Transform from = source.transform, to = root.transform;
            if (parent != null && !worldPositionStays)
            {
                to.SetParent(parent, false);
            }
            else
            {
                // With no parent, or in world space, the copy starts where the original is in the world.
                to.localScale = from.lossyScale;
                to.position = from.position;
                to.SetParent(parent, true);
            }
            root.Sync();
            return (T)copies[original];
        }

        // Every instance field over the class hierarchy; Object references inside the copied tree point at
        // the copies, events start empty, and readonly fields keep the copy's own initial value.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> copies)
        {
            // Copies every non-readonly instance field, private ones included. Unity's Instantiate
            // copies only serialized fields (public, or marked SerializeField). So a private
            // runtime field keeps its value in a clone here, but starts from its initializer in
            // Unity.
            for (Type type = from.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = field.GetValue(from);
                    if (value is Object o && copies.TryGetValue(o, out Object copy))
                    {
                        value = copy;
                    }
                    else if (value is UnityEventBase)
                    {
                        value = Activator.CreateInstance(value.GetType(), true);
                    }
                    field.SetValue(to, value);
                }
            }
        }

        public static void Destroy(Object obj)
        {
            if (obj && !Engine.pending.Contains(obj))
            {
                Engine.pending.Add(obj);
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject g in Engine.scene)
            {
                if (g.activeInHierarchy)
                {
                    T found = g.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool asset, dying;
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.scene.Add(this);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        // A bare object for Instantiate: no transform yet, not in the scene.
        private GameObject(GameObject original)
        {
            name = original.name;
            active = original.active;
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Transform t)
            {
                transform = t;
            }
        }

        internal static GameObject CopyTree(GameObject original, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(original);
            copies[original] = copy;
            foreach (Component component in original.components)
            {
                Component made = (Component)Activator.CreateInstance(component.GetType(), true);
                copies[component] = made;
                copy.Attach(made);
            }
            foreach (Transform child in original.transform.children)
            {
                Transform made = CopyTree(child.gameObject, copies).transform;
                made.parentTransform = copy.transform;
                copy.transform.children.Add(made);
            }
            return copy;
        }

        public T AddComponent<T>() => (T)(object)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // The transform is made with the object; RectTransform in the constructor's list picks its kind.
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // Returns the existing transform. In Unity, adding a RectTransform to an object
                // with a plain Transform replaces it; here AddComponent<RectTransform>() on such
                // an object fails its cast.
                return transform;
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Sync();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            Collect(includeInactive, result);
            return result.ToArray();
        }

        // Depth first, parents before children, skipping inactive objects unless asked for them.
        internal void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            result.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(includeInactive, result);
            }
        }

        public void SetActive(bool value)
        {
            if (active != value)
            {
                active = value;
                Sync();
            }
        }

        // Sends the messages that the activation of this object and its children calls for.
        internal void Sync()
        {
            foreach (Component component in components.ToArray())
            {
                component.Sync();
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Sync();
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
            {
                foreach (GameObject g in child.gameObject.Tree())
                {
                    yield return g;
                }
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal bool dying;

        public GameObject gameObject
        {
            get => owner;
            internal set => owner = value;
        }

        public Transform transform => owner.transform;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        internal virtual void Sync()
        {
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            owner.Collect(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.activeInHierarchy ? t.GetComponent<T>() : default;
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on != value)
                {
                    on = value;
                    Sync();
                }
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, live;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal override void Sync()
        {
            if (destroyed || gameObject.asset)
            {
                return;
            }
            if (!awoken && gameObject.activeInHierarchy && !gameObject.dying)
            {
                awoken = true;
                Send("Awake");
            }
            bool want = isActiveAndEnabled && !dying && !gameObject.dying;
            if (want != live)
            {
                live = want;
                Send(want ? "OnEnable" : "OnDisable");
            }
        }

        // The engine calls messages by name, private or public, the most derived declaration first.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local;
        private Vector3 scale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public virtual Vector3 localPosition
        {
            get => local;
            set => local = value;
        }

        public virtual Vector3 localScale
        {
            get => scale;
            set => scale = value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Mul(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        // No rotation: a point is scaled, moved by the local position, then handed to the parent.
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + Vector3.Mul(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parent == null ? point : parent.InverseTransformPoint(point);
            return Vector3.Div(p - localPosition, localScale);
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position, size = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                localScale = parent == null ? size : Vector3.Div(size, parent.lossyScale);
                position = world;
            }
            gameObject.Sync();
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string step in path.Split('/'))
            {
                at = at?.children.FirstOrDefault(c => c.name == step);
            }
            return at;
        }

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetAsFirstSibling() => Move(0);

        public void SetAsLastSibling() => Move(int.MaxValue);

        private void Move(int index)
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.children.Insert(Math.Min(index, parent.children.Count), this);
            }
        }

        // A snapshot, so children may be destroyed or moved while iterating.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f);
        public Vector2 anchorMax = new Vector2(.5f, .5f);
        public Vector2 pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        private float depth;

        // A root canvas covers the screen in canvas units, read live so the start can resize the screen.
        private Canvas RootCanvas => parent == null ? GetComponent<Canvas>() : null;

        private Rect ParentRect => parent is RectTransform rect ? rect.rect : new Rect();

        public Rect rect
        {
            get
            {
                Canvas canvas = RootCanvas;
                Vector2 size = canvas != null
                    ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor
                    : Vector2.Mul(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                Vector2 at = -Vector2.Mul(canvas != null ? new Vector2(.5f, .5f) : pivot, size);
                return new Rect(at.x, at.y, size.x, size.y);
            }
        }

        // Where the anchors put the pivot inside the parent's rect before anchoredPosition moves it.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Mul(anchorMax - anchorMin, pivot);
                return new Vector2(area.x, area.y) + Vector2.Mul(area.size, anchor);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null)
                {
                    return new Vector3(Screen.width / 2f, Screen.height / 2f, depth);
                }
                Vector2 at = AnchorPoint + anchoredPosition;
                return new Vector3(at.x, at.y, depth);
            }
            set
            {
                if (RootCanvas == null)
                {
                    anchoredPosition = (Vector2)value - AnchorPoint;
                    depth = value.z;
                }
            }
        }

        public override Vector3 localScale
        {
            get
            {
                Canvas canvas = RootCanvas;
                return canvas != null ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, 1f) : base.localScale;
            }
            set => base.localScale = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Mul(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Mul(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Mul(change, pivot);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    // No projection: an overlay canvas's world units are screen pixels, and no camera is modelled.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    top = t.GetComponent<Canvas>() ?? top;
                }
                return top;
            }
        }

        // No layout pass to force.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class Camera : Behaviour
    {
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Material : Object
    {
    }

    public static class Screen
    {
        private static Rect? safe;

        /// <summary>
        /// Settable here, unlike Unity, where Screen.width, Screen.height and Screen.safeArea are
        /// read-only and follow the display. The safe area follows width and height until it is
        /// set, and Reset restores 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        public static Rect safeArea
        {
            get => safe ?? new Rect(0f, 0f, width, height);
            set => safe = value;
        }

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
            safe = null;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Only Engine.Frame advances it, by a fixed 0.125 per frame, unlike Unity, where it is
        /// real seconds since startup.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable, with a fixed default, unlike Unity, where Application.version is read-only and
        /// comes from the build settings.
        /// </summary>
        public static string version { get; set; } = "0.8.071";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);

        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + message);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;

        // A registered prefab leaves the scene: it gets no messages and is only a source for Instantiate.
        public static void Add(string path, GameObject prefab)
        {
            foreach (GameObject g in prefab.Tree())
            {
                g.asset = true;
                Engine.scene.Remove(g);
            }
            Assets[path] = prefab;
        }
    }

    // The host loop, which only the stand-ins, the example start and the tests drive.
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();

        private static IEnumerable<MonoBehaviour> Behaviours() => scene.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray());

        public static void Frame()
        {
            // A new frame has a new time, as the engine sets it before any message of the frame.
            Time.unscaledTime += .125f;
            // Repeated because a Start may add components that start in this same frame.
            List<MonoBehaviour> starting;
            while ((starting = Behaviours().Where(b => b.live && !b.started).ToList()).Count > 0)
            {
                foreach (MonoBehaviour b in starting.Where(b => b.live && !b.started))
                {
                    b.started = true;
                    b.Send("Start");
                }
            }
            // Only LateUpdate is sent each frame. Update, FixedUpdate and the other per-frame
            // messages are never called, unlike Unity.
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.live && b.started && !b.destroyed)
                {
                    b.Send("LateUpdate");
                }
            }
            Flush();
        }

        // OnDestroy may destroy more, so this runs until nothing is left.
        private static void Flush()
        {
            while (pending.Count > 0)
            {
                Object[] batch = pending.ToArray();
                pending.Clear();
                foreach (Object o in batch)
                {
                    DestroyNow(o);
                }
            }
        }

        public static void Clear()
        {
            while (scene.Count > 0)
            {
                DestroyNow(scene.First(g => g.transform.parent == null || g.transform.parent.gameObject.asset));
            }
            Flush();
            Screen.Reset();
        }

        private static void DestroyNow(Object o)
        {
            if (!o)
            {
                return;
            }
            if (o is GameObject root)
            {
                GameObject[] tree = root.Tree().ToArray();
                foreach (GameObject g in tree)
                {
                    g.dying = true;
                }
                root.Sync();
                foreach (MonoBehaviour b in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray())
                {
                    End(b);
                }
                foreach (GameObject g in tree)
                {
                    g.components.ForEach(c => c.destroyed = true);
                    g.destroyed = true;
                    scene.Remove(g);
                }
                root.transform.parentTransform?.children.Remove(root.transform);
                root.transform.parentTransform = null;
            }
            else if (o is Component c && !(o is Transform))
            {
                c.dying = true;
                c.Sync();
                End(c as MonoBehaviour);
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else if (!(o is Component))
            {
                o.destroyed = true;
            }
        }

        private static void End(MonoBehaviour b)
        {
            if (b != null && b.awoken && !b.destroyed)
            {
                b.Send("OnDestroy");
            }
        }
    }
}

// Stand-in for UnityEngine's object model: objects that compare equal to null once destroyed,
// game objects with components, and a real transform hierarchy (local and world position,
// rotation and scale).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Cylinder, Cube, Quad }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b) =>
            Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        // Destroy takes effect at the end of the frame, or after the given delay.
        private static readonly List<(Object o, float at)> Pending = new();
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (Alive(o)) Pending.Add((o, Time.time + t));
        }
        public static void DestroyImmediate(Object o) { if (Alive(o)) o.Kill(); }

        /// <summary>Runs the destroys that are due; the engine calls it at the end of each frame.</summary>
        public static void EndOfFrame()
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                if (Pending[i].at > Time.time) continue;
                var o = Pending[i].o;
                Pending.RemoveAt(i--);
                if (Alive(o)) o.Kill();
            }
        }

        internal virtual void Kill() { Destroyed = true; }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.KeepOnLoad = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity can clone any object, component or asset; here anything other than a game
            // object throws, and the copy keeps the original name where Unity adds (Clone).
            if (original is not GameObject g) throw new NotSupportedException("Only game objects are copied here.");
            GameObject copy = g.Copy();
            copy.transform.SetParent(parent, false);
            return copy as T;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var g in GameObject.Live.ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (g is T t) found.Add(t);
                foreach (var c in g.Components) if (c is T tc && !c.Destroyed) found.Add(tc);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        /// <summary>Every game object that is not destroyed.</summary>
        public static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool on) { _active = on; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            Components.Add(c);
            // Awake runs at once even on an inactive game object; Unity puts off Awake until the
            // object becomes active.
            c.Awake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t && !c.Destroyed) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            foreach (var t in GetComponentsInChildren<T>(includeInactive)) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> into) where T : class
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.Components) if (c is T t && !c.Destroyed) into.Add(t);
            foreach (var child in g.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects are searched too; Unity's GetComponentInParent without
            // includeInactive passes over components on inactive game objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            // Every primitive gets a box collider sized to its mesh bounds, whereas Unity gives
            // spheres a sphere collider, cylinders a capsule collider and quads a mesh collider.
            g.AddComponent<BoxCollider>().size = Mesh.Primitive(type).bounds.size;
            return g;
        }

        /// <summary>
        /// Copied components are cloned field by field and get no Awake call, whereas Unity runs
        /// Awake on the components of an active clone.
        /// </summary>
        internal GameObject Copy()
        {
            var g = new GameObject(name) { layer = layer, hideFlags = hideFlags, _active = _active };
            g.transform.localPosition = transform.localPosition;
            g.transform.localRotation = transform.localRotation;
            g.transform.localScale = transform.localScale;
            foreach (var c in Components)
                if (c is not Transform && !c.Destroyed) { var k = c.CopyTo(g); g.Components.Add(k); }
            foreach (var child in transform.Children.ToArray())
                child.gameObject.Copy().transform.SetParent(g.transform, false);
            return g;
        }

        internal override void Kill()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.Kill();
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null, false);
            Live.Remove(this);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject g) { gameObject = g; }
        /// <summary>Called once the component is on its game object.</summary>
        protected internal virtual void Awake() { }

        internal virtual Component CopyTo(GameObject g)
        {
            var c = (Component)MemberwiseClone();
            c.NewPointer();
            c.gameObject = g;
            return c;
        }

        internal override void Kill()
        {
            // A transform is left in place without any message; Unity also refuses to destroy a
            // transform but logs an error saying so.
            if (this is Transform) return;
            gameObject.Components.Remove(this);
            base.Kill();
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform root { get { var t = this; while (t.parent != null) t = t.parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? v : parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = parent == null ? p : parent.InverseTransformPoint(p);
            v = Quaternion.Inverse(localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
    }
}

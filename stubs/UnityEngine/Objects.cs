// Stand-in for the Unity engine's objects and components: only the members the mod and its host
// call. Objects hold and return what is set; a destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum PhysicMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        static int _nextId;
        readonly int _id = --_nextId;
        internal bool Destroyed;
        string _name = "";

        public Object() { StandIn.Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.Destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object && this == (Object)o; }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return name; }

        /// <summary>Removed at the end of the frame, or once t seconds of game time have passed.</summary>
        public static void Destroy(Object o, float t = 0f) { StandIn.Destroy(o, t); }

        /// <summary>The live objects of type T in the scene; components only from active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in StandIn.Live)
            {
                var t = o as T;
                if (t == null) continue;
                GameObject go = o as GameObject ?? (o is Component ? ((Component)o).gameObject : null);
                if (go != null && !go.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in StandIn.Live) if (o is T && !o.Destroyed) found.Add((T)o);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return Attach((T)Activator.CreateInstance(typeof(T))); }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components) if (c is T && !c.Destroyed) return c as T;
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> into) where T : class
        {
            if (!t.gameObject.activeSelf) return;
            foreach (Component c in t.gameObject.Components) if (c is T && !c.Destroyed) into.Add(c as T);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
        }

        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>A primitive gets a renderer with the default material and a collider of its shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unlike Unity, which gives a primitive a MeshFilter and MeshRenderer, this stub adds
            // only a bare Renderer and a generic box Collider, so a sphere gets a box of size one
            // rather than a SphereCollider.
            go.AddComponent<Renderer>().sharedMaterial = StandIn.DefaultMaterial;
            Collider col = go.AddComponent<Collider>();
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: col.Shape = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: col.Shape = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: col.Shape = new Vector3(1f, 1f, 0f); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>() where T : class { return gameObject.GetComponentsInChildren<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int i) { return _children[i]; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>True when this is p or lies under it.</summary>
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition); }
            set
            {
                if (_parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                Vector3 s = _parent.lossyScale;
                localPosition = new Vector3(s.x != 0f ? local.x / s.x : 0f, s.y != 0f ? local.y / s.y : 0f, s.z != 0f ? local.z / s.z : 0f);
            }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        internal Vector3 PendingAccel, PendingSpin;

        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: PendingAccel += f / mass; break;
                case ForceMode.Acceleration: PendingAccel += f; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }

        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: PendingSpin += t / mass; break;
                case ForceMode.Acceleration: PendingSpin += t; break;
                case ForceMode.Impulse: angularVelocity += t / mass; break;
                default: angularVelocity += t; break;
            }
        }

        /// <summary>One fixed step: pending forces, gravity and drag change the velocity, which moves the body.</summary>
        internal void Step(float dt)
        {
            Vector3 accel = PendingAccel + (useGravity ? Physics.gravity : Vector3.zero);
            velocity = (velocity + accel * dt) * Mathf.Clamp01(1f - drag * dt);
            angularVelocity = (angularVelocity + PendingSpin * dt) * Mathf.Clamp01(1f - angularDrag * dt);
            PendingAccel = PendingSpin = Vector3.zero;
            // The body moves by simple stepping with no contact handling, unlike Unity's physics
            // engine, which stops and bounces bodies against colliders.
            position += velocity * dt;
            Vector3 w = angularVelocity;
            if (w.sqrMagnitude > 0f) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
        }
    }

    public class PhysicMaterial : Object
    {
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicMaterialCombine bounceCombine { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
    }

    /// <summary>A box of Shape (the primitive's own size) times the object's scale, unrotated.</summary>
    public class Collider : Component
    {
        internal Vector3 Shape = Vector3.one;
        public bool enabled { get; set; } = true;
        public PhysicMaterial sharedMaterial { get; set; }
        public Bounds bounds
        {
            get
            {
                // Unlike Unity, whose collider bounds enclose the rotated shape, this box ignores
                // rotation, and it takes scale component by component.
                Vector3 s = Vector3.Scale(transform.lossyScale, Shape);
                return new Bounds(transform.position, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        public Vector3 ClosestPoint(Vector3 p) { return bounds.ClosestPoint(p); }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        static Texture2D _white;

        /// <summary>
        /// The format and mipChain arguments are ignored here, unlike Unity, which honours the
        /// format; every texture simply holds Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int i = 0; i < 16; i++) _white._pixels[i] = Color.white;
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color c) { _pixels[y * width + x] = c; }
        /// <summary>
        /// A coordinate outside the texture throws in this stub, unlike Unity's GetPixel, which
        /// clamps or repeats it according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { return _pixels[y * width + x]; }
        /// <summary>
        /// An empty body: Unity uploads the changed pixels to the graphics card here, while this
        /// stub has nothing to upload.
        /// </summary>
        public void Apply() { }
    }

    public class Shader : Object
    {
        internal string[] Properties;
        static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();

        /// <summary>The built-in shaders this stand-in player ships, each with its property names.</summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (BuiltIn.TryGetValue(name, out s) && s != null) return s;
            string[] props;
            switch (name)
            {
                case "Standard":
                case "Sprites/Default":
                case "UI/Default": props = new[] { "_Color", "_MainTex" }; break;
                case "Legacy Shaders/Particles/Additive": props = new[] { "_TintColor", "_MainTex" }; break;
                default: return null;
            }
            s = new Shader { name = name, Properties = props, hideFlags = HideFlags.DontUnloadUnusedAsset };
            BuiltIn[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) { return Array.IndexOf(shader.Properties, name) >= 0; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public bool isEmpty { get { return Values.Count == 0; } }
        public void Clear() { Values.Clear(); }
        public void SetColor(string name, Color c) { Values[name] = c; }
        public void SetTexture(string name, Texture t) { Values[name] = t; }
        public Color GetColor(string name) { object v; return Values.TryGetValue(name, out v) && v is Color ? (Color)v : default(Color); }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            _block.Clear();
            if (b != null) foreach (KeyValuePair<string, object> kv in b.Values) _block.Values[kv.Key] = kv.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (KeyValuePair<string, object> kv in _block.Values) dest.Values[kv.Key] = kv.Value;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                                   _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Unlike Unity, nothing is played and isPlaying never turns false again, even for a clip
        /// that is not looping; time does not advance.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        Matrix4x4? _projection;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Unity sizes a camera by its targetTexture when one is set, but this stub always uses the
        /// screen size, for pixelWidth, pixelHeight and aspect alike.
        /// </summary>
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        /// <summary>Built from the field of view until set; ResetProjectionMatrix goes back to that.</summary>
        public Matrix4x4 projectionMatrix
        {
            get { return _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
            set { _projection = value; }
        }
        public void ResetProjectionMatrix() { _projection = null; }

        public static Camera[] allCameras
        {
            get { return Array.FindAll(FindObjectsOfType<Camera>(), c => c.isActiveAndEnabled); }
        }

        public static Camera main
        {
            get { return Array.Find(allCameras, c => c.gameObject.tag == "MainCamera"); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// Stand-in for the Unity engine's global state (physics, time, screen, cursor, input, render
// settings) and for the player loop's part that a host drives: StandIn is this stand-in's own
// hook for the loader and is not part of Unity's surface.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Nearest hit on the bounds of an enabled collider of an active object.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled) continue;
                Bounds b = c.bounds;
                float near = 0f, far = best;
                if (!Slab(origin.x, d.x, b.min.x, b.max.x, ref near, ref far) || !Slab(origin.y, d.y, b.min.y, b.max.y, ref near, ref far)
                    || !Slab(origin.z, d.z, b.min.z, b.max.z, ref near, ref far)) continue;
                best = near;
                hit = new RaycastHit { point = origin + d * near, distance = near, collider = c };
            }
            return hit.collider != null;
        }

        static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
            near = Math.Max(near, t1);
            far = Math.Min(far, t2);
            return near <= far;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        internal static float FixedTime;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// The legacy input API, switched off as in a game that uses the newer input system. A host that
    /// sets LegacyEnabled gets GetKeyDown answered from the keys that go down in the frame, as a
    /// working legacy Input API answers.
    /// </summary>
    public static class Input
    {
        public static bool LegacyEnabled;
        public static readonly HashSet<KeyCode> DownThisFrame = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            if (LegacyEnabled) return DownThisFrame.Contains(key);
            throw new InvalidOperationException("The legacy Input class is switched off in this player's settings.");
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    }

    /// <summary>One GUI.Label call: where, what, and in which GUI.color.</summary>
    public struct DrawnLabel
    {
        public Rect Rect;
        public string Text;
        public Color Color;
    }

    /// <summary>
    /// The host's side of the engine: every live object, the frame clock, the fixed physics step,
    /// pending destroys, and the labels drawn by the last GUI pass.
    /// </summary>
    public static class StandIn
    {
        internal static readonly List<Object> Live = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> Doomed = new List<KeyValuePair<Object, float>>();
        public static readonly List<DrawnLabel> Labels = new List<DrawnLabel>();
        static Material _default;

        internal static Material DefaultMaterial
        {
            get { return _default != null ? _default : (_default = new Material(Shader.Find("Standard")) { name = "Default-Material" }); }
        }

        /// <summary>A fresh engine: no objects, default settings, clock at zero.</summary>
        public static void Reset()
        {
            foreach (Object o in Live) o.Destroyed = true;
            Live.Clear();
            Doomed.Clear();
            Labels.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.FixedTime = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            AudioListener.volume = 1f;
            RenderSettings.fog = false;
            RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.5f);
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            GUI.color = Color.white;
            Event.current = null;
        }

        /// <summary>A scene change: every game object goes, assets stay.</summary>
        public static void ClearScene()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>()) Kill(go);
            Doomed.Clear();
        }

        public static void BeginFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
        }

        /// <summary>True while the fixed clock lags the game clock by a whole step, advancing it by one.</summary>
        public static bool NextFixedStep()
        {
            if (Time.FixedTime + Time.fixedDeltaTime > Time.time) return false;
            Time.FixedTime += Time.fixedDeltaTime;
            return true;
        }

        public static void StepPhysics()
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (!rb.isKinematic) rb.Step(Time.fixedDeltaTime);
        }

        internal static void Destroy(Object o, float t)
        {
            if (!ReferenceEquals(o, null)) Doomed.Add(new KeyValuePair<Object, float>(o, Time.time + t));
        }

        /// <summary>Carries out the destroys that are due.</summary>
        public static void EndFrame()
        {
            for (int i = Doomed.Count - 1; i >= 0; i--)
            {
                if (i >= Doomed.Count || Doomed[i].Value > Time.time) continue;
                Object o = Doomed[i].Key;
                Doomed.RemoveAt(i);
                Kill(o);
            }
        }

        static void Kill(Object o)
        {
            if (o.Destroyed) return;
            var go = o as GameObject;
            if (go != null)
            {
                while (go.transform.childCount > 0) Kill(go.transform.GetChild(0).gameObject);
                go.transform.SetParent(null, false);
                foreach (Component c in go.Components) { c.Destroyed = true; Live.Remove(c); }
            }
            else if (o is Component)
            {
                if (o is Transform) return;
                ((Component)o).gameObject.Components.Remove((Component)o);
            }
            o.Destroyed = true;
            Live.Remove(o);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game;
using MelonLoader;
using UnityEngine;

/// <summary>
/// The game's part of a match: lays out the arena, takes the user's tokens and reports what the
/// mod drew and what it changed.
/// </summary>
public static class Arena
{
    public static readonly List<Transform> Beasts = new List<Transform>();
    public static Light Sun;
    public static AudioSource Music;
    public static Camera Camera;

    /// <summary>
    /// Ground, camera, three lights, two audio sources and four beasts of twelve parts; the first
    /// beast is the local player's, and the second stands against it. Nothing here solves
    /// collisions, so the beasts' parts float (no gravity) and drag to a stop.
    /// </summary>
    public static void Build()
    {
        Beasts.Clear();
        var skin = new Material(Shader.Find("Standard")) { name = "Beast Skin" };
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.transform.localScale = new Vector3(40f, 1f, 40f);

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = new Vector3(0f, 8f, -14f);
        Camera = cam.AddComponent<Camera>();

        Sun = AddLight("Sun", LightType.Directional, new Color(1f, 0.95f, 0.85f), 1.2f);
        AddLight("Lamp A", LightType.Point, Color.white, 2f);
        AddLight("Lamp B", LightType.Point, new Color(0.8f, 0.85f, 1f), 2f);
        Music = AddSource("Music");
        AddSource("Crowd");

        float[] xs = { -0.6f, 0.1f, 5f, -5f };
        for (int b = 0; b < xs.Length; b++)
        {
            var root = new GameObject("Beast " + (b + 1));
            root.transform.position = new Vector3(xs[b], 0f, 0f);
            for (int p = 0; p < 12; p++)
            {
                GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = "Part " + p;
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = new Vector3((p % 3 - 1) * 0.2f, 0.3f + p / 3 * 0.4f, 0f);
                part.transform.localScale = Vector3.one * 0.3f;
                part.GetComponent<Renderer>().sharedMaterial = skin;
                Rigidbody rb = part.AddComponent<Rigidbody>();
                rb.mass = 3f;
                rb.drag = 1f;
                rb.useGravity = false;
            }
            if (b == 0) root.AddComponent<LocalPlayer>();
            Beasts.Add(root.transform);
        }
    }

    static Light AddLight(string name, LightType type, Color color, float intensity)
    {
        Light l = new GameObject(name).AddComponent<Light>();
        l.type = type;
        l.color = color;
        l.intensity = intensity;
        return l;
    }

    static AudioSource AddSource(string name)
    {
        AudioSource a = new GameObject(name).AddComponent<AudioSource>();
        a.clip = AudioClip.Create(name, 44100, 1, 44100, false);
        a.loop = true;
        a.Play();
        return a;
    }

    /// <summary>
    /// A KeyCode name presses that key, a number runs that many seconds, click:X,Y and
    /// drag:X1,Y1,X2,Y2 use the left mouse button, scene:NAME loads a scene laid out anew.
    /// </summary>
    public static bool Apply(MelonHost host, string token)
    {
        KeyCode key;
        float seconds;
        if (token.StartsWith("scene:")) { host.LoadScene(token.Substring(6), Build); host.Frame(); }
        else if (token.StartsWith("click:")) host.Mouse(Points(token.Substring(6)));
        else if (token.StartsWith("drag:")) host.Mouse(Points(token.Substring(5)));
        else if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) host.Run(seconds);
        else if (Enum.TryParse(token, true, out key)) host.Press(key);
        else return false;
        return true;
    }

    static Vector2[] Points(string text)
    {
        float[] n = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var points = new Vector2[n.Length / 2];
        for (int i = 0; i < points.Length; i++) points[i] = new Vector2(n[2 * i], n[2 * i + 1]);
        return points;
    }

    /// <summary>The labels of the last repaint, without the black shadow copies under the text.</summary>
    public static IEnumerable<string> Drawn()
    {
        foreach (DrawnLabel l in StandIn.Labels)
            if (l.Text.Length > 0 && l.Color.r + l.Color.g + l.Color.b > 0f) yield return l.Rect + " " + l.Text;
    }

    /// <summary>The camera's field of view and roll as its projection matrix shows them.</summary>
    public static float[] FovAndRoll()
    {
        Matrix4x4 m = Camera.projectionMatrix;
        float f = Mathf.Sqrt(m.m10 * m.m10 + m.m11 * m.m11);
        return new[] { 2f * (float)Math.Atan(1f / f) * Mathf.Rad2Deg, Mathf.Atan2(m.m10, m.m11) * Mathf.Rad2Deg };
    }

    public static int Count(string name)
    {
        return UnityEngine.Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);
    }

    public static string State()
    {
        float[] cam = FovAndRoll();
        Rigidbody[] first = Beasts[0].GetComponentsInChildren<Rigidbody>();
        return string.Format(CultureInfo.InvariantCulture,
            "gravity {0} | time x{1:0.00} | fov {2:0.0} roll {3:0.0} | fog {4} | light {5} x{6:0.00} | audio pitch {7:0.00} volume {8:0.00}{9} | props {10} | burning {11} | beast mass {12:0.00} drag {13:0.00} scale {14}",
            Physics.gravity, Time.timeScale, cam[0], cam[1], RenderSettings.fog ? "on " + RenderSettings.fogDensity.ToString("0.000", CultureInfo.InvariantCulture) : "off",
            Sun.color, Sun.intensity, Music.pitch, AudioListener.volume, AudioListener.volume == 0f ? " (muted)" : "",
            Count("ChaosProp"), Count("ChaosFireLight"), first.Sum(r => r.mass), first[0].drag, Beasts[0].localScale);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the mod from its file as the example does, with a config file written for the test in a
/// fresh game folder, opens the arena as a match and keeps what the mod logs.
/// </summary>
sealed class Harness : IDisposable
{
    public readonly MelonHost Host;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "chaos-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter _log = new StringWriter();
    readonly TextWriter _console = Console.Out;

    public Harness(params string[] config) : this("Arena", config) { }

    public static Harness InScene(string scene, params string[] config) { return new Harness(scene, config); }

    /// <summary>The scene's live objects of that name, oldest first.</summary>
    public static GameObject[] Named(string name) { return UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray(); }

    Harness(string scene, string[] config)
    {
        StandIn.Reset();
        Directory.CreateDirectory(Path.Combine(Root, "UserData"));
        File.WriteAllLines(ConfigPath, new[] { "[GangBeastsChaos]" }.Concat(config));
        MelonEnvironment.GameRootDirectory = Root;
        Console.SetOut(_log);
        Host = MelonHost.LoadFile(Path.Combine(AppContext.BaseDirectory, "ChaosMod.dll"));
        Host.LoadScene(scene, Arena.Build);
        Host.Frame();
    }

    public string ConfigPath { get { return Path.Combine(Root, "UserData", "GangBeastsChaos.cfg"); } }
    public string Log { get { return _log.ToString(); } }

    public void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) Host.Press(k); }
    public void Run(float seconds) { Host.Run(seconds); }
    public void Click(float x, float y) { Host.Mouse(new Vector2(x, y)); }
    public void Token(string token) { Assert.True(Arena.Apply(Host, token), token); }

    public int Count(string logPart)
    {
        int n = 0;
        for (int at = Log.IndexOf(logPart); at >= 0; at = Log.IndexOf(logPart, at + 1)) n++;
        return n;
    }

    /// <summary>The last drawn label reading text, or text with a menu suffix, shadows left out.</summary>
    public DrawnLabel? Label(string text)
    {
        foreach (DrawnLabel l in Enumerable.Reverse(StandIn.Labels))
            if (l.Color.r + l.Color.g + l.Color.b > 0f && (l.Text == text || l.Text.StartsWith(text + "  ("))) return l;
        return null;
    }

    /// <summary>Clicks just inside the label's top-left corner, as a user clicks on a word.</summary>
    public void ClickLabel(string text)
    {
        DrawnLabel? l = Label(text);
        Assert.True(l.HasValue, "nothing drawn reads " + text);
        Click(l.Value.Rect.x + 4f, l.Value.Rect.y + 8f);
    }

    /// <summary>Toggles an effect from the manual menu: opens it if needed, clicks the tab, then the item.</summary>
    public void Pick(string category, string effect)
    {
        if (Label("CHAOS MENU") == null) Host.Press(KeyCode.F5);
        ClickLabel(category);
        ClickLabel(effect);
    }

    /// <summary>The texts of the last repaint, without shadows.</summary>
    public List<string> Texts { get { return Arena.Drawn().Select(l => l.Substring(l.IndexOf(')') + 2)).ToList(); } }
    public bool Shows(string part) { return Texts.Any(t => t.Contains(part)); }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Root, true);
    }
}

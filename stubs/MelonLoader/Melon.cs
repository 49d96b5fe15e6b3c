// Stand-in for the MelonLoader mod loader: the mod base class, its logger and its registration
// attribute, with only the members the mod calls. MelonHost is this stand-in's loader part.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public static class MelonLogger
    {
        /// <summary>Writes a mod's lines to the console, tagged with its name.</summary>
        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) { Console.WriteLine("[" + _name + "] " + text); }
            public void Warning(string text) { Console.WriteLine("[" + _name + "] [Warning] " + text); }
            public void Error(string text) { Console.WriteLine("[" + _name + "] [Error] " + text); }
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public MelonInfoAttribute Info { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>
    /// Loads a mod from its assembly by the MelonInfo attribute and drives it the way the game's
    /// player loop does: fixed steps, Update, LateUpdate, due destroys, then one OnGUI per queued
    /// event and a Repaint.
    /// </summary>
    public sealed class MelonHost
    {
        public const float FrameTime = 1f / 60f;
        public MelonMod Mod { get; }
        int _sceneIndex;
        Vector2 _mouse;

        MelonHost(MelonMod mod) { Mod = mod; }

        public static MelonHost LoadFile(string path) { return Load(Assembly.LoadFrom(path)); }

        public static MelonHost Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttributes<MelonInfoAttribute>().FirstOrDefault();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo naming a MelonMod.");
            MelonPreferences.Reset();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            var host = new MelonHost(mod);
            host.Call(mod.OnInitializeMelon);
            return host;
        }

        void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Mod.LoggerInstance.Error(e.ToString()); }
        }

        /// <summary>Replaces the scene's objects with what layout builds, then tells the mod.</summary>
        public void LoadScene(string name, Action layout)
        {
            StandIn.ClearScene();
            if (layout != null) layout();
            int index = _sceneIndex++;
            Call(() => Mod.OnSceneWasLoaded(index, name));
        }

        public void Frame(params Event[] events)
        {
            StandIn.BeginFrame(FrameTime);
            Input.DownThisFrame.Clear();
            foreach (Event e in events) if (e.type == EventType.KeyDown) Input.DownThisFrame.Add(e.keyCode);
            while (StandIn.NextFixedStep())
            {
                Call(Mod.OnFixedUpdate);
                StandIn.StepPhysics();
            }
            Call(Mod.OnUpdate);
            Call(Mod.OnLateUpdate);
            StandIn.EndFrame();
            foreach (Event e in events)
            {
                if (e.type != EventType.KeyDown && e.type != EventType.KeyUp) _mouse = e.mousePosition;
                Event.current = e;
                Call(Mod.OnGUI);
            }
            StandIn.Labels.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = _mouse };
            Call(Mod.OnGUI);
            Event.current = null;
        }

        public void Run(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame();
        }

        /// <summary>A key going down and up, then the frame whose Update reads it.</summary>
        public void Press(KeyCode key)
        {
            Frame(new Event { type = EventType.KeyDown, keyCode = key }, new Event { type = EventType.KeyUp, keyCode = key });
            Frame();
        }

        /// <summary>A left-button press at the first point, a drag through the rest, a release at the last.</summary>
        public void Mouse(params Vector2[] points)
        {
            var events = new Event[points.Length + 1];
            events[0] = new Event { type = EventType.MouseDown, mousePosition = points[0] };
            for (int i = 1; i < points.Length; i++) events[i] = new Event { type = EventType.MouseDrag, mousePosition = points[i] };
            events[points.Length] = new Event { type = EventType.MouseUp, mousePosition = points[points.Length - 1] };
            Frame(events);
            Frame();
        }
    }
}

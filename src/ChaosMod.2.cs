/*
 * Runs a MelonLoader mod that starts timed chaos effects in the game's scenes, either on an
 * automatic timer or from a hotkey-driven menu. The effects change gravity, time scale,
 * rigidbodies, collider materials, camera projection, lights, audio and spawned props. OnUpdate
 * handles input, scheduling, effect ticks and expiry, while OnLateUpdate and OnFixedUpdate
 * reassert time scale and camera changes. OnGUI reads keys when the legacy input API is
 * unavailable and draws status text, timer bars and the menu. Effects that change lasting state
 * save the original values in fields, so their stop callback, ClearAll or a scene load can put
 * them back. Scene objects come from throttled FindObjectsOfType scans held in Cache objects, and
 * RebuildBeasts derives from them the character roots most effects aim at.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GangBeastsChaos
{
    /// <summary>
    /// MelonLoader creates the instance and calls the overridden hooks. The class holds the effect
    /// catalogue, the running effects and the saved originals needed to undo their changes.
    /// </summary>
    public class ChaosMod : MelonMod
    {
        /// <summary>
        /// One catalogue entry. OnTick runs in each Update while the effect is active, OnLate in
        /// each LateUpdate, and OnStart and OnStop once; any of them may be null.
        /// </summary>
        private class ChaosEffect
        {
            /// <summary>
            /// Used as the menu tab and colour key. The value "Beasts" also makes Ready require at
            /// least one beast root.
            /// </summary>
            public string Category;
            public string Name;
            /// <summary>
            /// Effects sharing a non-null Group exclude each other: StartEffect stops running
            /// members of the same group first, because they write the same saved-original fields
            /// (gravity base, time scale, FOV, light lists, bots).
            /// </summary>
            public string Group;
            /// <summary>
            /// Scene data the effect relies on. Ready checks these flags, and PumpCaches prefetches
            /// them for the queued effect.
            /// </summary>
            public Need Needs;
            public Action OnStart;
            public Action OnTick;
            public Action OnLate;
            public Action OnStop;
            /// <summary>
            /// Scales the configured duration; with the default 45 s, a value of 0.15 gives a 6.75
            /// s bar.
            /// </summary>
            public float DurMul = 1f;
        }

        /// <summary>
        /// One running instance. EndsAt and Duration are in unscaled seconds, so time-scale effects
        /// do not stretch their own lifetime.
        /// </summary>
        private class ActiveEffect
        {
            public ChaosEffect Effect;
            public float EndsAt;
            public float Duration;
            /// <summary>
            /// Set once a start or tick has raised _hit, or after 300 silent ticks. Until then
            /// RunChecked counts Ticks.
            /// </summary>
            public bool Verified;
            public int Ticks;
        }

        /// <summary>
        /// Bit flags, so one effect can demand several kinds of data. Beasts has no cache of its
        /// own; Ready checks it through _beastRoots.
        /// </summary>
        [Flags]
        private enum Need { None = 0, Bodies = 1, Lights = 2, Sources = 4, Colliders = 8, Tints = 16, Beasts = 32 }

        /// <summary>
        /// Seconds between automatic effects; LoadConfig clamps it to 3–600.
        /// </summary>
        private float _interval = 25f;
        /// <summary>
        /// Base effect length in seconds, clamped to 3–600 and multiplied by each effect's DurMul.
        /// </summary>
        private float _duration = 45f;
        /// <summary>
        /// Delay before the first automatic effect after startup, a scene load or switching on in a
        /// menu, clamped to 0–120.
        /// </summary>
        private float _firstDelay = 2f;
        /// <summary>
        /// Cap on concurrent effects, clamped to 1–12. StartEffect stops the oldest effect when the
        /// cap is reached.
        /// </summary>
        private int _maxActive = 4;
        private bool _showHud = true;
        private bool _pauseInMenus = true;
        /// <summary>
        /// When set, TargetRoots narrows the beast roots to a single chosen one.
        /// </summary>
        private bool _playerOnly = true;
        /// <summary>
        /// When set, SpawnProp tries GrabSupport.Make on each prop. A prop for which this fails or
        /// is skipped is handled by SolidsTick instead.
        /// </summary>
        private bool _grabProps = true;
        /// <summary>
        /// DrawBars only tests for a "Bottom" prefix and a "Right" suffix, case-insensitively. Any
        /// other value falls back to the top or left side.
        /// </summary>
        private string _hudCorner = "BottomRight";
        private float _hudScale = 1f;
        /// <summary>
        /// Substrings matched against the lowercased scene name by LooksLikeMenu.
        /// </summary>
        private string[] _menuWords = new string[] { "menu", "lobby", "boot", "load", "splash", "select", "customi" };
        private KeyCode _kToggle = KeyCode.F6;
        private KeyCode _kNow = KeyCode.F3;
        private KeyCode _kClear = KeyCode.F9;
        private KeyCode _kHud = KeyCode.F4;
        private KeyCode _kMenu = KeyCode.F5;
        /// <summary>
        /// Effect names removed from _all right after BuildEffects.
        /// </summary>
        private readonly HashSet<string> _disabled = new HashSet<string>();
        private bool _hudOn = true;
        /// <summary>
        /// Length of the current countdown, kept so DrawBars can draw the next-effect bar as a
        /// fraction. ScheduleNext floors it at 0.1 so the division stays finite.
        /// </summary>
        private float _span = 25f;

        private bool _startOn;
        private const string Version = "3.3.2";
        /// <summary>
        /// Automatic chaos switch. The manual menu and the F3-style trigger also work while the
        /// menu is open.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Unscaled time at which the next automatic effect fires.
        /// </summary>
        private float _nextEffectAt;
        private float _offHintUntil;
        private string _sceneName = "";
        /// <summary>
        /// Starts true, so nothing fires before the first scene load has classified the scene.
        /// </summary>
        private bool _sceneIsMenu = true;
        /// <summary>
        /// Names of the last eight effects started. The pickers avoid them while other choices
        /// exist.
        /// </summary>
        private readonly List<string> _recent = new List<string>();
        private readonly List<ChaosEffect> _all = new List<ChaosEffect>();
        private readonly List<ActiveEffect> _active = new List<ActiveEffect>();
        /// <summary>
        /// Keys of errors already reported, so a failure that repeats each frame is logged once.
        /// </summary>
        private readonly HashSet<string> _errLogged = new HashSet<string>();
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Effect queued for the next automatic slot. PumpCaches prefetches its needs during the
        /// last 4 s before the slot.
        /// </summary>
        private ChaosEffect _next;
        private float _fps = 60f;
        /// <summary>
        /// Worst frame time in the current 5 s window, worst of the last completed window, and when
        /// that window began.
        /// </summary>
        private float _worstWin, _worst, _worstAt;
        private float _modMs;
        private float _lastStartMs;
        /// <summary>
        /// Starts far in the past so the hitch warning in TrackFrame cannot fire before any effect
        /// has started.
        /// </summary>
        private float _lastStartAt = -999f;
        /// <summary>
        /// Counts changes made by the callback now running. StartEffect and RunChecked reset it and
        /// read it afterwards to tell whether an effect found anything to change.
        /// </summary>
        private int _hit;
        /// <summary>
        /// Name of the last started effect, shown as a fading toast for 3 s after _toastAt.
        /// </summary>
        private string _toast = "";
        private float _toastAt = -999f;
        private Color _toastColor = Color.white;
        /// <summary>
        /// One-off status line shown for _statusLen seconds after _statusAt.
        /// </summary>
        private string _status = "";
        private float _statusAt = -999f;
        private float _statusLen = 2.5f;
        private Color _statusColor = Color.white;
        private GUIStyle _style, _big, _mid;

        /// <summary>
        /// Root transforms judged to be characters by RebuildBeasts, and the dynamic rigidbodies
        /// under them.
        /// </summary>
        private readonly List<Transform> _beastRoots = new List<Transform>();
        private readonly List<Rigidbody> _beastBodies = new List<Rigidbody>();
        /// <summary>
        /// Cached result of TargetRoots when narrowing to one player, refreshed after 4 s or when a
        /// root is destroyed.
        /// </summary>
        private List<Transform> _playerRoots = new List<Transform>();
        private float _playerAt = -999f;

        /// <summary>
        /// Start as empty arrays rather than null, so loops over them need no null check before the
        /// first scan.
        /// </summary>
        private Rigidbody[] _bodies = new Rigidbody[0];
        private Light[] _lights = new Light[0];
        private AudioSource[] _sources = new AudioSource[0];
        private Collider[] _colliders = new Collider[0];

        private bool _menuOpen;
        private int _menuCat;
        private int _menuSel;
        /// <summary>
        /// True once the cursor state has been saved, so closing the menu restores it only after an
        /// open recorded it.
        /// </summary>
        private bool _curSaved;
        private bool _curVisible;
        private CursorLockMode _curLock;
        /// <summary>
        /// Category names in order of first appearance, built lazily; _all does not change after
        /// startup.
        /// </summary>
        private List<string> _cats;
        private Vector2 _menuPos;
        private bool _menuPosSet;
        private bool _dragging;
        private Vector2 _dragOff;
        /// <summary>
        /// Non-kinematic rigidbodies found in the last body scan. Ready uses it for Need.Bodies.
        /// </summary>
        private int _dynCount;
        /// <summary>
        /// Instance ID of the root chosen when narrowing to one target, or 0 when none has been
        /// chosen.
        /// </summary>
        private int _playerFallbackId;
        /// <summary>
        /// Turns false the first time Input.GetKeyDown throws; hotkeys then come only from GUI key
        /// events.
        /// </summary>
        private bool _legacyOk = true;
        /// <summary>
        /// Keys currently held, for filtering key repeat, and presses queued from GUI events but
        /// not yet read by Pressed.
        /// </summary>
        private readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();

        /// <summary>
        /// Throttle state for one scene scan. Scan fills a result field, LastMs is its cost,
        /// Interval the adaptive gap between scans and Min its floor. LastAt starts far in the past
        /// so the first check treats the scan as due.
        /// </summary>
        private class Cache
        {
            public Action Scan;
            public float LastMs;
            public bool HasData;
            public float LastAt = -999f;
            public float Min = 1.5f;
            public float Interval = 1.5f;
        }

        /// <summary>
        /// One cache per kind of scene data, created in SetupCaches.
        /// </summary>
        private Cache _cBodies, _cLights, _cSources, _cColliders, _cTints;

        /// <summary>
        /// Plain white-texture style used to draw filled boxes. _textBars switches bars to text
        /// once drawing boxes has failed.
        /// </summary>
        private GUIStyle _barStyle;
        private bool _textBars;

        /// <summary>
        /// _timeBase is the game's time scale when an effect first changed it. _timeWant is the
        /// scale TimeHold keeps reasserting while _timeTouched is set.
        /// </summary>
        private float _timeBase = 1f;
        private float _timeWant = 1f;
        private bool _timeTouched;
        /// <summary>
        /// Gravity Roulette's current target vector, reset to zero on start so the first tick
        /// chooses one.
        /// </summary>
        private Vector3 _rollG;
        /// <summary>
        /// Gravity before the first change. GBase returns it while _gravTouched, so chained gravity
        /// effects scale the original value and not each other's results.
        /// </summary>
        private bool _gravTouched;
        private Vector3 _gravBase;

        /// <summary>
        /// Parallel lists: index i of each holds a body changed by a Beasts property effect and its
        /// original mass, drag and angular drag.
        /// </summary>
        private readonly List<Rigidbody> _pBodies = new List<Rigidbody>();
        private readonly List<float> _pMass = new List<float>();
        private readonly List<float> _pDrag = new List<float>();
        private readonly List<float> _pAngDrag = new List<float>();

        /// <summary>
        /// Parallel lists of beast roots and their original local scales, filled by SizeStart.
        /// </summary>
        private readonly List<Transform> _roots = new List<Transform>();
        private readonly List<Vector3> _rootScale = new List<Vector3>();

        /// <summary>
        /// Remembers one collider and the shared material it had before a world material swap.
        /// </summary>
        private class ColliderSwap { public Collider C; public PhysicMaterial Orig; }
        private readonly List<ColliderSwap> _swaps = new List<ColliderSwap>();
        /// <summary>
        /// _chaosMat is created for each swap and destroyed on restore. _ballMat is created once
        /// and reused.
        /// </summary>
        private PhysicMaterial _chaosMat, _ballMat;

        /// <summary>
        /// FOV to return to and oscillate around. It keeps 60 until a camera is found.
        /// </summary>
        private float _fovBase = 60f;
        private bool _fovHeld;
        private Camera _cam;
        /// <summary>
        /// Cameras whose projection matrix was overridden, so CamApply can reset them when no
        /// effect wants a change.
        /// </summary>
        private readonly List<Camera> _camHeld = new List<Camera>();
        /// <summary>
        /// _wantFov of 0 or less means no FOV override. _wantRoll is the roll in degrees.
        /// </summary>
        private float _wantFov;
        private float _wantRoll;
        /// <summary>
        /// Limits the camera list log line to the first CamApply that changes cameras.
        /// </summary>
        private bool _camLogged;

        /// <summary>
        /// Parallel lists of lights changed by a light effect and their original colour and
        /// intensity.
        /// </summary>
        private readonly List<Light> _lsRef = new List<Light>();
        private readonly List<Color> _lsColor = new List<Color>();
        private readonly List<float> _lsIntensity = new List<float>();

        /// <summary>
        /// Fog state saved by FogStart and put back by FogStop.
        /// </summary>
        private bool _fogHeld;
        private bool _fogWasOn;
        private Color _fogWasColor;
        private float _fogWasDensity;
        private FogMode _fogWasMode;

        /// <summary>
        /// A renderer under a target root and the colour property name its material has.
        /// </summary>
        private class Tint { public Renderer R; public string Prop; }
        private readonly List<Tint> _tints = new List<Tint>();
        /// <summary>
        /// Reused property block for tinting, so tinting does not allocate a new block for each
        /// renderer.
        /// </summary>
        private MaterialPropertyBlock _block;

        /// <summary>
        /// Parallel lists of audio sources and their original pitch.
        /// </summary>
        private readonly List<AudioSource> _asRef = new List<AudioSource>();
        private readonly List<float> _asPitch = new List<float>();
        /// <summary>
        /// Whether AudioListener.volume has been saved in _volBase by SilenceStart.
        /// </summary>
        private bool _volHeld;
        private float _volBase = 1f;

        /// <summary>
        /// Spawned props, tracked so ClearAll can destroy them and TrackSpawned can cap their
        /// number.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// A fire effect attached to one beast: the transform it follows, a body it can bump, and
        /// its light object.
        /// </summary>
        private class Flame { public Transform Follow; public Rigidbody Body; public GameObject Obj; public Light Lamp; }
        private readonly List<Flame> _flames = new List<Flame>();
        /// <summary>
        /// Bot bodies, the roots they chase, and those roots' positions refreshed every few frames.
        /// </summary>
        private readonly List<Rigidbody> _bots = new List<Rigidbody>();
        private List<Transform> _botTargets = new List<Transform>();
        private readonly List<Vector3> _botPos = new List<Vector3>();
        /// <summary>
        /// Shared block and material for spawned props. _propMatTried stops repeated material
        /// searches in one scene.
        /// </summary>
        private MaterialPropertyBlock _propBlock;
        private Material _propMat;
        private bool _propMatTried;

        /// <summary>
        /// A spawned prop that was not made grabbable. SolidsTick pushes the beast bodies it
        /// touches, and Reach (bounding radius plus 0.6) is a cheap distance pre-check.
        /// </summary>
        private class Solid { public Rigidbody Rb; public Collider Col; public float Mass; public float Reach; }
        private readonly List<Solid> _solids = new List<Solid>();
        /// <summary>
        /// Scratch position buffers reused by SolidsTick to avoid allocating each frame.
        /// </summary>
        private readonly List<Vector3> _solidPos = new List<Vector3>();
        private readonly List<Vector3> _bodyPos = new List<Vector3>();

        /// <summary>
        /// The order matters. LoadConfig fills _disabled and the key fields, SetupCaches must run
        /// before anything calls Ready, and BuildEffects must run before the disabled names can be
        /// removed.
        /// </summary>
        public override void OnInitializeMelon()
        {
            LoadConfig();
            SetupCaches();
            BuildEffects();
            if (_disabled.Count > 0)
            {
                // Names are compared exactly and case-sensitively against effect names.
                _all.RemoveAll(delegate (ChaosEffect e) { return _disabled.Contains(e.Name); });
            }
            _enabled = _startOn;
            _hudOn = _showHud;
            // Sets the first slot and queues an effect right away, so the countdown bar and the
            // cache prefetch have a target.
            ScheduleNext(_firstDelay);
            _next = PickNext();
            // Shows the off-hint for 30 s after loading when chaos starts off.
            _offHintUntil = Time.unscaledTime + 30f;
            LoggerInstance.Msg("Chaos Mod " + Version + " loaded with " + _all.Count + " effects. " + _kToggle + " = chaos on/off, " + _kNow + " = chaos now, " + _kClear + " = clear, " + _kHud + " = bars, " + _kMenu + " = manual menu.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // A null scene name is stored as empty, which LooksLikeMenu treats as a menu.
            _sceneName = sceneName ?? "";
            _sceneIsMenu = LooksLikeMenu(_sceneName);
            LoggerInstance.Msg("Scene '" + _sceneName + "' -> " + (_sceneIsMenu ? "MENU (chaos paused)" : "MATCH (chaos can run)"));
            // Clearing these flags first makes the next FOV or fog effect capture its baseline
            // from the new scene, instead of reusing a value saved in the previous one.
            _fovHeld = false;
            _fogHeld = false;
            // Stops every active effect and destroys spawned props before the scene caches are
            // dropped, so stop callbacks still see their recorded objects.
            ClearAll();
            // Old scan results point at objects from the previous scene. Emptying them makes Ready
            // report nothing ready until fresh scans run.
            InvalidateCaches();
            // Restarts the countdown from the first-effect delay and queues a new effect for the
            // new scene.
            ScheduleNext(_firstDelay);
            _next = PickNext();
        }

        /// <summary>
        /// Example: "MainMenu" lowercases to "mainmenu", which contains "menu", so it counts as a
        /// menu. A null or empty name also counts as a menu, and empty words from a config like
        /// "a,,b" are skipped.
        /// </summary>
        private bool LooksLikeMenu(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return true;
            string s = scene.ToLowerInvariant();
            for (int i = 0; i < _menuWords.Length; i++)
            {
                if (_menuWords[i].Length > 0 && s.Contains(_menuWords[i])) return true;
            }
            return false;
        }

        public override void OnUpdate()
        {
            // Times the mod's own work, and stops exceptions from escaping into MelonLoader. The
            // update failure is logged once per session.
            Stopwatch sw = Stopwatch.StartNew();
            try { UpdateInner(); }
            catch (Exception e) { if (_errLogged.Add("update")) LoggerInstance.Error("Chaos update failed: " + e); }
            sw.Stop();
            TrackFrame((float)sw.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Keeps smoothed statistics for frame rate and mod cost, a rolling worst frame, and warns
        /// about hitches that follow an effect start.
        /// </summary>
        private void TrackFrame(float modMs)
        {
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;
            // Exponential smoothing: at 60 fps, a 20 ms frame moves the estimate 5% toward 50,
            // giving 59.5.
            if (dt > 0.0001f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);
            _modMs = Mathf.Lerp(_modMs, modMs, 0.1f);
            float ms = dt * 1000f;
            if (ms > _worstWin) _worstWin = ms;
            // Every 5 s the window's worst frame becomes _worst and a new window starts.
            if (now - _worstAt > 5f)
            {
                _worst = _worstWin;
                _worstWin = 0f;
                _worstAt = now;
            }
            // Warns about frames over 400 ms that fall within 2 s of an effect start, and reports
            // how much of the frame the mod itself took.
            if (ms > 400f && now - _lastStartAt < 2f)
            {
                LoggerInstance.Warning("Frame hitch of " + (int)ms + " ms right after an effect started (mod part of this frame: " + (int)modMs + " ms).");
            }
        }

        /// <summary>
        /// Gates per-frame work. Nothing after key handling runs unless auto chaos is on, the menu
        /// is open or an effect is still running.
        /// </summary>
        private bool Live { get { return _enabled || _menuOpen || _active.Count > 0; } }

        /// <summary>
        /// Turning off stops everything. Turning on in a menu only schedules a slot. Turning on in
        /// a match fires an effect at once and schedules the next one a full interval later.
        /// </summary>
        private void SetEnabled(bool on)
        {
            _enabled = on;
            if (!on)
            {
                ClearAll();
                Status("CHAOS MOD OFF", new Color(1f, 0.3f, 0.25f, 1f), 2.5f);
                // Shortens the off-hint to 3 s after a manual switch-off.
                _offHintUntil = Time.unscaledTime + 3f;
            }
            else if (IsPaused())
            {
                Status("CHAOS MOD ON  v" + Version + "  (starts when a match begins)", new Color(0.35f, 1f, 0.4f, 1f), 3.5f);
                ScheduleNext(_firstDelay);
            }
            else
            {
                Status("CHAOS MOD ON   v" + Version, new Color(0.35f, 1f, 0.4f, 1f), 2.5f);
                TriggerNow();
                ScheduleNext(_interval);
            }
            LoggerInstance.Msg("Chaos mod " + (on ? "ON" : "OFF") + " (scene '" + _sceneName + "', " + (IsPaused() ? "menu" : "match") + ")");
        }

        /// <summary>
        /// Sets the centred status line; DrawMessages fades it over its last 0.6 s.
        /// </summary>
        private void Status(string text, Color col, float seconds)
        {
            _status = text;
            _statusAt = Time.unscaledTime;
            _statusLen = seconds;
            _statusColor = col;
        }

        private void UpdateInner()
        {
            float now = Time.unscaledTime;
            // Every hotkey is read before any early return. Pressed consumes queued GUI presses,
            // so skipping the read on some frames would leave a stale press that fires later.
            bool togglePressed = Pressed(_kToggle);
            bool nowPressed = Pressed(_kNow);
            bool clearPressed = Pressed(_kClear);
            if (Pressed(_kHud)) _hudOn = !_hudOn;

            if (togglePressed) SetEnabled(!_enabled);
            // The menu key toggles the menu; MenuKeys then handles navigation on the same frame.
            if (Pressed(_kMenu)) SetMenu(!_menuOpen);
            if (_menuOpen) MenuKeys();

            // With chaos off, the menu closed and nothing running, the rest of the frame is
            // skipped.
            if (!Live) return;
            bool paused = IsPaused();

            // Clearing runs every active stop callback and destroys spawned props even when auto
            // chaos is off.
            if (clearPressed)
            {
                ClearAll();
                Status("ALL EFFECTS CLEARED", Color.white, 1.5f);
            }

            if (nowPressed)
            {
                // When auto chaos is off and the menu is closed, the trigger key only shows a
                // hint.
                if (!_enabled && !_menuOpen)
                {
                    Status("Press " + _kToggle + " for auto chaos or " + _kMenu + " for the menu", Color.white, 2f);
                }
                else if (paused)
                {
                    Status("Chaos waits for a match", Color.white, 2f);
                }
                else
                {
                    TriggerNow();
                }
            }

            // While paused, adding the unscaled frame time pushes the deadline forward by exactly
            // the time spent. Example: 10 s left when entering a menu is still 10 s left when
            // leaving it.
            _nextEffectAt += paused ? Time.unscaledDeltaTime : 0f; // menus: timer frozen
            // Fires at most one automatic effect per frame, and reschedules from now rather than
            // from the old deadline.
            if (!paused && _enabled && now >= _nextEffectAt)
            {
                TriggerNow();
                ScheduleNext(_interval);
            }

            // Walks backwards so RemoveAt does not skip the next entry. Expiry is checked before
            // the tick, so an effect gets no tick on the frame it ends.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveEffect a = _active[i];
                if (now >= a.EndsAt)
                {
                    // Stop callbacks go through SafeCall, so one failing stop still lets the
                    // effect be removed.
                    SafeCall(a.Effect.OnStop);
                    _active.RemoveAt(i);
                }
                else if (a.Effect.OnTick != null)
                {
                    // Ticks go through RunChecked, which also works out whether the effect is
                    // changing anything.
                    RunChecked(a, a.Effect.OnTick);
                }
            }

            // TimeHold runs in Update, FixedUpdate and LateUpdate, so a time scale set by an
            // effect is put back whenever other code changes it during the frame.
            TimeHold();
            // Reapplies the projection override each frame while any camera is held or a change is
            // wanted.
            if (CamWanted) CamApply();
            // SolidsTick and PhysicsGuard each have their own try block, so a failure in one does
            // not stop the other or the cache pump. Each failure kind is logged once.
            try { SolidsTick(); }
            catch (Exception e) { if (_errLogged.Add("solids")) LoggerInstance.Warning("Prop contact check failed: " + e.Message); }
            // PhysicsGuard is skipped in menu scenes.
            try { if (!paused) PhysicsGuard(); }
            catch (Exception e) { if (_errLogged.Add("guard-fail")) LoggerInstance.Warning("Physics guard failed: " + e.Message); }

            if (!paused) PumpCaches(now); // keep the scene scans off the menu
        }

        public override void OnFixedUpdate()
        {
            // Also reasserts the effect's time scale before physics steps.
            TimeHold();
        }

        public override void OnLateUpdate()
        {
            // Runs OnLate callbacks, which camera effects use to set FOV and roll again late in
            // the frame, then reasserts time scale and the camera override.
            if (!Live) return;
            for (int i = 0; i < _active.Count; i++)
            {
                ChaosEffect e = _active[i].Effect;
                if (e.OnLate != null) RunChecked(_active[i], e.OnLate);
            }
            TimeHold();
            if (CamWanted) CamApply();
        }

        /// <summary>
        /// Creates each preference entry with its default, reads and clamps the values, then saves
        /// so missing entries are written to the file. On any exception it keeps the built-in
        /// defaults and logs a warning.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                MelonPreferences_Category cat = MelonPreferences.CreateCategory("GangBeastsChaos");
                cat.SetFilePath("UserData/GangBeastsChaos.cfg");
                MelonPreferences_Entry<float> interval = cat.CreateEntry("EffectInterval", _interval);
                MelonPreferences_Entry<float> duration = cat.CreateEntry("EffectDuration", _duration);
                MelonPreferences_Entry<float> firstDelay = cat.CreateEntry("FirstEffectDelaySeconds", _firstDelay);
                MelonPreferences_Entry<int> maxActive = cat.CreateEntry("MaxActiveEffects", _maxActive);
                // Auto chaos defaults to off, whatever _startOn held before.
                MelonPreferences_Entry<bool> startOn = cat.CreateEntry("StartWithChaosOn", false);
                MelonPreferences_Entry<bool> showHud = cat.CreateEntry("ShowHud", _showHud);

                MelonPreferences_Entry<bool> pauseMenus = cat.CreateEntry("PauseInMenus", true);
                MelonPreferences_Entry<string> menuWords = cat.CreateEntry("MenuSceneWords", string.Join(",", _menuWords));
                MelonPreferences_Entry<string> hudCorner = cat.CreateEntry("HudCorner", "BottomRight");
                MelonPreferences_Entry<float> hudScale = cat.CreateEntry("HudScale", 1f);
                MelonPreferences_Entry<string> keyToggle = cat.CreateEntry("KeyToggle", "F6");
                MelonPreferences_Entry<string> keyNow = cat.CreateEntry("KeyChaosNow", "F3");
                MelonPreferences_Entry<string> keyClear = cat.CreateEntry("KeyClearAll", "F9");
                MelonPreferences_Entry<string> keyHud = cat.CreateEntry("KeyHud", "F4");
                MelonPreferences_Entry<string> keyMenu = cat.CreateEntry("KeyMenu", "F5");
                MelonPreferences_Entry<bool> playerOnly = cat.CreateEntry("PlayerOnlyEffects", _playerOnly);
                MelonPreferences_Entry<bool> grabProps = cat.CreateEntry("GrabbableProps", _grabProps);
                MelonPreferences_Entry<string> disabled = cat.CreateEntry("DisabledEffects", "");
                // Clamps guard against extreme or negative values in the file; an interval of 1
                // becomes 3, and a MaxActiveEffects of 0 becomes 1.
                _interval = Mathf.Clamp(interval.Value, 3f, 600f);
                _duration = Mathf.Clamp(duration.Value, 3f, 600f);
                _firstDelay = Mathf.Clamp(firstDelay.Value, 0f, 120f);
                _maxActive = Mathf.Clamp(maxActive.Value, 1, 12);
                _startOn = startOn.Value;
                _playerOnly = playerOnly.Value;
                _grabProps = grabProps.Value;
                _showHud = showHud.Value;
                _pauseInMenus = pauseMenus.Value;
                // HUD scale is clamped to 0.5–2.5, since every layout size in the GUI code is
                // multiplied by it.
                _hudScale = Mathf.Clamp(hudScale.Value, 0.5f, 2.5f);
                // An empty corner setting falls back to BottomRight; other text is trimmed and
                // used as is.
                _hudCorner = string.IsNullOrEmpty(hudCorner.Value) ? "BottomRight" : hudCorner.Value.Trim();
                // Unparseable key names fall back to the defaults one by one, so one bad entry
                // does not reset the others.
                _kToggle = ParseKey(keyToggle.Value, KeyCode.F6);
                _kNow = ParseKey(keyNow.Value, KeyCode.F3);
                _kClear = ParseKey(keyClear.Value, KeyCode.F9);
                _kHud = ParseKey(keyHud.Value, KeyCode.F4);
                _kMenu = ParseKey(keyMenu.Value, KeyCode.F5);
                // An empty entry keeps the built-in words. Otherwise the comma list replaces them,
                // trimmed and lowercased to match LooksLikeMenu's lowercase scene name.
                if (!string.IsNullOrEmpty(menuWords.Value))
                {
                    string[] w = menuWords.Value.Split(',');
                    for (int i = 0; i < w.Length; i++) w[i] = w[i].Trim().ToLowerInvariant();
                    _menuWords = w;
                }
                string dis = disabled.Value;
                if (!string.IsNullOrEmpty(dis))
                {
                    // Names are trimmed and blank entries dropped, so "A, B,,C" disables A, B and
                    // C.
                    foreach (string n in dis.Split(','))
                    {
                        string t = n.Trim();
                        if (t.Length > 0) _disabled.Add(t);
                    }
                }
                // Saving writes any entries that were missing back to the file with their
                // defaults.
                MelonPreferences.Save();
            }
            catch (Exception e) { LoggerInstance.Warning("Could not load config, using defaults: " + e.Message); }
        }

        /// <summary>
        /// Case-insensitive Enum.Parse, so "f6" gives F6. Unknown text, empty strings and null all
        /// throw and return the fallback.
        /// </summary>
        private static KeyCode ParseKey(string s, KeyCode fallback)
        {
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }
            catch (Exception) { return fallback; }
        }

        private void ScheduleNext(float delay)
        {
            // Deadlines use unscaled time, so time-scale effects do not speed up or slow down the
            // countdown.
            _nextEffectAt = Time.unscaledTime + delay;
            _span = Mathf.Max(0.1f, delay);
        }

        /// <summary>
        /// With PauseInMenus off, effects run in menu scenes as well.
        /// </summary>
        private bool IsPaused()
        {
            return _pauseInMenus && _sceneIsMenu;
        }

        /// <summary>
        /// Linear scan by reference; the list is capped at 12 entries.
        /// </summary>
        private bool IsActive(ChaosEffect e)
        {
            for (int i = 0; i < _active.Count; i++)
                if (_active[i].Effect == e) return true;
            return false;
        }

        /// <summary>
        /// Checks that the scene data an effect relies on has been scanned and is non-empty. The
        /// Beasts category, Need.Tints or Need.Beasts each require at least one beast root.
        /// </summary>
        private bool Ready(ChaosEffect e)
        {
            // Needs a finished body scan that found at least one non-kinematic rigidbody.
            if ((e.Needs & Need.Bodies) != 0 && (!_cBodies.HasData || _dynCount == 0)) return false;
            if (e.Category == "Beasts" || (e.Needs & (Need.Tints | Need.Beasts)) != 0)
            {
                if (_beastRoots.Count == 0) return false;
            }
            if ((e.Needs & Need.Lights) != 0 && (!_cLights.HasData || _lights.Length == 0)) return false;
            if ((e.Needs & Need.Sources) != 0 && (!_cSources.HasData || _sources.Length == 0)) return false;
            if ((e.Needs & Need.Colliders) != 0 && (!_cColliders.HasData || _colliders.Length == 0)) return false;
            // Tints only requires the tint scan to have run, even if it found no renderers.
            if ((e.Needs & Need.Tints) != 0 && !_cTints.HasData) return false;
            return true;
        }

        /// <summary>
        /// Picks uniformly among effects that are neither running nor among the last eight started.
        /// If that leaves nothing, recent effects are allowed again. Readiness is not checked, so
        /// the queued effect may not be startable yet; TriggerNow handles that case.
        /// </summary>
        private ChaosEffect PickNext()
        {
            List<ChaosEffect> fresh = new List<ChaosEffect>();
            for (int i = 0; i < _all.Count; i++)
            {
                ChaosEffect e = _all[i];
                if (!IsActive(e) && !_recent.Contains(e.Name)) fresh.Add(e);
            }
            if (fresh.Count == 0)
            {
                for (int i = 0; i < _all.Count; i++)
                    if (!IsActive(_all[i])) fresh.Add(_all[i]);
            }
            // Returns null when every catalogue effect is running.
            if (fresh.Count == 0) return null; // everything running, skip this slot
            return fresh[_rng.Next(fresh.Count)];
        }

        /// <summary>
        /// Like PickNext, but only effects whose scene data is ready qualify, so a manual or
        /// substitute start has something to act on.
        /// </summary>
        private ChaosEffect PickReady()
        {
            List<ChaosEffect> fresh = new List<ChaosEffect>();
            for (int i = 0; i < _all.Count; i++)
            {
                ChaosEffect e = _all[i];
                if (!IsActive(e) && !_recent.Contains(e.Name) && Ready(e)) fresh.Add(e);
            }
            if (fresh.Count == 0)
            {
                for (int i = 0; i < _all.Count; i++)
                    if (!IsActive(_all[i]) && Ready(_all[i])) fresh.Add(_all[i]);
            }
            if (fresh.Count == 0) return null;
            return fresh[_rng.Next(fresh.Count)];
        }

        /// <summary>
        /// Starts the queued effect when it is idle and ready. Otherwise it starts a ready
        /// substitute and leaves the queued one waiting. If nothing is ready, it keeps the queued
        /// effect even though not ready, or picks a fresh one when the queue is empty or already
        /// running.
        /// </summary>
        private void TriggerNow()
        {
            ChaosEffect pick = _next;
            bool fromQueue = true;
            // The queued effect is replaced when it is missing, already running, or its scene data
            // has not been scanned.
            if (pick == null || IsActive(pick) || !Ready(pick))
            {
                ChaosEffect alt = PickReady();
                // A substitute leaves _next untouched, so the queued effect keeps its slot for the
                // next trigger.
                if (alt != null) { pick = alt; fromQueue = false; }
                else if (pick == null || IsActive(pick)) { pick = PickNext(); fromQueue = true; }
            }
            // Nothing starts when every effect is already running.
            if (pick == null) return;
            StartEffect(pick);
            // Re-queues when the queued effect was used, when the queue is empty, or when the
            // queued effect has become active.
            if (fromQueue || _next == null || IsActive(_next)) _next = PickNext();
        }

        /// <summary>
        /// Stops conflicting and excess effects, runs OnStart while counting _hit and timing it,
        /// then records the active entry and logs the result.
        /// </summary>
        private void StartEffect(ChaosEffect effect)
        {
            _toast = effect.Name;
            _toastAt = Time.unscaledTime;
            _toastColor = CatColor(effect.Category);
            // Effects of the same group write the same saved state, so they are stopped first.
            // Their stop callbacks restore the originals before the new start saves them again.
            if (effect.Group != null)
            {
                for (int i = _active.Count - 1; i >= 0; i--)
                {
                    if (_active[i].Effect.Group == effect.Group)
                    {
                        SafeCall(_active[i].Effect.OnStop);
                        _active.RemoveAt(i);
                    }
                }
            }
            // Evicts from the front because Add appends. With MaxActiveEffects 4 and four effects
            // running, the oldest is stopped.
            while (_active.Count >= _maxActive && _active.Count > 0)
            {
                SafeCall(_active[0].Effect.OnStop);
                _active.RemoveAt(0);
            }
            // Resets _hit just before OnStart, so the count reflects only this start.
            _hit = 0;
            Stopwatch sw = Stopwatch.StartNew();
            SafeCall(effect.OnStart);
            sw.Stop();
            _lastStartMs = (float)sw.Elapsed.TotalMilliseconds;
            _lastStartAt = Time.unscaledTime;
            // Example: the default 45 s with Bullet Time's 0.5 gives 22.5 s.
            float dur = _duration * effect.DurMul;
            // Counts as verified only if OnStart exists and changed something. Tick-only effects
            // start unverified and are verified by RunChecked.
            _active.Add(new ActiveEffect { Effect = effect, EndsAt = Time.unscaledTime + dur, Duration = dur, Verified = effect.OnStart != null && _hit > 0 });
            _recent.Add(effect.Name);
            // Keeps only the last eight names for PickNext and PickReady.
            if (_recent.Count > 8) _recent.RemoveAt(0);
            LoggerInstance.Msg("Chaos: " + effect.Name + " (start " + sw.ElapsedMilliseconds + " ms, changed " + _hit + ")");
            // Only start-only effects are reported here, since effects with ticks get 300 more
            // chances in RunChecked.
            if (effect.OnStart != null && effect.OnTick == null && effect.OnLate == null && _hit == 0)
            {
                LoggerInstance.Warning("Effect '" + effect.Name + "' changed nothing (no matching objects found).");
            }
            // Starts slower than 100 ms get their own warning with the measured time.
            if (sw.ElapsedMilliseconds > 100)
            {
                LoggerInstance.Warning("Effect '" + effect.Name + "' started slowly (" + sw.ElapsedMilliseconds + " ms). Please send this log line.");
            }
        }

        /// <summary>
        /// With the built-in catalogue this yields up to nine names in the order Gravity, Time,
        /// Physics, Beasts, World, Camera, Visual, Audio, Props. Categories whose effects were all
        /// disabled do not appear.
        /// </summary>
        private List<string> Cats()
        {
            if (_cats == null)
            {
                _cats = new List<string>();
                for (int i = 0; i < _all.Count; i++)
                {
                    if (!_cats.Contains(_all[i].Category)) _cats.Add(_all[i].Category);
                }
            }
            return _cats;
        }

        private List<ChaosEffect> CatItems(int cat)
        {
            List<ChaosEffect> list = new List<ChaosEffect>();
            List<string> cats = Cats();
            if (cats.Count == 0) return list;
            // Clamps a stale or out-of-range index to the nearest valid category instead of
            // failing.
            string want = cats[Mathf.Clamp(cat, 0, cats.Count - 1)];
            for (int i = 0; i < _all.Count; i++)
                if (_all[i].Category == want) list.Add(_all[i]);
            return list;
        }

        /// <summary>
        /// Saves the cursor on open and restores it on close. Queued navigation keys are dropped on
        /// open, so a press queued before the menu opened does not move the selection or close it
        /// at once.
        /// </summary>
        private void SetMenu(bool open)
        {
            if (open == _menuOpen) return;
            _menuOpen = open;
            try
            {
                if (open)
                {
                    _curVisible = Cursor.visible;
                    _curLock = Cursor.lockState;
                    _curSaved = true;
                    _pending.Remove(KeyCode.UpArrow);
                    _pending.Remove(KeyCode.DownArrow);
                    _pending.Remove(KeyCode.LeftArrow);
                    _pending.Remove(KeyCode.RightArrow);
                    _pending.Remove(KeyCode.Return);
                    _pending.Remove(KeyCode.Escape);
                    _menuSel = 0;
                    // Unlocks and shows the cursor so the menu can be clicked.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    // Warns at once that starts are refused in the current menu scene.
                    if (IsPaused()) Status("Effects can only start in a match", Color.white, 3f);
                }
                else if (_curSaved)
                {
                    // Restores the cursor only when an open recorded it.
                    Cursor.lockState = _curLock;
                    Cursor.visible = _curVisible;
                }
            }
            catch (Exception e)
            {
                if (_errLogged.Add("cursor")) LoggerInstance.Warning("Cursor change failed: " + e.Message);
            }
        }

        private void MenuKeys()
        {
            try
            {
                // Re-unlocks the cursor whenever something else has hidden or locked it while the
                // menu is open. Exceptions here are ignored.
                if (!Cursor.visible || Cursor.lockState != CursorLockMode.None)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }
            catch (Exception) { }
            List<string> cats = Cats();
            if (cats.Count == 0) return;
            if (Pressed(KeyCode.Escape)) { SetMenu(false); return; }
            // Category keys wrap around. With nine tabs, left from 0 gives (0 + 9 - 1) % 9 = 8.
            // Changing tab resets the selection.
            if (Pressed(KeyCode.RightArrow)) { _menuCat = (_menuCat + 1) % cats.Count; _menuSel = 0; }
            if (Pressed(KeyCode.LeftArrow)) { _menuCat = (_menuCat + cats.Count - 1) % cats.Count; _menuSel = 0; }
            List<ChaosEffect> items = CatItems(_menuCat);
            if (items.Count == 0) return;
            // Resets a selection left out of range when the current tab has fewer items than the
            // last one.
            if (_menuSel >= items.Count) _menuSel = 0;
            if (Pressed(KeyCode.DownArrow)) _menuSel = (_menuSel + 1) % items.Count;
            if (Pressed(KeyCode.UpArrow)) _menuSel = (_menuSel + items.Count - 1) % items.Count;
            // Enter on a running effect stops it, because ManualStart toggles.
            if (Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter)) ManualStart(items[_menuSel]);
        }

        /// <summary>
        /// Toggles an effect. A running one is stopped, and stopping works even in menus. An idle
        /// one starts only outside menus, and through StartEffect, so groups and the active cap
        /// still apply.
        /// </summary>
        private void ManualStart(ChaosEffect e)
        {
            if (e == null) return;
            for (int i = 0; i < _active.Count; i++)
            {
                if (_active[i].Effect == e)
                {
                    SafeCall(e.OnStop);
                    // Returns right after RemoveAt, so removing inside the forward loop cannot
                    // skip an entry.
                    _active.RemoveAt(i);
                    Status(e.Name + " stopped", Color.white, 1.5f);
                    return;
                }
            }
            if (IsPaused())
            {
                Status("Effects can only start in a match", Color.white, 2f);
                return;
            }
            StartEffect(e);
            // _hit still holds the count from StartEffect, so an idle start-only effect gets an
            // on-screen notice.
            if (e.OnStart != null && e.OnTick == null && e.OnLate == null && _hit == 0)
            {
                Status(e.Name + ": nothing to affect right now", new Color(1f, 0.7f, 0.3f, 1f), 2.5f);
            }
        }

        /// <summary>
        /// Width is the smaller of 720 × scale and the screen width minus 20, and height is 328 ×
        /// scale. The first placement is centred and 30% down; example: 1920×1080 at scale 1 gives
        /// 720×328 at (600, 225.6). Every call clamps the position, so dragging or resizing cannot
        /// move the panel off-screen.
        /// </summary>
        private Rect MenuPanel()
        {
            float s = _hudScale;
            float w = Mathf.Min(Screen.width - 20f, 720f * s);
            float h = 328f * s;
            if (!_menuPosSet)
            {
                _menuPos = new Vector2((Screen.width - w) * 0.5f, Mathf.Max(10f, (Screen.height - h) * 0.3f));
                _menuPosSet = true;
            }
            _menuPos.x = Mathf.Clamp(_menuPos.x, 0f, Mathf.Max(0f, Screen.width - w));
            _menuPos.y = Mathf.Clamp(_menuPos.y, 0f, Mathf.Max(0f, Screen.height - h));
            return new Rect(_menuPos.x, _menuPos.y, w, h);
        }

        private Rect MenuTitle()
        {
            Rect p = MenuPanel();
            // The title strip is the top 38 × scale pixels and serves as the drag handle.
            return new Rect(p.x, p.y, p.width, 38f * _hudScale);
        }

        private Rect MenuClose()
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            // The close button is a 22 × scale square inside the title strip, near its right edge.
            return new Rect(p.x + p.width - 30f * s, p.y + 10f * s, 22f * s, 22f * s);
        }

        /// <summary>
        /// Tabs split the panel width minus 16 px evenly, less a 3 px gap. Example: 720 px with
        /// nine tabs gives about 78 px each.
        /// </summary>
        private Rect MenuTab(int i, int n)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 16f) / n;
            return new Rect(p.x + 8f + i * w, p.y + 44f * s, w - 3f, 28f * s);
        }

        /// <summary>
        /// Items fill two columns of seven. Example: index 9 gives column 1, row 2. MenuClick and
        /// DrawMenu stop at 14 items for this reason.
        /// </summary>
        private Rect MenuItem(int j)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 24f) * 0.5f;
            int col = j / 7;
            int row = j % 7;
            return new Rect(p.x + 8f + col * (w + 8f), p.y + 80f * s + row * 30f * s, w, 28f * s);
        }

        /// <summary>
        /// Three equal buttons share the bottom row, with 8 px gaps between them.
        /// </summary>
        private Rect MenuButton(int k)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 16f - 16f) / 3f;
            return new Rect(p.x + 8f + k * (w + 8f), p.y + 296f * s, w, 26f * s);
        }

        /// <summary>
        /// Mouse-up ends a drag, a drag moves the panel by the saved offset, and only left-button
        /// presses are treated as clicks.
        /// </summary>
        private void MenuMouse(Event ev)
        {
            Vector2 m = ev.mousePosition;
            if (ev.type == EventType.MouseUp) { _dragging = false; return; }
            if (ev.type == EventType.MouseDrag)
            {
                // MenuPanel clamps _menuPos afterwards, so dragging past the screen edge stops at
                // the edge.
                if (_dragging) { _menuPos = m - _dragOff; ev.Use(); }
                return;
            }
            if (ev.button != 0) return;
            if (MenuClick(m)) ev.Use();
        }

        /// <summary>
        /// Hit-tests in priority order. The close button is tested before the title because it lies
        /// inside the title strip. Clicks outside the panel return false, so the event is left
        /// unused.
        /// </summary>
        private bool MenuClick(Vector2 m)
        {
            List<string> cats = Cats();
            if (cats.Count == 0) return false;
            Rect p = MenuPanel();
            if (!p.Contains(m)) return false;
            if (MenuClose().Contains(m)) { SetMenu(false); return true; }
            if (MenuTitle().Contains(m))
            {
                _dragging = true;
                // Stores the grab point relative to the panel corner, so the panel does not jump
                // when the drag starts.
                _dragOff = m - new Vector2(p.x, p.y);
                return true;
            }
            for (int i = 0; i < cats.Count; i++)
                if (MenuTab(i, cats.Count).Contains(m)) { _menuCat = i; _menuSel = 0; return true; }
            List<ChaosEffect> items = CatItems(_menuCat);
            // Only the 14 grid cells are clickable; clicking one selects the item and toggles it.
            for (int j = 0; j < items.Count && j < 14; j++)
                if (MenuItem(j).Contains(m)) { _menuSel = j; ManualStart(items[j]); return true; }
            if (MenuButton(0).Contains(m)) { ManualRandom(); return true; }
            if (MenuButton(1).Contains(m)) { ClearAll(); Status("ALL EFFECTS CLEARED", Color.white, 1.5f); return true; }
            // The third button toggles automatic chaos with the same messages and side effects as
            // the hotkey.
            if (MenuButton(2).Contains(m)) { SetEnabled(!_enabled); return true; }
            return true; // inside the panel: swallow the click
        }

        /// <summary>
        /// Picks a random effect that is idle, not recent and ready, so it does not fall back to an
        /// unready one as TriggerNow can.
        /// </summary>
        private void ManualRandom()
        {
            if (IsPaused())
            {
                Status("Effects can only start in a match", Color.white, 2f);
                return;
            }
            ChaosEffect e = PickReady();
            if (e == null)
            {
                Status("Nothing is ready yet, try again in a second", Color.white, 2f);
                return;
            }
            StartEffect(e);
        }

        /// <summary>
        /// Returns the running entry so the menu can show remaining time. Returns null when the
        /// effect is idle.
        /// </summary>
        private ActiveEffect FindActive(ChaosEffect e)
        {
            for (int i = 0; i < _active.Count; i++)
                if (_active[i].Effect == e) return _active[i];
            return null;
        }

        /// <summary>
        /// Shows the button in its own colour when hovered and dark grey otherwise, with a 3 px
        /// accent strip along the bottom.
        /// </summary>
        private void DrawButton(Rect r, string text, Vector2 mouse, Color col)
        {
            bool hot = r.Contains(mouse);
            DrawBox(r.x, r.y, r.width, r.height, hot ? new Color(col.r, col.g, col.b, 1f) : new Color(0.2f, 0.2f, 0.22f, 1f));
            DrawBox(r.x, r.y + r.height - 3f, r.width, 3f, col);
            DrawText(r.x + 10f, r.y + 4f * _hudScale, r.width, r.height, text, _style, Color.white);
        }

        /// <summary>
        /// Draws the menu panel on Repaint events, using the same rectangle helpers as MenuClick so
        /// drawing and hit-testing stay aligned.
        /// </summary>
        private void DrawMenu()
        {
            List<string> cats = Cats();
            if (cats.Count == 0) return;
            float s = _hudScale;
            Rect p = MenuPanel();
            Vector2 mouse = Event.current.mousePosition;
            float now = Time.unscaledTime;

            // drop shadow, toon outline, card
            DrawBox(p.x + 6f, p.y + 6f, p.width, p.height, new Color(0f, 0f, 0f, 0.55f));
            // A black rectangle 2 px larger on each side, then the black card itself, drawn over
            // the offset shadow.
            DrawBox(p.x - 2f, p.y - 2f, p.width + 4f, p.height + 4f, Color.black);
            DrawBox(p.x, p.y, p.width, p.height, Color.black);
            // zigzag top edge
            float step = 14f * s;
            // Draws a 6 × scale high black strip across the top in step-wide pieces; the last
            // piece is trimmed to the panel width.
            int zig = Mathf.CeilToInt(p.width / step);
            for (int z = 0; z < zig; z++)
                DrawBox(p.x + z * step, p.y, Mathf.Min(step, p.width - z * step), 6f * s, Color.black);

            DrawText(p.x + 12f, p.y + 9f * s, 260f, 30f * s, "CHAOS MENU", _mid, Color.white);
            // The subtitle shows whether automatic chaos is on or the menu is the only way to
            // start effects.
            DrawText(p.x + 175f * s, p.y + 14f * s, 300f, 24f * s, _enabled ? "auto chaos is ON" : "manual - nothing starts by itself", _style, new Color(1f, 1f, 1f, 0.55f));
            Rect cb = MenuClose();
            bool closeHot = cb.Contains(mouse);
            DrawBox(cb.x, cb.y, cb.width, cb.height, closeHot ? new Color(0.9f, 0.2f, 0.18f, 1f) : new Color(0.25f, 0.25f, 0.28f, 1f));
            DrawText(cb.x + 6f * s, cb.y + 2f * s, cb.width, cb.height, "X", _style, Color.white);

            for (int i = 0; i < cats.Count; i++)
            {
                Rect r = MenuTab(i, cats.Count);
                Color c = CatColor(cats[i]);
                bool active = i == _menuCat;
                // The selected tab is filled with its category colour. Other tabs are grey,
                // lighter when hovered, with a colour strip underneath.
                DrawBox(r.x, r.y, r.width, r.height, active ? new Color(c.r, c.g, c.b, 1f) : (r.Contains(mouse) ? new Color(0.28f, 0.28f, 0.31f, 1f) : new Color(0.18f, 0.18f, 0.2f, 1f)));
                if (!active) DrawBox(r.x, r.y + r.height - 3f, r.width, 3f, c);
                DrawText(r.x + 6f, r.y + 4f * s, r.width, r.height, cats[i], _style, Color.white);
            }

            List<ChaosEffect> items = CatItems(_menuCat);
            if (_menuSel >= items.Count) _menuSel = 0;
            for (int j = 0; j < items.Count && j < 14; j++)
            {
                Rect r = MenuItem(j);
                ChaosEffect e = items[j];
                Color c = CatColor(e.Category);
                ActiveEffect act = FindActive(e);
                bool hot = r.Contains(mouse);
                // A running effect's card is the category colour at 55% brightness, so running
                // effects stand out from idle ones.
                Color card = act != null ? new Color(c.r * 0.55f, c.g * 0.55f, c.b * 0.55f, 1f) : (hot ? new Color(0.3f, 0.3f, 0.33f, 1f) : new Color(0.17f, 0.17f, 0.19f, 1f));
                DrawBox(r.x, r.y, r.width, r.height, card);
                // The keyboard selection is shown by doubling the width of the left colour bar.
                DrawBox(r.x, r.y, (j == _menuSel ? 8f : 4f) * s, r.height, c);
                string label = e.Name;
                // Idle effects whose scene data is not ready are marked as loading.
                if (act == null && !Ready(e)) label += "  (loading)";
                DrawText(r.x + 14f * s, r.y + 5f * s, r.width, r.height, label, _style, Color.white);
                if (act != null)
                {
                    float left = Mathf.Max(0f, act.EndsAt - now);
                    // A white strip shrinks with the remaining time. Duration is floored at 0.1 to
                    // keep the division finite.
                    DrawBox(r.x, r.y + r.height - 3f, r.width * Mathf.Clamp01(left / Mathf.Max(0.1f, act.Duration)), 3f, Color.white);
                    DrawText(r.x + r.width - 44f * s, r.y + 5f * s, 60f, r.height, Mathf.CeilToInt(left) + "s", _style, Color.white);
                }
            }

            DrawButton(MenuButton(0), "RANDOM ONE", mouse, new Color(0.35f, 0.65f, 1f, 1f));
            DrawButton(MenuButton(1), "CLEAR ALL", mouse, new Color(1f, 0.4f, 0.3f, 1f));
            DrawButton(MenuButton(2), _enabled ? "AUTO: ON" : "AUTO: OFF", mouse, _enabled ? new Color(0.4f, 0.9f, 0.45f, 1f) : new Color(0.6f, 0.6f, 0.65f, 1f));
        }

        /// <summary>
        /// Runs every active stop callback, then destroys spawned props. It also restores gravity,
        /// time and camera directly, so these are reset even when no active effect would have done
        /// it.
        /// </summary>
        private void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++) SafeCall(_active[i].Effect.OnStop);
            _active.Clear();
            DestroySpawned();
            RestoreGravity();
            RestoreTime();
            // Zeroing both wants makes CamApply reset the projection of every held camera.
            _wantFov = 0f;
            _wantRoll = 0f;
            CamApply();
        }

        /// <summary>
        /// Once an effect is verified, ticks just run. Before that, each tick resets and checks
        /// _hit, and 300 silent ticks (about 5 s at 60 fps) produce a single warning and stop the
        /// checking.
        /// </summary>
        private void RunChecked(ActiveEffect a, Action act)
        {
            if (a.Verified) { TickSafe(act, a.Effect.Name); return; }
            _hit = 0;
            TickSafe(act, a.Effect.Name);
            if (_hit > 0) { a.Verified = true; return; }
            if (++a.Ticks >= 300)
            {
                a.Verified = true;
                LoggerInstance.Warning("Effect '" + a.Effect.Name + "' is running but changes nothing.");
            }
        }

        /// <summary>
        /// Skips null callbacks and logs the full exception each time. It is used for starts and
        /// stops, which run once per effect.
        /// </summary>
        private void SafeCall(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { LoggerInstance.Error(e.ToString()); }
        }

        /// <summary>
        /// Logs a failing tick once per effect name, since ticks run every frame.
        /// </summary>
        private void TickSafe(Action a, string name)
        {
            try { a(); }
            catch (Exception e)
            {
                if (_errLogged.Add(name)) LoggerInstance.Error("Effect '" + name + "' tick failed: " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the beast list from the last body scan. A root with at least six non-kinematic
        /// rigidbodies and at most 60 direct children counts as a character. Example: a ragdoll of
        /// 12 bodies qualifies, while a crate with one body does not.
        /// </summary>
        private void RebuildBeasts()
        {
            _beastRoots.Clear();
            _beastBodies.Clear();
            _dynCount = 0;
            Dictionary<int, int> count = new Dictionary<int, int>();
            Dictionary<int, Transform> root = new Dictionary<int, Transform>();
            int[] ids = new int[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
            {
                Rigidbody rb = _bodies[i];
                // Kinematic bodies are not counted toward _dynCount or toward any root.
                if (rb == null || rb.isKinematic) continue;
                _dynCount++;
                Transform r = rb.transform.root;
                if (r == null) continue;
                int id = r.GetInstanceID();
                // ids keeps each body's root ID by index, so the second pass can pick the kept
                // bodies without walking the hierarchy again.
                ids[i] = id;
                int c;
                count.TryGetValue(id, out c);
                count[id] = c + 1;
                root[id] = r;
            }
            HashSet<int> keep = new HashSet<int>();
            foreach (KeyValuePair<int, int> kv in count)
            {
                // Both limits must hold. A root with many bodies but more than 60 children is
                // rejected.
                if (kv.Value >= 6 && root[kv.Key].childCount <= 60)
                {
                    keep.Add(kv.Key);
                    _beastRoots.Add(root[kv.Key]);
                }
            }
            for (int i = 0; i < _bodies.Length; i++)
            {
                if (ids[i] != 0 && keep.Contains(ids[i])) _beastBodies.Add(_bodies[i]);
            }
        }

        /// <summary>
        /// Refreshes bodies, drops destroyed roots, and returns them all when _playerOnly is off or
        /// at most one root exists. Otherwise it returns a one-element list. The list is reused for
        /// 4 s while its root lives, and the choice sticks to the same root by instance ID across
        /// refreshes.
        /// </summary>
        private List<Transform> TargetRoots()
        {
            Bodies();
            List<Transform> all = new List<Transform>(_beastRoots);
            all.RemoveAll(delegate (Transform r) { return r == null; });
            if (!_playerOnly || all.Count <= 1) return all;
            float now = Time.unscaledTime;
            // The cached single-target list is trusted for 4 s unless one of its roots has been
            // destroyed.
            if (now - _playerAt < 4f && _playerRoots.Count > 0)
            {
                bool alive = true;
                for (int i = 0; i < _playerRoots.Count; i++)
                    if (_playerRoots[i] == null) alive = false;
                if (alive) return _playerRoots;
            }
            _playerAt = now;

            // keep the last one we chose, remember it
            List<Transform> one = new List<Transform>();
            Transform keep = null;
            for (int i = 0; i < all.Count; i++)
                if (all[i].GetInstanceID() == _playerFallbackId) keep = all[i];
            // When the remembered root is gone, it switches to the first root in the list and
            // remembers that one.
            if (keep == null)
            {
                keep = all[0];
                _playerFallbackId = keep.GetInstanceID();
            }
            one.Add(keep);
            _playerRoots = one;
            return one;
        }

        private void SetupCaches()
        {
            // The body cache uses a 3 s floor instead of the 1.5 s default, and each body scan
            // also rebuilds the beast list.
            _cBodies = new Cache { Min = 3f, Interval = 3f, Scan = delegate { _bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>(); RebuildBeasts(); } };
            _cLights = new Cache { Scan = delegate { _lights = UnityEngine.Object.FindObjectsOfType<Light>(); } };
            _cSources = new Cache { Scan = delegate { _sources = UnityEngine.Object.FindObjectsOfType<AudioSource>(); } };
            _cColliders = new Cache { Scan = delegate { _colliders = UnityEngine.Object.FindObjectsOfType<Collider>(); } };
            // The tint scan walks renderers under the target roots instead of the whole scene.
            _cTints = new Cache { Scan = ScanTints };
        }

        /// <summary>
        /// Marks every cache as unscanned and empties every result, including per-scene choices
        /// such as the prop material and the player root, so nothing refers to a destroyed scene.
        /// </summary>
        private void InvalidateCaches()
        {
            Cache[] all = new Cache[] { _cBodies, _cLights, _cSources, _cColliders, _cTints };
            for (int i = 0; i < all.Length; i++)
            {
                all[i].HasData = false;
                all[i].LastAt = -999f;
            }
            _bodies = new Rigidbody[0];
            _beastRoots.Clear();
            _beastBodies.Clear();
            _dynCount = 0;
            _propMat = null;
            _propMatTried = false;
            _playerRoots = new List<Transform>();
            _playerAt = -999f;
            _playerFallbackId = 0;
            _lights = new Light[0];
            _sources = new AudioSource[0];
            _colliders = new Collider[0];
            _tints.Clear();
        }

        /// <summary>
        /// Runs a scan, records its cost, and sets the next gap to 1/40 of that cost, clamped
        /// between Min and 30 s. HasData is set even when the scan threw, so a failing scan waits
        /// out its interval instead of retrying at once.
        /// </summary>
        private void RunScan(Cache c)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { c.Scan(); }
            catch (Exception e) { LoggerInstance.Error("Scene scan failed: " + e.Message); }
            sw.Stop();
            c.LastMs = (float)sw.Elapsed.TotalMilliseconds;
            c.LastAt = Time.unscaledTime;
            c.HasData = true;
            // Example: a 60 ms body scan gives 1.5 s, raised to the 3 s floor; a 400 ms scan gives
            // 10 s; scans of 1200 ms or more hit the 30 s ceiling.
            c.Interval = Mathf.Clamp(c.LastMs / 40f, c.Min, 30f);
        }

        /// <summary>
        /// A cache is stale when it was never scanned, or when it is older than the larger of
        /// minAge and 1.5 × Interval. Example: a 3 s interval with minAge 4 gives 4.5 s.
        /// </summary>
        private bool Stale(Cache c, float minAge)
        {
            if (!c.HasData) return true;
            return Time.unscaledTime - c.LastAt > Mathf.Max(minAge, c.Interval * 1.5f);
        }

        /// <summary>
        /// Runs at most one scan per frame, trying body, light, audio, collider and tint scans in
        /// that order. Bodies are always wanted.
        /// </summary>
        private void PumpCaches(float now)
        {
            Need need = Need.Bodies;
            for (int i = 0; i < _active.Count; i++)
                need |= _active[i].Effect.Needs & (Need.Bodies | Need.Tints);
            // The queued effect's needs are added during the last 4 s of the countdown, so its
            // data is fresh when it fires.
            if (_next != null && _nextEffectAt - now < 4f) need |= _next.Needs;
            if (TryPump(need, Need.Bodies, _cBodies, now)) return;
            if (TryPump(need, Need.Lights, _cLights, now)) return;
            if (TryPump(need, Need.Sources, _cSources, now)) return;
            if (TryPump(need, Need.Colliders, _cColliders, now)) return;
            TryPump(need, Need.Tints, _cTints, now);
        }

        /// <summary>
        /// Returns true only when it ran a scan, which tells PumpCaches to stop for this frame.
        /// </summary>
        private bool TryPump(Need mask, Need flag, Cache c, float now)
        {
            if ((mask & flag) == 0) return false;
            // Skips the scan while the cache is younger than its adaptive interval.
            if (c.HasData && now - c.LastAt < c.Interval) return false;
            RunScan(c);
            return true;
        }

        /// <summary>
        /// Scans on demand for callers. The minimum ages (4 s for bodies, 10 s for the others) sit
        /// above the pump's interval, so these mostly rescan when pumping is paused or behind.
        /// </summary>
        private Rigidbody[] Bodies()
        {
            if (Stale(_cBodies, 4f)) RunScan(_cBodies);
            return _bodies;
        }

        private Light[] Lights()
        {
            if (Stale(_cLights, 10f)) RunScan(_cLights);
            return _lights;
        }

        private AudioSource[] Sources()
        {
            if (Stale(_cSources, 10f)) RunScan(_cSources);
            return _sources;
        }

        private Collider[] Colliders()
        {
            if (Stale(_cColliders, 10f)) RunScan(_cColliders);
            return _colliders;
        }

        /// <summary>
        /// Applies the action to every non-kinematic rigidbody in the scan, beasts and props alike,
        /// and adds one to _hit per body.
        /// </summary>
        private void ForEachBody(Action<Rigidbody> f)
        {
            Rigidbody[] bodies = Bodies();
            foreach (Rigidbody rb in bodies)
            {
                if (rb != null && !rb.isKinematic) { f(rb); _hit++; }
            }
        }

        /// <summary>
        /// Averages the target roots' positions. With no roots it averages all scanned bodies, and
        /// with none of either it returns the origin.
        /// </summary>
        private Vector3 CenterOfBodies()
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            List<Transform> roots = TargetRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                if (roots[i] == null) continue;
                sum += RootPos(roots[i]);
                count++;
            }
            if (count == 0)
            {
                Rigidbody[] bodies = Bodies();
                foreach (Rigidbody rb in bodies) { if (rb != null) { sum += rb.position; count++; } }
            }
            if (count <= 0) return Vector3.zero;
            return sum / count;
        }

        /// <summary>
        /// Fixed colour per category, used for tabs, bars and toasts. Unknown categories get grey.
        /// </summary>
        private static Color CatColor(string cat)
        {
            switch (cat)
            {
                case "Gravity": return new Color(0.35f, 0.65f, 1f, 0.95f);
                case "Time": return new Color(1f, 0.85f, 0.2f, 0.95f);
                case "Physics": return new Color(1f, 0.4f, 0.3f, 0.95f);
                case "Beasts": return new Color(0.4f, 0.9f, 0.45f, 0.95f);
                case "World": return new Color(0.2f, 0.85f, 0.85f, 0.95f);
                case "Camera": return new Color(0.9f, 0.5f, 1f, 0.95f);
                case "Visual": return new Color(1f, 0.55f, 0.85f, 0.95f);
                case "Audio": return new Color(0.7f, 0.75f, 0.9f, 0.95f);
                case "Props": return new Color(1f, 0.6f, 0.2f, 0.95f);
                default: return new Color(0.8f, 0.8f, 0.8f, 0.95f);
            }
        }

        private bool Pressed(KeyCode k)
        {
            bool down = false;
            // The first exception turns the legacy path off for the rest of the session and is
            // logged once.
            if (_legacyOk)
            {
                try { down = Input.GetKeyDown(k); }
                catch (Exception)
                {
                    // game turned the old input system off: use the GUI event stream
                    _legacyOk = false;
                    LoggerInstance.Msg("Old Input API is off in this game; reading hotkeys from the GUI event stream instead.");
                }
            }
            // A press counts if the old Input API or, once it is off, the GUI event stream saw it;
            // the queued entry is consumed here.
            if (_pending.Remove(k)) down = true;
            return down;
        }

        private void CaptureKeys(Event ev)
        {
            if (ev.type == EventType.KeyDown)
            {
                // _held filters key repeat: a key is queued only on its first press until its
                // KeyUp arrives, and only while the old Input API is off and cannot report it too.
                if (!_legacyOk && ev.keyCode != KeyCode.None && _held.Add(ev.keyCode)) _pending.Add(ev.keyCode);
            }
            else if (ev.type == EventType.KeyUp)
            {
                _held.Remove(ev.keyCode);
            }
        }

        /// <summary>
        /// OnGUI runs once per GUI event. Key events only feed the press queue, mouse events go to
        /// the menu when it is open, and drawing happens only on Repaint. The finally block resets
        /// GUI.color so a failed draw cannot tint the game's own GUI.
        /// </summary>
        public override void OnGUI()
        {
            Event ev = Event.current;
            if (ev == null) return;
            if (ev.type == EventType.KeyDown || ev.type == EventType.KeyUp) { CaptureKeys(ev); return; }
            // Mouse events are handled and returned from here while the menu is open, so they do
            // not fall through to drawing.
            if (_menuOpen && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp))
            {
                try { MenuMouse(ev); }
                catch (Exception e) { if (_errLogged.Add("menu-click")) LoggerInstance.Warning("Menu click failed: " + e.Message); }
                return;
            }
            if (ev.type != EventType.Repaint) return;
            try { DrawAll(); }
            catch (Exception e) { if (_errLogged.Add("gui")) LoggerInstance.Error("Chaos GUI failed: " + e.Message); }
            finally { GUI.color = Color.white; }
        }

        /// <summary>
        /// Runs one GUI part and logs its failure once per part name, shortened to 500 characters.
        /// One broken part does not hide the others.
        /// </summary>
        private void Guard(string name, Action act)
        {
            try { act(); }
            catch (Exception e)
            {
                if (_errLogged.Add("gui-" + name))
                {
                    string s = e.ToString();
                    LoggerInstance.Error("Chaos GUI part '" + name + "' failed: " + (s.Length > 500 ? s.Substring(0, 500) : s));
                }
            }
        }

        /// <summary>
        /// Copies the skin's label style once, then sets the sizes on each call: 15, 32 and 21 px
        /// at scale 1.
        /// </summary>
        private void EnsureStyles()
        {
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label);
                _big = new GUIStyle(GUI.skin.label);
                _mid = new GUIStyle(GUI.skin.label);
            }
            _style.fontSize = Mathf.RoundToInt(15f * _hudScale);
            _big.fontSize = Mathf.RoundToInt(32f * _hudScale);
            _mid.fontSize = Mathf.RoundToInt(21f * _hudScale);
        }

        private void DrawAll()
        {
            Guard("styles", EnsureStyles);
            // If style creation failed, nothing is drawn this event.
            if (_style == null || _big == null || _mid == null) return;
            Guard("messages", DrawMessages);
            // Bars show only while chaos is live. Otherwise the off-hint shows until
            // _offHintUntil, and only when the HUD toggle is on.
            if (Live)
            {
                if (_hudOn) Guard("bars", DrawBars);
            }
            else if (_hudOn && Time.unscaledTime < _offHintUntil)
            {
                Guard("hint", DrawOffHint);
            }
            if (_menuOpen) Guard("menu", DrawMenu);
        }

        private void DrawOffHint()
        {
            // Anchored to the bottom-left corner, 30 × scale above the screen's lower edge.
            DrawText(14f, Screen.height - 30f * _hudScale, 520f, 26f * _hudScale, "Chaos mod is OFF. " + _kToggle + " = auto chaos, " + _kMenu + " = pick effects.", _style, new Color(1f, 1f, 1f, 0.8f));
        }

        /// <summary>
        /// Draws the status line at 22% of the screen height and the effect toast 52 × scale below
        /// it. Each fades out over its last 0.6 s or 0.8 s.
        /// </summary>
        private void DrawMessages()
        {
            float w = Screen.width;
            float h = Screen.height;
            float now = Time.unscaledTime;

            float sinceStatus = now - _statusAt;
            if (sinceStatus >= 0f && sinceStatus <= _statusLen)
            {
                float a = Mathf.Clamp01((_statusLen - sinceStatus) / 0.6f);
                // Estimates text width as 55% of the 32 px font per character plus 40. Example:
                // "ALL EFFECTS CLEARED" (19 characters) at scale 1 gives 374.4 px, capped at the
                // screen width minus 20.
                float width = Mathf.Min(w - 20f, _status.Length * 32f * _hudScale * 0.55f + 40f);
                DrawText((w - width) * 0.5f, h * 0.22f, width + 40f, 46f * _hudScale, _status, _big, new Color(_statusColor.r, _statusColor.g, _statusColor.b, a));
            }

            // Toasts are hidden when chaos is not live, but the status line still shows.
            if (!Live) return;

            float sinceToast = now - _toastAt;
            if (sinceToast >= 0f && sinceToast <= 3f)
            {
                float a = Mathf.Clamp01((3f - sinceToast) / 0.8f);
                float width = Mathf.Min(w - 20f, _toast.Length * 32f * _hudScale * 0.55f + 40f);
                DrawText((w - width) * 0.5f, h * 0.22f + 52f * _hudScale, width + 40f, 46f * _hudScale, _toast, _big, new Color(_toastColor.r, _toastColor.g, _toastColor.b, a));
            }
        }

        /// <summary>
        /// Stacks one countdown row (when auto chaos is on) and one row per active effect in the
        /// configured corner. Example: 1920×1080, bottom-right, auto on and two effects gives three
        /// 28 px rows starting at (1626, 982).
        /// </summary>
        private void DrawBars()
        {
            float w = Screen.width;
            float h = Screen.height;
            float now = Time.unscaledTime;
            bool paused = IsPaused();
            float s = _hudScale;
            float barW = 280f * s;
            float rowH = 24f * s;
            float gap = 4f * s;
            float pad = 14f * s;
            int rows = (_enabled ? 1 : 0) + _active.Count;
            if (rows == 0) return;
            float totalH = rows * (rowH + gap);
            bool right = _hudCorner.EndsWith("Right", StringComparison.OrdinalIgnoreCase);
            bool bottom = _hudCorner.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase);
            float x = right ? w - barW - pad : pad;
            float y = bottom ? h - totalH - pad : pad;

            if (_enabled)
            {
                float left = Mathf.Max(0f, _nextEffectAt - now);
                // The countdown bar fills toward 1 as the deadline nears, and stays empty while
                // paused.
                float fill = paused ? 0f : Mathf.Clamp01(1f - left / _span);
                DrawBar(x, y, barW, rowH, fill, new Color(1f, 0.55f, 0.1f, 0.8f));
                string title = paused ? "CHAOS ON - waiting for a match" : "NEXT CHAOS IN " + Mathf.CeilToInt(left) + "s";
                DrawText(x + 8f * s, y + 2f * s, barW, rowH, title, _style, Color.white);
                y += rowH + gap;
            }
            for (int i = 0; i < _active.Count; i++)
            {
                ActiveEffect a = _active[i];
                float left = Mathf.Max(0f, a.EndsAt - now);
                Color col = CatColor(a.Effect.Category);
                // Effect bars drain from full to empty over their own duration.
                DrawBar(x, y, barW, rowH, Mathf.Clamp01(left / Mathf.Max(0.1f, a.Duration)), new Color(col.r, col.g, col.b, 0.75f));
                DrawText(x + 8f * s, y + 2f * s, barW, rowH, a.Effect.Name + "   " + Mathf.CeilToInt(left) + "s", _style, Color.white);
                y += rowH + gap;
            }
        }

        /// <summary>
        /// Builds the white-texture style on first use. If that throws, it permanently switches to
        /// text bars.
        /// </summary>
        private bool EnsureBarStyle()
        {
            if (_textBars) return false;
            if (_barStyle != null) return true;
            try
            {
                _barStyle = new GUIStyle();
                _barStyle.normal.background = Texture2D.whiteTexture;
                return true;
            }
            catch (Exception e)
            {
                _textBars = true;
                LoggerInstance.Warning("Filled bars are not available in this game, using text bars: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Draws a solid rectangle by tinting a white-background label with GUI.color, then resets
        /// the colour. It draws nothing once text bars are in use.
        /// </summary>
        private void DrawBox(float x, float y, float w, float h, Color col)
        {
            if (!EnsureBarStyle()) return;
            GUI.color = col;
            GUI.Label(new Rect(x, y, w, h), "", _barStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a dark frame with a filled inner bar at least 1 px wide. Without filled boxes it
        /// draws a 10-block text gauge instead; example: fraction 0.46 rounds to 5 blocks, giving
        /// "[|||||.....]".
        /// </summary>
        private void DrawBar(float x, float y, float w, float h, float fraction, Color fill)
        {
            fraction = Mathf.Clamp01(fraction);
            if (EnsureBarStyle())
            {
                try
                {
                    DrawBox(x, y, w, h, new Color(0f, 0f, 0f, 0.65f));
                    DrawBox(x + 2f, y + 2f, Mathf.Max(1f, (w - 4f) * fraction), h - 4f, fill);
                    return;
                }
                catch (Exception e)
                {
                    _textBars = true;
                    LoggerInstance.Warning("Filled bars failed, using text bars: " + e.Message);
                }
            }
            int blocks = 10;
            int filled = Mathf.RoundToInt(blocks * fraction);
            string text = "[" + new string('|', filled) + new string('.', blocks - filled) + "]";
            DrawText(x + w * 0.66f, y + 2f, w * 0.34f, h, text, _style, fill);
        }

        /// <summary>
        /// Draws a black copy offset by 1 px under the text, with matching alpha, so text stays
        /// readable on light backgrounds and fades with it.
        /// </summary>
        private static void DrawText(float x, float y, float w, float h, string text, GUIStyle style, Color col)
        {
            GUI.color = new Color(0f, 0f, 0f, col.a);
            GUI.Label(new Rect(x + 1f, y + 1f, w, h), text, style);
            GUI.color = col;
            GUI.Label(new Rect(x, y, w, h), text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Optional parameters keep the catalogue entries short. Note the argument order: tick,
        /// then stop, group, duration factor and late.
        /// </summary>
        private void Add(string cat, string name, Need needs, Action start, Action tick = null, Action stop = null, string group = null, float durMul = 1f, Action late = null)
        {
            _all.Add(new ChaosEffect { Category = cat, Name = name, Needs = needs, OnStart = start, OnTick = tick, OnLate = late, OnStop = stop, Group = group, DurMul = durMul });
        }

        /// <summary>
        /// Builds the effect catalogue once. The callbacks are closures over this instance sharing
        /// its saved-state fields, which is why effects touching the same field share a Group.
        /// </summary>
        private void BuildEffects()
        {
            // ---- Gravity ----
            Add("Gravity", "Moon Gravity", Need.None,
                () => SetGravity(GBase() * 0.2f), null, RestoreGravity, "gravity");
            // Every gravity effect is in the "gravity" group and scales GBase. Example: with
            // default gravity (0, -9.81, 0), Heavy Gravity sets (0, -29.43, 0), even right after
            // another gravity effect.
            Add("Gravity", "Heavy Gravity", Need.None,
                () => SetGravity(GBase() * 3f), null, RestoreGravity, "gravity");
            Add("Gravity", "Reverse Gravity", Need.None,
                () => SetGravity(-GBase() * 0.5f), null, RestoreGravity, "gravity");
            // Moves the base's vertical component into x. With default gravity this pulls toward
            // negative x at full strength.
            Add("Gravity", "Sideways Gravity", Need.None,
                () => SetGravity(new Vector3(GBase().y, 0f, 0f)), null, RestoreGravity, "gravity");
            Add("Gravity", "Zero Gravity", Need.None,
                () => SetGravity(Vector3.zero), null, RestoreGravity, "gravity");
            Add("Gravity", "Gravity Roulette", Need.None,
                () => { _rollG = Vector3.zero; },
                delegate
                {
                    // Chooses a new target on the first tick (target still zero) and then every
                    // 150 frames.
                    if (_rollG == Vector3.zero || Time.frameCount % 150 == 0)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        // Forces the target to point downward: y becomes -(|y| + 0.6) before
                        // normalising. A horizontal draw ends up about 31° below horizontal.
                        d.y = -(Mathf.Abs(d.y) + 0.6f);
                        _rollG = d.normalized * GBase().magnitude;
                    }
                    // Moves 4% of the way toward the target each frame, so gravity swings smoothly
                    // instead of snapping.
                    SetGravity(Vector3.Lerp(Physics.gravity, _rollG, 0.04f));
                }, RestoreGravity, "gravity");
            // Gravity swings between 0.9 × base and -0.9 × base with a period of about 5.2 s, so
            // bodies are pulled upward for half of each cycle.
            Add("Gravity", "Gravity Waves", Need.None,
                null, delegate { SetGravity(GBase() * Mathf.Sin(Time.unscaledTime * 1.2f) * 0.9f); }, RestoreGravity, "gravity");

            // ---- Time ----
            AddTime("Slow Motion", delegate { return 0.4f; }, 1f);
            // Time effects set their scale on start, on each tick and late in each frame. Bullet
            // Time's 0.15 runs for half the base duration.
            AddTime("Bullet Time", delegate { return 0.15f; }, 0.5f);
            AddTime("Fast Forward", delegate { return 1.8f; }, 1f);
            AddTime("Turbo Time", delegate { return 2.5f; }, 0.6f);
            // Oscillates between 0.4 and 1.6 with a period of about 3.1 s.
            AddTime("Time Wobble", delegate { return 1f + Mathf.Sin(Time.unscaledTime * 2f) * 0.6f; }, 1f);
            // Switches between normal speed and 0.2 every 20 frames.
            AddTime("Stutter Time", delegate { return (Time.frameCount / 20) % 2 == 0 ? 1f : 0.2f; }, 0.7f);

            // ---- Physics ----
            Add("Physics", "Launch Everyone", Need.Bodies,
                delegate { ForEachBody(delegate (Rigidbody rb) { rb.AddForce(Vector3.up * 12f, ForceMode.VelocityChange); }); },
                null, null, null, 0.15f);
            // VelocityChange ignores mass, so every dynamic body gains the same upward speed, here
            // 22 m/s. These one-shot impulses use DurMul 0.15, so their bar leaves after 6.75 s at
            // the default duration.
            Add("Physics", "Super Jump", Need.Bodies,
                delegate { ForEachBody(delegate (Rigidbody rb) { rb.AddForce(Vector3.up * 22f, ForceMode.VelocityChange); }); },
                null, null, null, 0.15f);
            Add("Physics", "Yeet Sideways", Need.Bodies,
                delegate
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    // Replacing y with 0.3 before normalising makes the push mostly horizontal
                    // with a slight lift.
                    d.y = 0.3f;
                    Vector3 push = d.normalized * 14f;
                    ForEachBody(delegate (Rigidbody rb) { rb.AddForce(push, ForceMode.VelocityChange); });
                }, null, null, null, 0.15f);
            // Gives each body a random spin axis at 20 rad/s, below the 40 rad/s cap in
            // PhysicsGuard.
            Add("Physics", "Spin Cycle", Need.Bodies,
                delegate { ForEachBody(delegate (Rigidbody rb) { rb.angularVelocity = UnityEngine.Random.onUnitSphere * 20f; }); },
                null, null, null, 0.15f);
            Add("Physics", "Pinball", Need.Bodies,
                delegate
                {
                    ForEachBody(delegate (Rigidbody rb)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        // Keeps the vertical part non-negative and halves it, so bounces go
                        // sideways or up, never into the floor.
                        d.y = Mathf.Abs(d.y) * 0.5f;
                        rb.AddForce(d * 11f, ForceMode.VelocityChange);
                    });
                }, null, null, null, 0.15f);
            Add("Physics", "Shockwave", Need.Bodies,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    ForEachBody(delegate (Rigidbody rb)
                    {
                        // Pushes along the horizontal direction from the centre, tilted up by 0.6,
                        // at 18 m/s.
                        Vector3 d = rb.position - center;
                        d.y = 0f;
                        // Bodies almost exactly at the centre get a random direction, because
                        // normalising a near-zero vector would give nothing to push along.
                        if (d.sqrMagnitude < 0.01f) d = UnityEngine.Random.onUnitSphere;
                        rb.AddForce((d.normalized + Vector3.up * 0.6f).normalized * 18f, ForceMode.VelocityChange);
                    });
                }, null, null, null, 0.15f);
            Add("Physics", "Implosion", Need.Bodies,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    ForEachBody(delegate (Rigidbody rb)
                    {
                        Vector3 d = center - rb.position;
                        d.y = 0f;
                        // Bodies at the centre are skipped, since they have no direction to be
                        // pulled in.
                        if (d.sqrMagnitude < 0.01f) return;
                        rb.AddForce(d.normalized * 12f + Vector3.up * 3f, ForceMode.VelocityChange);
                    });
                }, null, null, null, 0.15f);
            // Constant Wind, Magnet, Repulsor and Tornado share the "wind" group, so only one
            // continuous force field acts at a time.
            Add("Physics", "Constant Wind", Need.Bodies,
                null,
                delegate
                {
                    // The direction turns with scaled Time.time (period about 12.6 s of game
                    // time), so time effects also change how fast the wind turns.
                    Vector3 wind = new Vector3(Mathf.Sin(Time.time * 0.5f), 0f, Mathf.Cos(Time.time * 0.5f)) * 25f;
                    ForEachBody(delegate (Rigidbody rb) { rb.AddForce(wind, ForceMode.Acceleration); });
                }, null, "wind");
            Add("Physics", "Magnet", Need.Bodies,
                null,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    // Pulls every dynamic body toward the centre at 20 m/s² regardless of
                    // distance.
                    ForEachBody(delegate (Rigidbody rb) { rb.AddForce((center - rb.position).normalized * 20f, ForceMode.Acceleration); });
                }, null, "wind");
            Add("Physics", "Repulsor", Need.Bodies,
                null,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    ForEachBody(delegate (Rigidbody rb) { rb.AddForce((rb.position - center).normalized * 20f, ForceMode.Acceleration); });
                }, null, "wind");
            Add("Physics", "Tornado", Need.Bodies,
                null,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    ForEachBody(delegate (Rigidbody rb)
                    {
                        Vector3 d = rb.position - center;
                        d.y = 0f;
                        if (d.sqrMagnitude < 0.01f) return;
                        // Cross(up, d) is the horizontal tangent around the centre. Each body gets
                        // 30 m/s² around, 10 inward and 8 upward.
                        Vector3 spin = Vector3.Cross(Vector3.up, d).normalized;
                        rb.AddForce(spin * 30f + (-d).normalized * 10f + Vector3.up * 8f, ForceMode.Acceleration);
                    });
                }, null, "wind");
            Add("Physics", "Jittery Everything", Need.Bodies,
                null,
                delegate { ForEachBody(delegate (Rigidbody rb) { rb.AddForce(UnityEngine.Random.insideUnitSphere * 15f, ForceMode.Acceleration); }); },
                null, null, 1f);
            Add("Physics", "Earthquake", Need.Bodies,
                null,
                delegate { ForEachBody(delegate (Rigidbody rb) { Vector2 d = UnityEngine.Random.insideUnitCircle; rb.AddForce(new Vector3(d.x, 0.2f, d.y) * 35f, ForceMode.Acceleration); }); },
                null, "quake");

            // ---- Beasts ----
            Add("Beasts", "Feather Beasts", Need.Bodies,
                delegate { BodyPropsStart(0.25f, -1f, -1f); }, null, BodyPropsStop, "bodyprops");
            // Changes the mass of beast bodies only, × 0.25 for Feather and × 5 for Lead; -1
            // leaves drag and angular drag as they were.
            Add("Beasts", "Lead Beasts", Need.Bodies,
                delegate { BodyPropsStart(5f, -1f, -1f); }, null, BodyPropsStop, "bodyprops");

            // ---- World ----
            Add("World", "Bouncy World", Need.Colliders,
                delegate { SwapColliderMaterial(1f, 0.6f, PhysicMaterialCombine.Maximum, PhysicMaterialCombine.Average); }, null, RestoreColliderMaterial, "physmat");
            // With bounce combine Maximum, a contact uses the larger bounciness, so Bouncy World's
            // value of 1 gives full bounces. Slippery World's Minimum friction combine caps
            // contact friction at 0.02.
            Add("World", "Slippery World", Need.Colliders,
                delegate { SwapColliderMaterial(0f, 0.02f, PhysicMaterialCombine.Average, PhysicMaterialCombine.Minimum); }, null, RestoreColliderMaterial, "physmat");
            // Friction 4 with Maximum combine makes every contact at least that grippy. StickyTick
            // also damps beast movement.
            Add("World", "Sticky World", Need.Bodies | Need.Colliders,
                delegate { SwapColliderMaterial(0f, 4f, PhysicMaterialCombine.Minimum, PhysicMaterialCombine.Maximum); },
                StickyTick, RestoreColliderMaterial, "physmat");

            // ---- Camera ----
            Add("Camera", "Wide Angle", Need.None,
                delegate { FovBegin(); FovSet(110f); }, null, FovEnd, "fov", 1f, delegate { FovSet(110f); });
            // FOV effects share "fov". FovBegin saves the camera's FOV once, and the late callback
            // sets the value again each LateUpdate.
            Add("Camera", "Zoom Zoom", Need.None,
                delegate { FovBegin(); FovSet(25f); }, null, FovEnd, "fov", 1f, delegate { FovSet(25f); });
            Add("Camera", "Fisheye", Need.None,
                delegate { FovBegin(); FovSet(140f); }, null, FovEnd, "fov", 1f, delegate { FovSet(140f); });
            // Oscillates by ±22° around the saved FOV; at 60° it runs between 38° and 82°.
            Add("Camera", "FOV Breathing", Need.None,
                FovBegin, null, FovEnd, "fov", 1f,
                delegate { FovSet(_fovBase + 22f * Mathf.Sin(Time.unscaledTime * 1.6f)); });
            // Roll effects share "roll". Each stop sets roll to 0, which lets CamApply reset the
            // cameras when no FOV change is wanted.
            Add("Camera", "Drunk Camera", Need.None,
                null, null, delegate { SetRoll(0f); }, "roll", 1f, delegate { SetRoll(Mathf.Sin(Time.unscaledTime * 1.3f) * 14f); });
            Add("Camera", "Dutch Angle", Need.None,
                null, null, delegate { SetRoll(0f); }, "roll", 1f, delegate { SetRoll(25f); });
            // Perlin noise minus 0.5, times 10, gives a roll jitter of roughly ±5°.
            Add("Camera", "Camera Shake", Need.None,
                null, null, delegate { SetRoll(0f); }, "roll", 0.5f,
                delegate { SetRoll((Mathf.PerlinNoise(Time.unscaledTime * 18f, 0.5f) - 0.5f) * 10f); });
            // Turns 40° per second, a full turn every 9 s.
            Add("Camera", "Barrel Roll", Need.None,
                null, null, delegate { SetRoll(0f); }, "roll", 0.5f,
                delegate { SetRoll((Time.unscaledTime * 40f) % 360f); });

            // ---- Visual ----
            Add("Visual", "Disco Lights", Need.Lights,
                delegate { LightsStart(null, 1f); },
                delegate { LightsHue(Mathf.Repeat(Time.unscaledTime * 0.5f, 1f)); },
                LightsRestore, "lights");
            // Light effects rescale every scanned light's intensity and may recolour it. Blackout
            // keeps 10% of the intensity, and LightsRestore puts the originals back. Disco Lights
            // additionally cycles the hue each tick.
            Add("Visual", "Blackout", Need.Lights,
                delegate { LightsStart(null, 0.1f); }, null, LightsRestore, "lights", 0.6f);
            Add("Visual", "Blinding Light", Need.Lights,
                delegate { LightsStart(Color.white, 3f); }, null, LightsRestore, "lights", 0.6f);
            Add("Visual", "Sunset", Need.Lights,
                delegate { LightsStart(new Color(1f, 0.55f, 0.25f), 1f); }, null, LightsRestore, "lights");
            Add("Visual", "Toxic Glow", Need.Lights,
                delegate { LightsStart(new Color(0.4f, 1f, 0.3f), 1.2f); }, null, LightsRestore, "lights");

            // ---- Audio ----
            Add("Audio", "Chipmunk Voices", Need.Sources,
                PitchStart, delegate { PitchTick(1.6f); }, PitchStop, "audio");
            // Pitch effects record each source's pitch on start and set it every 6th frame, 1.6
            // for Chipmunk and 0.6 for Deep Voices.
            Add("Audio", "Deep Voices", Need.Sources,
                PitchStart, delegate { PitchTick(0.6f); }, PitchStop, "audio");
            // Needs no scan because it mutes the global AudioListener; it lasts 40% of the base
            // duration.
            Add("Audio", "Silence", Need.None,
                SilenceStart, null, SilenceStop, "audio", 0.4f);

            // ---- Props ----
            Add("Props", "Prop Rain", Need.Bodies,
                null,
                delegate
                {
                    // One cube every 20th frame, three per second at 60 fps. Each lives 20 s, and
                    // TrackSpawned caps the total.
                    if (Time.frameCount % 20 != 0) return;
                    SpawnProp(PrimitiveType.Cube, ScatterPos(CenterOfBodies(), 12f, 6f), Vector3.one * UnityEngine.Random.Range(0.4f, 1.2f), RandomColor(), 1f, 20f);
                }, null, null, 1f);
            Add("Props", "Capsule Storm", Need.Bodies,
                null,
                delegate
                {
                    if (Time.frameCount % 12 != 0) return;
                    // Capsules every 12th frame, mass 8, dropped 14 m above ground found within 8
                    // m of the centre.
                    SpawnProp(PrimitiveType.Capsule, ScatterPos(CenterOfBodies(), 14f, 8f), Vector3.one * UnityEngine.Random.Range(0.6f, 1.1f), RandomColor(), 8f, 20f);
                }, null, null, 1f);
            Add("Props", "Ball Pit", Need.Bodies,
                delegate
                {
                    Vector3 center = CenterOfBodies();
                    // Drops 25 spheres at once when the effect starts.
                    for (int i = 0; i < 25; i++)
                        SpawnProp(PrimitiveType.Sphere, ScatterPos(center, 12f, 6f), Vector3.one * UnityEngine.Random.Range(0.4f, 1.2f), RandomColor(), 1f, 25f);
                }, null, null, null, 0.25f);
            // One heavy 80 kg block released 15 m above the centre, removed after 30 s.
            Add("Props", "Anvil Drop", Need.Bodies,
                delegate { SpawnProp(PrimitiveType.Cube, CenterOfBodies() + Vector3.up * 15f, new Vector3(1.5f, 0.8f, 1f), new Color(0.2f, 0.2f, 0.22f), 80f, 30f); },
                null, null, null, 0.25f);
            Add("Props", "Meteor Shower", Need.Bodies,
                null,
                delegate
                {
                    if (Time.frameCount % 25 != 0) return;
                    // Spawns 28 m up and then sets a steep downward velocity, so it arrives faster
                    // than a free fall.
                    GameObject m = SpawnProp(PrimitiveType.Sphere, ScatterPos(CenterOfBodies(), 28f, 8f), Vector3.one * 1.2f, new Color(1f, 0.45f, 0.1f), 30f, 15f);
                    Rigidbody rb = m.GetComponent<Rigidbody>();
                    if (rb != null) rb.velocity = new Vector3(UnityEngine.Random.Range(-4f, 4f), -22f, UnityEngine.Random.Range(-4f, 4f));
                }, null, null, 1f);
            Add("Props", "Giant Beach Ball", Need.Bodies,
                delegate
                {
                    GameObject b = SpawnProp(PrimitiveType.Sphere, CenterOfBodies() + Vector3.up * 10f, Vector3.one * 3.5f, RandomColor(), 6f, 45f);
                    Collider c = b.GetComponent<Collider>();
                    // A shared bouncy material overrides the primitive's default collider
                    // material.
                    if (c != null) c.sharedMaterial = BallMaterial();
                }, null, null, null, 0.3f);
            Add("Props", "Pillar Fall", Need.Bodies,
                delegate
                {
                    // Eight tall 40 kg capsules, each scattered separately.
                    Vector3 center = CenterOfBodies();
                    for (int i = 0; i < 8; i++)
                        SpawnProp(PrimitiveType.Capsule, ScatterPos(center, 14f, 7f), new Vector3(0.7f, 3f, 0.7f), RandomColor(), 40f, 25f);
                }, null, null, null, 0.25f);
            Add("Props", "Incoming Object", Need.Bodies | Need.Beasts,
                delegate
                {
                    // Chooses one of three projectile kinds with equal odds.
                    int kind = _rng.Next(3);
                    if (kind == 0) ShootAtBeast(PrimitiveType.Sphere, 1.6f, 60f, 28f, new Color(0.25f, 0.25f, 0.28f));
                    else if (kind == 1) ShootAtBeast(PrimitiveType.Cube, 1.4f, 50f, 26f, RandomColor());
                    else ShootAtBeast(PrimitiveType.Capsule, 1.2f, 45f, 26f, RandomColor());
                }, null, null, null, 0.2f);
            Add("Props", "Object Barrage", Need.Bodies | Need.Beasts,
                null,
                delegate
                {
                    if (Time.frameCount % 100 != 0) return; // one object every 100 frames
                    ShootAtBeast(PrimitiveType.Sphere, 1.1f, 30f, 24f, RandomColor());
                }, null, null, 0.35f);

            // Fire needs the tint scan as well as bodies and beasts, because FireTick recolours
            // the beasts' renderers.
            Add("Beasts", "On Fire", Need.Bodies | Need.Tints | Need.Beasts,
                FireStart, FireTick, FireStop, "fire", 0.5f);
            // Bot Attack and Bot Swarm share "bots", so starting one removes the other's bots.
            // Attack makes 3 large 70 kg bots; Swarm makes 8 small 25 kg ones.
            Add("Props", "Bot Attack", Need.Bodies | Need.Beasts,
                delegate { BotsStart(3, 1.3f, 70f); }, BotsTick, BotsStop, "bots", 0.5f);
            Add("Props", "Bot Swarm", Need.Bodies | Need.Beasts,
                delegate { BotsStart(8, 0.8f, 25f); }, BotsTick, BotsStop, "bots", 0.4f);
        }

        // ---------------- helpers ----------------

        private Vector3 GBase()
        {
            // Returns the saved original while gravity is changed, and the live value otherwise.
            return _gravTouched ? _gravBase : Physics.gravity;
        }

        /// <summary>
        /// Saves the original only on the first change, and counts the change in _hit.
        /// </summary>
        private void SetGravity(Vector3 g)
        {
            if (!_gravTouched) { _gravBase = Physics.gravity; _gravTouched = true; }
            Physics.gravity = g;
            _hit++;
        }

        /// <summary>
        /// Does nothing when gravity was not changed, so repeated stops are harmless.
        /// </summary>
        private void RestoreGravity()
        {
            if (!_gravTouched) return;
            Physics.gravity = _gravBase;
            _gravTouched = false;
        }

        /// <summary>
        /// Registers a time effect that sets the scale from the function on start, on each tick and
        /// late in each frame, so changing scales such as Time Wobble follow the clock.
        /// </summary>
        private void AddTime(string name, Func<float> scale, float durMul)
        {
            Add("Time", name, Need.None,
                delegate { SetTime(scale()); },
                delegate { SetTime(scale()); },
                RestoreTime, "time", durMul,
                delegate { SetTime(scale()); });
        }

        /// <summary>
        /// Reasserts the wanted scale when something has changed it. A scale near zero is taken as
        /// the game's pause and left in place.
        /// </summary>
        private void TimeHold()
        {
            if (!_timeTouched) return;
            if (Time.timeScale <= 0.0001f) return;
            if (Mathf.Abs(Time.timeScale - _timeWant) > 0.001f) Time.timeScale = _timeWant;
        }

        private void SetTime(float t)
        {
            if (Time.timeScale <= 0.0001f && !_timeTouched) return; // game paused: leave it alone
            // The base is captured once, before the first change, so RestoreTime returns to the
            // game's own scale.
            if (!_timeTouched) { _timeBase = Time.timeScale; _timeTouched = true; }
            // Once already changed, a pause that starts later is respected and _timeWant stays as
            // it was.
            if (Time.timeScale <= 0.0001f) return;
            _timeWant = t;
            Time.timeScale = t;
            _hit++;
        }

        /// <summary>
        /// Restores the base captured at the first change and ends TimeHold's reassertion.
        /// </summary>
        private void RestoreTime()
        {
            if (!_timeTouched) return;
            Time.timeScale = _timeBase;
            _timeTouched = false;
        }

        /// <summary>
        /// Undoes any previous change first, so the recorded originals are the real values and not
        /// a prior effect's. It refreshes bodies, then records and changes each live beast body.
        /// </summary>
        private void BodyPropsStart(float massMul, float drag, float angDrag)
        {
            BodyPropsStop();
            Bodies();
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb == null) continue;
                _hit++;
                _pBodies.Add(rb);
                _pMass.Add(rb.mass);
                _pDrag.Add(rb.drag);
                _pAngDrag.Add(rb.angularDrag);
                rb.mass *= massMul;
                if (drag >= 0f) rb.drag = drag;
                if (angDrag >= 0f) rb.angularDrag = angDrag;
            }
        }

        /// <summary>
        /// Sets fixed drag values on the recorded bodies, one _hit per body.
        /// </summary>
        private void BodyDragHold(float drag, float angDrag)
        {
            for (int i = 0; i < _pBodies.Count; i++)
            {
                Rigidbody rb = _pBodies[i];
                if (rb == null) continue;
                rb.drag = drag;
                rb.angularDrag = angDrag;
                _hit++;
            }
        }

        /// <summary>
        /// Every other frame, keeps 94% of each beast body's horizontal speed. Example: 10 m/s
        /// drops to about 5.4 m/s after 20 frames.
        /// </summary>
        private void StickyTick()
        {
            if (Time.frameCount % 2 != 0) return;
            Bodies();
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb == null || rb.isKinematic) continue;
                Vector3 v = rb.velocity;
                v.x *= 0.94f;
                v.z *= 0.94f;
                rb.velocity = v;
                _hit++;
            }
        }

        /// <summary>
        /// Restores by index, so the four lists must stay the same length. They are filled and
        /// cleared together.
        /// </summary>
        private void BodyPropsStop()
        {
            for (int i = 0; i < _pBodies.Count; i++)
            {
                Rigidbody rb = _pBodies[i];
                if (rb == null) continue;
                rb.mass = _pMass[i];
                rb.drag = _pDrag[i];
                rb.angularDrag = _pAngDrag[i];
            }
            _pBodies.Clear();
            _pMass.Clear();
            _pDrag.Clear();
            _pAngDrag.Clear();
        }

        /// <summary>
        /// Records each beast root and its current scale so SizeApply can scale from the originals.
        /// </summary>
        private void SizeStart()
        {
            SizeStop();
            Bodies();
            for (int i = 0; i < _beastRoots.Count; i++)
            {
                if (_beastRoots[i] == null) continue;
                _hit++;
                _roots.Add(_beastRoots[i]);
                _rootScale.Add(_beastRoots[i].localScale);
            }
        }

        /// <summary>
        /// Multiplies the recorded scale, not the current one, so repeated calls do not compound; a
        /// factor of 1 restores the original.
        /// </summary>
        private void SizeApply(float factor)
        {
            for (int i = 0; i < _roots.Count; i++)
            {
                if (_roots[i] != null) _roots[i].localScale = _rootScale[i] * factor;
            }
        }

        private void SizeStop()
        {
            SizeApply(1f);
            _roots.Clear();
            _rootScale.Clear();
        }

        /// <summary>
        /// Restores any previous swap first, so the recorded materials are the real originals. It
        /// then gives every scanned collider, props and beasts included, one new shared material.
        /// </summary>
        private void SwapColliderMaterial(float bounce, float friction, PhysicMaterialCombine bounceCombine, PhysicMaterialCombine frictionCombine)
        {
            RestoreColliderMaterial();
            _chaosMat = new PhysicMaterial();
            _chaosMat.bounciness = bounce;
            _chaosMat.dynamicFriction = friction;
            _chaosMat.staticFriction = friction;
            _chaosMat.bounceCombine = bounceCombine;
            _chaosMat.frictionCombine = frictionCombine;
            Collider[] cols = Colliders();
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                _hit++;
                _swaps.Add(new ColliderSwap { C = c, Orig = c.sharedMaterial });
                c.sharedMaterial = _chaosMat;
            }
        }

        /// <summary>
        /// Puts each surviving collider's original material back, then destroys the temporary
        /// material.
        /// </summary>
        private void RestoreColliderMaterial()
        {
            for (int i = 0; i < _swaps.Count; i++)
            {
                ColliderSwap s = _swaps[i];
                if (s.C != null) s.C.sharedMaterial = s.Orig;
            }
            _swaps.Clear();
            if (_chaosMat != null) { UnityEngine.Object.Destroy(_chaosMat); _chaosMat = null; }
        }

        /// <summary>
        /// Created on first use and kept for later beach balls.
        /// </summary>
        private PhysicMaterial BallMaterial()
        {
            if (_ballMat == null)
            {
                _ballMat = new PhysicMaterial();
                _ballMat.bounciness = 0.9f;
                _ballMat.dynamicFriction = 0.3f;
                _ballMat.staticFriction = 0.3f;
                _ballMat.bounceCombine = PhysicMaterialCombine.Maximum;
            }
            return _ballMat;
        }

        /// <summary>
        /// Keeps the cached camera while it is active, then tries Camera.main, then the
        /// highest-depth active camera that renders to the screen. With equal depths the later one
        /// in the list wins.
        /// </summary>
        private Camera Cam()
        {
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            _cam = Camera.main;
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            _cam = null;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera> cams = Camera.allCameras;
            float best = -9999f;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null || !c.isActiveAndEnabled || c.targetTexture != null || c.depth < best) continue;
                best = c.depth;
                _cam = c;
            }
            return _cam;
        }

        /// <summary>
        /// Saves the camera's FOV once per hold. When no FOV is wanted yet, it starts from that
        /// base so CamApply keeps the current view until FovSet runs.
        /// </summary>
        private void FovBegin()
        {
            Camera c = Cam();
            if (c != null) _hit++;
            if (c != null && !_fovHeld) { _fovBase = c.fieldOfView; _fovHeld = true; }
            if (_wantFov <= 0f) _wantFov = _fovBase;
        }

        private void FovSet(float v)
        {
            _wantFov = v;
            CamApply();
        }

        /// <summary>
        /// Ends the hold and clears the wanted FOV. CamApply then resets the cameras unless a roll
        /// is still wanted.
        /// </summary>
        private void FovEnd()
        {
            _fovHeld = false;
            _wantFov = 0f;
            CamApply();
        }

        private void SetRoll(float degrees)
        {
            _wantRoll = degrees;
            CamApply();
        }

        /// <summary>
        /// Held cameras keep this true, so CamApply still runs the reset after the wanted values
        /// drop to zero.
        /// </summary>
        private bool CamWanted { get { return _wantFov > 0f || Mathf.Abs(_wantRoll) > 0.01f || _camHeld.Count > 0; } }

        /// <summary>
        /// With no FOV or roll wanted, it resets each held camera to Unity's automatic projection.
        /// Otherwise it builds a perspective matrix for each active on-screen perspective camera
        /// and adds the roll. Setting projectionMatrix stops Unity from deriving it from
        /// fieldOfView until ResetProjectionMatrix is called.
        /// </summary>
        private void CamApply()
        {
            if (_wantFov <= 0f && Mathf.Abs(_wantRoll) <= 0.01f)
            {
                for (int i = 0; i < _camHeld.Count; i++)
                {
                    if (_camHeld[i] != null) _camHeld[i].ResetProjectionMatrix();
                }
                _camHeld.Clear();
                return;
            }
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera> cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null || !c.isActiveAndEnabled || c.targetTexture != null || c.orthographic) continue;
                float fov = _wantFov > 0f ? _wantFov : c.fieldOfView;
                // Aspect comes from the pixel size when available, so the matrix matches the
                // camera's viewport.
                float aspect = c.pixelHeight > 0 ? (float)c.pixelWidth / c.pixelHeight : c.aspect;
                Matrix4x4 m = Matrix4x4.Perspective(fov, aspect, c.nearClipPlane, c.farClipPlane);
                // Multiplying projection by a rotation about the view's Z axis rolls the image
                // without moving the camera transform.
                if (Mathf.Abs(_wantRoll) > 0.01f) m = m * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, _wantRoll));
                c.projectionMatrix = m;
                if (!_camHeld.Contains(c)) _camHeld.Add(c);
                _hit++;
            }
            if (!_camLogged)
            {
                _camLogged = true;
                string names = "";
                for (int i = 0; i < _camHeld.Count; i++)
                    if (_camHeld[i] != null) names += _camHeld[i].name + " ";
                LoggerInstance.Msg("Camera effect on " + _camHeld.Count + " camera(s): " + names);
            }
        }

        /// <summary>
        /// Restores any earlier light change first. A null tint keeps each light's colour and only
        /// scales its intensity.
        /// </summary>
        private void LightsStart(Color? tint, float intensityMul)
        {
            LightsRestore();
            Light[] lights = Lights();
            foreach (Light l in lights)
            {
                if (l == null) continue;
                _hit++;
                _lsRef.Add(l);
                _lsColor.Add(l.color);
                _lsIntensity.Add(l.intensity);
                if (tint.HasValue) l.color = tint.Value;
                l.intensity = l.intensity * intensityMul;
            }
        }

        /// <summary>
        /// Disco Lights passes a hue that wraps every 2 s. Saturation 0.8 and full value keep the
        /// colours bright.
        /// </summary>
        private void LightsHue(float hue)
        {
            Color c = Color.HSVToRGB(hue, 0.8f, 1f);
            for (int i = 0; i < _lsRef.Count; i++)
                if (_lsRef[i] != null) _lsRef[i].color = c;
        }

        /// <summary>
        /// Restores by index from the parallel lists, then empties all three.
        /// </summary>
        private void LightsRestore()
        {
            for (int i = 0; i < _lsRef.Count; i++)
            {
                Light l = _lsRef[i];
                if (l == null) continue;
                l.color = _lsColor[i];
                l.intensity = _lsIntensity[i];
            }
            _lsRef.Clear();
            _lsColor.Clear();
            _lsIntensity.Clear();
        }

        /// <summary>
        /// Stops any held fog first, saves the scene's fog settings, then enables exponential fog
        /// with the given colour and density.
        /// </summary>
        private void FogStart(float density, Color color)
        {
            FogStop();
            _fogWasOn = RenderSettings.fog;
            _fogWasColor = RenderSettings.fogColor;
            _fogWasDensity = RenderSettings.fogDensity;
            _fogWasMode = RenderSettings.fogMode;
            _fogHeld = true;
            _hit++;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = color;
            RenderSettings.fogDensity = density;
        }

        /// <summary>
        /// Restores only what FogStart saved. Without a hold it does nothing.
        /// </summary>
        private void FogStop()
        {
            if (!_fogHeld) return;
            RenderSettings.fog = _fogWasOn;
            RenderSettings.fogColor = _fogWasColor;
            RenderSettings.fogDensity = _fogWasDensity;
            RenderSettings.fogMode = _fogWasMode;
            _fogHeld = false;
        }

        /// <summary>
        /// Collects renderers under the target roots whose shared material has _Color or
        /// _BaseColor, and remembers which one so tinting writes the right property.
        /// </summary>
        private void ScanTints()
        {
            _tints.Clear();
            List<Transform> roots = TargetRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                Transform r = roots[i];
                if (r == null) continue;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> rs = r.GetComponentsInChildren<Renderer>();
                for (int j = 0; j < rs.Length; j++)
                {
                    Renderer rr = rs[j];
                    if (rr == null) continue;
                    Material m = rr.sharedMaterial;
                    if (m == null) continue;
                    string prop = m.HasProperty("_Color") ? "_Color" : (m.HasProperty("_BaseColor") ? "_BaseColor" : null);
                    if (prop == null) continue;
                    _tints.Add(new Tint { R = rr, Prop = prop });
                }
            }
        }

        /// <summary>
        /// Sets a colour override per renderer through a property block, which leaves the shared
        /// material unchanged. colorFor receives the index in _tints, and _hit rises once per call
        /// rather than per renderer.
        /// </summary>
        private void TintApply(Func<int, Color> colorFor)
        {
            if (Stale(_cTints, 10f)) RunScan(_cTints);
            if (_block == null) _block = new MaterialPropertyBlock();
            for (int i = 0; i < _tints.Count; i++)
            {
                Tint t = _tints[i];
                if (t.R == null) continue;
                _block.Clear();
                _block.SetColor(t.Prop, colorFor(i));
                t.R.SetPropertyBlock(_block);
            }
            if (_tints.Count > 0) _hit++;
        }

        /// <summary>
        /// A null block removes the override, bringing back each renderer's material colour.
        /// </summary>
        private void TintClear()
        {
            for (int i = 0; i < _tints.Count; i++)
            {
                Tint t = _tints[i];
                if (t.R != null) t.R.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Restores earlier pitches first, then records every scanned source and its pitch. Ticks
        /// change only the recorded sources.
        /// </summary>
        private void PitchStart()
        {
            PitchStop();
            AudioSource[] srcs = Sources();
            for (int i = 0; i < srcs.Length; i++)
            {
                if (srcs[i] == null) continue;
                _hit++;
                _asRef.Add(srcs[i]);
                _asPitch.Add(srcs[i].pitch);
            }
        }

        /// <summary>
        /// Sets the pitch every 6th frame, so sources that change their own pitch drift only
        /// briefly.
        /// </summary>
        private void PitchTick(float pitch)
        {
            if (Time.frameCount % 6 != 0) return;
            for (int i = 0; i < _asRef.Count; i++)
                if (_asRef[i] != null) _asRef[i].pitch = pitch;
        }

        private void PitchStop()
        {
            for (int i = 0; i < _asRef.Count; i++)
                if (_asRef[i] != null) _asRef[i].pitch = _asPitch[i];
            _asRef.Clear();
            _asPitch.Clear();
        }

        /// <summary>
        /// Saves the listener volume once, so repeated starts do not record 0 as the original.
        /// </summary>
        private void SilenceStart()
        {
            if (!_volHeld) { _volBase = AudioListener.volume; _volHeld = true; }
            AudioListener.volume = 0f;
            _hit++;
        }

        private void SilenceStop()
        {
            if (!_volHeld) return;
            AudioListener.volume = _volBase;
            _volHeld = false;
        }

        /// <summary>
        /// Searches once per scene for a material with a colour property. It tries the first
        /// beast's renderers first, then up to 800 enabled renderers in the scene, preferring one
        /// without a main texture. It returns null when nothing matches.
        /// </summary>
        private Material PropMaterial()
        {
            if (_propMat != null) return _propMat;
            if (_propMatTried) return null;
            _propMatTried = true;
            try
            {
                Material fallback = null;
                if (_beastRoots.Count > 0 && _beastRoots[0] != null)
                {
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> rs = _beastRoots[0].GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < rs.Length && _propMat == null; i++)
                    {
                        Material m = rs[i] != null ? rs[i].sharedMaterial : null;
                        if (m == null) continue;
                        if (m.HasProperty("_Color") || m.HasProperty("_BaseColor")) _propMat = m;
                    }
                    if (_propMat != null) return _propMat;
                }
                // The scene-wide search is capped at 800 renderers to bound its cost.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Renderer> all = UnityEngine.Object.FindObjectsOfType<Renderer>();
                int n = Mathf.Min(all.Length, 800);
                for (int i = 0; i < n; i++)
                {
                    Renderer r = all[i];
                    if (r == null || !r.enabled) continue;
                    Material m = r.sharedMaterial;
                    if (m == null) continue;
                    if (!(m.HasProperty("_Color") || m.HasProperty("_BaseColor"))) continue;
                    if (m.mainTexture == null) { _propMat = m; break; } // plain, flat-shaded
                    if (fallback == null) fallback = m;
                }
                if (_propMat == null) _propMat = fallback;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Could not find a material for spawned objects: " + e.Message);
            }
            return _propMat;
        }

        /// <summary>
        /// Averages the positions of the scanned beast bodies under the root. It falls back to the
        /// root's own position when none of them belong to it.
        /// </summary>
        private Vector3 RootPos(Transform root)
        {
            if (root == null) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb != null && rb.transform.root == root) { sum += rb.position; n++; }
            }
            return n > 0 ? sum / n : root.position;
        }

        /// <summary>
        /// Casts 60 m down from 25 m above refY and accepts a hit above refY - 3. Example: refY 1
        /// checks for ground between 26 and -2.
        /// </summary>
        private bool HasGround(float x, float z, float refY)
        {
            RaycastHit h;
            if (!Physics.Raycast(new Vector3(x, refY + 25f, z), Vector3.down, out h, 60f)) return false;
            return h.point.y > refY - 3f;
        }

        /// <summary>
        /// Tries 12 random points around the centre: eight within the full spread and four within
        /// 40% of it. The first with ground returns a point height above the centre's level;
        /// otherwise it drops straight above the centre.
        /// </summary>
        private Vector3 ScatterPos(Vector3 center, float height, float spread)
        {
            try
            {
                for (int t = 0; t < 12; t++)
                {
                    float s = spread * (t < 8 ? 1f : 0.4f);
                    float x = center.x + UnityEngine.Random.Range(-s, s);
                    float z = center.z + UnityEngine.Random.Range(-s, s);
                    if (HasGround(x, z, center.y)) return new Vector3(x, center.y + height, z);
                }
            }
            catch (Exception e)
            {
                if (_errLogged.Add("ground")) LoggerInstance.Warning("Ground check failed: " + e.Message);
            }
            return center + Vector3.up * height;
        }

        private static Color RandomColor()
        {
            // Random hue with saturation 0.7–1 and value 0.8–1, which keeps props vivid.
            return UnityEngine.Random.ColorHSV(0f, 1f, 0.7f, 1f, 0.8f, 1f);
        }

        /// <summary>
        /// Above 120 entries it drops references to destroyed props. Above 160 it destroys the
        /// oldest until 160 remain, so a long storm keeps a bounded number alive.
        /// </summary>
        private void TrackSpawned(GameObject go)
        {
            _spawned.Add(go);
            if (_spawned.Count > 120)
            {
                _spawned.RemoveAll(delegate (GameObject g) { return g == null; });
            }
            while (_spawned.Count > 160)
            {
                GameObject old = _spawned[0];
                _spawned.RemoveAt(0);
                if (old != null) UnityEngine.Object.Destroy(old);
            }
        }

        /// <summary>
        /// Creates a primitive, applies the shared prop material and a per-object colour, adds a
        /// rigidbody with the given mass, and schedules its destruction after lifetime seconds.
        /// Props that are not made grabbable are registered for SolidsTick.
        /// </summary>
        private GameObject SpawnProp(PrimitiveType type, Vector3 pos, Vector3 scale, Color color, float mass, float lifetime)
        {
            _hit++;
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = "ChaosProp";
            go.transform.position = pos;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Material pm = PropMaterial();
                if (pm != null) r.sharedMaterial = pm;
                Material m = r.sharedMaterial;
                // Uses _BaseColor when the material has it and _Color otherwise.
                string prop = (m != null && m.HasProperty("_BaseColor")) ? "_BaseColor" : "_Color";
                if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
                _propBlock.Clear();
                _propBlock.SetColor(prop, color);
                r.SetPropertyBlock(_propBlock);
            }
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            UnityEngine.Object.Destroy(go, lifetime);
            Collider col = go.GetComponent<Collider>();
            bool grabbed = false;
            if (_grabProps && col != null)
            {
                // GrabSupport.Make runs while the object is inactive, and the object is
                // reactivated whether or not it succeeded.
                go.SetActive(false);
                try { GrabSupport.Make(go, col, rb); grabbed = true; }
                catch (Exception e) { if (_errLogged.Add("grab")) LoggerInstance.Warning("Could not make props grabbable: " + e.Message); }
                go.SetActive(true);
                if (grabbed && _errLogged.Add("grab-ok")) LoggerInstance.Msg("Spawned props are grabbable.");
            }
            // Registers the prop for SolidsTick's touch pushes when grab support was not added.
            if (!grabbed && col != null)
            {
                _solids.Add(new Solid { Rb = rb, Col = col, Mass = mass, Reach = col.bounds.extents.magnitude + 0.6f });
            }
            TrackSpawned(go);
            return go;
        }

        /// <summary>
        /// Removes earlier flames, then attaches a flame to at most 12 target roots.
        /// </summary>
        private void FireStart()
        {
            FireStop();
            Bodies();
            List<Transform> roots = TargetRoots();
            for (int i = 0; i < roots.Count && i < 12; i++)
            {
                Transform r = roots[i];
                if (r == null) continue;
                Rigidbody body = null;
                for (int b = 0; b < _beastBodies.Count; b++)
                {
                    Rigidbody rb = _beastBodies[b];
                    if (rb != null && rb.transform.root == r) { body = rb; break; }
                }
                Flame f = new Flame();
                // The flame follows the first beast body under the root when one exists, so it
                // moves with the character; otherwise it follows the root itself.
                f.Follow = body != null ? body.transform : r;
                f.Body = body;
                f.Obj = new GameObject("ChaosFire");
                f.Obj.transform.position = f.Follow.position;
                f.Lamp = f.Obj.AddComponent<Light>();
                f.Lamp.type = LightType.Point;
                f.Lamp.color = new Color(1f, 0.45f, 0.1f);
                f.Lamp.range = 7f;
                f.Lamp.intensity = 4f;
                _flames.Add(f);
                _hit++;
            }
        }

        /// <summary>
        /// Moves each flame 0.8 m above its target, flickers its light, and emits embers. It
        /// occasionally bumps the body and retints the beasts every third frame.
        /// </summary>
        private void FireTick()
        {
            int frame = Time.frameCount;
            for (int i = 0; i < _flames.Count; i++)
            {
                Flame f = _flames[i];
                if (f.Follow == null || f.Obj == null) continue;
                Vector3 p = f.Follow.position;
                f.Obj.transform.position = p + Vector3.up * 0.8f;
                // Random intensity each frame between 2.5 and 6.
                f.Lamp.intensity = 2.5f + UnityEngine.Random.value * 3.5f;
                if (frame % 4 == 0) Ember(p);
                // Adding i × 13 staggers the 55-frame bumps, so flames do not all hop on the same
                // frame.
                if (f.Body != null && (frame + i * 13) % 55 == 0)
                {
                    Vector3 d = UnityEngine.Random.insideUnitSphere;
                    d.y = Mathf.Abs(d.y) + 0.8f;
                    f.Body.AddForce(d * 5f, ForceMode.VelocityChange);
                }
            }
            // Each renderer gets a colour between deep orange and yellow, offset by 0.13 per
            // index, so neighbouring parts differ.
            if (frame % 3 == 0)
            {
                float hueOff = UnityEngine.Random.value;
                TintApply(delegate (int k)
                {
                    return Color.Lerp(new Color(1f, 0.25f, 0.02f), new Color(1f, 0.85f, 0.15f), Mathf.Repeat(hueOff + k * 0.13f, 1f));
                });
            }
        }

        /// <summary>
        /// Destroys the flame objects and removes the beast tint overrides.
        /// </summary>
        private void FireStop()
        {
            for (int i = 0; i < _flames.Count; i++)
            {
                if (_flames[i].Obj != null) UnityEngine.Object.Destroy(_flames[i].Obj);
            }
            _flames.Clear();
            TintClear();
        }

        /// <summary>
        /// Spawns a short-lived glowing sphere that rises without gravity. Its collider is removed
        /// so it cannot collide with anything, and it is destroyed after 0.8 s without going
        /// through TrackSpawned.
        /// </summary>
        private void Ember(Vector3 around)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider col = g.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            g.transform.position = around + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.3f;
            g.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.15f, 0.35f);
            Renderer r = g.GetComponent<Renderer>();
            if (r != null)
            {
                Material pm = PropMaterial();
                if (pm != null) r.sharedMaterial = pm;
                Material m = r.sharedMaterial;
                string prop = (m != null && m.HasProperty("_BaseColor")) ? "_BaseColor" : "_Color";
                if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
                _propBlock.Clear();
                _propBlock.SetColor(prop, Color.Lerp(new Color(1f, 0.3f, 0.02f), new Color(1f, 0.9f, 0.2f), UnityEngine.Random.value));
                r.SetPropertyBlock(_propBlock);
            }
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.mass = 0.05f;
            rb.velocity = Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 0.6f;
            UnityEngine.Object.Destroy(g, 0.8f);
        }

        /// <summary>
        /// Removes earlier bots, then spawns each bot near a random target: first 10 m away, later
        /// 4 m, on ground found by HasGround. If no ground is found, it spawns 2 m above the
        /// target.
        /// </summary>
        private void BotsStart(int count, float size, float mass)
        {
            BotsStop();
            List<Transform> roots = TargetRoots();
            if (roots.Count == 0) return;
            for (int i = 0; i < count; i++)
            {
                Transform t = roots[_rng.Next(roots.Count)];
                Vector3 tp = RootPos(t);
                Vector3 spawn = tp + Vector3.up * 2f;
                for (int a = 0; a < 10; a++) // find a spot with ground under it
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    d.y = 0f;
                    float dist = a < 6 ? 10f : 4f;
                    Vector3 cand = tp + d.normalized * dist;
                    if (HasGround(cand.x, cand.z, tp.y)) { spawn = cand + Vector3.up * 2f; break; }
                }
                // The prop lifetime is the base duration plus 5 s, and BotsStop destroys bots when
                // the effect ends.
                GameObject g = SpawnProp(PrimitiveType.Capsule, spawn, Vector3.one * size, new Color(0.9f, 0.1f, 0.1f), mass, _duration + 5f);
                Rigidbody rb = g.GetComponent<Rigidbody>();
                if (rb == null) continue;
                rb.drag = 0.3f;
                rb.angularDrag = 5f;
                _bots.Add(rb);
            }
        }

        /// <summary>
        /// Refreshes targets every 30 frames and their positions every 5 frames. Each bot is
        /// steered horizontally toward its nearest target at 45 m/s².
        /// </summary>
        private void BotsTick()
        {
            if (Time.frameCount % 30 == 0 || _botTargets.Count == 0) _botTargets = TargetRoots();
            if (Time.frameCount % 5 == 0 || _botPos.Count != _botTargets.Count)
            {
                _botPos.Clear();
                for (int b = 0; b < _botTargets.Count; b++) _botPos.Add(RootPos(_botTargets[b]));
            }
            for (int i = 0; i < _bots.Count; i++)
            {
                Rigidbody bot = _bots[i];
                if (bot == null) continue;
                int pick = -1;
                float best = float.MaxValue;
                for (int t = 0; t < _botPos.Count; t++)
                {
                    float d = (_botPos[t] - bot.position).sqrMagnitude;
                    if (d < best) { best = d; pick = t; }
                }
                if (pick < 0) continue;
                Vector3 to = _botPos[pick] - bot.position;
                to.y = 0f;
                if (to.sqrMagnitude < 0.01f) continue;
                Vector3 dir = to.normalized;
                bot.AddForce(dir * 45f, ForceMode.Acceleration);
                // A bot within 5 m (squared distance below 25) hops toward its target every 45
                // frames, staggered by bot index.
                if (best < 25f && (Time.frameCount + i * 7) % 45 == 0) bot.AddForce(Vector3.up * 7f + dir * 6f, ForceMode.VelocityChange);
                Vector3 v = bot.velocity;
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                // Caps horizontal speed at 10 m/s and keeps vertical speed. Example: (12, 3, 5)
                // has horizontal speed 13 and becomes about (9.2, 3, 3.8).
                if (flat.magnitude > 10f)
                {
                    flat = flat.normalized * 10f;
                    bot.velocity = new Vector3(flat.x, v.y, flat.z);
                }
            }
        }

        /// <summary>
        /// Destroys the bots' objects and forgets them.
        /// </summary>
        private void BotsStop()
        {
            for (int i = 0; i < _bots.Count; i++)
            {
                if (_bots[i] != null) UnityEngine.Object.Destroy(_bots[i].gameObject);
            }
            _bots.Clear();
        }

        /// <summary>
        /// Launches a prop from about 16 m away toward a random target, 1 m above its centre, with
        /// the initial velocity that makes it arrive in distance / speed seconds under current
        /// gravity.
        /// </summary>
        private void ShootAtBeast(PrimitiveType type, float size, float mass, float speed, Color color)
        {
            List<Transform> roots = TargetRoots();
            if (roots.Count == 0) return;
            Vector3 target = RootPos(roots[_rng.Next(roots.Count)]) + Vector3.up;
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            dir.y = 0.15f;
            dir = dir.normalized;
            Vector3 from = target + dir * 16f + Vector3.up * 2f;
            GameObject go = SpawnProp(type, from, Vector3.one * size, color, mass, 12f);
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb == null) return;
            // Flight time. Example: a distance of about 16.4 m at speed 28 gives about 0.59 s.
            float fall = Vector3.Distance(from, target) / speed;
            // Constant-acceleration aim: v = displacement / t - g × t / 2 cancels gravity's drop
            // over the flight.
            rb.velocity = (target - from) / fall - Physics.gravity * 0.5f * fall;
        }

        /// <summary>
        /// Every third frame, zeroes beast bodies with NaN or infinite velocity and caps speeds at
        /// 45 m/s and spin at 40 rad/s. It logs the first capping only.
        /// </summary>
        private void PhysicsGuard()
        {
            if (Time.frameCount % 3 != 0) return;
            if (_beastBodies.Count == 0) return;
            int fixes = 0;
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb == null || rb.isKinematic) continue;
                Vector3 v = rb.velocity;
                float vm = v.sqrMagnitude;
                if (float.IsNaN(vm) || float.IsInfinity(vm))
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    fixes++;
                    continue;
                }
                // Scales the velocity down and keeps its direction. Example: (60, 0, 0) becomes
                // (45, 0, 0).
                if (vm > 45f * 45f) { rb.velocity = v.normalized * 45f; fixes++; }
                Vector3 w = rb.angularVelocity;
                float wm = w.sqrMagnitude;
                if (float.IsNaN(wm) || float.IsInfinity(wm)) { rb.angularVelocity = Vector3.zero; fixes++; }
                else if (wm > 40f * 40f) { rb.angularVelocity = w.normalized * 40f; fixes++; }
            }
            if (fixes > 0 && _errLogged.Add("guard")) LoggerInstance.Warning("Physics guard capped " + fixes + " runaway bodies.");
        }

        /// <summary>
        /// Every other frame, pushes beast bodies that touch a registered prop. Positions are first
        /// copied into buffers so the inner loop avoids repeated native calls.
        /// </summary>
        private void SolidsTick()
        {
            if (_solids.Count == 0 || Time.frameCount % 2 != 0) return;
            // Drops props whose body or collider has been destroyed, so the loops below can
            // dereference them.
            _solids.RemoveAll(delegate (Solid s) { return s.Rb == null || s.Col == null; });
            int n = _solids.Count;
            if (n == 0) return;
            _bodyPos.Clear();
            for (int i = 0; i < _beastBodies.Count; i++)
                _bodyPos.Add(_beastBodies[i] != null ? _beastBodies[i].position : new Vector3(0f, -9999f, 0f));
            _solidPos.Clear();
            for (int i = 0; i < n; i++) _solidPos.Add(_solids[i].Rb.position);
            for (int i = 0; i < n; i++)
            {
                Solid s = _solids[i];
                Vector3 sp = _solidPos[i];
                float reachSq = s.Reach * s.Reach;
                for (int j = 0; j < _beastBodies.Count; j++)
                {
                    Rigidbody rb = _beastBodies[j];
                    if (rb == null || rb.isKinematic) continue;
                    Vector3 bp = _bodyPos[j];
                    if ((bp - sp).sqrMagnitude > reachSq) continue;
                    Vector3 closest = s.Col.ClosestPoint(bp);
                    // ClosestPoint within about 0.45 m of the body counts as touching.
                    if ((bp - closest).sqrMagnitude > 0.2f) continue; // not touching
                    Vector3 sv = s.Rb.velocity;
                    Vector3 away = bp - sp;
                    // A moving prop pushes mostly along its own velocity. A slow one pushes
                    // straight away from its centre, and the push always keeps some upward part.
                    if (sv.sqrMagnitude > 1f) away = sv.normalized * 0.8f + away.normalized * 0.4f;
                    away.y = Mathf.Max(away.y, 0.15f);
                    if (away.sqrMagnitude < 0.0001f) away = Vector3.up;
                    float rel = (sv - rb.velocity).magnitude;
                    // Kick grows with relative speed and prop mass, clamped to 1.5–13 m/s.
                    // Example: mass 30 (factor capped at 1.5) and relative speed 10 give 1.5 + 10
                    // × 0.45 × 1.5 = 8.25.
                    float kick = Mathf.Clamp(1.5f + rel * 0.45f * Mathf.Clamp(s.Mass / 15f, 0.35f, 1.5f), 1.5f, 13f);
                    rb.AddForce(away.normalized * kick, ForceMode.VelocityChange);
                    _hit++;
                }
            }
        }

        /// <summary>
        /// Forgets the solids and destroys every tracked prop still alive, bots included since they
        /// were spawned as props.
        /// </summary>
        private void DestroySpawned()
        {
            _solids.Clear();
            for (int i = 0; i < _spawned.Count; i++)
            {
                if (_spawned[i] != null) UnityEngine.Object.Destroy(_spawned[i]);
            }
            _spawned.Clear();
        }
    }
}

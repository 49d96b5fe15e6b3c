/*
 * Runs a catalogue of timed chaos effects inside the game. Each ChaosEffect bundles start,
 * per-frame, late-frame and stop callbacks, and each ActiveEffect records one running instance
 * with its end time. OnUpdate reads hotkeys, fires a new effect when the schedule falls due, ticks
 * or stops running effects and then pumps the scene caches, while OnLateUpdate runs late callbacks
 * and reapplies time and camera overrides after the game's own code. Effects find objects through
 * throttled Cache scans and keep every value they overwrite in parallel lists, so their stop
 * callback can put it back. The shared _hit counter is zeroed before a start or an unverified tick
 * and bumped by helpers that really change something, which separates working effects from ones
 * that found nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using MelonLoader;

namespace GangBeastsChaos
{
    // What the effect needs before it makes sense to run. Used to pick from
    // what is actually present, without scanning anything here.
    [Flags]
    enum Need { None = 0, Bodies = 1, Lights = 2, Sources = 4, Colliders = 8, Tints = 16, Beasts = 32 }

    /// <summary>
    /// Static description of one effect. The same instance is reused on every run, so per-run state
    /// lives in ActiveEffect or in the mod's own fields. Any callback may be null: SafeCall, the
    /// tick loop and the late loop all check before calling.
    /// </summary>
    class ChaosEffect
    {
        /// <summary>
        /// Category doubles as the menu tab name and picks the colour in CatColor. The literal
        /// "Beasts" also makes Ready require at least one detected beast.
        /// </summary>
        public string Category;
        public string Name;
        /// <summary>
        /// Null means the effect stacks with anything; StartEffect compares groups with string
        /// equality and stops same-group effects before starting the new one.
        /// </summary>
        public string Group;          // effects sharing a group replace each other
        /// <summary>
        /// Checked by Ready before an automatic or random pick, and folded into the scan mask in
        /// PumpCaches so the needed caches are warm before the effect is due.
        /// </summary>
        public Need Needs;
        /// <summary>
        /// OnTick runs from OnUpdate and OnLate from OnLateUpdate on each frame while active.
        /// OnStop runs when the effect expires, is replaced by its group, is evicted by the active
        /// cap, is toggled off in the menu or is cleared.
        /// </summary>
        public Action OnStart, OnTick, OnLate, OnStop;
        /// <summary>
        /// Scales the configured duration: with EffectDuration 45 and DurMul 0.15 a one-shot push
        /// stays listed for 6.75 seconds.
        /// </summary>
        public float DurMul = 1f;
    }

    /// <summary>
    /// One running instance. EndsAt and Duration are in unscaled seconds, so slow-motion or
    /// fast-forward effects do not stretch or shrink their own lifetime.
    /// </summary>
    class ActiveEffect
    {
        public ChaosEffect Effect;
        public float EndsAt;
        public float Duration;
        /// <summary>
        /// True once a start or tick has bumped _hit, or after 300 unproductive ticks when
        /// RunChecked stops checking and logs a warning.
        /// </summary>
        public bool Verified;
        /// <summary>
        /// Counts ticks that changed nothing while the effect was still unverified.
        /// </summary>
        public int Ticks;
    }

    /// <summary>
    /// Throttling record for one scene scan; RunScan fills in the timing fields, and Stale and
    /// TryPump read them to decide when to scan again.
    /// </summary>
    class Cache
    {
        public Action Scan;
        /// <summary>
        /// LastAt starts far in the past so the first check treats the cache as old. Interval
        /// adapts to scan cost as LastMs / 40, clamped between Min and 30 s, so a 200 ms scan is
        /// redone at most every 5 s.
        /// </summary>
        public float LastAt = -999f, LastMs, Min = 1.5f, Interval = 1.5f;
        /// <summary>
        /// False until the first scan after load or after InvalidateCaches; Ready refuses effects
        /// whose needed cache has no data yet.
        /// </summary>
        public bool HasData;
    }

    /// <summary>
    /// Remembers a collider and the shared physics material it had, so RestoreColliderMaterial can
    /// hand the original back.
    /// </summary>
    class ColliderSwap
    {
        public Collider C;
        public PhysicMaterial Orig;
    }

    /// <summary>
    /// A renderer plus the colour property name its material offers, either _Color or _BaseColor.
    /// </summary>
    class Tint
    {
        public Renderer R;
        public string Prop;
    }

    /// <summary>
    /// One animated flame built from two crossed quads under Obj. It follows a beast body at
    /// Offset; Core flames are smaller, animate faster and are paler.
    /// </summary>
    class FlameSprite
    {
        public GameObject Obj;
        public Renderer[] Rends;
        public Transform Follow;
        public Vector3 Offset;
        /// <summary>
        /// Phase desynchronises the flicker cycle between flames, Size scales the height, and Yaw
        /// is a random starting turn about the vertical.
        /// </summary>
        public float Phase, Size, Yaw;
        public bool Core;
    }

    /// <summary>
    /// A camera-facing quad rising over a burning beast; Side is its fixed sideways offset from the
    /// burn centre.
    /// </summary>
    class SmokePuff
    {
        public GameObject Obj;
        public Renderer Rend;
        public float Phase, Side;
    }

    /// <summary>
    /// State of one burning beast: its bodies, flame and smoke visuals, a point light whose object
    /// also carries the looping fire sound, and timers for the periodic twitch and hop.
    /// </summary>
    class Burn
    {
        public Transform Root;
        public GameObject LampObj;
        public Light Lamp;
        public AudioSource Audio;
        /// <summary>
        /// Until is in scaled Time.time. Permanent burns from the effect ignore it; burns caught by
        /// spreading go out after BurnSeconds.
        /// </summary>
        public float Until;
        /// <summary>
        /// Boost adds forward speed while the beast runs; Ignite sets it only for permanent burns.
        /// </summary>
        public bool Permanent, Boost;
        /// <summary>
        /// Scaled-time moments for the next random twist of a middle body and the next hop of the
        /// whole beast.
        /// </summary>
        public float NextPain, NextHop;
        public readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        public readonly List<FlameSprite> Flames = new List<FlameSprite>();
        public readonly List<SmokePuff> Smoke = new List<SmokePuff>();
    }

    /// <summary>
    /// A spawned prop that could not be made grabbable; SolidsTick uses it to push beasts by hand.
    /// Reach is a broad-phase radius: collider bounds extents plus 0.6.
    /// </summary>
    class Solid
    {
        public Rigidbody Rb;
        public Collider Col;
        public float Mass, Reach;
    }

    /// <summary>
    /// MelonLoader calls the overrides below for initialisation, scene loads, update, fixed update,
    /// late update and GUI; every piece of state lives in instance fields.
    /// </summary>
    public class ChaosMod : MelonMod
    {
        // ---------------------------------------------------------------- config
        float _interval = 25f, _duration = 45f, _firstDelay = 2f;
        /// <summary>
        /// Upper bound on simultaneous effects; StartEffect stops the oldest running ones to stay
        /// under it.
        /// </summary>
        int _maxActive = 4;
        /// <summary>
        /// _startOn sets the initial _enabled, _playerOnly narrows targets to the local player's
        /// beast in TargetRoots, and _grabProps lets SpawnProp try to make props grabbable.
        /// </summary>
        bool _showHud = true, _pauseInMenus = true, _startOn, _playerOnly = true, _grabProps = true;
        /// <summary>
        /// Matched in DrawBars by a Bottom prefix and a Right suffix, ignoring case, so any other
        /// text places the bars top-left.
        /// </summary>
        string _hudCorner = "BottomRight";
        float _hudScale = 1f;
        bool _hudOn = true;                 // can be flipped with the hotkey

        /// <summary>
        /// Scene names containing any of these substrings, compared in lower case, count as menus;
        /// a non-empty config list replaces this default.
        /// </summary>
        string[] _menuWords = { "menu", "lobby", "boot", "load", "splash", "select", "customi" };
        KeyCode _kToggle = KeyCode.F6, _kNow = KeyCode.F3, _kClear = KeyCode.F9, _kHud = KeyCode.F4, _kMenu = KeyCode.F5;
        /// <summary>
        /// Effect names from DisabledEffects, matched exactly and case-sensitively against effect
        /// names and removed from _all at start.
        /// </summary>
        readonly HashSet<string> _disabled = new HashSet<string>();
        const string Version = "3.3.3";

        /// <summary>
        /// Automatic chaos switch; the manual menu can start effects with it off.
        /// </summary>
        bool _enabled;
        /// <summary>
        /// Length of the current wait, used to turn time left into the fill fraction of the
        /// countdown bar.
        /// </summary>
        float _span = 25f;
        /// <summary>
        /// Unscaled time of the next automatic effect; pushed forward every frame while paused so
        /// the countdown freezes.
        /// </summary>
        float _nextEffectAt;
        string _sceneName = "";
        /// <summary>
        /// Starts true so nothing runs before the first scene load reports a match.
        /// </summary>
        bool _sceneIsMenu = true;
        /// <summary>
        /// Set for 30 s at load and 3 s after switching off; DrawAll shows the hint only while
        /// nothing is live.
        /// </summary>
        float _offHintUntil;                // brief hint that names the key while off

        /// <summary>
        /// Names of the last 8 started effects; picks avoid them while other choices exist.
        /// </summary>
        readonly List<string> _recent = new List<string>();
        readonly List<ChaosEffect> _all = new List<ChaosEffect>();
        readonly List<ActiveEffect> _active = new List<ActiveEffect>();
        /// <summary>
        /// Effect chosen ahead of time; PumpCaches warms its caches during the last 4 seconds
        /// before it is due.
        /// </summary>
        ChaosEffect _next;
        /// <summary>
        /// Keys of messages already logged; HashSet.Add returns false on repeats, so each failure
        /// kind is logged once even if it recurs every frame.
        /// </summary>
        readonly HashSet<string> _errLogged = new HashSet<string>();

        readonly System.Random _rng = new System.Random();

        // frame watchdog and crash diagnostics
        float _fps = 60f, _worstWin, _worst, _worstAt, _modMs, _lastStartAt = -999f, _lastStartMs;
        /// <summary>
        /// Shared change counter: zeroed before an effect's start or unverified tick, bumped by
        /// every helper that changes an object, and read afterwards to decide whether the effect
        /// did anything.
        /// </summary>
        int _hit;

        // ---------------------------------------------------------------- HUD
        string _toast = "";
        /// <summary>
        /// Far in the past so no effect-name toast shows at startup.
        /// </summary>
        float _toastAt = -999f;
        Color _toastColor = Color.white;
        /// <summary>
        /// Created lazily in EnsureStyles, since GUI.skin can only be read inside OnGUI.
        /// </summary>
        GUIStyle _style, _big, _mid;
        GUIStyle _barStyle;
        /// <summary>
        /// Set once the texture-backed box style fails; from then on bars are drawn as text.
        /// </summary>
        bool _textBars;

        // manual menu: choose any effect with the mouse
        // and keyboard instead of waiting for a random one.
        bool _menuOpen;
        /// <summary>
        /// Selected tab and selected item within that tab; both are indexes into Cats() and
        /// CatItems().
        /// </summary>
        int _menuCat, _menuSel;
        /// <summary>
        /// Guards the restore so the cursor is only reset after its previous state was actually
        /// saved.
        /// </summary>
        bool _curSaved;
        bool _curVisible;
        /// <summary>
        /// Cursor visibility and lock state from before the menu opened, restored when it closes.
        /// </summary>
        CursorLockMode _curLock;
        /// <summary>
        /// Built once from _all on first use and then kept, so tab order is the order in which
        /// categories first appear in BuildEffects.
        /// </summary>
        List<string> _cats;
        Vector2 _menuPos;          // top-left corner of the panel, px
        bool _menuPosSet;          // picks a sensible spot the first time
        /// <summary>
        /// True while a left-drag that began on the title bar is moving the panel.
        /// </summary>
        bool _dragging;
        /// <summary>
        /// Offset from the panel corner to the mouse at drag start, so the panel moves without
        /// jumping under the cursor.
        /// </summary>
        Vector2 _dragOff;

        /// <summary>
        /// Centre-screen status line with its start time, display length and colour; DrawMessages
        /// fades it out.
        /// </summary>
        string _status = "";
        float _statusAt = -999f;
        float _statusLen = 2.5f;
        Color _statusColor = Color.white;

        // ---------------------------------------------------------------- caches
        int _dynCount;
        /// <summary>
        /// Roots judged to be beasts by RebuildBeasts, and every rigidbody under those roots.
        /// </summary>
        readonly List<Transform> _beastRoots = new List<Transform>();
        readonly List<Rigidbody> _beastBodies = new List<Rigidbody>();
        /// <summary>
        /// Reassigned rather than cleared, because TargetRoots can hand this same list to its
        /// callers.
        /// </summary>
        List<Transform> _playerRoots = new List<Transform>();
        /// <summary>
        /// Unscaled time of the last local-player match; a match is reused for 4 s.
        /// </summary>
        float _playerAt = -999f;
        /// <summary>
        /// Instance id of the beast picked when no local player matches, so the fallback stays on
        /// the same beast across refreshes.
        /// </summary>
        int _playerFallbackId;
        /// <summary>
        /// One cache per kind of scene search; SetupCaches gives each its scan delegate.
        /// </summary>
        Cache _cBodies, _cLights, _cSources, _cColliders, _cTints;
        /// <summary>
        /// Results of the latest scans; start empty so effects see nothing before the first scan.
        /// </summary>
        Rigidbody[] _bodies = new Rigidbody[0];
        Light[] _lights = new Light[0];
        AudioSource[] _sources = new AudioSource[0];
        Collider[] _colliders = new Collider[0];
        /// <summary>
        /// Buffer passed to GameLink.LocalPlayerRoots and read back afterwards.
        /// </summary>
        readonly List<Transform> _localRoots = new List<Transform>();

        // ---------------------------------------------------------------- key input
        bool _legacyOk = true;
        /// <summary>
        /// Keys seen going down in OnGUI: _held filters out key repeats and _pending holds each
        /// press until Pressed consumes it.
        /// </summary>
        readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();

        // ---------------------------------------------------------------- state to restore
        float _timeBase = 1f, _timeWant = 1f;
        /// <summary>
        /// True while _timeBase holds the game's own time scale from before the first time effect.
        /// </summary>
        bool _timeTouched;
        /// <summary>
        /// True while _gravBase holds the game's gravity from before the first gravity effect.
        /// </summary>
        bool _gravTouched;
        Vector3 _gravBase;
        /// <summary>
        /// Current target direction for Gravity Roulette; zero means pick a new one.
        /// </summary>
        Vector3 _rollG;
        /// <summary>
        /// Parallel lists: index i of each holds one body and its original mass, drag and angular
        /// drag.
        /// </summary>
        readonly List<Rigidbody> _pBodies = new List<Rigidbody>();
        readonly List<float> _pMass = new List<float>();
        readonly List<float> _pDrag = new List<float>();
        readonly List<float> _pAngDrag = new List<float>();
        /// <summary>
        /// Parallel lists of beast roots and their original local scales.
        /// </summary>
        readonly List<Transform> _roots = new List<Transform>();
        readonly List<Vector3> _rootScale = new List<Vector3>();
        readonly List<ColliderSwap> _swaps = new List<ColliderSwap>();
        /// <summary>
        /// Created per world effect and destroyed once every collider has its own material back.
        /// </summary>
        PhysicMaterial _chaosMat;
        /// <summary>
        /// Bouncy material for the giant beach ball, created once and reused.
        /// </summary>
        PhysicMaterial _ballMat;
        /// <summary>
        /// Camera field of view captured when the first FOV effect began; FOV Breathing swings
        /// around it.
        /// </summary>
        float _fovBase = 60f;
        /// <summary>
        /// Cameras whose projection matrix was overridden; CamApply resets exactly these when
        /// nothing is wanted.
        /// </summary>
        readonly List<Camera> _camHeld = new List<Camera>();
        /// <summary>
        /// True while _fovBase holds the field of view from before the first FOV effect.
        /// </summary>
        bool _fovHeld;
        Camera _cam;
        /// <summary>
        /// 0 means no field-of-view override; a roll within 0.01 degrees of 0 means no roll.
        /// </summary>
        float _wantFov;
        float _wantRoll;
        bool _camLogged;
        /// <summary>
        /// Parallel lists of lights with their original colour and intensity.
        /// </summary>
        readonly List<Light> _lsRef = new List<Light>();
        readonly List<Color> _lsColor = new List<Color>();
        readonly List<float> _lsIntensity = new List<float>();
        /// <summary>
        /// Fog settings captured before an override, valid while _fogHeld is true.
        /// </summary>
        bool _fogHeld, _fogWasOn;
        Color _fogWasColor;
        float _fogWasDensity;
        FogMode _fogWasMode;
        readonly List<Tint> _tints = new List<Tint>();
        /// <summary>
        /// Reused property block for tint changes, cleared before each renderer.
        /// </summary>
        MaterialPropertyBlock _block;
        /// <summary>
        /// Parallel lists of audio sources with their original pitch.
        /// </summary>
        readonly List<AudioSource> _asRef = new List<AudioSource>();
        readonly List<float> _asPitch = new List<float>();
        /// <summary>
        /// True while _volBase holds the listener volume from before Silence.
        /// </summary>
        bool _volHeld;
        float _volBase = 1f;
        /// <summary>
        /// Shared property block reused for spawned props, flames and smoke; each user clears it
        /// before setting values.
        /// </summary>
        MaterialPropertyBlock _propBlock;
        /// <summary>
        /// Borrowed colour material for props; _propMatTried stops repeated searches when none is
        /// found, until InvalidateCaches resets both on a scene load.
        /// </summary>
        Material _propMat;
        bool _propMatTried;
        /// <summary>
        /// Every spawned prop still tracked, oldest first; TrackSpawned caps it and DestroySpawned
        /// empties it.
        /// </summary>
        readonly List<GameObject> _spawned = new List<GameObject>();

        // ---------------------------------------------------------------- fire
        const int MaxBurning = 6;
        /// <summary>
        /// Scaled seconds a spread burn lasts.
        /// </summary>
        const float BurnSeconds = 8f;
        /// <summary>
        /// Horizontal speed in m/s above which a boosted burning beast gets no extra push.
        /// </summary>
        const float RunSpeedCap = 7.5f;
        /// <summary>
        /// Number of generated flame animation frames.
        /// </summary>
        const int FlameFrames = 6;
        readonly List<Burn> _burns = new List<Burn>();
        /// <summary>
        /// Beast root id to the scaled time before which it cannot catch fire again; set for 5 s
        /// when a burn goes out.
        /// </summary>
        readonly Dictionary<int, float> _immune = new Dictionary<int, float>();
        /// <summary>
        /// Generated flame frames and smoke texture, cached and kept from unloading.
        /// </summary>
        Texture2D[] _flameTex;
        Texture2D _smokeTex;
        Material _flameMat, _smokeMat;
        /// <summary>
        /// _flameShaderMissing stops repeated shader searches; _flameAdditive records whether a
        /// glowing shader was found.
        /// </summary>
        bool _flameShaderMissing;
        bool _flameAdditive;
        AudioClip _fireClip;

        // ---------------------------------------------------------------- bots
        readonly List<Rigidbody> _bots = new List<Rigidbody>();
        /// <summary>
        /// Reassigned from TargetRoots every 30 frames; _botPos caches their centres every 5
        /// frames.
        /// </summary>
        List<Transform> _botTargets = new List<Transform>();
        readonly List<Vector3> _botPos = new List<Vector3>();

        // ---------------------------------------------------------------- prop contact
        readonly List<Solid> _solids = new List<Solid>();
        /// <summary>
        /// Per-tick position snapshots for solids and beast bodies, reused to avoid allocations.
        /// </summary>
        readonly List<Vector3> _solidPos = new List<Vector3>();
        readonly List<Vector3> _bodyPos = new List<Vector3>();

        // ---------------------------------------------------------------- lifecycle
        public override void OnInitializeMelon()
        {
            // Config is read first because the disabled list, key codes, start state and HUD
            // settings below depend on it.
            LoadConfig();
            SetupCaches();
            BuildEffects();
            // Disabled names are removed before anything is picked, so they never appear in the
            // menu or in random picks.
            if (_disabled.Count > 0) _all.RemoveAll(e => _disabled.Contains(e.Name));
            _enabled = _startOn;
            _hudOn = _showHud;
            // The first automatic effect is due _firstDelay seconds after load, and the upcoming
            // effect is picked now so its caches can be warmed.
            ScheduleNext(_firstDelay);
            _next = PickNext();
            // Shows the off-hint with the key names for the first 30 seconds.
            _offHintUntil = Time.unscaledTime + 30f;
            LoggerInstance.Msg("Chaos Mod " + Version + " loaded with " + _all.Count + " effects. " + _kToggle + " = chaos on/off, "
                               + _kNow + " = chaos now, " + _kClear + " = clear, " + _kHud + " = bars, " + _kMenu + " = manual menu.");
        }

        /// <summary>
        /// Each scene load drops every effect and every cached object, because objects found in the
        /// old scene no longer apply.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _sceneName = sceneName ?? "";
            _sceneIsMenu = LooksLikeMenu(_sceneName);
            LoggerInstance.Msg("Scene '" + _sceneName + "' -> " + (_sceneIsMenu ? "MENU (chaos paused)" : "MATCH (chaos can run)"));
            // Dropping these ownership flags makes the next FOV or fog effect capture fresh base
            // values from the new scene instead of reusing the previous scene's.
            _fovHeld = false;
            _fogHeld = false;
            ClearAll();
            InvalidateCaches();
            // The countdown restarts from the first delay in every new scene.
            ScheduleNext(_firstDelay);
            _next = PickNext();
        }

        /// <summary>
        /// A scene with no name counts as a menu. Example: "MainMenu_Level" lowercases to contain
        /// "menu" and pauses chaos; empty entries left by a stray comma are skipped by the length
        /// check.
        /// </summary>
        bool LooksLikeMenu(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return true;
            string lower = scene.ToLowerInvariant();
            for (int i = 0; i < _menuWords.Length; i++)
                if (_menuWords[i].Length > 0 && lower.Contains(_menuWords[i])) return true;
            return false;
        }

        /// <summary>
        /// All per-frame work runs inside one try, so one exception cannot stop the mod; the first
        /// failure is logged and later ones are swallowed. The stopwatch measures the mod's share
        /// of the frame for TrackFrame.
        /// </summary>
        public override void OnUpdate()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { UpdateInner(); }
            catch (Exception e)
            {
                if (_errLogged.Add("update")) LoggerInstance.Error("Chaos update failed: " + e);
            }
            sw.Stop();
            TrackFrame((float)sw.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Smooths the frame rate by 5% per frame and the mod's cost by 10%, keeps the worst frame
        /// of a 5-second window, and warns when a frame longer than 400 ms comes within 2 s of an
        /// effect start.
        /// </summary>
        void TrackFrame(float modMs)
        {
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;
            if (dt > 0.0001f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.05f);
            _modMs = Mathf.Lerp(_modMs, modMs, 0.1f);
            float frameMs = dt * 1000f;
            if (frameMs > _worstWin) _worstWin = frameMs;
            // Every 5 s the window maximum moves to _worst and a new window begins.
            if (now - _worstAt > 5f) { _worst = _worstWin; _worstWin = 0f; _worstAt = now; }
            if (frameMs > 400f && now - _lastStartAt < 2f)
                LoggerInstance.Warning("Frame hitch of " + (int)frameMs + " ms right after an effect started (mod part of this frame: " + (int)modMs + " ms).");
        }

        /// <summary>
        /// True whenever something can happen: auto chaos on, the menu open or an effect still
        /// running. When false, the update and late-update paths stop right after reading hotkeys.
        /// </summary>
        bool Live { get { return _enabled || _menuOpen || _active.Count > 0; } }

        /// <summary>
        /// Switching off clears every effect at once. Switching on in a paused scene only
        /// reschedules; in a match it fires an effect immediately and then waits a full interval.
        /// </summary>
        void SetEnabled(bool on)
        {
            _enabled = on;
            if (!on)
            {
                ClearAll();
                Status("CHAOS MOD OFF", new Color(1f, 0.3f, 0.25f, 1f), 2.5f);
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
        /// Stamps the time so DrawMessages can show the text for the given seconds and fade it out.
        /// </summary>
        void Status(string text, Color col, float seconds)
        {
            _status = text;
            _statusAt = Time.unscaledTime;
            _statusLen = seconds;
            _statusColor = col;
        }

        /// <summary>
        /// Hotkeys are read before the Live check so the toggle and menu keys work while everything
        /// is idle. Each hotkey is polled once per frame, which matters because Pressed consumes a
        /// queued GUI press.
        /// </summary>
        void UpdateInner()
        {
            float now = Time.unscaledTime;
            bool toggle = Pressed(_kToggle);
            bool chaosNow = Pressed(_kNow);
            bool clear = Pressed(_kClear);
            if (Pressed(_kHud)) _hudOn = !_hudOn;
            if (toggle) SetEnabled(!_enabled);
            if (Pressed(_kMenu)) SetMenu(!_menuOpen);
            // Arrow, Enter and Escape keys only act on the menu while it is open.
            if (_menuOpen) MenuKeys();
            if (!Live) return;

            bool paused = IsPaused();
            // Clearing is honoured even with auto chaos off, as long as something is live.
            if (clear)
            {
                ClearAll();
                Status("ALL EFFECTS CLEARED", Color.white, 1.5f);
            }
            // Chaos-now with both auto chaos and the menu off only explains which keys to use.
            if (chaosNow && !_enabled && !_menuOpen)
                Status("Press " + _kToggle + " for auto chaos or " + _kMenu + " for the menu", Color.white, 2f);
            else if (chaosNow)
            {
                if (paused) Status("Chaos waits for a match", Color.white, 2f);
                else TriggerNow();
            }

            // While paused the deadline moves forward by the real frame time, so the countdown
            // resumes where it stopped when a match starts.
            if (paused) _nextEffectAt += Time.unscaledDeltaTime;
            else if (_enabled && now >= _nextEffectAt)
            {
                TriggerNow();
                ScheduleNext(_interval);
            }

            // Walked backwards so RemoveAt does not skip the next entry. An effect whose end time
            // has passed gets its stop call and is not ticked on that frame.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                ActiveEffect a = _active[i];
                if (now >= a.EndsAt)
                {
                    SafeCall(a.Effect.OnStop);
                    _active.RemoveAt(i);
                }
                else if (a.Effect.OnTick != null) RunChecked(a, a.Effect.OnTick);
            }

            // Time scale and camera overrides are reapplied every update in case the game reset
            // them.
            TimeHold();
            if (CamWanted) CamApply();

            // Prop contact and the physics guard each have their own try, so a failure in one
            // still lets the other and the cache pump run.
            try { SolidsTick(); }
            catch (Exception e)
            {
                if (_errLogged.Add("solids")) LoggerInstance.Warning("Prop contact check failed: " + e.Message);
            }
            // The velocity guard only runs in matches.
            try { if (!paused) PhysicsGuard(); }
            catch (Exception e)
            {
                if (_errLogged.Add("guard-fail")) LoggerInstance.Warning("Physics guard failed: " + e.Message);
            }
            // Scans are skipped in menus, keeping scene searches out of menu frames.
            if (!paused) PumpCaches(now);
        }

        /// <summary>
        /// Re-asserts the wanted time scale before each physics step as well.
        /// </summary>
        public override void OnFixedUpdate()
        {
            TimeHold();
        }

        /// <summary>
        /// Late callbacks run after every Update, so camera and time values set here are the ones
        /// in force when the frame is rendered.
        /// </summary>
        public override void OnLateUpdate()
        {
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
        /// Creates or loads each entry with its default, clamps numbers into fixed ranges, and
        /// saves so the file lists every entry. An exception leaves any fields not yet assigned at
        /// their defaults.
        /// </summary>
        void LoadConfig()
        {
            try
            {
                MelonPreferences_Category cat = MelonPreferences.CreateCategory("GangBeastsChaos");
                cat.SetFilePath("UserData/GangBeastsChaos.cfg");
                var interval    = cat.CreateEntry("EffectInterval", 25f);
                var duration    = cat.CreateEntry("EffectDuration", 45f);
                var firstDelay  = cat.CreateEntry("FirstEffectDelaySeconds", 2f);
                var maxActive   = cat.CreateEntry("MaxActiveEffects", 4);
                var startOn     = cat.CreateEntry("StartWithChaosOn", false);
                var showHud     = cat.CreateEntry("ShowHud", true);
                var pauseMenus  = cat.CreateEntry("PauseInMenus", true);
                var menuWords   = cat.CreateEntry("MenuSceneWords", "menu,lobby,boot,load,splash,select,customi");
                var hudCorner   = cat.CreateEntry("HudCorner", "BottomRight");
                var hudScale    = cat.CreateEntry("HudScale", 1f);
                var keyToggle   = cat.CreateEntry("KeyToggle", "F6");
                var keyNow      = cat.CreateEntry("KeyChaosNow", "F3");
                var keyClear    = cat.CreateEntry("KeyClearAll", "F9");
                var keyHud      = cat.CreateEntry("KeyHud", "F4");
                var keyMenu     = cat.CreateEntry("KeyMenu", "F5");
                var playerOnly  = cat.CreateEntry("PlayerOnlyEffects", true);
                var grabProps   = cat.CreateEntry("GrabbableProps", true);
                var disabled    = cat.CreateEntry("DisabledEffects", "");

                // Example: an EffectInterval of 1 becomes 3 seconds and 900 becomes 600.
                _interval = Mathf.Clamp(interval.Value, 3f, 600f);
                _duration = Mathf.Clamp(duration.Value, 3f, 600f);
                _firstDelay = Mathf.Clamp(firstDelay.Value, 0f, 120f);
                _maxActive = Mathf.Clamp(maxActive.Value, 1, 12);
                _startOn = startOn.Value;
                _playerOnly = playerOnly.Value;
                _grabProps = grabProps.Value;
                _showHud = showHud.Value;
                _pauseInMenus = pauseMenus.Value;
                _hudScale = Mathf.Clamp(hudScale.Value, 0.5f, 2.5f);
                // Only the prefix and suffix matter later; surrounding spaces are trimmed so "
                // BottomLeft " still works.
                _hudCorner = string.IsNullOrEmpty(hudCorner.Value) ? "BottomRight" : hudCorner.Value.Trim();
                // Key names are parsed ignoring case; an unknown name falls back to the default
                // key.
                _kToggle = ParseKey(keyToggle.Value, KeyCode.F6);
                _kNow = ParseKey(keyNow.Value, KeyCode.F3);
                _kClear = ParseKey(keyClear.Value, KeyCode.F9);
                _kHud = ParseKey(keyHud.Value, KeyCode.F4);
                _kMenu = ParseKey(keyMenu.Value, KeyCode.F5);

                // An empty MenuSceneWords keeps the built-in list; otherwise the config list
                // replaces it, trimmed and lowercased to match the lowercased scene name in
                // LooksLikeMenu.
                if (!string.IsNullOrEmpty(menuWords.Value))
                {
                    string[] words = menuWords.Value.Split(',');
                    for (int i = 0; i < words.Length; i++) words[i] = words[i].Trim().ToLowerInvariant();
                    _menuWords = words;
                }
                // Comma-separated names, trimmed; blank entries are ignored.
                string off = disabled.Value;
                if (!string.IsNullOrEmpty(off))
                {
                    foreach (string part in off.Split(','))
                    {
                        string name = part.Trim();
                        if (name.Length > 0) _disabled.Add(name);
                    }
                }
                // Saving writes every entry, including defaults just created, to the config file.
                MelonPreferences.Save();
            }
            catch (Exception e) { LoggerInstance.Warning("Could not load config, using defaults: " + e.Message); }
        }

        /// <summary>
        /// A null or unparsable name makes Enum.Parse throw, and the fallback key is returned.
        /// </summary>
        static KeyCode ParseKey(string s, KeyCode fallback)
        {
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }
            catch (Exception) { return fallback; }
        }

        /// <summary>
        /// Sets the deadline and the bar length together; _span is kept at least 0.1 so a zero
        /// first delay does not divide by zero in DrawBars.
        /// </summary>
        void ScheduleNext(float delay)
        {
            _nextEffectAt = Time.unscaledTime + delay;
            _span = Mathf.Max(0.1f, delay);
        }

        /// <summary>
        /// Paused only when pausing is enabled in config and the current scene looks like a menu.
        /// </summary>
        bool IsPaused() { return _pauseInMenus && _sceneIsMenu; }

        /// <summary>
        /// Compares by reference, so only this exact effect instance counts.
        /// </summary>
        bool IsActive(ChaosEffect e)
        {
            for (int i = 0; i < _active.Count; i++)
                if (_active[i].Effect == e) return true;
            return false;
        }

        /// <summary>
        /// Ready when every cache named by the needs has scanned at least once and found something.
        /// Any Beasts-category effect, or one needing tints or beasts, also needs a detected beast.
        /// Need.None passes every check.
        /// </summary>
        bool Ready(ChaosEffect e)
        {
            if ((e.Needs & Need.Bodies) != 0 && (!_cBodies.HasData || _dynCount == 0)) return false;
            if ((e.Category == "Beasts" || (e.Needs & (Need.Tints | Need.Beasts)) != 0) && _beastRoots.Count == 0) return false;
            if ((e.Needs & Need.Lights) != 0 && (!_cLights.HasData || _lights.Length == 0)) return false;
            if ((e.Needs & Need.Sources) != 0 && (!_cSources.HasData || _sources.Length == 0)) return false;
            if ((e.Needs & Need.Colliders) != 0 && (!_cColliders.HasData || _colliders.Length == 0)) return false;
            // Tints only need a finished scan; an empty tint list still counts as ready.
            if ((e.Needs & Need.Tints) != 0 && !_cTints.HasData) return false;
            return true;
        }

        /// <summary>
        /// Random choice that skips running effects and the 8 most recent names; if that leaves
        /// nothing it allows recent ones, and returns null only when every effect is running.
        /// Readiness is not checked, since caches may not be warm when this runs.
        /// </summary>
        ChaosEffect PickNext()
        {
            var pool = new List<ChaosEffect>();
            for (int i = 0; i < _all.Count; i++)
            {
                ChaosEffect e = _all[i];
                if (!IsActive(e) && !_recent.Contains(e.Name)) pool.Add(e);
            }
            if (pool.Count == 0)
                for (int i = 0; i < _all.Count; i++)
                    if (!IsActive(_all[i])) pool.Add(_all[i]);
            if (pool.Count == 0) return null;
            return pool[_rng.Next(pool.Count)];
        }

        /// <summary>
        /// Same rules as PickNext, but only effects whose caches already hold usable data qualify.
        /// </summary>
        ChaosEffect PickReady()
        {
            var pool = new List<ChaosEffect>();
            for (int i = 0; i < _all.Count; i++)
            {
                ChaosEffect e = _all[i];
                if (!IsActive(e) && !_recent.Contains(e.Name) && Ready(e)) pool.Add(e);
            }
            if (pool.Count == 0)
                for (int i = 0; i < _all.Count; i++)
                    if (!IsActive(_all[i]) && Ready(_all[i])) pool.Add(_all[i]);
            if (pool.Count == 0) return null;
            return pool[_rng.Next(pool.Count)];
        }

        /// <summary>
        /// Prefers the pre-picked _next. If it is missing, running or not ready, a random ready
        /// effect runs instead and _next is kept; if nothing is ready, an unready _next still
        /// starts, while a missing or running one is replaced by a fresh pick. _next is repicked
        /// once consumed or unusable.
        /// </summary>
        void TriggerNow()
        {
            ChaosEffect effect = _next;
            bool usedNext = true;
            if (effect == null || IsActive(effect) || !Ready(effect))
            {
                ChaosEffect ready = PickReady();
                if (ready != null) { effect = ready; usedNext = false; }
                else if (effect == null || IsActive(effect)) { effect = PickNext(); usedNext = true; }
            }
            if (effect == null) return;
            StartEffect(effect);
            if (usedNext || _next == null || IsActive(_next)) _next = PickNext();
        }

        /// <summary>
        /// Shows the name, evicts rivals, runs OnStart under a stopwatch and records the run.
        /// Same-group effects are stopped before the new start so their restore runs first and the
        /// new effect captures the game's own values rather than another effect's.
        /// </summary>
        void StartEffect(ChaosEffect effect)
        {
            _toast = effect.Name;
            _toastAt = Time.unscaledTime;
            _toastColor = CatColor(effect.Category);
            if (effect.Group != null)
            {
                // Walked backwards so removals do not skip entries.
                for (int i = _active.Count - 1; i >= 0; i--)
                {
                    if (_active[i].Effect.Group != effect.Group) continue;
                    SafeCall(_active[i].Effect.OnStop);
                    _active.RemoveAt(i);
                }
            }
            // Then the oldest entries are stopped until there is room. Example: with
            // MaxActiveEffects 4 and four running, index 0 is stopped; list order is start order.
            while (_active.Count >= _maxActive && _active.Count > 0)
            {
                SafeCall(_active[0].Effect.OnStop);
                _active.RemoveAt(0);
            }

            // Zeroed right before OnStart so the count reflects only this start.
            _hit = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            SafeCall(effect.OnStart);
            sw.Stop();
            _lastStartMs = (float)sw.Elapsed.TotalMilliseconds;
            _lastStartAt = Time.unscaledTime;
            // Example: with a 45 s duration, Silence at 0.4 lasts 18 s.
            float dur = _duration * effect.DurMul;
            _active.Add(new ActiveEffect { Effect = effect, EndsAt = Time.unscaledTime + dur, Duration = dur,
                                           Verified = effect.OnStart != null && _hit > 0 });
            // Keeps the 8 most recent names for PickNext and PickReady to avoid.
            _recent.Add(effect.Name);
            if (_recent.Count > 8) _recent.RemoveAt(0);

            LoggerInstance.Msg("Chaos: " + effect.Name + " (start " + sw.ElapsedMilliseconds + " ms, changed " + _hit + ")");
            // The warning is limited to start-only effects, since ones with ticks may still find
            // objects later.
            if (effect.OnStart != null && effect.OnTick == null && effect.OnLate == null && _hit == 0)
                LoggerInstance.Warning("Effect '" + effect.Name + "' changed nothing (no matching objects found).");
            if (sw.ElapsedMilliseconds > 100L)
                LoggerInstance.Warning("Effect '" + effect.Name + "' started slowly (" + sw.ElapsedMilliseconds + " ms). Please send this log line.");
        }

        // ---------------------------------------------------------------- manual menu
        List<string> Cats()
        {
            // Computed once; a tab appears in the order its first effect was added.
            if (_cats == null)
            {
                _cats = new List<string>();
                for (int i = 0; i < _all.Count; i++)
                    if (!_cats.Contains(_all[i].Category)) _cats.Add(_all[i].Category);
            }
            return _cats;
        }

        /// <summary>
        /// Out-of-range indexes are clamped to the nearest tab; an empty category list yields no
        /// items.
        /// </summary>
        List<ChaosEffect> CatItems(int cat)
        {
            var items = new List<ChaosEffect>();
            List<string> cats = Cats();
            if (cats.Count == 0) return items;
            string name = cats[Mathf.Clamp(cat, 0, cats.Count - 1)];
            for (int i = 0; i < _all.Count; i++)
                if (_all[i].Category == name) items.Add(_all[i]);
            return items;
        }

        /// <summary>
        /// Opening saves the cursor state, frees the cursor and drops arrow, Enter and Escape
        /// presses already queued, so they do not act on the fresh menu. Closing restores the saved
        /// cursor. Calling with the current state does nothing.
        /// </summary>
        void SetMenu(bool open)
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
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    if (IsPaused()) Status("Effects can only start in a match", Color.white, 3f);
                }
                else if (_curSaved)
                {
                    Cursor.lockState = _curLock;
                    Cursor.visible = _curVisible;
                }
            }
            catch (Exception e)
            {
                if (_errLogged.Add("cursor")) LoggerInstance.Warning("Cursor change failed: " + e.Message);
            }
        }

        /// <summary>
        /// Re-frees the cursor every frame in case the game locks it again, then handles tab, item
        /// and Enter keys.
        /// </summary>
        void MenuKeys()
        {
            try
            {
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
            // Adding cats.Count before subtracting keeps the index non-negative: with 9 tabs, left
            // from 0 gives (0 + 9 - 1) % 9 = 8.
            if (Pressed(KeyCode.RightArrow)) { _menuCat = (_menuCat + 1) % cats.Count; _menuSel = 0; }
            if (Pressed(KeyCode.LeftArrow)) { _menuCat = (_menuCat + cats.Count - 1) % cats.Count; _menuSel = 0; }
            List<ChaosEffect> items = CatItems(_menuCat);
            if (items.Count == 0) return;
            // The selection is reset when switching leaves it beyond a shorter item list.
            if (_menuSel >= items.Count) _menuSel = 0;
            if (Pressed(KeyCode.DownArrow)) _menuSel = (_menuSel + 1) % items.Count;
            if (Pressed(KeyCode.UpArrow)) _menuSel = (_menuSel + items.Count - 1) % items.Count;
            // Both Enter keys start or stop the selected item through ManualStart.
            if (Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter)) ManualStart(items[_menuSel]);
        }

        /// <summary>
        /// Works as a toggle: a running effect is stopped instead of restarted. Starting is refused
        /// in menus. Unlike TriggerNow it does not check Ready, so an effect can start with nothing
        /// to act on, which the status line then reports for start-only effects.
        /// </summary>
        void ManualStart(ChaosEffect e)
        {
            if (e == null) return;
            for (int i = 0; i < _active.Count; i++)
            {
                if (_active[i].Effect != e) continue;
                SafeCall(e.OnStop);
                _active.RemoveAt(i);
                Status(e.Name + " stopped", Color.white, 1.5f);
                return;
            }
            if (IsPaused())
            {
                Status("Effects can only start in a match", Color.white, 2f);
                return;
            }
            StartEffect(e);
            if (e.OnStart != null && e.OnTick == null && e.OnLate == null && _hit == 0)
                Status(e.Name + ": nothing to affect right now", new Color(1f, 0.7f, 0.3f, 1f), 2.5f);
        }

        /// <summary>
        /// Layout is recomputed from the scale and screen on every call, and the saved position is
        /// clamped so the panel stays on screen after a resize or drag. Example: at scale 1 on
        /// 1920x1080 the panel is 720x328 and is first placed at x = 600, y = max(10, 752 * 0.3) =
        /// 225.6.
        /// </summary>
        Rect MenuPanel()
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

        /// <summary>
        /// The title strip is the drag handle used by MenuClick.
        /// </summary>
        Rect MenuTitle()
        {
            Rect p = MenuPanel();
            return new Rect(p.x, p.y, p.width, 38f * _hudScale);
        }

        /// <summary>
        /// Small square near the top-right corner of the panel.
        /// </summary>
        Rect MenuClose()
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            return new Rect(p.x + p.width - 30f * s, p.y + 10f * s, 22f * s, 22f * s);
        }

        /// <summary>
        /// Splits the panel width into n equal tabs with a 3-pixel gap.
        /// </summary>
        Rect MenuTab(int i, int n)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 16f) / n;
            return new Rect(p.x + 8f + i * w, p.y + 44f * s, w - 3f, 28f * s);
        }

        /// <summary>
        /// Items fill a two-column grid seven rows deep, so index 9 lands in column 1, row 2; the
        /// click and draw loops stop at 14 items.
        /// </summary>
        Rect MenuItem(int j)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 24f) * 0.5f;
            int col = j / 7;
            int row = j % 7;
            return new Rect(p.x + 8f + col * (w + 8f), p.y + 80f * s + row * 30f * s, w, 28f * s);
        }

        /// <summary>
        /// Three equal buttons along the bottom of the panel: random, clear and auto toggle.
        /// </summary>
        Rect MenuButton(int k)
        {
            Rect p = MenuPanel();
            float s = _hudScale;
            float w = (p.width - 16f - 16f) / 3f;
            return new Rect(p.x + 8f + k * (w + 8f), p.y + 296f * s, w, 26f * s);
        }

        /// <summary>
        /// Mouse-up always ends a drag, and drag events move the panel only when the drag began on
        /// the title. Only left-button presses reach MenuClick. Using the event marks it as
        /// consumed for other GUI code.
        /// </summary>
        void MenuMouse(Event ev)
        {
            Vector2 m = ev.mousePosition;
            if (ev.type == EventType.MouseUp) { _dragging = false; return; }
            if (ev.type == EventType.MouseDrag)
            {
                if (_dragging) { _menuPos = m - _dragOff; ev.Use(); }
                return;
            }
            if (ev.button != 0) return;
            if (MenuClick(m)) ev.Use();
        }

        /// <summary>
        /// Hit-tests in priority order: close box, title bar, tabs, items, then buttons. Any click
        /// inside the panel returns true, even on empty space, so it is consumed; clicks outside
        /// return false and pass through.
        /// </summary>
        bool MenuClick(Vector2 m)
        {
            List<string> cats = Cats();
            if (cats.Count == 0) return false;
            Rect panel = MenuPanel();
            if (!panel.Contains(m)) return false;
            if (MenuClose().Contains(m)) { SetMenu(false); return true; }
            if (MenuTitle().Contains(m))
            {
                _dragging = true;
                _dragOff = m - new Vector2(panel.x, panel.y);
                return true;
            }
            for (int i = 0; i < cats.Count; i++)
            {
                if (!MenuTab(i, cats.Count).Contains(m)) continue;
                _menuCat = i;
                _menuSel = 0;
                return true;
            }
            List<ChaosEffect> items = CatItems(_menuCat);
            for (int i = 0; i < items.Count && i < 14; i++)
            {
                if (!MenuItem(i).Contains(m)) continue;
                _menuSel = i;
                ManualStart(items[i]);
                return true;
            }
            if (MenuButton(0).Contains(m)) { ManualRandom(); return true; }
            if (MenuButton(1).Contains(m))
            {
                ClearAll();
                Status("ALL EFFECTS CLEARED", Color.white, 1.5f);
                return true;
            }
            if (MenuButton(2).Contains(m)) { SetEnabled(!_enabled); return true; }
            return true;
        }

        /// <summary>
        /// Picks only from ready effects, so a menu random pick always has data to act on.
        /// </summary>
        void ManualRandom()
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
        /// Returns the running instance for an effect, or null when it is not running.
        /// </summary>
        ActiveEffect FindActive(ChaosEffect e)
        {
            for (int i = 0; i < _active.Count; i++)
                if (_active[i].Effect == e) return _active[i];
            return null;
        }

        /// <summary>
        /// Lights up in the button colour under the mouse and keeps a 3-pixel strip of that colour
        /// along the bottom.
        /// </summary>
        void DrawButton(Rect r, string text, Vector2 mouse, Color col)
        {
            bool over = r.Contains(mouse);
            DrawBox(r.x, r.y, r.width, r.height, over ? new Color(col.r, col.g, col.b, 1f) : new Color(0.2f, 0.2f, 0.22f, 1f));
            DrawBox(r.x, r.y + r.height - 3f, r.width, 3f, col);
            DrawText(r.x + 10f, r.y + 4f * _hudScale, r.width, r.height, text, _style, Color.white);
        }

        /// <summary>
        /// Drawn on Repaint using the same Rect helpers as MenuClick, so what is drawn and what is
        /// clickable line up.
        /// </summary>
        void DrawMenu()
        {
            List<string> cats = Cats();
            if (cats.Count == 0) return;
            float s = _hudScale;
            Rect panel = MenuPanel();
            Vector2 mouse = Event.current.mousePosition;
            float now = Time.unscaledTime;

            // Offset shadow first, then a border and the panel body, so later boxes paint over
            // them.
            DrawBox(panel.x + 6f, panel.y + 6f, panel.width, panel.height, new Color(0f, 0f, 0f, 0.55f));
            DrawBox(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f, Color.black);
            DrawBox(panel.x, panel.y, panel.width, panel.height, Color.black);
            float stripe = 14f * s;
            int stripes = Mathf.CeilToInt(panel.width / stripe);
            for (int i = 0; i < stripes; i++)
                DrawBox(panel.x + i * stripe, panel.y, Mathf.Min(stripe, panel.width - i * stripe), 6f * s, Color.black);

            DrawText(panel.x + 12f, panel.y + 9f * s, 260f, 30f * s, "CHAOS MENU", _mid, Color.white);
            DrawText(panel.x + 175f * s, panel.y + 14f * s, 300f, 24f * s,
                     _enabled ? "auto chaos is ON" : "manual - nothing starts by itself", _style, new Color(1f, 1f, 1f, 0.55f));

            Rect close = MenuClose();
            bool overClose = close.Contains(mouse);
            DrawBox(close.x, close.y, close.width, close.height, overClose ? new Color(0.9f, 0.2f, 0.18f, 1f) : new Color(0.25f, 0.25f, 0.28f, 1f));
            DrawText(close.x + 6f * s, close.y + 2f * s, close.width, close.height, "X", _style, Color.white);

            for (int i = 0; i < cats.Count; i++)
            {
                Rect tab = MenuTab(i, cats.Count);
                Color cc = CatColor(cats[i]);
                bool sel = i == _menuCat;
                DrawBox(tab.x, tab.y, tab.width, tab.height,
                        sel ? new Color(cc.r, cc.g, cc.b, 1f)
                            : tab.Contains(mouse) ? new Color(0.28f, 0.28f, 0.31f, 1f) : new Color(0.18f, 0.18f, 0.2f, 1f));
                if (!sel) DrawBox(tab.x, tab.y + tab.height - 3f, tab.width, 3f, cc);
                DrawText(tab.x + 6f, tab.y + 4f * s, tab.width, tab.height, cats[i], _style, Color.white);
            }

            List<ChaosEffect> items = CatItems(_menuCat);
            // Guards against a selection left beyond the end of a shorter category.
            if (_menuSel >= items.Count) _menuSel = 0;
            for (int i = 0; i < items.Count && i < 14; i++)
            {
                Rect r = MenuItem(i);
                ChaosEffect e = items[i];
                Color cc = CatColor(e.Category);
                ActiveEffect act = FindActive(e);
                bool over = r.Contains(mouse);
                Color bg = act != null ? new Color(cc.r * 0.55f, cc.g * 0.55f, cc.b * 0.55f, 1f)
                         : over ? new Color(0.3f, 0.3f, 0.33f, 1f) : new Color(0.17f, 0.17f, 0.19f, 1f);
                DrawBox(r.x, r.y, r.width, r.height, bg);
                DrawBox(r.x, r.y, (i == _menuSel ? 8f : 4f) * s, r.height, cc);
                string label = e.Name;
                // Marks effects whose caches are not ready; they can still be started from the
                // menu.
                if (act == null && !Ready(e)) label += "  (loading)";
                DrawText(r.x + 14f * s, r.y + 5f * s, r.width, r.height, label, _style, Color.white);
                if (act != null)
                {
                    float left = Mathf.Max(0f, act.EndsAt - now);
                    // White strip along the bottom shrinks with the remaining time of a running
                    // effect.
                    DrawBox(r.x, r.y + r.height - 3f, r.width * Mathf.Clamp01(left / Mathf.Max(0.1f, act.Duration)), 3f, Color.white);
                    DrawText(r.x + r.width - 44f * s, r.y + 5f * s, 60f, r.height, Mathf.CeilToInt(left) + "s", _style, Color.white);
                }
            }

            DrawButton(MenuButton(0), "RANDOM ONE", mouse, new Color(0.35f, 0.65f, 1f, 1f));
            DrawButton(MenuButton(1), "CLEAR ALL", mouse, new Color(1f, 0.4f, 0.3f, 1f));
            DrawButton(MenuButton(2), _enabled ? "AUTO: ON" : "AUTO: OFF", mouse,
                       _enabled ? new Color(0.4f, 0.9f, 0.45f, 1f) : new Color(0.6f, 0.6f, 0.65f, 1f));
        }

        // ---------------------------------------------------------------- running effects
        void ClearAll()
        {
            // Every running effect gets its own stop first; the global restores afterwards cover
            // spawned props and any gravity, time or camera change still in place.
            for (int i = 0; i < _active.Count; i++) SafeCall(_active[i].Effect.OnStop);
            _active.Clear();
            DestroySpawned();
            RestoreGravity();
            RestoreTime();
            // Zero wants make CamApply reset every camera it changed.
            _wantFov = 0f;
            _wantRoll = 0f;
            CamApply();
        }

        /// <summary>
        /// Verified effects tick without bookkeeping. Otherwise _hit is zeroed around the tick; the
        /// first tick that changes something verifies the effect, and after 300 empty ticks, about
        /// 5 s at 60 fps, it is marked verified with a warning so checking stops.
        /// </summary>
        void RunChecked(ActiveEffect a, Action act)
        {
            if (a.Verified) { TickSafe(act, a.Effect.Name); return; }
            _hit = 0;
            TickSafe(act, a.Effect.Name);
            if (_hit > 0) { a.Verified = true; return; }
            a.Ticks++;
            if (a.Ticks >= 300)
            {
                a.Verified = true;
                LoggerInstance.Warning("Effect '" + a.Effect.Name + "' is running but changes nothing.");
            }
        }

        /// <summary>
        /// Used for starts and stops; every failure is logged in full, unlike TickSafe.
        /// </summary>
        void SafeCall(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { LoggerInstance.Error(e.ToString()); }
        }

        /// <summary>
        /// Tick failures are logged once per effect name, since a failing tick would otherwise log
        /// every frame.
        /// </summary>
        void TickSafe(Action a, string name)
        {
            try { a(); }
            catch (Exception e)
            {
                if (_errLogged.Add(name)) LoggerInstance.Error("Effect '" + name + "' tick failed: " + e.Message);
            }
        }

        // ---------------------------------------------------------------- scene scans
        void RebuildBeasts()
        {
            // A beast is guessed from structure: a root owning at least 6 non-kinematic
            // rigidbodies with at most 60 direct children. Example: a ragdoll root with 12 bodies
            // and 20 children qualifies, while a level root with hundreds of children does not.
            // _dynCount counts every non-kinematic body.
            _beastRoots.Clear();
            _beastBodies.Clear();
            _dynCount = 0;
            var counts = new Dictionary<int, int>();
            var rootsById = new Dictionary<int, Transform>();
            // Entries stay 0 for skipped bodies, and the final loop skips 0.
            int[] rootOf = new int[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
            {
                Rigidbody rb = _bodies[i];
                if (rb == null || rb.isKinematic) continue;
                _dynCount++;
                Transform root = rb.transform.root;
                if (root == null) continue;
                int id = root.GetInstanceID();
                rootOf[i] = id;
                int n;
                counts.TryGetValue(id, out n);
                counts[id] = n + 1;
                rootsById[id] = root;
            }
            var beastIds = new HashSet<int>();
            foreach (KeyValuePair<int, int> kv in counts)
            {
                if (kv.Value >= 6 && rootsById[kv.Key].childCount <= 60)
                {
                    beastIds.Add(kv.Key);
                    _beastRoots.Add(rootsById[kv.Key]);
                }
            }
            for (int i = 0; i < _bodies.Length; i++)
                if (rootOf[i] != 0 && beastIds.Contains(rootOf[i])) _beastBodies.Add(_bodies[i]);
        }

        /// <summary>
        /// Returns every detected beast, or with PlayerOnlyEffects only those matched to the local
        /// player. A match is reused for 4 s while all its entries still exist. With one beast or
        /// none there is nothing to narrow, and every beast is returned.
        /// </summary>
        List<Transform> TargetRoots()
        {
            // Refreshes the beast list first if the body cache is stale.
            Bodies();
            var all = new List<Transform>(_beastRoots);
            all.RemoveAll(r => r == null);
            if (!_playerOnly || all.Count <= 1) return all;

            float now = Time.unscaledTime;
            if (now - _playerAt < 4f && _playerRoots.Count > 0)
            {
                bool intact = true;
                for (int i = 0; i < _playerRoots.Count; i++)
                    if (_playerRoots[i] == null) intact = false;
                if (intact) return _playerRoots;
            }
            _playerAt = now;
            var found = new List<Transform>();
            try
            {
                GameLink.LocalPlayerRoots(_localRoots);
                for (int h = 0; h < _localRoots.Count; h++)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        // A beast matches when it is, contains or sits inside a root reported by
                        // GameLink.
                        if (all[i] == _localRoots[h] || _localRoots[h].IsChildOf(all[i]) || all[i].IsChildOf(_localRoots[h]))
                            if (!found.Contains(all[i])) found.Add(all[i]);
                    }
                }
                // Keyed by scene name, so the match summary is logged once per scene.
                string key = "local-" + _sceneName;
                if (_errLogged.Add(key))
                    LoggerInstance.Msg("Local players reported by the game: " + _localRoots.Count + ", matched to beasts: " + found.Count
                                       + (found.Count > 0 ? " (" + found[0].name + ")" : "") + ", beasts in scene: " + all.Count);
            }
            catch (Exception e)
            {
                if (_errLogged.Add("local")) LoggerInstance.Warning("Could not find the local player: " + e.Message);
            }
            // With no match, one beast is chosen and remembered by instance id so later refreshes
            // keep targeting the same one.
            if (found.Count == 0)
            {
                Transform pick = null;
                for (int i = 0; i < all.Count; i++)
                    if (all[i].GetInstanceID() == _playerFallbackId) pick = all[i];
                if (pick == null)
                {
                    pick = all[0];
                    _playerFallbackId = pick.GetInstanceID();
                }
                found.Add(pick);
            }
            _playerRoots = found;
            return found;
        }

        /// <summary>
        /// Bodies rescan at least every 3 s and rebuild the beast list right after each scan; the
        /// other caches use the Cache default minimum of 1.5 s.
        /// </summary>
        void SetupCaches()
        {
            _cBodies = new Cache { Min = 3f, Interval = 3f, Scan = () =>
            {
                _bodies = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
                RebuildBeasts();
            } };
            _cLights = new Cache { Scan = () => { _lights = UnityEngine.Object.FindObjectsOfType<Light>(); } };
            _cSources = new Cache { Scan = () => { _sources = UnityEngine.Object.FindObjectsOfType<AudioSource>(); } };
            _cColliders = new Cache { Scan = () => { _colliders = UnityEngine.Object.FindObjectsOfType<Collider>(); } };
            _cTints = new Cache { Scan = ScanTints };
        }

        /// <summary>
        /// Forgets every scan result and everything derived from scene objects, so the next uses
        /// rescan the new scene.
        /// </summary>
        void InvalidateCaches()
        {
            Cache[] caches = { _cBodies, _cLights, _cSources, _cColliders, _cTints };
            for (int i = 0; i < caches.Length; i++)
            {
                caches[i].HasData = false;
                caches[i].LastAt = -999f;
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
            // On scene load this runs after ClearAll, whose stop calls have already put out any
            // fire.
            _burns.Clear();
            _immune.Clear();
        }

        /// <summary>
        /// A failed scan still marks the cache as having data and stamps the time, so it is not
        /// retried every frame. Example: a 120 ms scan gives Interval = clamp(3, Min, 30), that is
        /// 3 s for the body cache; a 2 s scan gives 50, clamped to 30 s.
        /// </summary>
        void RunScan(Cache c)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { c.Scan(); }
            catch (Exception e) { LoggerInstance.Error("Scene scan failed: " + e.Message); }
            sw.Stop();
            c.LastMs = (float)sw.Elapsed.TotalMilliseconds;
            c.LastAt = Time.unscaledTime;
            c.HasData = true;
            c.Interval = Mathf.Clamp(c.LastMs / 40f, c.Min, 30f);
        }

        /// <summary>
        /// Stale when never scanned or older than the larger of minAge and 1.5 times the interval.
        /// Example: the body cache with a 3 s interval and minAge 4 is stale after 4.5 s.
        /// </summary>
        bool Stale(Cache c, float minAge)
        {
            if (!c.HasData) return true;
            return Time.unscaledTime - c.LastAt > Mathf.Max(minAge, c.Interval * 1.5f);
        }

        // At most one scan per frame, for what running or upcoming effects need.
        void PumpCaches(float now)
        {
            // Bodies are always wanted because beasts come from that scan. Running effects add
            // only body and tint needs, since lights, sources and colliders are captured at start;
            // the upcoming effect adds all its needs in its last 4 seconds.
            Need want = Need.Bodies;
            for (int i = 0; i < _active.Count; i++) want |= _active[i].Effect.Needs & (Need.Bodies | Need.Tints);
            if (_next != null && _nextEffectAt - now < 4f) want |= _next.Needs;
            // Checked in a fixed order and stopped after the first scan, so one frame pays for at
            // most one search.
            if (TryPump(want, Need.Bodies, _cBodies, now)) return;
            if (TryPump(want, Need.Lights, _cLights, now)) return;
            if (TryPump(want, Need.Sources, _cSources, now)) return;
            if (TryPump(want, Need.Colliders, _cColliders, now)) return;
            TryPump(want, Need.Tints, _cTints, now);
        }

        /// <summary>
        /// Scans when the flag is wanted and the cache is empty or older than its interval; returns
        /// whether it scanned.
        /// </summary>
        bool TryPump(Need mask, Need flag, Cache c, float now)
        {
            if ((mask & flag) == 0) return false;
            if (c.HasData && now - c.LastAt < c.Interval) return false;
            RunScan(c);
            return true;
        }

        /// <summary>
        /// These accessors scan on the spot when stale, so effect code sees fresh data at the cost
        /// of a scan inside that call.
        /// </summary>
        Rigidbody[] Bodies() { if (Stale(_cBodies, 4f)) RunScan(_cBodies); return _bodies; }
        Light[] Lights() { if (Stale(_cLights, 10f)) RunScan(_cLights); return _lights; }
        AudioSource[] Sources() { if (Stale(_cSources, 10f)) RunScan(_cSources); return _sources; }
        Collider[] Colliders() { if (Stale(_cColliders, 10f)) RunScan(_cColliders); return _colliders; }

        /// <summary>
        /// Calls f for every non-kinematic rigidbody in the latest scan, props and beasts alike,
        /// counting each one as a change.
        /// </summary>
        void ForEachBody(Action<Rigidbody> f)
        {
            foreach (Rigidbody rb in Bodies())
            {
                if (rb == null || rb.isKinematic) continue;
                f(rb);
                _hit++;
            }
        }

        /// <summary>
        /// Average of target beast centres; falls back to all scanned bodies, kinematic ones
        /// included, then to the origin when nothing exists.
        /// </summary>
        Vector3 CenterOfBodies()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            List<Transform> roots = TargetRoots();
            for (int i = 0; i < roots.Count; i++)
            {
                if (roots[i] == null) continue;
                sum += RootPos(roots[i]);
                n++;
            }
            if (n == 0)
            {
                foreach (Rigidbody rb in Bodies())
                {
                    if (rb == null) continue;
                    sum += rb.position;
                    n++;
                }
            }
            return n > 0 ? sum / n : Vector3.zero;
        }

        /// <summary>
        /// Unknown categories get grey; the same colours tint toasts, bars, tabs and menu items.
        /// </summary>
        static Color CatColor(string cat)
        {
            switch (cat)
            {
                case "Gravity": return new Color(0.35f, 0.65f, 1f, 0.95f);
                case "Time":    return new Color(1f, 0.85f, 0.2f, 0.95f);
                case "Physics": return new Color(1f, 0.4f, 0.3f, 0.95f);
                case "Beasts":  return new Color(0.4f, 0.9f, 0.45f, 0.95f);
                case "World":   return new Color(0.2f, 0.85f, 0.85f, 0.95f);
                case "Camera":  return new Color(0.9f, 0.5f, 1f, 0.95f);
                case "Visual":  return new Color(1f, 0.55f, 0.85f, 0.95f);
                case "Audio":   return new Color(0.7f, 0.75f, 0.9f, 0.95f);
                case "Props":   return new Color(1f, 0.6f, 0.2f, 0.95f);
                default:        return new Color(0.8f, 0.8f, 0.8f, 0.95f);
            }
        }

        // ---------------------------------------------------------------- key input
        bool Pressed(KeyCode k)
        {
            // Reads the legacy Input API until it throws once, then relies on keys queued by OnGUI
            // alone, which OnGUI queues only then. Removing the queued key makes each GUI press
            // count once.
            bool down = false;
            if (_legacyOk)
            {
                try { down = Input.GetKeyDown(k); }
                catch (Exception)
                {
                    _legacyOk = false;
                    LoggerInstance.Msg("Old Input API is off in this game; reading hotkeys from the GUI event stream instead.");
                }
            }
            if (_pending.Remove(k)) down = true;
            return down;
        }

        /// <summary>
        /// _held keeps OS key repeats from queueing a key again until its KeyUp arrives. Nothing is
        /// queued while the legacy Input API reports the same press itself.
        /// </summary>
        void CaptureKeys(Event ev)
        {
            if (ev.type == EventType.KeyDown)
            {
                if (!_legacyOk && ev.keyCode != KeyCode.None && _held.Add(ev.keyCode)) _pending.Add(ev.keyCode);
            }
            else if (ev.type == EventType.KeyUp) _held.Remove(ev.keyCode);
        }

        // ---------------------------------------------------------------- drawing
        public override void OnGUI()
        {
            // OnGUI runs several times a frame with different event types: key events feed the
            // input queue, mouse events drive the open menu, and drawing happens only on Repaint.
            Event ev = Event.current;
            if (ev == null) return;
            if (ev.type == EventType.KeyDown || ev.type == EventType.KeyUp)
            {
                CaptureKeys(ev);
                return;
            }
            if (_menuOpen && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp))
            {
                try { MenuMouse(ev); }
                catch (Exception e)
                {
                    if (_errLogged.Add("menu-click")) LoggerInstance.Warning("Menu click failed: " + e.Message);
                }
                return;
            }
            if (ev.type != EventType.Repaint) return;
            // GUI.color is reset in finally so a failure mid-draw does not tint other GUI drawn
            // afterwards.
            try { DrawAll(); }
            catch (Exception e)
            {
                if (_errLogged.Add("gui")) LoggerInstance.Error("Chaos GUI failed: " + e.Message);
            }
            finally { GUI.color = Color.white; }
        }

        /// <summary>
        /// Isolates each HUD part; the first failure of a part is logged once, with its text cut to
        /// 500 characters.
        /// </summary>
        void Guard(string name, Action act)
        {
            try { act(); }
            catch (Exception e)
            {
                if (_errLogged.Add("gui-" + name))
                {
                    string text = e.ToString();
                    LoggerInstance.Error("Chaos GUI part '" + name + "' failed: " + (text.Length > 500 ? text.Substring(0, 500) : text));
                }
            }
        }

        /// <summary>
        /// Font sizes are reapplied on each repaint from the HUD scale: 15, 32 and 21 at scale 1,
        /// and 30, 64 and 42 at scale 2.
        /// </summary>
        void EnsureStyles()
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

        /// <summary>
        /// Messages draw first, then bars or the off-hint, then the menu on top.
        /// </summary>
        void DrawAll()
        {
            Guard("styles", EnsureStyles);
            if (_style == null || _big == null || _mid == null) return;
            Guard("messages", DrawMessages);
            if (Live)
            {
                if (_hudOn) Guard("bars", DrawBars);
            }
            else if (_hudOn && Time.unscaledTime < _offHintUntil) Guard("hint", DrawOffHint);
            if (_menuOpen) Guard("menu", DrawMenu);
        }

        /// <summary>
        /// Pinned to the bottom-left corner regardless of the HUD corner setting.
        /// </summary>
        void DrawOffHint()
        {
            DrawText(14f, Screen.height - 30f * _hudScale, 520f, 26f * _hudScale,
                     "Chaos mod is OFF. " + _kToggle + " = auto chaos, " + _kMenu + " = pick effects.", _style, new Color(1f, 1f, 1f, 0.8f));
        }

        /// <summary>
        /// The status line shows even when idle, the effect-name toast only while Live; they fade
        /// over their last 0.6 s and 0.8 s. Width assumes 0.55 of the font size per character: a
        /// 20-character status at scale 1 is 20 * 32 * 0.55 + 40 = 392 px.
        /// </summary>
        void DrawMessages()
        {
            float sw = Screen.width;
            float sh = Screen.height;
            float now = Time.unscaledTime;
            float sinceStatus = now - _statusAt;
            if (sinceStatus >= 0f && sinceStatus <= _statusLen)
            {
                float alpha = Mathf.Clamp01((_statusLen - sinceStatus) / 0.6f);
                float w = Mathf.Min(sw - 20f, _status.Length * 32f * _hudScale * 0.55f + 40f);
                DrawText((sw - w) * 0.5f, sh * 0.22f, w + 40f, 46f * _hudScale, _status, _big,
                         new Color(_statusColor.r, _statusColor.g, _statusColor.b, alpha));
            }
            if (!Live) return;
            float sinceToast = now - _toastAt;
            if (sinceToast >= 0f && sinceToast <= 3f)
            {
                float alpha = Mathf.Clamp01((3f - sinceToast) / 0.8f);
                float w = Mathf.Min(sw - 20f, _toast.Length * 32f * _hudScale * 0.55f + 40f);
                DrawText((sw - w) * 0.5f, sh * 0.22f + 52f * _hudScale, w + 40f, 46f * _hudScale, _toast, _big,
                         new Color(_toastColor.r, _toastColor.g, _toastColor.b, alpha));
            }
        }

        /// <summary>
        /// One countdown row while auto chaos is on, then one row per running effect in list order,
        /// stacked downward from the chosen corner. Example: at scale 1, BottomRight and two rows,
        /// the total is 56 px and the first row starts 70 px above the bottom.
        /// </summary>
        void DrawBars()
        {
            float sw = Screen.width;
            float sh = Screen.height;
            float now = Time.unscaledTime;
            bool paused = IsPaused();
            float s = _hudScale;
            float w = 280f * s;
            float h = 24f * s;
            float gap = 4f * s;
            float margin = 14f * s;
            int rows = (_enabled ? 1 : 0) + _active.Count;
            if (rows == 0) return;
            float total = rows * (h + gap);
            bool right = _hudCorner.EndsWith("Right", StringComparison.OrdinalIgnoreCase);
            bool bottom = _hudCorner.StartsWith("Bottom", StringComparison.OrdinalIgnoreCase);
            float x = right ? sw - w - margin : margin;
            float y = bottom ? sh - total - margin : margin;
            if (_enabled)
            {
                float left = Mathf.Max(0f, _nextEffectAt - now);
                // Fill grows from 0 to 1 as the deadline nears: with a 25 s span and 10 s left it
                // is 0.6. Paused scenes show an empty bar.
                float frac = paused ? 0f : Mathf.Clamp01(1f - left / _span);
                DrawBar(x, y, w, h, frac, new Color(1f, 0.55f, 0.1f, 0.8f));
                string label = paused ? "CHAOS ON - waiting for a match" : "NEXT CHAOS IN " + Mathf.CeilToInt(left) + "s";
                DrawText(x + 8f * s, y + 2f * s, w, h, label, _style, Color.white);
                y += h + gap;
            }
            for (int i = 0; i < _active.Count; i++)
            {
                ActiveEffect a = _active[i];
                float left = Mathf.Max(0f, a.EndsAt - now);
                Color cc = CatColor(a.Effect.Category);
                DrawBar(x, y, w, h, Mathf.Clamp01(left / Mathf.Max(0.1f, a.Duration)), new Color(cc.r, cc.g, cc.b, 0.75f));
                DrawText(x + 8f * s, y + 2f * s, w, h, a.Effect.Name + "   " + Mathf.CeilToInt(left) + "s", _style, Color.white);
                y += h + gap;
            }
        }

        /// <summary>
        /// Returns false once text bars are in use; otherwise builds the white-texture style on
        /// first call.
        /// </summary>
        bool EnsureBarStyle()
        {
            if (_textBars) return false;
            if (_barStyle != null) return true;
            try
            {
                var st = new GUIStyle();
                st.normal.background = Texture2D.whiteTexture;
                _barStyle = st;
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
        /// Draws a rectangle as a label with the white texture as background, tinted by GUI.color;
        /// does nothing in text-bar mode.
        /// </summary>
        void DrawBox(float x, float y, float w, float h, Color col)
        {
            if (!EnsureBarStyle()) return;
            GUI.color = col;
            GUI.Label(new Rect(x, y, w, h), "", _barStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Filled bar when boxes work, otherwise a 10-cell text gauge: a fraction of 0.46 rounds to
        /// 5 filled cells.
        /// </summary>
        void DrawBar(float x, float y, float w, float h, float fraction, Color fill)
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
            const int cells = 10;
            int filled = Mathf.RoundToInt(cells * fraction);
            DrawText(x + w * 0.66f, y + 2f, w * 0.34f, h, "[" + new string('|', filled) + new string('.', cells - filled) + "]", _style, fill);
        }

        /// <summary>
        /// Draws a black copy one pixel down and right first as a shadow, with the same alpha as
        /// the text.
        /// </summary>
        static void DrawText(float x, float y, float w, float h, string text, GUIStyle style, Color col)
        {
            GUI.color = new Color(0f, 0f, 0f, col.a);
            GUI.Label(new Rect(x + 1f, y + 1f, w, h), text, style);
            GUI.color = col;
            GUI.Label(new Rect(x, y, w, h), text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Marks generated textures, materials and clips so Unity's unused-asset cleanup does not
        /// unload them while they are cached in fields.
        /// </summary>
        static void Keep(UnityEngine.Object o)
        {
            if (o != null) o.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        // ---------------------------------------------------------------- effects
        void Add(string cat, string name, Need needs, Action start, Action tick = null,
                 Action stop = null, string group = null, float durMul = 1f, Action late = null)
        {
            // The order of Add calls is the order of menu tabs and of items within each tab.
            _all.Add(new ChaosEffect { Category = cat, Name = name, Needs = needs, OnStart = start,
                                       OnTick = tick, OnStop = stop, Group = group, DurMul = durMul,
                                       OnLate = late });
        }

        /// <summary>
        /// Registers every effect in catalogue order. Effects that touch the same global state
        /// share a group, so starting one stops the other and its restore runs first.
        /// </summary>
        void BuildEffects()
        {
            // gravity
            Add("Gravity", "Moon Gravity", Need.None, () => SetGravity(GBase() * 0.2f), null, RestoreGravity, "gravity");
            // GBase returns the saved original while gravity is overridden, so each gravity effect
            // scales the game's own gravity rather than another effect's.
            Add("Gravity", "Heavy Gravity", Need.None, () => SetGravity(GBase() * 3f), null, RestoreGravity, "gravity");
            Add("Gravity", "Reverse Gravity", Need.None, () => SetGravity(-GBase() * 0.5f), null, RestoreGravity, "gravity");
            // Uses the vertical component as the x value, so with gravity (0, -9.81, 0) it pulls
            // along negative x at the same strength.
            Add("Gravity", "Sideways Gravity", Need.None, () => SetGravity(new Vector3(GBase().y, 0f, 0f)), null, RestoreGravity, "gravity");
            Add("Gravity", "Zero Gravity", Need.None, () => SetGravity(Vector3.zero), null, RestoreGravity, "gravity");
            // On the first tick and every 150 frames it picks a random direction forced at least
            // 0.6 downward before normalising, then eases current gravity 4% per tick towards it
            // at the original strength.
            Add("Gravity", "Gravity Roulette", Need.None, () => { _rollG = Vector3.zero; }, () =>
            {
                if (_rollG == Vector3.zero || Time.frameCount % 150 == 0)
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    d.y = -(Mathf.Abs(d.y) + 0.6f);
                    _rollG = d.normalized * GBase().magnitude;
                }
                SetGravity(Vector3.Lerp(Physics.gravity, _rollG, 0.04f));
            }, RestoreGravity, "gravity");
            // The sine swings gravity between 0.9 of normal and 0.9 reversed, one full cycle about
            // every 5.2 s of real time.
            Add("Gravity", "Gravity Waves", Need.None, null,
                () => SetGravity(GBase() * Mathf.Sin(Time.unscaledTime * 1.2f) * 0.9f), RestoreGravity, "gravity");

            // time
            AddTime("Slow Motion", () => 0.4f, 1f);
            // The scale function is re-evaluated on start, tick and late tick; the second number
            // is the duration multiplier.
            AddTime("Bullet Time", () => 0.15f, 0.5f);
            AddTime("Fast Forward", () => 1.8f, 1f);
            AddTime("Turbo Time", () => 2.5f, 0.6f);
            AddTime("Time Wobble", () => 1f + Mathf.Sin(Time.unscaledTime * 2f) * 0.6f, 1f);
            // Alternates every 20 frames between normal speed and 0.2.
            AddTime("Stutter Time", () => Time.frameCount / 20 % 2 == 0 ? 1f : 0.2f, 0.7f);

            // physics
            Add("Physics", "Launch Everyone", Need.Bodies,
                () => ForEachBody(rb => rb.AddForce(Vector3.up * 12f, ForceMode.VelocityChange)), durMul: 0.15f);
            // One-shot pushes use VelocityChange, which ignores mass, and stay listed for 0.15 of
            // the duration.
            Add("Physics", "Super Jump", Need.Bodies,
                () => ForEachBody(rb => rb.AddForce(Vector3.up * 22f, ForceMode.VelocityChange)), durMul: 0.15f);
            // One shared random horizontal direction, tilted by a fixed y of 0.3 before
            // normalising.
            Add("Physics", "Yeet Sideways", Need.Bodies, () =>
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                dir.y = 0.3f;
                Vector3 push = dir.normalized * 14f;
                ForEachBody(rb => rb.AddForce(push, ForceMode.VelocityChange));
            }, durMul: 0.15f);
            Add("Physics", "Spin Cycle", Need.Bodies,
                () => ForEachBody(rb => rb.angularVelocity = UnityEngine.Random.onUnitSphere * 20f), durMul: 0.15f);
            Add("Physics", "Pinball", Need.Bodies, () => ForEachBody(rb =>
            {
                Vector3 d = UnityEngine.Random.onUnitSphere;
                d.y = Mathf.Abs(d.y) * 0.5f;
                rb.AddForce(d * 11f, ForceMode.VelocityChange);
            }), durMul: 0.15f);
            // Pushes outward from the beasts' centre with an upward tilt; a body sitting at the
            // centre gets a random direction.
            Add("Physics", "Shockwave", Need.Bodies, () =>
            {
                Vector3 center = CenterOfBodies();
                ForEachBody(rb =>
                {
                    Vector3 d = rb.position - center;
                    d.y = 0f;
                    if (d.sqrMagnitude < 0.01f) d = UnityEngine.Random.onUnitSphere;
                    rb.AddForce((d.normalized + Vector3.up * 0.6f).normalized * 18f, ForceMode.VelocityChange);
                });
            }, durMul: 0.15f);
            // Pulls bodies toward the centre with a small lift; bodies already at the centre are
            // left alone.
            Add("Physics", "Implosion", Need.Bodies, () =>
            {
                Vector3 center = CenterOfBodies();
                ForEachBody(rb =>
                {
                    Vector3 d = center - rb.position;
                    d.y = 0f;
                    if (d.sqrMagnitude < 0.01f) return;
                    rb.AddForce(d.normalized * 12f + Vector3.up * 3f, ForceMode.VelocityChange);
                });
            }, durMul: 0.15f);
            // Effects in the wind group push with Acceleration every tick regardless of mass; the
            // wind turns a full circle about every 12.6 s of scaled time.
            Add("Physics", "Constant Wind", Need.Bodies, null, () =>
            {
                Vector3 wind = new Vector3(Mathf.Sin(Time.time * 0.5f), 0f, Mathf.Cos(Time.time * 0.5f)) * 25f;
                ForEachBody(rb => rb.AddForce(wind, ForceMode.Acceleration));
            }, null, "wind");
            Add("Physics", "Magnet", Need.Bodies, null, () =>
            {
                Vector3 center = CenterOfBodies();
                ForEachBody(rb => rb.AddForce((center - rb.position).normalized * 20f, ForceMode.Acceleration));
            }, null, "wind");
            Add("Physics", "Repulsor", Need.Bodies, null, () =>
            {
                Vector3 center = CenterOfBodies();
                ForEachBody(rb => rb.AddForce((rb.position - center).normalized * 20f, ForceMode.Acceleration));
            }, null, "wind");
            // Each body gets a tangential swirl, an inward pull and a lift, all measured in the
            // horizontal plane.
            Add("Physics", "Tornado", Need.Bodies, null, () =>
            {
                Vector3 center = CenterOfBodies();
                ForEachBody(rb =>
                {
                    Vector3 d = rb.position - center;
                    d.y = 0f;
                    if (d.sqrMagnitude < 0.01f) return;
                    Vector3 swirl = Vector3.Cross(Vector3.up, d).normalized;
                    rb.AddForce(swirl * 30f + (-d).normalized * 10f + Vector3.up * 8f, ForceMode.Acceleration);
                });
            }, null, "wind");
            Add("Physics", "Jittery Everything", Need.Bodies, null,
                () => ForEachBody(rb => rb.AddForce(UnityEngine.Random.insideUnitSphere * 15f, ForceMode.Acceleration)));
            // Random horizontal shoves with a slight upward part, a new direction for each body
            // every tick.
            Add("Physics", "Earthquake", Need.Bodies, null, () => ForEachBody(rb =>
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle;
                rb.AddForce(new Vector3(c.x, 0.2f, c.y) * 35f, ForceMode.Acceleration);
            }), null, "quake");

            // beasts
            Add("Beasts", "Feather Beasts", Need.Bodies, () => BodyPropsStart(0.25f, -1f, -1f), null, BodyPropsStop, "bodyprops");
            // Feather and Lead change only beast bodies' mass; the -1 arguments leave drag and
            // angular drag untouched.
            Add("Beasts", "Lead Beasts", Need.Bodies, () => BodyPropsStart(5f, -1f, -1f), null, BodyPropsStop, "bodyprops");

            // world
            Add("World", "Bouncy World", Need.Colliders,
                () => SwapColliderMaterial(1f, 0.6f, PhysicMaterialCombine.Maximum, PhysicMaterialCombine.Average),
                null, RestoreColliderMaterial, "physmat");
            // World effects replace every collider's shared material; the combine modes decide
            // which side wins at each contact, so Maximum bounce makes every contact with a bouncy
            // collider fully bouncy.
            Add("World", "Slippery World", Need.Colliders,
                () => SwapColliderMaterial(0f, 0.02f, PhysicMaterialCombine.Average, PhysicMaterialCombine.Minimum),
                null, RestoreColliderMaterial, "physmat");
            // Sticky also damps beast horizontal speed every other frame through StickyTick.
            Add("World", "Sticky World", Need.Bodies | Need.Colliders,
                () => SwapColliderMaterial(0f, 4f, PhysicMaterialCombine.Minimum, PhysicMaterialCombine.Maximum),
                StickyTick, RestoreColliderMaterial, "physmat");

            // camera
            Add("Camera", "Wide Angle", Need.None, () => { FovBegin(); FovSet(110f); }, null, FovEnd, "fov", 1f, () => FovSet(110f));
            // Fixed-FOV effects reassert their value in late update, after the game's camera code
            // has run.
            Add("Camera", "Zoom Zoom", Need.None, () => { FovBegin(); FovSet(25f); }, null, FovEnd, "fov", 1f, () => FovSet(25f));
            Add("Camera", "Fisheye", Need.None, () => { FovBegin(); FovSet(140f); }, null, FovEnd, "fov", 1f, () => FovSet(140f));
            // Swings 22 degrees either side of the field of view captured at start.
            Add("Camera", "FOV Breathing", Need.None, FovBegin, null, FovEnd, "fov", 1f,
                () => FovSet(_fovBase + 22f * Mathf.Sin(Time.unscaledTime * 1.6f)));
            // Roll-only effects have no start; their late callback sets the roll each frame and
            // their stop returns it to zero.
            Add("Camera", "Drunk Camera", Need.None, null, null, () => SetRoll(0f), "roll", 1f,
                () => SetRoll(Mathf.Sin(Time.unscaledTime * 1.3f) * 14f));
            Add("Camera", "Dutch Angle", Need.None, null, null, () => SetRoll(0f), "roll", 1f, () => SetRoll(25f));
            Add("Camera", "Camera Shake", Need.None, null, null, () => SetRoll(0f), "roll", 0.5f,
                () => SetRoll((Mathf.PerlinNoise(Time.unscaledTime * 18f, 0.5f) - 0.5f) * 10f));
            // Turns 40 degrees per second of real time, a full roll every 9 s.
            Add("Camera", "Barrel Roll", Need.None, null, null, () => SetRoll(0f), "roll", 0.5f,
                () => SetRoll(Time.unscaledTime * 40f % 360f));

            // visual
            Add("Visual", "Disco Lights", Need.Lights, () => LightsStart(null, 1f),
                () => LightsHue(Mathf.Repeat(Time.unscaledTime * 0.5f, 1f)), LightsRestore, "lights");
            // Blackout and Blinding Light scale intensity only, by 0.1 and 3.
            Add("Visual", "Blackout", Need.Lights, () => LightsStart(null, 0.1f), null, LightsRestore, "lights", 0.6f);
            Add("Visual", "Blinding Light", Need.Lights, () => LightsStart(Color.white, 3f), null, LightsRestore, "lights", 0.6f);
            Add("Visual", "Sunset", Need.Lights, () => LightsStart(new Color(1f, 0.55f, 0.25f), 1f), null, LightsRestore, "lights");
            Add("Visual", "Toxic Glow", Need.Lights, () => LightsStart(new Color(0.4f, 1f, 0.3f), 1.2f), null, LightsRestore, "lights");

            // audio
            Add("Audio", "Chipmunk Voices", Need.Sources, PitchStart, () => PitchTick(1.6f), PitchStop, "audio");
            // Pitch effects capture sources at start and rewrite their pitch every sixth frame.
            Add("Audio", "Deep Voices", Need.Sources, PitchStart, () => PitchTick(0.6f), PitchStop, "audio");
            // Needs nothing from the scene, since it mutes the listener as a whole.
            Add("Audio", "Silence", Need.None, SilenceStart, null, SilenceStop, "audio", 0.4f);

            // props
            Add("Props", "Prop Rain", Need.Bodies, null, () =>
            {
                // One prop every 20 frames, about 3 per second at 60 fps, dropped from 12 m above
                // a grounded spot near the beasts.
                if (Time.frameCount % 20 != 0) return;
                SpawnProp(PrimitiveType.Cube, ScatterPos(CenterOfBodies(), 12f, 6f),
                          Vector3.one * UnityEngine.Random.Range(0.4f, 1.2f), RandomColor(), 1f, 20f);
            });
            Add("Props", "Capsule Storm", Need.Bodies, null, () =>
            {
                if (Time.frameCount % 12 != 0) return;
                SpawnProp(PrimitiveType.Capsule, ScatterPos(CenterOfBodies(), 14f, 8f),
                          Vector3.one * UnityEngine.Random.Range(0.6f, 1.1f), RandomColor(), 8f, 20f);
            });
            // 25 spheres at once around the beasts; the effect entry stays for a quarter of the
            // duration.
            Add("Props", "Ball Pit", Need.Bodies, () =>
            {
                Vector3 center = CenterOfBodies();
                for (int i = 0; i < 25; i++)
                    SpawnProp(PrimitiveType.Sphere, ScatterPos(center, 12f, 6f),
                              Vector3.one * UnityEngine.Random.Range(0.4f, 1.2f), RandomColor(), 1f, 25f);
            }, durMul: 0.25f);
            // A single 80 kg block dropped from 15 m above the beasts' centre.
            Add("Props", "Anvil Drop", Need.Bodies, () =>
            {
                SpawnProp(PrimitiveType.Cube, CenterOfBodies() + Vector3.up * 15f, new Vector3(1.5f, 0.8f, 1f),
                          new Color(0.2f, 0.2f, 0.22f), 80f, 30f);
            }, durMul: 0.25f);
            // Every 25 frames a heavy sphere is spawned high up and given a steep downward
            // velocity with a little sideways drift.
            Add("Props", "Meteor Shower", Need.Bodies, null, () =>
            {
                if (Time.frameCount % 25 != 0) return;
                Rigidbody rb = SpawnProp(PrimitiveType.Sphere, ScatterPos(CenterOfBodies(), 28f, 8f), Vector3.one * 1.2f,
                                         new Color(1f, 0.45f, 0.1f), 30f, 15f).GetComponent<Rigidbody>();
                if (rb != null)
                    rb.velocity = new Vector3(UnityEngine.Random.Range(-4f, 4f), -22f, UnityEngine.Random.Range(-4f, 4f));
            });
            Add("Props", "Giant Beach Ball", Need.Bodies, () =>
            {
                Collider col = SpawnProp(PrimitiveType.Sphere, CenterOfBodies() + Vector3.up * 10f, Vector3.one * 3.5f,
                                         RandomColor(), 6f, 45f).GetComponent<Collider>();
                if (col != null) col.sharedMaterial = BallMaterial();
            }, durMul: 0.3f);
            Add("Props", "Pillar Fall", Need.Bodies, () =>
            {
                Vector3 center = CenterOfBodies();
                for (int i = 0; i < 8; i++)
                    SpawnProp(PrimitiveType.Cylinder, ScatterPos(center, 14f, 7f), new Vector3(0.7f, 3f, 0.7f), RandomColor(), 40f, 25f);
            }, durMul: 0.25f);
            // Picks one of three projectile kinds with equal chance.
            Add("Props", "Incoming Object", Need.Bodies | Need.Beasts, () =>
            {
                int kind = _rng.Next(3);
                if (kind == 0) { ShootAtBeast(PrimitiveType.Sphere, 1.6f, 60f, 28f, new Color(0.25f, 0.25f, 0.28f)); return; }
                if (kind == 1) { ShootAtBeast(PrimitiveType.Cube, 1.4f, 50f, 26f, RandomColor()); return; }
                ShootAtBeast(PrimitiveType.Cylinder, 1.2f, 45f, 26f, RandomColor());
            }, durMul: 0.2f);
            // One light sphere every 100 frames thrown at a random target.
            Add("Props", "Object Barrage", Need.Bodies | Need.Beasts, null, () =>
            {
                if (Time.frameCount % 100 != 0) return;
                ShootAtBeast(PrimitiveType.Sphere, 1.1f, 30f, 24f, RandomColor());
            }, durMul: 0.35f);

            // Fire sets target beasts alight and spreads on contact; see FireStart and FireTick.
            Add("Beasts", "On Fire", Need.Bodies | Need.Beasts, FireStart, FireTick, FireStop, "fire", 0.6f);
            // Bot effects differ in count, size and mass; both share the bots group.
            Add("Props", "Bot Attack", Need.Bodies | Need.Beasts, () => BotsStart(3, 1.3f, 70f), BotsTick, BotsStop, "bots", 0.5f);
            Add("Props", "Bot Swarm", Need.Bodies | Need.Beasts, () => BotsStart(8, 0.8f, 25f), BotsTick, BotsStop, "bots", 0.4f);
        }

        /// <summary>
        /// The saved original while overridden, otherwise live gravity.
        /// </summary>
        Vector3 GBase() { return _gravTouched ? _gravBase : Physics.gravity; }

        /// <summary>
        /// The first change saves the original gravity; later changes leave that saved value alone
        /// until RestoreGravity.
        /// </summary>
        void SetGravity(Vector3 g)
        {
            if (!_gravTouched) { _gravBase = Physics.gravity; _gravTouched = true; }
            Physics.gravity = g;
            _hit++;
        }

        /// <summary>
        /// Does nothing unless gravity was changed by this mod.
        /// </summary>
        void RestoreGravity() { if (!_gravTouched) return; Physics.gravity = _gravBase; _gravTouched = false; }

        void AddTime(string name, Func<float> scale, float durMul)
        {
            // The same scale function drives start, tick and late tick, so the wanted value is
            // refreshed three times a frame for time-varying effects.
            Add("Time", name, Need.None, () => SetTime(scale()), () => SetTime(scale()), RestoreTime, "time", durMul, () => SetTime(scale()));
        }

        /// <summary>
        /// Skips while the game has time at or near 0, so the mod does not unpause it; otherwise
        /// rewrites any scale that drifted from the wanted value.
        /// </summary>
        void TimeHold()
        {
            if (!_timeTouched) return;
            if (Time.timeScale <= 0.0001f) return;
            if (Mathf.Abs(Time.timeScale - _timeWant) > 0.001f) Time.timeScale = _timeWant;
        }

        /// <summary>
        /// Refuses to start while the game has time stopped. The base scale is captured once; if
        /// the game stops time after that, the base is kept but no new scale is written.
        /// </summary>
        void SetTime(float t)
        {
            if (Time.timeScale <= 0.0001f && !_timeTouched) return;
            if (!_timeTouched) { _timeBase = Time.timeScale; _timeTouched = true; }
            if (Time.timeScale <= 0.0001f) return;
            _timeWant = t;
            Time.timeScale = t;
            _hit++;
        }

        /// <summary>
        /// Puts back the scale captured by the first SetTime and releases ownership.
        /// </summary>
        void RestoreTime()
        {
            if (!_timeTouched) return;
            Time.timeScale = _timeBase;
            _timeTouched = false;
        }

        /// <summary>
        /// Restores any earlier override first so the saved values are the real originals. Example:
        /// a 2 kg body under Lead Beasts becomes 10 kg and returns to 2 on stop; negative drag
        /// arguments leave drag unchanged.
        /// </summary>
        void BodyPropsStart(float massMul, float drag, float angDrag)
        {
            BodyPropsStop();
            Bodies();
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb == null) continue;
                _hit++;
                _pBodies.Add(rb); _pMass.Add(rb.mass); _pDrag.Add(rb.drag); _pAngDrag.Add(rb.angularDrag);
                rb.mass *= massMul;
                if (drag  >= 0f) rb.drag = drag;
                if (angDrag >= 0f) rb.angularDrag = angDrag;
            }
        }

        void BodyDragHold(float drag, float angDrag)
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

        // Every other frame, damps the beasts' horizontal speed.
        void StickyTick()
        {
            // At 0.94 on every second frame, horizontal speed halves after about 11 steps, that is
            // 22 frames.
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
        /// Writes back every saved value by index, then empties all four lists together so they
        /// stay in step.
        /// </summary>
        void BodyPropsStop()
        {
            for (int i = 0; i < _pBodies.Count; i++)
            {
                Rigidbody rb = _pBodies[i];
                if (rb == null) continue;
                rb.mass = _pMass[i]; rb.drag = _pDrag[i]; rb.angularDrag = _pAngDrag[i];
            }
            _pBodies.Clear(); _pMass.Clear(); _pDrag.Clear(); _pAngDrag.Clear();
        }

        void SizeStart()
        {
            SizeStop();
            Bodies();
            for (int i = 0; i < _beastRoots.Count; i++)
            {
                Transform r = _beastRoots[i];
                if (r == null) continue;
                _hit++;
                _roots.Add(r); _rootScale.Add(r.localScale);
            }
        }

        void SizeApply(float factor)
        {
            for (int i = 0; i < _roots.Count; i++)
                if (_roots[i] != null) _roots[i].localScale = _rootScale[i] * factor;
        }

        void SizeStop()
        {
            SizeApply(1f);   // put them back before the original scale is forgotten
            _roots.Clear(); _rootScale.Clear();
        }

        /// <summary>
        /// Restores any earlier swap first, then gives every scanned collider one new shared
        /// material and remembers each original, so restoring hands back exactly what each collider
        /// had.
        /// </summary>
        void SwapColliderMaterial(float bounce, float friction,
                                  PhysicMaterialCombine bounceCombine, PhysicMaterialCombine frictionCombine)
        {
            RestoreColliderMaterial();
            _chaosMat = new PhysicMaterial();
            _chaosMat.bounciness = bounce;
            _chaosMat.dynamicFriction = friction;
            _chaosMat.staticFriction  = friction;
            _chaosMat.bounceCombine   = bounceCombine;
            _chaosMat.frictionCombine = frictionCombine;
            foreach (Collider c in Colliders())
            {
                if (c == null) continue;
                _hit++;
                _swaps.Add(new ColliderSwap { C = c, Orig = c.sharedMaterial });
                c.sharedMaterial = _chaosMat;
            }
        }

        /// <summary>
        /// Originals go back before the chaos material is destroyed, so no collider is left
        /// pointing at a destroyed material.
        /// </summary>
        void RestoreColliderMaterial()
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
        /// Created on first use and reused by every beach ball.
        /// </summary>
        PhysicMaterial BallMaterial()
        {
            if (_ballMat == null)
            {
                _ballMat = new PhysicMaterial();
                _ballMat.bounciness = 0.9f;
                _ballMat.dynamicFriction = 0.3f;
                _ballMat.staticFriction  = 0.3f;
                _ballMat.bounceCombine = PhysicMaterialCombine.Maximum;
            }
            return _ballMat;
        }

        /// <summary>
        /// Cameras drawing into a render texture are skipped; on equal depth the later camera in
        /// the list wins.
        /// </summary>
        Camera Cam()
        {
            // Keep the cached camera until it drops out, then the main one, then the deepest active one.
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            _cam = Camera.main;
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            _cam = null;
            var cams = Camera.allCameras;
            float best = -9999f;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null || !c.isActiveAndEnabled) continue;
                if (c.targetTexture != null) continue;
                if (c.depth >= best) { best = c.depth; _cam = c; }
            }
            return _cam;
        }

        /// <summary>
        /// Captures the current field of view once per hold, and seeds the wanted value with it so
        /// CamApply has a value before the first FovSet.
        /// </summary>
        void FovBegin()
        {
            Camera c = Cam();
            if (c != null) _hit++;
            if (c != null && !_fovHeld) { _fovBase = c.fieldOfView; _fovHeld = true; }
            if (_wantFov <= 0f) _wantFov = _fovBase;
        }
        void FovSet(float v) { _wantFov = v; CamApply(); }
        /// <summary>
        /// Releasing the base lets the next FOV effect capture a fresh one; zero want lets CamApply
        /// reset cameras when roll is also off.
        /// </summary>
        void FovEnd() { _fovHeld = false; _wantFov = 0f; CamApply(); }

        void SetRoll(float degrees) { _wantRoll = degrees; CamApply(); }

        /// <summary>
        /// Also true while cameras are still held, so one more CamApply runs to reset them.
        /// </summary>
        bool CamWanted { get { return _wantFov > 0f || Mathf.Abs(_wantRoll) > 0.01f || _camHeld.Count > 0; } }

        // Field of view and roll are folded into the projection matrix of every active on-screen camera.
        void CamApply()
        {
            // With no override wanted, every held camera gets its own projection back and the list
            // is emptied.
            if (!(_wantFov > 0f || Mathf.Abs(_wantRoll) > 0.01f))
            {
                for (int i = 0; i < _camHeld.Count; i++)
                    if (_camHeld[i] != null) _camHeld[i].ResetProjectionMatrix();
                _camHeld.Clear();
                return;
            }
            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                // Orthographic cameras and ones drawing to textures are left alone.
                if (c == null || !c.isActiveAndEnabled || c.targetTexture != null || c.orthographic) continue;
                // With no FOV override, roll alone keeps each camera's own field of view.
                float fov = _wantFov > 0f ? _wantFov : c.fieldOfView;
                // Aspect comes from the pixel size when known, so it follows the current viewport.
                float aspect = c.pixelHeight > 0 ? (float)c.pixelWidth / c.pixelHeight : c.aspect;
                Matrix4x4 m = Matrix4x4.Perspective(fov, aspect, c.nearClipPlane, c.farClipPlane);
                // Rotating the projection about z rolls the rendered image without touching the
                // camera transform.
                if (Mathf.Abs(_wantRoll) > 0.01f) m *= Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, _wantRoll));
                c.projectionMatrix = m;
                if (!_camHeld.Contains(c)) _camHeld.Add(c);
                _hit++;
            }
            // Logs the affected camera names once per session.
            if (!_camLogged)
            {
                _camLogged = true;
                string names = "";
                for (int i = 0; i < _camHeld.Count; i++)
                    if (_camHeld[i] != null) names = names + _camHeld[i].name + " ";
                LoggerInstance.Msg("Camera effect on " + _camHeld.Count + " camera(s): " + names);
            }
        }

        /// <summary>
        /// A null tint keeps each light's colour. Example: Blackout turns an intensity of 1.5 into
        /// 0.15, and stop restores 1.5.
        /// </summary>
        void LightsStart(Color? tint, float intensityMul)
        {
            LightsRestore();
            foreach (Light l in Lights())
            {
                if (l == null) continue;
                _hit++;
                _lsRef.Add(l); _lsColor.Add(l.color); _lsIntensity.Add(l.intensity);
                if (tint.HasValue) l.color = tint.Value;
                l.intensity *= intensityMul;
            }
        }

        /// <summary>
        /// Disco calls this each tick with a hue that cycles every 2 s of real time.
        /// </summary>
        void LightsHue(float hue)
        {
            Color c = Color.HSVToRGB(hue, 0.8f, 1f);
            for (int i = 0; i < _lsRef.Count; i++) if (_lsRef[i] != null) _lsRef[i].color = c;
        }

        /// <summary>
        /// Restores by index, then empties the three lists together.
        /// </summary>
        void LightsRestore()
        {
            for (int i = 0; i < _lsRef.Count; i++)
            {
                Light l = _lsRef[i];
                if (l == null) continue;
                l.color = _lsColor[i]; l.intensity = _lsIntensity[i];
            }
            _lsRef.Clear(); _lsColor.Clear(); _lsIntensity.Clear();
        }

        void FogStart(float density, Color color)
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

        void FogStop()
        {
            if (!_fogHeld) return;
            RenderSettings.fog = _fogWasOn;
            RenderSettings.fogColor = _fogWasColor;
            RenderSettings.fogDensity = _fogWasDensity;
            RenderSettings.fogMode = _fogWasMode;
            _fogHeld = false;
        }

        // Uses whatever colour property the object's own material has rather than asking for a specific shader.
        void ScanTints()
        {
            _tints.Clear();
            List<Transform> roots = TargetRoots();
            for (int r = 0; r < roots.Count; r++)
            {
                Transform root = roots[r];
                if (root == null) continue;
                Renderer[] rs = root.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer ren = rs[i];
                    if (ren == null) continue;
                    Material m = ren.sharedMaterial;
                    if (m == null) continue;
                    // _Color is preferred over _BaseColor when a material has both.
                    string prop = m.HasProperty("_Color") ? "_Color"
                                : m.HasProperty("_BaseColor") ? "_BaseColor" : null;
                    if (prop == null) continue;
                    _tints.Add(new Tint { R = ren, Prop = prop });
                }
            }
        }

        void TintApply(Func<int, Color> colorFor)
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

        void TintClear()
        {
            for (int i = 0; i < _tints.Count; i++)
            {
                Tint t = _tints[i];
                if (t.R != null) t.R.SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Restores any earlier capture, then records every scanned source and its pitch without
        /// changing anything yet; PitchTick does the changing.
        /// </summary>
        void PitchStart()
        {
            PitchStop();
            AudioSource[] xs = Sources();
            for (int i = 0; i < xs.Length; i++)
            {
                AudioSource a = xs[i];
                if (a == null) continue;
                _hit++;
                _asRef.Add(a); _asPitch.Add(a.pitch);
            }
        }

        /// <summary>
        /// Only captured sources are changed, so sources created after the start keep their pitch.
        /// </summary>
        void PitchTick(float pitch)
        {
            if (Time.frameCount % 6 != 0) return;
            for (int i = 0; i < _asRef.Count; i++)
                if (_asRef[i] != null) _asRef[i].pitch = pitch;
        }

        /// <summary>
        /// Restores by index, then empties both lists together.
        /// </summary>
        void PitchStop()
        {
            for (int i = 0; i < _asRef.Count; i++)
                if (_asRef[i] != null) _asRef[i].pitch = _asPitch[i];
            _asRef.Clear(); _asPitch.Clear();
        }

        /// <summary>
        /// The original volume is saved only on first use, so stacking does not save the muted
        /// value.
        /// </summary>
        void SilenceStart()
        {
            if (!_volHeld) { _volBase = AudioListener.volume; _volHeld = true; }
            AudioListener.volume = 0f;
            _hit++;
        }

        void SilenceStop()
        {
            if (!_volHeld) return;
            AudioListener.volume = _volBase;
            _volHeld = false;
        }

        // Borrow a material with a colour property from a beast, or else from the scene,
        // preferring one without a texture, so spawned props take their own colour.
        Material PropMaterial()
        {
            // Cached until a scene load; the tried flag stops a failed search from repeating.
            if (_propMat != null) return _propMat;
            if (_propMatTried) return null;
            _propMatTried = true;
            try
            {
                Material bright = null;
                if (_beastRoots.Count > 0 && _beastRoots[0] != null)
                {
                    Renderer[] rs = _beastRoots[0].GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < rs.Length && _propMat == null; i++)
                    {
                        Material m = rs[i] != null ? rs[i].sharedMaterial : null;
                        if (m == null) continue;
                        if (!m.HasProperty("_Color") && !m.HasProperty("_BaseColor")) continue;
                        _propMat = m;
                    }
                    if (_propMat != null) return _propMat;
                }
                Renderer[] all = UnityEngine.Object.FindObjectsOfType<Renderer>();
                // Looks at no more than the first 800 renderers to bound the cost.
                int n = Mathf.Min(all.Length, 800);
                for (int i = 0; i < n; i++)
                {
                    Renderer r = all[i];
                    if (r == null || !r.enabled) continue;
                    Material m = r.sharedMaterial;
                    if (m == null) continue;
                    if (!m.HasProperty("_Color") && !m.HasProperty("_BaseColor")) continue;
                    if (m.mainTexture == null) { _propMat = m; break; }   // solid colour, exactly what we want
                    if (bright == null) bright = m;
                }
                if (_propMat == null) _propMat = bright;
            }
            catch (Exception e) { LoggerInstance.Warning("Could not find a material for spawned objects: " + e.Message); }
            return _propMat;
        }

        /// <summary>
        /// Example: a beast with bodies at heights 1 and 3 is centred at height 2 even if its root
        /// sits at 0; with no bodies listed the root position is used.
        /// </summary>
        Vector3 RootPos(Transform root)
        {
            if (root == null) return Vector3.zero;
            // Centre on the beast's bodies rather than its root transform.
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody b = _beastBodies[i];
                if (b != null && b.transform.root == root) { sum += b.position; n++; }
            }
            return n > 0 ? sum / n : root.position;
        }

        /// <summary>
        /// Casts down from 25 m above the reference height over 60 m, so it sees ground down to 35
        /// m below; a hit counts only when higher than 3 m below the reference.
        /// </summary>
        bool HasGround(float x, float z, float refY)
        {
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, refY + 25f, z), Vector3.down, out hit, 60f)) return false;
            return hit.point.y > refY - 3f;   // ground may sit a little below the reference height
        }

        // Random spots around the centre that have ground below: wide tries first, then closer ones,
        // otherwise straight above the centre.
        Vector3 ScatterPos(Vector3 center, float height, float spread)
        {
            // Eight tries across the full spread, then four within 0.4 of it. Example: spread 12
            // samples within 12 m on each axis, then within 4.8 m.
            try
            {
                for (int t = 0; t < 12; t++)
                {
                    float r = spread * (t < 8 ? 1f : 0.4f);
                    float x = center.x + UnityEngine.Random.Range(-r, r);
                    float z = center.z + UnityEngine.Random.Range(-r, r);
                    if (HasGround(x, z, center.y)) return new Vector3(x, center.y + height, z);
                }
            }
            catch (Exception e)
            {
                if (_errLogged.Add("ground")) LoggerInstance.Warning("Ground check failed: " + e.Message);
            }
            return center + Vector3.up * height;
        }

        /// <summary>
        /// Any hue, saturation 0.7 to 1 and value 0.8 to 1, so props are always strongly coloured.
        /// </summary>
        static Color RandomColor() { return UnityEngine.Random.ColorHSV(0f, 1f, 0.7f, 1f, 0.8f, 1f); }

        // Prune destroyed props past 120 and destroy the oldest beyond 160.
        void TrackSpawned(GameObject go)
        {
            // Destroying the oldest removes it at once rather than waiting for its lifetime.
            _spawned.Add(go);
            if (_spawned.Count > 120) _spawned.RemoveAll(g => g == null);
            while (_spawned.Count > 160) { GameObject old = _spawned[0]; _spawned.RemoveAt(0); if (old != null) UnityEngine.Object.Destroy(old); }
        }

        /// <summary>
        /// Creates a primitive, colours it through a property block on a borrowed material so the
        /// shared material is not modified, adds a rigidbody and schedules destruction after the
        /// lifetime. It counts as a change before any step can fail.
        /// </summary>
        GameObject SpawnProp(PrimitiveType type, Vector3 pos, Vector3 scale, Color color, float mass, float lifetime)
        {
            _hit++;
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = "ChaosProp";
            go.transform.position = pos;
            go.transform.localScale = scale;
            Renderer ren = go.GetComponent<Renderer>();
            if (ren != null)
            {
                Material mat = PropMaterial();
                if (mat != null) ren.sharedMaterial = mat;
                Material shared = ren.sharedMaterial;
                // Without a borrowed material the primitive keeps its default one and _Color is
                // used.
                string prop = shared != null && shared.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
                if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
                _propBlock.Clear();
                _propBlock.SetColor(prop, color);
                ren.SetPropertyBlock(_propBlock);
            }
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            UnityEngine.Object.Destroy(go, lifetime);

            Collider col = go.GetComponent<Collider>();
            bool grabbable = false;
            if (_grabProps && col != null)
            {
                // The object is deactivated around GrabSupport.Make and reactivated afterwards,
                // even when that call throws.
                go.SetActive(false);
                try
                {
                    GrabSupport.Make(go, col, rb);
                    grabbable = true;
                }
                catch (Exception e)
                {
                    if (_errLogged.Add("grab")) LoggerInstance.Warning("Could not make props grabbable: " + e.Message);
                }
                go.SetActive(true);
                if (grabbable && _errLogged.Add("grab-ok")) LoggerInstance.Msg("Spawned props are grabbable.");
            }
            // Props that could not be made grabbable are registered as solids so SolidsTick can
            // push beasts they touch.
            if (!grabbable && col != null)
                _solids.Add(new Solid { Rb = rb, Col = col, Mass = mass, Reach = col.bounds.extents.magnitude + 0.6f });
            TrackSpawned(go);
            return go;
        }

        // ---------------------------------------------------------------- fire
        Texture2D[] FlameTextures()
        {
            // Six 48x96 frames generated once and cached; if the first or last frame has been
            // destroyed all are rebuilt.
            if (_flameTex != null && _flameTex[0] != null && _flameTex[FlameFrames - 1] != null) return _flameTex;
            var frames = new Texture2D[FlameFrames];
            for (int f = 0; f < FlameFrames; f++)
            {
                var tex = new Texture2D(48, 96, TextureFormat.RGBA32, false);
                // Each frame uses a different noise seed, so frames differ in sway and width.
                float seed = f * 17.3f + 3.1f;
                for (int py = 0; py < 96; py++)
                {
                    float v = py / 95f;
                    for (int px = 0; px < 48; px++)
                    {
                        float u = (px / 47f - 0.5f) * 2f;
                        float sway = (Mathf.PerlinNoise(seed + v * 2.2f, 0.5f) - 0.5f) * 1.1f * v;
                        float dx = u - sway;
                        float widthNoise = 0.5f + 0.5f * Mathf.PerlinNoise(seed + v * 6f, 9.7f);
                        // Half-width shrinks from bottom to top, with noise making the edges
                        // uneven.
                        float halfWidth = 0.85f * Mathf.Pow(Mathf.Clamp01(1f - v), 0.7f) * widthNoise + 0.07f * (1f - v);
                        float body = halfWidth > 0.001f ? 1f - Mathf.Abs(dx) / halfWidth : 0f;
                        float grain = 0.7f + 0.6f * Mathf.PerlinNoise(px * 0.13f + seed, py * 0.08f - seed);
                        float alpha = Mathf.Clamp01(body * 1.7f * grain);
                        alpha *= Mathf.Clamp01((1f - v) * 2.4f) * Mathf.Clamp01(v * 9f + 0.3f);
                        // Smoothstep softens the edge between solid flame and transparency.
                        alpha = alpha * alpha * (3f - 2f * alpha);
                        // Heat picks the colour: dark red at the edges and top, through orange and
                        // yellow to near white in the hot core.
                        float heat = alpha * (1f - v * 0.7f);
                        Color c;
                        if (heat > 0.65f)
                            c = Color.Lerp(new Color(1f, 0.85f, 0.35f), new Color(1f, 1f, 0.9f), (heat - 0.65f) / 0.35f);
                        else if (heat > 0.35f)
                            c = Color.Lerp(new Color(1f, 0.45f, 0.05f), new Color(1f, 0.85f, 0.35f), (heat - 0.35f) / 0.3f);
                        else
                            c = Color.Lerp(new Color(0.7f, 0.08f, 0.01f), new Color(1f, 0.45f, 0.05f), heat / 0.35f);
                        tex.SetPixel(px, py, new Color(c.r, c.g, c.b, alpha));
                    }
                }
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                Keep(tex);
                frames[f] = tex;
            }
            _flameTex = frames;
            return frames;
        }

        /// <summary>
        /// A soft grey disc, fading from centre to edge with grain, capped at 0.55 alpha.
        /// </summary>
        Texture2D SmokeTexture()
        {
            if (_smokeTex != null) return _smokeTex;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int py = 0; py < 32; py++)
            {
                for (int px = 0; px < 32; px++)
                {
                    float u = (px / 31f - 0.5f) * 2f;
                    float v = (py / 31f - 0.5f) * 2f;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    float grain = 0.7f + 0.6f * Mathf.PerlinNoise(px * 0.18f, py * 0.18f);
                    float a = Mathf.Clamp01((1f - dist) * 1.6f) * grain;
                    a = a * a * (3f - 2f * a);
                    tex.SetPixel(px, py, new Color(0.16f, 0.15f, 0.15f, a * 0.55f));
                }
            }
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            Keep(tex);
            _smokeTex = tex;
            return tex;
        }

        /// <summary>
        /// Tries additive shaders by name, then any loaded material with an Additive shader and
        /// _MainTex, then alpha-blended shaders by name, then any Sprite or Particle shader. If
        /// none turns up, _flameShaderMissing stops further searches and fire uses only light and
        /// sound.
        /// </summary>
        Material FlameMaterial()
        {
            if (_flameMat != null) return _flameMat;
            if (_flameShaderMissing) return null;
            try
            {
                Shader shader = null;
                _flameAdditive = false;
                string[] additive = { "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Additive" };
                for (int i = 0; i < additive.Length && shader == null; i++) shader = Shader.Find(additive[i]);
                if (shader != null) _flameAdditive = true;

                var mats = Resources.FindObjectsOfTypeAll<Material>();
                if (shader == null)
                {
                    for (int i = 0; i < mats.Length && shader == null; i++)
                    {
                        Material m = mats[i];
                        if (m == null || m.shader == null) continue;
                        if (m.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_MainTex"))
                        {
                            shader = m.shader;
                            _flameAdditive = true;
                        }
                    }
                }

                string[] blended = { "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Unlit/Transparent" };
                for (int i = 0; i < blended.Length && shader == null; i++) shader = Shader.Find(blended[i]);

                if (shader == null)
                {
                    for (int i = 0; i < mats.Length && shader == null; i++)
                    {
                        Material m = mats[i];
                        if (m == null || m.shader == null) continue;
                        string n = m.shader.name;
                        if (n.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0)
                            shader = m.shader;
                    }
                }

                if (shader == null)
                {
                    _flameShaderMissing = true;
                    LoggerInstance.Warning("Fire: no shader found for flames, only light and sound are used.");
                    return null;
                }
                var mat = new Material(shader);
                mat.mainTexture = FlameTextures()[0];
                // Queue 3100 draws after the default transparent queue and after smoke at 3050, so
                // flames sit in front of smoke.
                mat.renderQueue = 3100;
                Keep(mat);
                _flameMat = mat;
                LoggerInstance.Msg("Fire: flame shader '" + shader.name + "'" + (_flameAdditive ? " (glowing)." : "."));
            }
            catch (Exception e) { LoggerInstance.Warning("Fire material failed: " + e.Message); }
            return _flameMat;
        }

        /// <summary>
        /// Returns null when neither shader exists; nothing is flagged, so later calls search
        /// again.
        /// </summary>
        Material SmokeMaterial()
        {
            if (_smokeMat != null) return _smokeMat;
            try
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("UI/Default");
                if (shader == null) return null;
                var mat = new Material(shader);
                mat.mainTexture = SmokeTexture();
                mat.renderQueue = 3050;
                Keep(mat);
                _smokeMat = mat;
            }
            catch (Exception) { }
            return _smokeMat;
        }

        /// <summary>
        /// Embedded file first, synthesised crackle otherwise; whichever is made is cached and
        /// kept.
        /// </summary>
        AudioClip FireClip()
        {
            if (_fireClip != null) return _fireClip;
            try { _fireClip = LoadFireWav(); }
            catch (Exception e)
            {
                if (_errLogged.Add("firewav")) LoggerInstance.Warning("Fire sound file failed: " + e.Message);
            }
            if (_fireClip == null) _fireClip = MakeCrackle();
            Keep(_fireClip);
            return _fireClip;
        }

        // Reads a 16-bit PCM wav embedded in the mod.
        AudioClip LoadFireWav()
        {
            using (Stream s = typeof(ChaosMod).Assembly.GetManifestResourceStream("fire.wav"))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                byte[] data = ms.ToArray();
                // Chunks start after the 12-byte RIFF header; each has a 4-character id and a
                // 32-bit size and is padded to an even length.
                int pos = 12;
                int channels = 1, rate = 22050, bits = 16;
                int dataAt = -1, dataLen = 0;
                while (pos + 8 <= data.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                    int size = BitConverter.ToInt32(data, pos + 4);
                    // In the fmt chunk channels sit at byte 10, sample rate at 12 and bits per
                    // sample at 22 from the chunk start.
                    if (id == "fmt ")
                    {
                        channels = BitConverter.ToInt16(data, pos + 10);
                        rate = BitConverter.ToInt32(data, pos + 12);
                        bits = BitConverter.ToInt16(data, pos + 22);
                    }
                    else if (id == "data")
                    {
                        dataAt = pos + 8;
                        // The length is clipped to the bytes actually present.
                        dataLen = Math.Min(size, data.Length - dataAt);
                        break;
                    }
                    pos += 8 + size + (size & 1);
                }
                // Only 16-bit data is accepted; anything else returns null and the synthesised
                // crackle is used.
                if (dataAt < 0 || bits != 16 || channels < 1) return null;
                // Example: 88200 data bytes in stereo give 88200 / 2 / 2 = 22050 frames, one
                // second at 22050 Hz.
                int frames = dataLen / 2 / channels;
                float[] samples = new float[frames * channels];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(data, dataAt + i * 2) / 32768f;
                AudioClip clip = AudioClip.Create("ChaosFire", frames, channels, rate, false);
                clip.SetData(samples, 0);
                LoggerInstance.Msg("Fire: sound loaded (" + ((float)frames / rate).ToString("0.0") + " s).");
                return clip;
            }
        }

        // Three seconds of synthesised crackle, used when no sound file is embedded.
        AudioClip MakeCrackle()
        {
            try
            {
                // 66150 samples at 22050 Hz is three seconds; the fixed seed makes the sound
                // identical on every build.
                const int len = 66150;
                float[] samples = new float[len];
                var rng = new System.Random(11);
                float brown = 0f, smooth = 0f;
                int popLeft = 0, popLen = 1;
                float popAmp = 0f;
                for (int i = 0; i < len; i++)
                {
                    float white = (float)(rng.NextDouble() * 2d - 1d);
                    // A leaky integrator turns white noise into a low rumble, slowly modulated by
                    // a sine.
                    brown = (brown + white * 0.03f) / 1.03f;
                    smooth += (white - smooth) * 0.25f;
                    float v = brown * 2.6f * (0.75f + 0.25f * Mathf.Sin(i / 22050f * 6.283f * 0.9f)) + smooth * 0.1f;
                    // A pop starts with about 0.05% chance per sample while none is running, and
                    // decays linearly over 150 to 649 samples.
                    if (popLeft <= 0 && rng.NextDouble() < 0.0005)
                    {
                        popLen = 150 + rng.Next(500);
                        popLeft = popLen;
                        popAmp = 0.45f + (float)rng.NextDouble() * 0.55f;
                    }
                    if (popLeft > 0)
                    {
                        v += white * popAmp * ((float)popLeft / popLen);
                        popLeft--;
                    }
                    // The first and last 400 samples fade in and out so the loop does not click at
                    // its seam.
                    int edge = Mathf.Min(i, len - 1 - i);
                    if (edge < 400) v *= edge / 400f;
                    samples[i] = Mathf.Clamp(v, -1f, 1f);
                }
                AudioClip clip = AudioClip.Create("ChaosFire", len, 1, 22050, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (Exception e)
            {
                if (_errLogged.Add("fireclip")) LoggerInstance.Warning("Fire sound failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Two quads crossed at 90 degrees so the flame looks solid from any side. Colliders are
        /// removed so flames push nothing, and the quads are raised half a unit so scaling the
        /// parent grows the flame upward from its base.
        /// </summary>
        FlameSprite MakeFlame(Transform follow, Vector3 offset, float size, bool core)
        {
            Material mat = FlameMaterial();
            if (mat == null) return null;
            try
            {
                var obj = new GameObject("ChaosFlame");
                var rends = new Renderer[2];
                for (int i = 0; i < 2; i++)
                {
                    GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    Collider col = quad.GetComponent<Collider>();
                    if (col != null) UnityEngine.Object.Destroy(col);
                    quad.transform.SetParent(obj.transform, false);
                    quad.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                    quad.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                    Renderer r = quad.GetComponent<Renderer>();
                    r.sharedMaterial = mat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    rends[i] = r;
                }
                return new FlameSprite { Obj = obj, Rends = rends, Follow = follow, Offset = offset, Size = size, Core = core,
                                         Phase = UnityEngine.Random.value, Yaw = UnityEngine.Random.Range(0f, 180f) };
            }
            catch (Exception e)
            {
                if (_errLogged.Add("flame")) LoggerInstance.Warning("Could not make a flame: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// A single quad with its collider removed; BurnTick turns it to face the camera each
        /// frame.
        /// </summary>
        SmokePuff MakeSmoke()
        {
            Material mat = SmokeMaterial();
            if (mat == null) return null;
            try
            {
                GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Quad);
                obj.name = "ChaosSmoke";
                Collider col = obj.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                Renderer r = obj.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                return new SmokePuff { Obj = obj, Rend = r, Phase = UnityEngine.Random.value, Side = UnityEngine.Random.Range(-0.3f, 0.3f) };
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Compares by reference, so at most one burn exists per beast root.
        /// </summary>
        Burn FindBurn(Transform root)
        {
            for (int i = 0; i < _burns.Count; i++)
                if (_burns[i].Root == root) return _burns[i];
            return null;
        }

        /// <summary>
        /// Refused when the root is null, the cap is reached, the root already burns, or it has no
        /// non-kinematic bodies.
        /// </summary>
        void Ignite(Transform root, bool permanent)
        {
            if (root == null || _burns.Count >= MaxBurning || FindBurn(root) != null) return;
            var burn = new Burn { Root = root, Permanent = permanent, Boost = permanent, Until = Time.time + BurnSeconds };
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb != null && rb.transform.root == root && !rb.isKinematic) burn.Bodies.Add(rb);
            }
            if (burn.Bodies.Count == 0) return;

            int count = burn.Bodies.Count;
            var used = new HashSet<int>();
            // Up to eight anchor bodies spread evenly over the body list, each with an outer flame
            // and a smaller core. Example: 12 bodies give indexes 0, 1, 3, 4, 6, 7, 9 and 11; with
            // fewer than 8 bodies indexes repeat and the used set skips them.
            for (int h = 0; h < 8; h++)
            {
                int idx = Mathf.Clamp(h * (count - 1) / 7, 0, count - 1);
                if (!used.Add(idx)) continue;
                Vector3 side = UnityEngine.Random.insideUnitSphere;
                side.y = 0f;
                Vector3 offset = side.normalized * UnityEngine.Random.Range(0.05f, 0.2f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.05f);
                float size = UnityEngine.Random.Range(0.95f, 1.6f);
                FlameSprite outer = MakeFlame(burn.Bodies[idx].transform, offset, size, false);
                if (outer != null) burn.Flames.Add(outer);
                FlameSprite inner = MakeFlame(burn.Bodies[idx].transform, offset * 0.5f, size * 0.55f, true);
                if (inner != null) burn.Flames.Add(inner);
            }
            for (int i = 0; i < 5; i++)
            {
                SmokePuff puff = MakeSmoke();
                if (puff != null) burn.Smoke.Add(puff);
            }

            // The light object also carries the fire sound, so sound and glow move together.
            burn.LampObj = new GameObject("ChaosFireLight");
            burn.Lamp = burn.LampObj.AddComponent<Light>();
            burn.Lamp.type = LightType.Point;
            burn.Lamp.color = new Color(1f, 0.5f, 0.12f);
            burn.Lamp.range = 5f;
            burn.Lamp.intensity = 2.5f;

            AudioClip clip = FireClip();
            if (clip != null)
            {
                burn.Audio = burn.LampObj.AddComponent<AudioSource>();
                burn.Audio.clip = clip;
                burn.Audio.loop = true;
                burn.Audio.spatialBlend = 0.6f;
                burn.Audio.minDistance = 3f;
                burn.Audio.maxDistance = 30f;
                burn.Audio.volume = 0.7f;
                // A random start offset keeps several burning beasts from crackling in unison.
                burn.Audio.time = UnityEngine.Random.value * Mathf.Max(0.1f, clip.length - 0.5f);
                burn.Audio.Play();
            }
            burn.NextPain = Time.time + 0.4f;
            burn.NextHop = Time.time + 0.8f;
            _burns.Add(burn);
            _hit++;
            // A small upward kick on the first body marks the ignition.
            burn.Bodies[0].AddForce(Vector3.up * 3f, ForceMode.VelocityChange);
            LoggerInstance.Msg("Fire: " + root.name + " is burning (" + burn.Flames.Count + " flames, " + burn.Smoke.Count
                               + " smoke, sound " + (burn.Audio != null ? "on" : "off") + ").");
        }

        /// <summary>
        /// Destroys every visual and the light object, and makes the beast immune to fire for 5 s
        /// of scaled time.
        /// </summary>
        void Extinguish(Burn b)
        {
            for (int i = 0; i < b.Flames.Count; i++)
                if (b.Flames[i].Obj != null) UnityEngine.Object.Destroy(b.Flames[i].Obj);
            for (int i = 0; i < b.Smoke.Count; i++)
                if (b.Smoke[i].Obj != null) UnityEngine.Object.Destroy(b.Smoke[i].Obj);
            if (b.LampObj != null) UnityEngine.Object.Destroy(b.LampObj);
            if (b.Root != null) _immune[b.Root.GetInstanceID()] = Time.time + 5f;
        }

        /// <summary>
        /// Puts out any current fire, then sets target beasts on fire permanently, up to MaxBurning
        /// of them.
        /// </summary>
        void FireStart()
        {
            FireStop();
            Bodies();
            List<Transform> roots = TargetRoots();
            for (int i = 0; i < roots.Count && i < MaxBurning; i++) Ignite(roots[i], true);
        }

        /// <summary>
        /// Removes burns whose beast is gone or whose time ran out, animates the rest, and tries to
        /// spread every sixth frame.
        /// </summary>
        void FireTick()
        {
            float now = Time.time;
            int frame = Time.frameCount;
            for (int i = _burns.Count - 1; i >= 0; i--)
            {
                Burn b = _burns[i];
                if (b.Root == null || (!b.Permanent && now >= b.Until))
                {
                    Extinguish(b);
                    _burns.RemoveAt(i);
                }
                else BurnTick(b, now);
            }
            if (frame % 6 == 0) SpreadFire(now);
        }

        /// <summary>
        /// Averages the burning bodies' position and velocity, then animates flames, smoke and lamp
        /// from them and applies the boost, twitch and hop.
        /// </summary>
        void BurnTick(Burn b, float now)
        {
            Vector3 center = Vector3.zero;
            Vector3 vel = Vector3.zero;
            int n = 0;
            for (int i = 0; i < b.Bodies.Count; i++)
            {
                Rigidbody rb = b.Bodies[i];
                if (rb == null) continue;
                center += rb.position;
                vel += rb.velocity;
                n++;
            }
            if (n == 0) return;
            center /= n;
            vel /= n;

            Texture2D[] frames = FlameTextures();
            if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
            // Flames lean against the direction of travel, 0.1 per m/s.
            Vector3 lean = new Vector3(-vel.x * 0.1f, 1f, -vel.z * 0.1f);
            for (int i = 0; i < b.Flames.Count; i++)
            {
                FlameSprite f = b.Flames[i];
                if (f.Obj == null || f.Follow == null) continue;
                float speed = f.Core ? 2.1f : 1.5f;
                // Each flame cycles through a rise-and-fade life of about 0.67 s for outer flames
                // and 0.48 s for cores.
                float life = Mathf.Repeat(now * speed + f.Phase, 1f);
                float flicker = 0.82f + 0.36f * Mathf.PerlinNoise(now * 9f + f.Phase * 20f, i * 1.7f);
                float height = f.Size * (0.45f + 0.95f * Mathf.Sin(life * 3.1416f * 0.9f)) * flicker;
                float width = height * (f.Core ? 0.55f : 0.65f);
                Transform t = f.Obj.transform;
                t.position = f.Follow.position + f.Offset + Vector3.up * (life * 0.4f);
                Vector3 up = lean + new Vector3(Mathf.Sin(now * 5f + f.Phase * 6.3f) * 0.18f, 0f, Mathf.Cos(now * 4.1f + f.Phase * 5f) * 0.18f);
                t.rotation = Quaternion.FromToRotation(Vector3.up, up.normalized) * Quaternion.Euler(0f, f.Yaw + now * 30f, 0f);
                t.localScale = new Vector3(width, height, width);
                // Fades in over the first tenth of the cycle, then fades out: at life 0.55 alpha
                // is 1 - 0.5^1.4, about 0.62.
                float alpha = life < 0.1f ? life / 0.1f : 1f - Mathf.Pow((life - 0.1f) / 0.9f, 1.4f);
                // About 14 texture frames per second, offset per flame by its phase.
                int frame = (int)(now * 14f + f.Phase * 10f) % FlameFrames;
                Color col = f.Core ? new Color(1f, 0.95f, 0.75f, Mathf.Clamp01(alpha))
                                   : new Color(1f, 1f - life * 0.2f, 1f - life * 0.45f, Mathf.Clamp01(alpha));
                _propBlock.Clear();
                _propBlock.SetTexture("_MainTex", frames[frame]);
                _propBlock.SetColor("_Color", col);
                // Colour is set under both _Color and _TintColor, so shaders using either name get
                // it.
                _propBlock.SetColor("_TintColor", col);
                for (int r = 0; r < f.Rends.Length; r++)
                    if (f.Rends[r] != null) f.Rends[r].SetPropertyBlock(_propBlock);
            }

            if (b.Smoke.Count > 0)
            {
                Camera cam = Cam();
                // Smoke quads copy the camera rotation so they always face it.
                Quaternion face = cam != null ? cam.transform.rotation : Quaternion.identity;
                for (int i = 0; i < b.Smoke.Count; i++)
                {
                    SmokePuff p = b.Smoke[i];
                    if (p.Obj == null) continue;
                    float life = Mathf.Repeat(now * 0.4f + p.Phase, 1f);
                    Transform t = p.Obj.transform;
                    t.position = center + new Vector3(p.Side + Mathf.Sin(now + p.Phase * 9f) * 0.25f, 0.7f + life * 1.9f, 0f);
                    t.rotation = face;
                    float size = 0.5f + life * 1.3f;
                    t.localScale = new Vector3(size, size, 1f);
                    float alpha = (life < 0.2f ? life / 0.2f : 1f - (life - 0.2f) / 0.8f) * 0.6f;
                    _propBlock.Clear();
                    _propBlock.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
                    p.Rend.SetPropertyBlock(_propBlock);
                }
            }

            if (b.Lamp != null)
            {
                b.LampObj.transform.position = center + Vector3.up * 0.8f;
                b.Lamp.intensity = 2f + UnityEngine.Random.value * 1.5f;
            }

            // Bodies moving between 0.8 and 7.5 m/s horizontally gain 9 m/s per second along their
            // direction; above the cap nothing is added.
            if (b.Boost)
            {
                Vector3 flat = new Vector3(vel.x, 0f, vel.z);
                float spd = flat.magnitude;
                if (spd > 0.8f && spd < RunSpeedCap)
                {
                    Vector3 add = flat / spd * (9f * Time.deltaTime);
                    for (int i = 0; i < b.Bodies.Count; i++)
                        if (b.Bodies[i] != null) b.Bodies[i].velocity += add;
                }
            }

            if (now >= b.NextPain)
            {
                b.NextPain = now + UnityEngine.Random.Range(0.7f, 1.4f);
                // The middle body of the list gets a random twist every 0.7 to 1.4 s.
                Rigidbody mid = b.Bodies[b.Bodies.Count / 2];
                if (mid != null) mid.AddTorque(UnityEngine.Random.insideUnitSphere * 6f, ForceMode.VelocityChange);
            }

            if (now >= b.NextHop)
            {
                b.NextHop = now + UnityEngine.Random.Range(1.2f, 2.2f);
                Vector3 hop = UnityEngine.Random.insideUnitSphere;
                hop.y = Mathf.Abs(hop.y) + 0.9f;
                for (int i = 0; i < b.Bodies.Count; i++)
                    if (b.Bodies[i] != null) b.Bodies[i].AddForce(hop * 2.2f, ForceMode.VelocityChange);
            }
            _hit++;
        }

        /// <summary>
        /// Each burning beast can ignite another untouched, non-immune beast that has a body within
        /// 0.85 m of one of its own, with a 50% chance per check; stops as soon as the cap is
        /// reached.
        /// </summary>
        void SpreadFire(float now)
        {
            if (_burns.Count == 0 || _burns.Count >= MaxBurning) return;
            for (int i = 0; i < _burns.Count; i++)
            {
                Burn b = _burns[i];
                for (int j = 0; j < _beastRoots.Count; j++)
                {
                    Transform other = _beastRoots[j];
                    if (other == null || other == b.Root || FindBurn(other) != null) continue;
                    float until;
                    if (_immune.TryGetValue(other.GetInstanceID(), out until) && now < until) continue;
                    if (!Touching(b, other)) continue;
                    if (UnityEngine.Random.value < 0.5f) Ignite(other, false);
                    if (_burns.Count >= MaxBurning) return;
                }
            }
        }

        /// <summary>
        /// Pairwise distance check between every burning body and every body under the other root.
        /// </summary>
        bool Touching(Burn burn, Transform other)
        {
            for (int i = 0; i < burn.Bodies.Count; i++)
            {
                Rigidbody a = burn.Bodies[i];
                if (a == null) continue;
                for (int j = 0; j < _beastBodies.Count; j++)
                {
                    Rigidbody b = _beastBodies[j];
                    if (b == null || b.transform.root != other) continue;
                    if ((a.position - b.position).sqrMagnitude < 0.85f * 0.85f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts out every burn, setting immunity for each, then forgets them.
        /// </summary>
        void FireStop()
        {
            for (int i = 0; i < _burns.Count; i++) Extinguish(_burns[i]);
            _burns.Clear();
        }

        void Ember(Vector3 around)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.position = around + UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.up * 0.3f;
            go.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.15f, 0.35f);
            Renderer ren = go.GetComponent<Renderer>();
            if (ren != null)
            {
                Material mat = PropMaterial();
                if (mat != null) ren.sharedMaterial = mat;
                Material shared = ren.sharedMaterial;
                string prop = shared != null && shared.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
                if (_propBlock == null) _propBlock = new MaterialPropertyBlock();
                _propBlock.Clear();
                _propBlock.SetColor(prop, Color.Lerp(new Color(1f, 0.3f, 0.02f), new Color(1f, 0.9f, 0.2f), UnityEngine.Random.value));
                ren.SetPropertyBlock(_propBlock);
            }
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.mass = 0.05f;
            rb.velocity = Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f) + UnityEngine.Random.insideUnitSphere * 0.6f;
            UnityEngine.Object.Destroy(go, 0.8f);
        }

        // ---------------------------------------------------------------- bots
        void BotsStart(int count, float size, float mass)
        {
            // Removes old bots first. Each bot spawns near a random target: six tries 10 m out,
            // then four at 4 m, else 2 m straight above it. Bots are spawned props with a lifetime
            // 5 s longer than the configured duration, so the prop cleanup removes them too.
            BotsStop();
            List<Transform> targets = TargetRoots();
            if (targets.Count == 0) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 near = RootPos(targets[_rng.Next(targets.Count)]);
                Vector3 spawn = near + Vector3.up * 2f;
                for (int t = 0; t < 10; t++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    dir.y = 0f;
                    float dist = t < 6 ? 10f : 4f;
                    Vector3 p = near + dir.normalized * dist;
                    if (HasGround(p.x, p.z, near.y)) { spawn = p + Vector3.up * 2f; break; }
                }
                Rigidbody rb = SpawnProp(PrimitiveType.Capsule, spawn, Vector3.one * size, new Color(0.9f, 0.1f, 0.1f), mass, _duration + 5f)
                               .GetComponent<Rigidbody>();
                if (rb == null) continue;
                rb.drag = 0.3f;
                rb.angularDrag = 5f;
                _bots.Add(rb);
            }
        }

        /// <summary>
        /// Targets are refreshed every 30 frames and their centres every 5, so per-frame steering
        /// uses cached positions. Each bot pushes horizontally toward its nearest target and is
        /// held to 10 m/s horizontally.
        /// </summary>
        void BotsTick()
        {
            if (Time.frameCount % 30 == 0 || _botTargets.Count == 0) _botTargets = TargetRoots();
            if (Time.frameCount % 5 == 0 || _botPos.Count != _botTargets.Count)
            {
                _botPos.Clear();
                for (int i = 0; i < _botTargets.Count; i++) _botPos.Add(RootPos(_botTargets[i]));
            }
            for (int i = 0; i < _bots.Count; i++)
            {
                Rigidbody bot = _bots[i];
                if (bot == null) continue;
                int best = -1;
                float bestSq = float.MaxValue;
                for (int k = 0; k < _botPos.Count; k++)
                {
                    float sq = (_botPos[k] - bot.position).sqrMagnitude;
                    if (sq < bestSq) { bestSq = sq; best = k; }
                }
                if (best < 0) continue;
                Vector3 to = _botPos[best] - bot.position;
                to.y = 0f;
                if (to.sqrMagnitude < 0.01f) continue;
                Vector3 dir = to.normalized;
                bot.AddForce(dir * 45f, ForceMode.Acceleration);
                // Within 5 m a bot hops forward; adding i * 7 to the frame staggers the hops so
                // bots do not all jump on the same frame.
                if (bestSq < 25f && (Time.frameCount + i * 7) % 45 == 0)
                    bot.AddForce(Vector3.up * 7f + dir * 6f, ForceMode.VelocityChange);
                Vector3 v = bot.velocity;
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                if (flat.magnitude > 10f)
                {
                    flat = flat.normalized * 10f;
                    bot.velocity = new Vector3(flat.x, v.y, flat.z);
                }
            }
        }

        /// <summary>
        /// Destroys each bot's whole object and forgets the list.
        /// </summary>
        void BotsStop()
        {
            for (int i = 0; i < _bots.Count; i++)
                if (_bots[i] != null) UnityEngine.Object.Destroy(_bots[i].gameObject);
            _bots.Clear();
        }

        // Throws a prop from 16 m away on a ballistic arc that lands on a beast.
        void ShootAtBeast(PrimitiveType type, float size, float mass, float speed, Color color)
        {
            List<Transform> targets = TargetRoots();
            if (targets.Count == 0) return;
            // Aims one metre above the target's body centre.
            Vector3 target = RootPos(targets[_rng.Next(targets.Count)]) + Vector3.up;
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            dir.y = 0.15f;
            dir = dir.normalized;
            Vector3 from = target + dir * 16f + Vector3.up * 2f;
            Rigidbody rb = SpawnProp(type, from, Vector3.one * size, color, mass, 12f).GetComponent<Rigidbody>();
            if (rb == null) return;
            // Velocity that reaches the target in t seconds under gravity is d / t - g t / 2.
            // Example: about 16 m at speed 26 gives t of about 0.63 s.
            float t = Vector3.Distance(from, target) / speed;
            rb.velocity = (target - from) / t - Physics.gravity * 0.5f * t;
        }

        // ---------------------------------------------------------------- safety
        void PhysicsGuard()
        {
            // Every third frame, beast bodies with NaN or infinite velocity are stopped, and
            // speeds are capped at 45 m/s linear and 40 rad/s angular while keeping direction; the
            // first capping is logged once.
            if (Time.frameCount % 3 != 0 || _beastBodies.Count == 0) return;
            int capped = 0;
            for (int i = 0; i < _beastBodies.Count; i++)
            {
                Rigidbody rb = _beastBodies[i];
                if (rb == null || rb.isKinematic) continue;
                Vector3 v = rb.velocity;
                float vSq = v.sqrMagnitude;
                if (float.IsNaN(vSq) || float.IsInfinity(vSq))
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    capped++;
                    continue;
                }
                if (vSq > 45f * 45f)
                {
                    rb.velocity = v.normalized * 45f;
                    capped++;
                }
                Vector3 w = rb.angularVelocity;
                float wSq = w.sqrMagnitude;
                if (float.IsNaN(wSq) || float.IsInfinity(wSq))
                {
                    rb.angularVelocity = Vector3.zero;
                    capped++;
                }
                else if (wSq > 40f * 40f)
                {
                    rb.angularVelocity = w.normalized * 40f;
                    capped++;
                }
            }
            if (capped > 0 && _errLogged.Add("guard"))
                LoggerInstance.Warning("Physics guard capped " + capped + " runaway bodies.");
        }

        // Props that are not grabbable push beasts they touch.
        void SolidsTick()
        {
            // Runs every other frame; destroyed props are dropped from the list first.
            if (_solids.Count == 0 || Time.frameCount % 2 != 0) return;
            _solids.RemoveAll(x => x.Rb == null || x.Col == null);
            if (_solids.Count == 0) return;

            // Positions are snapshotted once per pass; missing bodies get a point far below so
            // they never fall within reach.
            _bodyPos.Clear();
            for (int i = 0; i < _beastBodies.Count; i++)
                _bodyPos.Add(_beastBodies[i] != null ? _beastBodies[i].position : new Vector3(0f, -9999f, 0f));
            _solidPos.Clear();
            for (int i = 0; i < _solids.Count; i++) _solidPos.Add(_solids[i].Rb.position);

            for (int s = 0; s < _solids.Count; s++)
            {
                Solid solid = _solids[s];
                Vector3 sp = _solidPos[s];
                float reachSq = solid.Reach * solid.Reach;
                for (int i = 0; i < _beastBodies.Count; i++)
                {
                    Rigidbody rb = _beastBodies[i];
                    if (rb == null || rb.isKinematic) continue;
                    Vector3 bp = _bodyPos[i];
                    // A cheap radius test first, then ClosestPoint; contact means within about
                    // 0.45 m of the collider surface.
                    if ((bp - sp).sqrMagnitude > reachSq) continue;
                    Vector3 closest = solid.Col.ClosestPoint(bp);
                    if ((bp - closest).sqrMagnitude > 0.2f) continue;
                    Vector3 propVel = solid.Rb.velocity;
                    Vector3 push = bp - sp;
                    // A moving prop pushes mainly along its own velocity with some outward part; a
                    // resting one pushes straight outward, always with at least a slight upward
                    // part.
                    if (propVel.sqrMagnitude > 1f) push = propVel.normalized * 0.8f + push.normalized * 0.4f;
                    push.y = Mathf.Max(push.y, 0.15f);
                    if (push.sqrMagnitude < 0.0001f) push = Vector3.up;
                    float closing = (propVel - rb.velocity).magnitude;
                    // Example: a 15 kg prop closing at 10 m/s gives 1.5 + 10 * 0.45 * 1 = 6 m/s,
                    // kept between 1.5 and 13.
                    float strength = Mathf.Clamp(1.5f + closing * 0.45f * Mathf.Clamp(solid.Mass / 15f, 0.35f, 1.5f), 1.5f, 13f);
                    rb.AddForce(push.normalized * strength, ForceMode.VelocityChange);
                    _hit++;
                }
            }
        }

        /// <summary>
        /// Destroys every tracked prop at once instead of waiting for its lifetime, and forgets the
        /// solids with them.
        /// </summary>
        void DestroySpawned()
        {
            _solids.Clear();
            for (int i = 0; i < _spawned.Count; i++)
                if (_spawned[i] != null) UnityEngine.Object.Destroy(_spawned[i]);
            _spawned.Clear();
        }
    }
}

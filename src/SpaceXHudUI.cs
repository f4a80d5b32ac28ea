/*
 * Draws a replacement flight HUD for Kerbal Space Program while the stock UI is hidden: speed,
 * altitude and G-force dials, one ring of engine dots per engine group, a T+ clock and a wide arc
 * timeline of mission events, all built from GL triangles plus IMGUI labels. Each Update polls the
 * active vessel, rescans its parts every quarter second to rebuild the engine groups and the
 * fairing and decoupler stage sets, then tests every open event's trigger and eases the timeline
 * marker. OnGUI then draws from that state and handles clicks on the rings, the switch button and
 * the settings window. A mission is an ordered event list that comes from a built-in preset, a
 * config file or a suggestion built from the last scan. ApplyMission copies it into `active` and
 * resizes every per-event array, so it must run whenever the event list changes. The window edits
 * layout, units and a separate `edit` copy of the mission, and writes both to config files under
 * the plugin's data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SpaceXHud
{
    /// <summary>
    /// Startup.Flight with once set to false makes KSP create a new instance each time the flight
    /// scene loads and destroy it on leaving, which is why OnDestroy has to undo every global
    /// change.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SpaceXHudUI : MonoBehaviour
    {
        /// <summary>
        /// While stockHidden is true the HUD is drawn and the stock UI is hidden. autoStarted makes
        /// the autoStart check run once per scene, on the first Update that has a ready vessel.
        /// </summary>
        bool stockHidden = false, autoStarted = false;
        /// <summary>
        /// Realtime second until which the return hint shows; DoSwitch fades it out over the final
        /// second.
        /// </summary>
        float hintUntil = 0f;
        /// <summary>
        /// Both hotkeys are ignored while a text field of the settings window has focus, so typing
        /// an H or a backslash into a name does not toggle anything.
        /// </summary>
        const KeyCode ToggleKey = KeyCode.H;
        const KeyCode SettingsKey = KeyCode.Backslash;

        /// <summary>
        /// Built in Start with depth writes and culling off, so triangles of either winding are
        /// drawn; OnGUI returns early until it exists.
        /// </summary>
        Material mat;
        Font hudFont;
        /// <summary>
        /// One shared label style; Measure and Text overwrite its size, weight, colour and
        /// alignment on every call, so no setting carries over between calls.
        /// </summary>
        GUIStyle style;

        //  ----- configurable events: flight data, or the on-board clock -----
        //
        //  An event happens when its trigger is met.  A trigger is either flight data
        //  or the on-board clock, and the gap is how long you expect it to take -
        //  which is all it is ever used for.  Trigger names are saved in missions,
        //  so new ones may only ever be appended.
        enum Trig
        {
            /// <summary>
            /// Each array below is indexed by (int)trig, so their orders must match this enum entry
            /// for entry.
            /// </summary>
            EngineStart, Liftoff, MaxQ, EnginesOut, StageSep, Fairing, Staging,
            Altitude, Speed, Time, Apoapsis, Periapsis, EnterSpace, InOrbit, DescentBurn, LowBurn, Landed, Manual
        }
        /// <summary>
        /// Shown in the editor; its Length also sizes the occurred counters and the per-pass seen
        /// counts, and sets the wrap point in CycleTrig.
        /// </summary>
        static readonly string[] TrigNames = {
            "Engines light", "Liftoff", "Max Q", "Engines cut off", "Stage separation", "Fairing jettison", "Any staging",
            "Altitude reached", "Speed reached", "Time after liftoff", "Apoapsis reached", "Periapsis reached", "Leaves atmosphere",
            "In orbit", "Burn while falling", "Burn near ground", "Touchdown",
            "Manual (mark it yourself)" };
        /// <summary>
        /// A non-empty unit marks a trigger that takes a number (see HasParam). The unit is only a
        /// label: UpdateEvents compares km against altitude / 1000, km/h against speed * 3.6, m/s
        /// against vertical speed and m against height above terrain.
        /// </summary>
        static readonly string[] TrigUnits = { "", "", "", "", "", "", "", "km", "km/h", "s", "km", "km", "", "", "m/s", "m", "", "" };
        /// <summary>
        /// Loaded into param when CycleTrig picks a trigger, and by Ev when it is passed a param of
        /// 0.
        /// </summary>
        static readonly float[] TrigDefault = { 0, 0, 0, 0, 0, 0, 0, 10, 1000, 60, 80, 80, 0, 0, 20, 3000, 0, 0 };
        static bool HasParam(Trig t) { return TrigUnits[(int)t].Length > 0; }

        /// <summary>
        /// Index i matches case i in Preset. FindMission checks these names before saved missions,
        /// case-insensitively, so a saved mission using one of them is never found by name.
        /// </summary>
        static readonly string[] PresetNames = { "FALCON 9", "ORBIT", "HOP", "BLANK" };
        /// <summary>
        /// Position in this array is the stored cfg.speedUnit; DrawHud converts with a switch on
        /// the same index and LoadSettings clamps to the length.
        /// </summary>
        static readonly string[] SpeedUnitNames = { "KM/H", "M/S", "MPH", "KTS" };
        /// <summary>
        /// Position is the stored cfg.altUnit; DrawHud picks both the conversion and the number
        /// format from it.
        /// </summary>
        static readonly string[] AltUnitNames = { "KM", "M", "FT", "MI" };
        /// <summary>
        /// Index 0 draws DrawHudTab and any other value DrawTimelineTab.
        /// </summary>
        static readonly string[] TabNames = { "HUD", "TIMELINE" };

        /// <summary>
        /// One timeline entry. The trigger and its param decide when it counts as done; gap is the
        /// expected number of seconds until the next entry and is only used by UpdateProgress to
        /// move the marker between nodes.
        /// </summary>
        class EventDef
        {
            public string name = "EVENT";
            public Trig trig = Trig.Manual;
            public float param;
            /// <summary>
            /// Seconds to the next event; UpdateProgress floors it at 1 s, so 0 on the last event
            /// is harmless.
            /// </summary>
            public float gap = 30f;
            //  text being typed in
            public string paramText = "0", gapText = "30";
            /// <summary>
            /// Formats with at most two decimals, culture-independent: 80 gives "80" and 0.125
            /// gives "0.13". The editor parses this text back into param on every draw, so the
            /// rounded value is what then stays.
            /// </summary>
            public void SyncParam() { paramText = param.ToString("0.##", CultureInfo.InvariantCulture); }
            public void SyncText() { SyncParam(); gapText = gap.ToString("0.##", CultureInfo.InvariantCulture); }
            /// <summary>
            /// A shallow copy is enough because every field is a value type or an immutable string.
            /// </summary>
            public EventDef Clone() { return (EventDef)MemberwiseClone(); }
        }
        /// <summary>
        /// Reads the applied mission, so event testing and the timeline never see unapplied changes
        /// in edit.
        /// </summary>
        List<EventDef> events { get { return active.events; } }
        /// <summary>
        /// A param of 0 means "use the trigger default", so an explicit 0 cannot be passed:
        /// Ev("EVENT", Trig.Altitude, 30) ends up with param 10 (km).
        /// </summary>
        static EventDef Ev(string name, Trig t, float gap, float param = 0f)
        {
            EventDef e = new EventDef { name = name, trig = t, gap = gap, param = param != 0 ? param : TrigDefault[(int)t] };
            e.SyncText();
            return e;
        }

        //  ----- mission templates -----
        class Mission
        {
            public string name = "MISSION";
            /// <summary>
            /// Text looked for inside the vessel name by FindMissionForVessel; empty never matches.
            /// </summary>
            public string match = "";
            public List<EventDef> events = new List<EventDef>();
            /// <summary>
            /// Copies each event as well, so later edits to the copy leave the original list
            /// unchanged.
            /// </summary>
            public Mission Clone()
            {
                Mission m = new Mission { name = name, match = match };
                foreach (EventDef e in events) m.events.Add(e.Clone());
                return m;
            }
        }

        /// <summary>
        /// Field initialisers are the defaults: LoadSettings falls back to them per key and the
        /// DEFAULTS button replaces cfg with a fresh instance.
        /// </summary>
        class Settings
        {
            /// <summary>
            /// scale multiplies the screen factor in Scale(); bottomGap is in 1440-line reference
            /// pixels and is multiplied by that factor; both opacities are alpha values from 0 to
            /// 1.
            /// </summary>
            public float scale = 1f, bottomGap = 0f, panelOpacity = 0.55f, shadeOpacity = 0.5f;
            public bool showSpeed = true, showAltitude = true, showGForce = true, showEngines = true;
            public bool showTimeline = true, showClock = true;
            public int speedUnit = 0, altUnit = 0;
            public bool animations = true, autoStart = false;
            /// <summary>
            /// Looked up once by FindMission in Start; a name that matches nothing leaves the
            /// mission set in Awake.
            /// </summary>
            public string mission = "FALCON 9";
            public bool autoMission = true;
        }

        /// <summary>
        /// One drawn ring. cx is the group's horizontal centre in the thrust-view plane and sets
        /// the ring order. Dot positions are scaled so the farthest dot lies at distance 1, and
        /// dotNorm is the dot radius as a fraction of the drawn spread.
        /// </summary>
        class EngCluster
        {
            public float cx;
            public List<EngDot> dots = new List<EngDot>();
            public float dotNorm = 0.2f;
        }
        /// <summary>
        /// An engine with several thrust transforms contributes one dot per transform, all pointing
        /// at the same module.
        /// </summary>
        struct EngDot
        {
            public ModuleEngines e;
            public Vector2 p;
        }

        /// <summary>
        /// Set in Awake before any Update or OnGUI runs, and only replaced through ApplyMission.
        /// </summary>
        Mission active;
        Settings cfg = new Settings();

        //  state of the current mission's events
        bool[] done = new bool[0], prevDone = new bool[0], manual = new bool[0];
        /// <summary>
        /// nodeLit eases each node's fill between 0 and 1; nodeFlash holds the realtime an event
        /// completed, and -10 means no flash ring.
        /// </summary>
        float[] nodeLit = new float[0], nodeFlash = new float[0];
        /// <summary>
        /// Per trigger, how often staging, fairing jettison or stage separation happened since the
        /// mission was applied; OnStage adds to it only after the vessel has left the ground.
        /// </summary>
        readonly int[] occurred = new int[TrigNames.Length];

        /// <summary>
        /// Every array resized here is indexed with the same i as the event list, so this must run
        /// after any change to the list count. airborneOnce and the scanned vessel data are kept,
        /// while the remaining tracking state is reset.
        /// </summary>
        void ApplyMission(Mission m)
        {
            // Cloning keeps later changes to m, or to edit when that is passed in, away from the
            // running mission.
            active = m.Clone();
            // An empty list gets a single liftoff event, so the arrays are never empty and
            // UpdateProgress always has an event to read.
            if (active.events.Count == 0) active.events.Add(Ev("LIFTOFF", Trig.Liftoff, 0));
            int n = active.events.Count;
            done = new bool[n];
            prevDone = new bool[n];
            manual = new bool[n];
            nodeLit = new float[n];
            nodeFlash = new float[n];
            // A start far in the past makes Timeline's time-since-flash at least 1.2 s, so no ring
            // is drawn.
            for (int i = 0; i < n; i++) nodeFlash[i] = -10f;
            for (int i = 0; i < occurred.Length; i++) occurred[i] = 0;
            maxQ = 0;
            maxQPassed = false;
            litSinceLast = false;
            // True so that the first EngineStart event can fire as soon as an engine lights.
            zeroSinceLast = true;
            lastDoneCount = 0;
            // The next UpdateEvents then treats a vessel that is already flying as past liftoff,
            // and flashReady false keeps the events it marks on that pass from flashing.
            initChecked = false;
            flashReady = false;
            // -2 differs from every real last index (-1 or more), so the next UpdateProgress
            // restarts the gap timer from the current mission time.
            prevLast = -2;
            // The marker then jumps to its target on the next update instead of gliding there.
            progInit = false;
        }
        /// <summary>
        /// The index is clamped only for the name. A negative index takes preset 0's name, and
        /// every index outside 0 to 2 gets the default two-event list.
        /// </summary>
        static Mission Preset(int i)
        {
            Mission m = new Mission { name = PresetNames[Mathf.Clamp(i, 0, PresetNames.Length - 1)] };
            switch (i)
            {
                case 0: //FALCON 9
                    // The third Ev argument is the gap in seconds to the next entry, and the final
                    // entry of each preset uses 0.
                    m.events.Add(Ev("STARTUP", Trig.EngineStart, 3));
                    m.events.Add(Ev("LIFTOFF", Trig.Liftoff, 65));
                    m.events.Add(Ev("MAX Q", Trig.MaxQ, 67));
                    m.events.Add(Ev("MECO", Trig.EnginesOut, 4));
                    m.events.Add(Ev("STAGE SEP", Trig.StageSep, 8));
                    // A second EngineStart only fires when it is the first open event and an
                    // engine lit after all were off since the previous completion, which matches
                    // the relight after separation.
                    m.events.Add(Ev("SES-1", Trig.EngineStart, 34));
                    m.events.Add(Ev("FAIRING", Trig.Fairing, 310));
                    m.events.Add(Ev("SECO", Trig.EnginesOut, 120));
                    m.events.Add(Ev("ENTRY BURN", Trig.DescentBurn, 67));
                    m.events.Add(Ev("LANDING BURN", Trig.LowBurn, 33));
                    m.events.Add(Ev("LANDING", Trig.Landed, 0));
                    break;
                case 1: //ORBIT
                    m.events.Add(Ev("STARTUP", Trig.EngineStart, 3));
                    m.events.Add(Ev("LIFTOFF", Trig.Liftoff, 45));
                    m.events.Add(Ev("MAX Q", Trig.MaxQ, 40));
                    m.events.Add(Ev("STAGE SEP", Trig.StageSep, 15));
                    m.events.Add(Ev("SPACE", Trig.EnterSpace, 60));
                    m.events.Add(Ev("CUTOFF", Trig.EnginesOut, 60));
                    m.events.Add(Ev("ORBIT", Trig.InOrbit, 0));
                    break;
                case 2: //HOP
                    m.events.Add(Ev("STARTUP", Trig.EngineStart, 3));
                    m.events.Add(Ev("LIFTOFF", Trig.Liftoff, 40));
                    m.events.Add(Ev("MAX Q", Trig.MaxQ, 30));
                    m.events.Add(Ev("CUTOFF", Trig.EnginesOut, 120));
                    m.events.Add(Ev("LANDING BURN", Trig.LowBurn, 30));
                    m.events.Add(Ev("LANDING", Trig.Landed, 0));
                    break;
                default:
                    m.events.Add(Ev("STARTUP", Trig.EngineStart, 3));
                    m.events.Add(Ev("LIFTOFF", Trig.Liftoff, 0));
                    break;
            }
            return m;
        }

        //  toolbar button
        KSP.UI.Screens.ApplicationLauncherButton launcherBtn;
        Texture2D icon;
        /// <summary>
        /// Kept in step with the toolbar button's on state through the launcher callbacks and
        /// SetSettingsOpen.
        /// </summary>
        bool showSettings = false;
        //window
        Rect winRect;
        /// <summary>
        /// The first opening puts the window near the top right; later openings keep the dragged
        /// position.
        /// </summary>
        bool winPlaced = false;
        GUISkin settingsSkin;
        GUIStyle headerStyle, checkStyle, centerStyle;
        int tab = 0;
        Vector2 scroll = Vector2.zero;
        /// <summary>
        /// Working copy changed by the timeline tab; the running events change only when
        /// ApplyMission copies it.
        /// </summary>
        Mission edit;
        /// <summary>
        /// True while a control whose name starts with "spcx" has keyboard focus; it suppresses the
        /// hotkeys and holds the control lock.
        /// </summary>
        bool typing = false;
        /// <summary>
        /// savedAt is the realtime of the last status message, which is shown bright for 3 s; winU
        /// is the window's own scale, set when it opens.
        /// </summary>
        float savedAt = -10f, winU = 1f;
        string statusText = "";
        /// <summary>
        /// Missions read from the mission folder; rebuilt after every save and delete, and searched
        /// in this order by FindMissionForVessel.
        /// </summary>
        readonly List<Mission> saved = new List<Mission>();

        //flight tracking
        double maxQ = 0;
        /// <summary>
        /// Realtime the HUD was last shown; Anim counts each element's delay from it, and -10
        /// starts every animation as already finished.
        /// </summary>
        float introStart = -10f;
        /// <summary>
        /// litSinceLast and zeroSinceLast record whether any engine burned, or all were off, since
        /// the done count last changed; together they turn engine start and cut-off into
        /// transitions instead of states.
        /// </summary>
        bool maxQPassed = false, airborneOnce = false, litSinceLast = false, zeroSinceLast = true;
        /// <summary>
        /// Done count at the end of the last UpdateEvents; a change resets the two engine flags.
        /// </summary>
        int lastDoneCount;
        /// <summary>
        /// Once any scan finds a procedural fairing, sawFairing stays true even after the fairing
        /// is gone, so Fairing events stop completing by themselves.
        /// </summary>
        bool inputLocked = false, sawFairing = false, hasLegs = false, hasChutes = false;
        /// <summary>
        /// Game time of the next part scan; ToggleCluster sets it to 0 to force a rescan on the
        /// next Update.
        /// </summary>
        float nextScan = 0f;
        bool initChecked = false, flashReady = false;

        //engine layout
        List<ModuleEngines> engines = new List<ModuleEngines>();
        /// <summary>
        /// At most four, ordered by cx after BuildEngineLayout; EnginePos stacks them upward in
        /// that order.
        /// </summary>
        List<EngCluster> clusters = new List<EngCluster>();
        /// <summary>
        /// Stages whose engines burned at the last scan with anything lit; OnStage clears it, so
        /// after a staging the rings follow the new stage.
        /// </summary>
        HashSet<int> lastShownStages = new HashSet<int>();
        /// <summary>
        /// inverseStage numbers of parts holding those modules, compared with the stage number that
        /// OnStage receives.
        /// </summary>
        HashSet<int> fairingStages = new HashSet<int>(), decouplerStages = new HashSet<int>();
        /// <summary>
        /// Last vessel name checked for automatic mission choice; a rename or a vessel switch
        /// triggers a new lookup.
        /// </summary>
        string lastVesselName = "";

        //animation state
        const float GStart = 225f * Mathf.Deg2Rad, GSweep = 270f * Mathf.Deg2Rad;      //225 deg, left past the bottom
        /// <summary>
        /// Read by every Vtx and Text call. SetAnim sets them per HUD group, Timeline scales gFade
        /// per node, and DrawHud resets them to 1 and 0 so the switch button and the window draw
        /// unfaded.
        /// </summary>
        static float gFade = 1f, gOffY = 0f;
        static readonly Color Dim = new Color(1, 1, 1, 0.62f), Faint = new Color(1, 1, 1, 0.25f), Dark = new Color(0.04f, 0.04f, 0.04f, 0.95f);
        /// <summary>
        /// shownFrac and shownVal are keyed by gauge label, or "ENG" plus ring index; showing the
        /// HUD clears them so values glide up from zero.
        /// </summary>
        Dictionary<string, float> shownFrac = new Dictionary<string, float>();
        Dictionary<string, double> shownVal = new Dictionary<string, double>();
        /// <summary>
        /// Per-engine brightness of its dots, eased so lighting and shutdown fade.
        /// </summary>
        Dictionary<ModuleEngines, float> litAnim = new Dictionary<ModuleEngines, float>();
        /// <summary>
        /// progShown is the marker position as a fractional event index, for example 2.5 is halfway
        /// from node 2 to node 3; lastEventMT is the mission time when the last done index changed.
        /// </summary>
        float progShown = 0;
        double lastEventMT = 0;
        int prevLast = -2;
        bool progInit = false;

        /// <summary>
        /// Built on the game's root path, so settings and missions live inside the mod's own folder
        /// under GameData.
        /// </summary>
        static string DataDir { get { return KSPUtil.ApplicationRootPath + "GameData/SpaceXHud/PluginData/"; } }
        static string SettingsPath { get { return DataDir + "settings.cfg"; } }
        static string MissionDir { get { return DataDir + "Missions/"; } }

        //  ------------------------------------------------------------------ events

        //a stage was activated
        void OnStage(int stage)
        {
            // The stage memory is cleared before the airborne check, so the rings update even for
            // a staging on the pad, but only stagings after leaving the ground count. One stage
            // holding both a decoupler and a fairing raises all three counters.
            lastShownStages.Clear();
            if (!airborneOnce) return;
            occurred[(int)Trig.Staging]++;
            if (fairingStages.Contains(stage)) occurred[(int)Trig.Fairing]++;
            if (decouplerStages.Contains(stage)) occurred[(int)Trig.StageSep]++;
        }

        /// <summary>
        /// Preset 0 is applied here so active and the per-event arrays exist before Start and
        /// before the first Update.
        /// </summary>
        void Awake() { ApplyMission(Preset(0)); }

        void Start()
        {
            mat = new Material(Shader.Find("Hidden/Internal-Colored"));

            // _ZWrite 0 and _Cull 0 turn off depth writes and culling, so the overlay is never
            // hidden by depth and triangles of either winding show.
            mat.hideFlags = HideFlags.HideAndDontSave; mat.SetInt("_ZWrite", 0); mat.SetInt("_Cull", 0);

            GameEvents.onStageActivate.Add(OnStage);
            LoadSettings();
            RefreshSaved();
            // A name that matches no preset or saved mission returns null, which keeps the preset
            // from Awake.
            Mission chosen = FindMission(cfg.mission);
            if (chosen != null) ApplyMission(chosen);
            edit = active.Clone();
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            // If the launcher is already up its ready event will not fire again, so the button is
            // added directly; OnLauncherReady ignores a second call.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) OnLauncherReady();
        }
        /// <summary>
        /// Undoes every global change: event hooks, toolbar button, control lock, the stock click
        /// block and a hidden stock UI; the material, kept across scenes, is destroyed.
        /// </summary>
        void OnDestroy()
        {
            GameEvents.onStageActivate.Remove(OnStage);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            if (launcherBtn != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(launcherBtn);
            if (inputLocked) InputLockManager.RemoveControlLock("SpaceXHudTyping");
            SetStockClicksBlocked(false);
            var ui = KSP.UI.UIMasterController.Instance;
            if (ui != null && stockHidden) ui.ShowUI();
            if (mat != null) Destroy(mat);
        }

        //H swaps between the stock UI and this one
        void ToggleStock()
        {
            // Showing the HUD restarts the intro, clears the smoothing caches and empties the
            // timeline nodes, so everything animates in from zero.
            stockHidden = !stockHidden;
            if (stockHidden)
            {
                hintUntil = Time.realtimeSinceStartup + 5f;
                introStart = Time.realtimeSinceStartup;
                shownFrac.Clear();
                shownVal.Clear();
                litAnim.Clear();
                for (int i = 0; i < nodeLit.Length; i++) nodeLit[i] = 0f;
            }
            var ui = KSP.UI.UIMasterController.Instance;
            // With no UI controller the flag still flips, so the HUD shows on top of the stock UI.
            if (ui == null) return;
            if (stockHidden) ui.HideUI(); else ui.ShowUI();
        }

        void Update()
        {
            // While typing, H and backslash belong to the text field.
            if (!typing)
            {
                if (Input.GetKeyDown(ToggleKey)) ToggleStock();
                if (Input.GetKeyDown(SettingsKey)) SetSettingsOpen(!showSettings);
            }
            // Runs before the vessel check, so the click block is also lifted when there is no
            // active vessel.
            UpdateStockBlock();
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || !FlightGlobals.ready) return;
            if (!autoStarted)
            {
                autoStarted = true;
                // autoStart only switches to the HUD; it never switches back if the HUD is already
                // showing.
                if (cfg.autoStart && !stockHidden) ToggleStock();
            }
            // A switch only happens when a saved mission matches and its name differs from the
            // applied one, so an applied mission of the same name keeps its edits.
            if (cfg.autoMission && v.vesselName != lastVesselName)
            {
                lastVesselName = v.vesselName;
                Mission m = FindMissionForVessel(v.vesselName);
                if (m != null && !string.Equals(m.name, active.name, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyMission(m);
                    edit = active.Clone();
                }
            }
            // Time.time is game time, so the quarter-second rescan stops while the game is paused.
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.25f;
                ScanVessel(v);
            }
            // UpdateEvents must run first, because UpdateProgress reads the done flags it sets.
            UpdateEvents(v);
            UpdateProgress(v);
        }

        /// <summary>
        /// Modules are checked by class name, so fairings, decouplers, legs, wheels and parachutes
        /// are found without a type reference; legs and chutes are recomputed each scan, while
        /// sawFairing only ever turns on.
        /// </summary>
        void ScanVessel(Vessel v)
        {
            engines.Clear();
            engines.AddRange(v.FindPartModulesImplementing<ModuleEngines>());
            BuildEngineLayout(v);
            fairingStages.Clear();
            decouplerStages.Clear();
            bool legs = false, chutes = false;
            foreach (Part p in v.parts)
            {
                if (p.Modules.Contains("ModuleProceduralFairing")) fairingStages.Add(p.inverseStage);
                if (p.Modules.Contains("ModuleDecouple") || p.Modules.Contains("ModuleAnchoredDecoupler")) decouplerStages.Add(p.inverseStage);
                if (p.Modules.Contains("ModuleLandingLeg") || p.Modules.Contains("ModuleWheelDeployment")) legs = true;
                if (p.Modules.Contains("ModuleParachute")) chutes = true;
            }
            if (fairingStages.Count > 0) sawFairing = true;
            hasLegs = legs;
            hasChutes = chutes;
        }

        int CountLit()
        {
            int n = 0;
            for (int i = 0; i < engines.Count; i++)
            {
                ModuleEngines e = engines[i];
                // Destroyed parts leave Unity-null entries, which are skipped; an engine counts as
                // lit only while ignited and not flamed out.
                if (e != null && e.EngineIgnited && !e.flameout) n++;
            }
            return n;
        }
        int CountDone()
        {
            int n = 0;
            for (int i = 0; i < done.Length; i++) if (done[i]) n++;
            return n;
        }

        void UpdateEvents(Vessel v)
        {
            // Prelaunch, landed and splashed all count as on the ground; leaving them once sets
            // airborneOnce for the rest of the scene.
            bool onGround = v.situation == Vessel.Situations.PRELAUNCH || v.situation == Vessel.Situations.LANDED
                || v.situation == Vessel.Situations.SPLASHED;
            if (!onGround) airborneOnce = true;
            bool atmo = v.mainBody.atmosphere;
            // On a body without air the vessel always counts as in space.
            bool inSpace = !atmo || v.altitude > v.mainBody.atmosphereDepth;
            int lit = CountLit();
            // Above the atmosphere the orbital speed is used, below it the surface speed; the
            // Speed trigger compares the chosen value.
            double speed = inSpace ? v.obt_speed : v.srfSpeed;
            // These flags only turn on here; they are turned off again only when the done count
            // changes, at the end of this method.
            if (lit > 0) litSinceLast = true; else zeroSinceLast = true;
            // Max Q tracks the peak dynamic pressure after leaving the ground and counts as passed
            // once pressure drops below 90% of a peak above 0.5 kPa, for example under 27 kPa
            // after a 30 kPa peak, or on reaching space or an airless body.
            if (airborneOnce && !maxQPassed)
            {
                if (!atmo || inSpace) maxQPassed = true;
                else if (v.dynamicPressurekPa > maxQ) maxQ = v.dynamicPressurekPa;
                else if (maxQ > 0.5 && v.dynamicPressurekPa < maxQ * 0.9) maxQPassed = true;
            }

            //already flying when the mission starts: everything up to liftoff has happened
            if (!initChecked)
            {
                // Runs once per applied mission. With the liftoff event at index 1, indices 0 and
                // 1 are marked done; with no liftoff event the loop runs zero times. prevDone is
                // set too, so none of them flash.
                initChecked = true;
                if (!onGround)
                {
                    int liftoff = -1;
                    for (int i = 0; i < events.Count; i++)
                        if (events[i].trig == Trig.Liftoff) { liftoff = i; break; }
                    for (int i = 0; i <= liftoff; i++) { done[i] = true; prevDone[i] = true; }
                    // Syncing the count here keeps the flag reset at the end from firing for these
                    // marks.
                    lastDoneCount = CountDone();
                }
            }

            // Engine start and cut-off may only complete the earliest open event, so a list with
            // several of them completes them one at a time in order.
            int firstOpen = -1;
            for (int i = 0; i < done.Length; i++)
                if (!done[i]) { firstOpen = i; break; }

            //how many events of each trigger came before, so the n-th staging matches the n-th event
            int[] seen = new int[TrigNames.Length];
            for (int i = 0; i < events.Count; i++)
            {
                EventDef e = events[i];
                int t = (int)e.trig;
                // nth is counted before the done check, so it numbers every earlier event of this
                // trigger. With two STAGE SEP events, the second needs occurred[StageSep] > 1, the
                // second separating stage.
                int nth = seen[t]++;
                if (done[i]) continue;
                bool hit = false;
                switch (e.trig)
                {
                    // Needs an engine lit after a moment with all off: if SES-1 is first open and
                    // engines were off since MECO, it fires on the first frame an engine burns.
                    case Trig.EngineStart: hit = i == firstOpen && lit > 0 && zeroSinceLast; break;
                    case Trig.Liftoff: hit = !onGround; break;
                    case Trig.MaxQ: hit = maxQPassed; break;
                    case Trig.EnginesOut: hit = i == firstOpen && lit == 0 && litSinceLast && !onGround; break;
                    case Trig.StageSep: hit = occurred[t] > nth; break;
                    case Trig.Staging: hit = occurred[t] > nth; break;
                    // Without any fairing ever seen, a Fairing event completes as soon as the one
                    // before it is done, so a preset's fairing entry does not hold up a vessel
                    // that has none.
                    case Trig.Fairing: hit = occurred[t] > nth || (!sawFairing && (i == 0 || done[i - 1])); break;
                    // param is in km and speed compares km/h: a param of 1000 km/h fires at about
                    // 277.8 m/s.
                    case Trig.Altitude: hit = v.altitude / 1000.0 >= e.param; break;
                    case Trig.Speed: hit = speed * 3.6 >= e.param; break;
                    // missionTime is counted from launch, so a Time param of 60 fires one minute
                    // after liftoff.
                    case Trig.Time: hit = airborneOnce && v.missionTime >= e.param; break;
                    // ApA and PeA are in metres and compared as km; the vessel's orbit must exist.
                    case Trig.Apoapsis: hit = airborneOnce && v.orbit != null && v.orbit.ApA / 1000.0 >= e.param; break;
                    case Trig.Periapsis: hit = !onGround && v.orbit != null && v.orbit.PeA / 1000.0 >= e.param; break;
                    case Trig.EnterSpace: hit = !onGround && inSpace; break;
                    case Trig.InOrbit: hit = v.situation == Vessel.Situations.ORBITING; break;
                    // The param's sign is ignored: 20 or -20 both fire when descending faster than
                    // 20 m/s with an engine lit.
                    case Trig.DescentBurn: hit = lit > 0 && !onGround && v.verticalSpeed < -Mathf.Abs(e.param); break;
                    case Trig.LowBurn:
                        {
                            float hgt = v.heightFromTerrain;
                            // Fires when an engine burns, the vessel falls faster than a fixed 10
                            // m/s and is below param metres; negative heights are excluded.
                            hit = lit > 0 && v.verticalSpeed < -10.0 && hgt >= 0f && hgt < e.param;
                            break;
                        }
                    case Trig.Landed:
                        // Needs at least 15 s of mission time after the vessel has been airborne,
                        // so being on the ground at launch cannot count as touchdown.
                        hit = airborneOnce && v.missionTime > 15.0
                            && (v.situation == Vessel.Situations.LANDED || v.situation == Vessel.Situations.SPLASHED);
                        break;
                    case Trig.Manual: hit = manual[i]; break;
                }
                if (hit) done[i] = true;
            }

            //a later event happening means every earlier one has too
            int last = -1;
            // If done is [T, F, T, F], last is 2 and index 1 is marked too; prevDone is set with
            // it, so the filled-in event does not flash.
            for (int i = 0; i < done.Length; i++) if (done[i]) last = i;
            for (int i = 0; i < last; i++)
                if (!done[i]) { done[i] = true; prevDone[i] = true; }

            for (int i = 0; i < done.Length; i++)
            {
                // Only events that newly became done flash; flashReady stays false on the first
                // pass after ApplyMission, so marks from that pass stay quiet.
                if (done[i] && !prevDone[i])
                {
                    prevDone[i] = true;
                    if (flashReady && cfg.animations) nodeFlash[i] = Time.realtimeSinceStartup;
                }
            }
            flashReady = true;

            // When the done count changes both flags restart from the present engine state: after
            // MECO with engines off, litSinceLast is false, so the next EnginesOut waits for a new
            // burn to end and SES waits for a relight.
            int count = CountDone();
            if (count != lastDoneCount)
            {
                lastDoneCount = count;
                litSinceLast = lit > 0;
                zeroSinceLast = lit == 0;
            }
        }

        //where the timeline stands: the last event plus how far into its gap we are
        void UpdateProgress(Vessel v)
        {
            // The marker target is the index of the last done event plus the share of its gap that
            // has elapsed.
            int n = events.Count;
            int last = -1;
            for (int i = 0; i < n; i++) if (done[i]) last = i;
            // Any change in the last done index restarts the gap timer from the current mission
            // time.
            if (last != prevLast)
            {
                prevLast = last;
                lastEventMT = v.missionTime;
            }
            // Before any event is done, from is -1 and frac stays 0, so the marker sits one step
            // before the first node; after the last event to equals from and the marker rests on
            // it.
            float from = last >= 0 ? last : -1f;
            float to = last + 1 < n ? last + 1 : last;
            float frac = 0f;
            if (to > from && last >= 0)
            {
                float gap = Mathf.Max(1f, events[last].gap);
                float since = Mathf.Max(0f, (float)(v.missionTime - lastEventMT));
                // With gap 40 s and 10 s elapsed, frac is 0.25 and the target 2.25 when event 2 is
                // last. The 0.97 cap keeps the marker short of the next node until that event
                // really happens, and the 1 s floor keeps a zero gap from dividing by zero.
                frac = Mathf.Min(0.97f, since / gap);
            }
            float target = from + (to - from) * frac;
            // After the first jump the marker eases frame-rate independently at rate 3: about 95%
            // of the remaining distance is closed each second, since 1 - e^-3 is about 0.95.
            if (!progInit)
            {
                progInit = true;
                progShown = target;
            }
            else progShown = Mathf.Lerp(progShown, target, 1f - Mathf.Exp(-3f * Time.unscaledDeltaTime));
        }

        bool blockingStock = false;
        System.Type eventSystemType;
        Behaviour eventSystem;

        /// <summary>
        /// Finds the EventSystem type by name across all loaded assemblies, so no compile-time
        /// reference is needed. The type is cached, and the instance is cached until Unity destroys
        /// it, which makes the cached field compare equal to null again.
        /// </summary>
        Behaviour FindEventSystem()
        {
            if (eventSystem != null) return eventSystem;
            if (eventSystemType == null)
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    eventSystemType = a.GetType("UnityEngine.EventSystems.EventSystem");
                    if (eventSystemType != null) break;
                }
            if (eventSystemType == null) return null;
            PropertyInfo current = eventSystemType.GetProperty("current",
                BindingFlags.Public | BindingFlags.Static);
            if (current == null) return null;
            eventSystem = current.GetValue(null, null) as Behaviour;
            return eventSystem;
        }

        //switches the stock EventSystem off while the mouse is over our UI, so clicks there
        //don't also reach the stock overlay underneath
        void SetStockClicksBlocked(bool block)
        {
            // The EventSystem is only toggled when the wanted state changes, and OnDestroy calls
            // this with false to turn it back on.
            if (block == blockingStock) return;
            Behaviour es = FindEventSystem();
            if (es != null) es.enabled = !block;
            blockingStock = block;
        }
        void UpdateStockBlock()
        {
            bool block = false;
            float h = Screen.height, w = Screen.width;
            // Input gives y from the bottom; flipping it gives the y-down coordinates used by
            // winRect and EnginePos.
            Vector2 m = new Vector2(Input.mousePosition.x, h - Input.mousePosition.y);
            if (showSettings && winRect.Contains(m)) block = true;
            //over the HUD band at the bottom or on one of our clickable engine rings
            if (!block && stockHidden)
            {
                float u = Scale();
                // The same 260-pixel band that BottomFade shades: at u = 1 and no gap on a
                // 1440-line screen, any y above 1180.
                if (m.y > h - (260f + cfg.bottomGap) * u) block = true;
                else if (cfg.showEngines)
                {
                    // Rings use the same radius and positions as DrawHud and DoEngineClicks, plus
                    // a 14-pixel margin.
                    float R = 92f * u, gy = h - (cfg.bottomGap + 122f) * u;
                    for (int i = 0; i < clusters.Count && !block; i++)
                        if ((m - EnginePos(i, w, gy, u)).magnitude <= R + 14f * u) block = true;
                }
            }
            SetStockClicksBlocked(block);
        }

        //eased intro animation, each element starting after its own delay
        float Anim(float delay)
        {
            // Smoothstep over 0.6 s after the delay: with delay 0.35, at 0.65 s after the intro t
            // is 0.5 and the result 0.5.
            if (!cfg.animations) return 1f;
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - introStart - delay) / 0.6f);
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// At a = 0 the group is pushed 28 reference pixels down and fully transparent, then slides
        /// up into place as a reaches 1.
        /// </summary>
        static void SetAnim(float a, float u) { gFade = a; gOffY = (1 - a) * 28f * u; }
        /// <summary>
        /// Smoothstep of x between a and b; callers pass fixed, distinct bounds.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        //numbers glide to their new value instead of snapping
        float SmoothFrac(string key, float target)
        {
            // A missing key starts at 0. At 60 fps each frame moves about 9.5% of the remaining
            // distance, since 1 - e^-0.1 is about 0.095, independent of frame rate.
            if (!cfg.animations) return target;
            float v;
            if (!shownFrac.TryGetValue(key, out v)) v = 0f;
            v = Mathf.Lerp(v, target, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
            shownFrac[key] = v;
            return v;
        }
        /// <summary>
        /// Same easing as SmoothFrac at rate 8, in double precision for large speeds and altitudes.
        /// </summary>
        double SmoothVal(string key, double target)
        {
            if (!cfg.animations) return target;
            double v;
            if (!shownVal.TryGetValue(key, out v)) v = 0;
            v += (target - v) * (1 - Math.Exp(-8 * Time.unscaledDeltaTime));
            shownVal[key] = v;
            return v;
        }
        void GaugeNum(Vector2 c, float R, float frac, string label, double val, string fmt, string unit, float u)
        {
            // The label is the key for both the number and the dial fill, so each gauge label must
            // be unique.
            string s = SmoothVal(label, val).ToString(fmt);
            // Rounding a small negative value can give "-0" or "-0.0"; what is left after trimming
            // minus signs, zeros, points and commas is empty there, so the sign is dropped, while
            // "-1.0" keeps it.
            if (s.StartsWith("-") && s.Trim(new char[] { '-', '0', '.', ',' }).Length == 0) s = s.Substring(1);
            Gauge(c, R, SmoothFrac(label, frac), label, s, unit, u);
        }

        //walk up from an engine to the highest part below the nearest decoupler
        static Part GroupRoot(Part p)
        {
            // Climbs the part tree until the parent holds a decoupler, at most 300 steps. Engines
            // on one side booster share that booster's top part as root, and with no decoupler
            // above the root is the vessel's root part.
            Part root = p;
            for (int guard = 0; guard < 300 && root.parent != null; guard++)
            {
                Part up = root.parent;
                if (up.FindModuleImplementing<ModuleDecouple>() != null ||
                    up.FindModuleImplementing<ModuleAnchoredDecoupler>() != null) break;
                root = up;
            }
            return root;
        }
        /// <summary>
        /// Rebuilds the rings from scratch on each scan; with no reference transform or no selected
        /// engines the list stays empty and no rings are drawn.
        /// </summary>
        void BuildEngineLayout(Vessel v)
        {
            clusters.Clear();
            Transform rt = v.ReferenceTransform;
            if (rt == null) return;

            //  Which engines are being shown: the stages that are burning.  If nothing is lit, keep what was
            //  last on screen as long as those engines are still attached; otherwise fall back to the highest
            //  stage already activated, or the first stage that will fire.
            HashSet<int> burning = new HashSet<int>();
            foreach (ModuleEngines e in engines)
                if (e != null && e.part != null && e.EngineIgnited) burning.Add(e.part.inverseStage);
            // A copy is stored, so later changes to burning in this call do not alter the memory.
            if (burning.Count > 0) lastShownStages = new HashSet<int>(burning);
            else if (lastShownStages.Count > 0)
            {
                bool held = false;
                foreach (ModuleEngines e in engines)
                    if (e != null && e.part != null && lastShownStages.Contains(e.part.inverseStage)) { held = true; break; }
                if (held) burning = new HashSet<int>(lastShownStages); else lastShownStages.Clear();
            }
            int activeStage = -1;
            if (burning.Count == 0)
            {
                foreach (ModuleEngines e in engines)
                {
                    if (e == null || e.part == null) continue;
                    int s = e.part.inverseStage;
                    // currentStage falls as stages activate, so inverseStage not above it marks an
                    // engine whose stage already fired.
                    if (s <= v.currentStage && s > activeStage) activeStage = s;   //highest stage already activated
                }
                if (activeStage < 0)
                {
                    int low = int.MaxValue;                              //nothing activated yet
                    foreach (ModuleEngines e in engines)
                        if (e != null && e.part != null && e.part.inverseStage < low) low = e.part.inverseStage;
                    activeStage = low == int.MaxValue ? -1 : low;
                }
            }
            // pos and owner are parallel lists: entry i is one nozzle position and the engine it
            // belongs to.
            List<Vector3> pos = new List<Vector3>();
            List<ModuleEngines> owner = new List<ModuleEngines>();
            Vector3 fw = Vector3.zero;
            foreach (ModuleEngines e in engines)
            {
                if (e == null || e.part == null) continue;
                int stage = e.part.inverseStage;
                bool use = burning.Count > 0 ? burning.Contains(stage) : stage == activeStage;
                if (!use) continue;

                bool any = false;
                // Each thrust transform adds a dot and its forward direction to fw; an engine
                // without usable transforms gets one dot at its part position and adds no
                // direction.
                if (e.thrustTransforms != null)
                    foreach (Transform t in e.thrustTransforms)
                    {
                        if (t == null) continue;
                        pos.Add(t.position); owner.Add(e); fw += t.forward; any = true;
                    }
                if (!any) { pos.Add(e.part.transform.position); owner.Add(e); }
                // The check runs after each engine, so the last engine's nozzles can take the
                // count a little past 120.
                if (pos.Count >= 120) break;
            }
            if (pos.Count == 0) return;

            //  axes: looking along the thrust
            Vector3 back = fw.sqrMagnitude > 1e-6f ? fw.normalized : -rt.up;
            // The side axis is the vessel's right projected across the view; if right lies along
            // the thrust, forward is used. side2 completes a right-handed pair, and each nozzle's
            // dot products with the two give its 2D position.
            Vector3 side = Vector3.ProjectOnPlane(rt.right, back);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.ProjectOnPlane(rt.forward, back);
            side.Normalize();
            Vector3 side2 = Vector3.Cross(back, side);
            int n = pos.Count;
            Vector2[] pts = new Vector2[n];
            for (int i = 0; i < n; i++)
                pts[i] = new Vector2(Vector3.Dot(pos[i], side), Vector3.Dot(pos[i], side2));

            //  group by the part each engine hangs from (side boosters and the core separately)
            Dictionary<Part, List<int>> groups = new Dictionary<Part, List<int>>();
            // Engines are grouped by the root GroupRoot returns, so each booster and the core form
            // separate rings.
            for (int i = 0; i < n; i++)
            {
                Part root = GroupRoot(owner[i].part);
                List<int> g;
                if (!groups.TryGetValue(root, out g)) { g = new List<int>(); groups[root] = g; }
                g.Add(i);
            }
            foreach (KeyValuePair<Part, List<int>> kv in groups) clusters.Add(MakeCluster(kv.Value, pts, owner));
            // Sorted by dot count to keep the four largest groups, then re-sorted by cx, so
            // EnginePos stacks rings by horizontal position, the lowest cx at the bottom.
            clusters.Sort((a, b) => b.dots.Count.CompareTo(a.dots.Count));
            if (clusters.Count > 4) clusters.RemoveRange(4, clusters.Count - 4);   //at most four rings
            clusters.Sort((a, b) => a.cx.CompareTo(b.cx));
        }
        /// <summary>
        /// Centres on the bounding box and scales by the farthest dot. Three nozzles at x = -2, 0
        /// and 2 give centre 0 and R 2, local positions -1, 0 and 1, closest spacing 1, so dotNorm
        /// is min(0.205, 0.42) = 0.205.
        /// </summary>
        static EngCluster MakeCluster(List<int> idx, Vector2[] pts, List<ModuleEngines> owner)
        {
            EngCluster cl = new EngCluster();
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            foreach (int i in idx) { lo = Vector2.Min(lo, pts[i]); hi = Vector2.Max(hi, pts[i]); }
            Vector2 mid = (lo + hi) / 2f;
            cl.cx = mid.x;
            float R = 0;
            foreach (int i in idx) R = Mathf.Max(R, (pts[i] - mid).magnitude);
            List<Vector2> local = new List<Vector2>();
            foreach (int i in idx)
            {
                // A single nozzle, or several at one spot, gives R near zero and every dot sits at
                // the ring centre.
                Vector2 p = R > 0.001f ? (pts[i] - mid) / R : Vector2.zero;
                local.Add(p);
                cl.dots.Add(new EngDot { e = owner[i], p = p });
            }
            //  closest spacing between engine centres -> how big each dot may be
            float ds = float.MaxValue;
            for (int i = 0; i < local.Count; i++)
                for (int j = i + 1; j < local.Count; j++)
                {
                    float d = (local[i] - local[j]).magnitude;
                    // Spacings of 0.02 or less are ignored, so nozzles sharing one spot do not
                    // shrink every dot.
                    if (d > 0.02f && d < ds) ds = d;
                }
            // 0.256 is used when there is no usable spacing, such as a lone dot.
            if (R <= 0.001f || ds == float.MaxValue) cl.dotNorm = 0.256f;
            else cl.dotNorm = Mathf.Min(0.205f, ds * 0.42f);
            return cl;
        }

        //  ------------------------------------------------------------------ drawing

        void BeginGL()
        {
            // Each primitive opens and closes its own GL batch. LoadPixelMatrix puts the origin at
            // the bottom left, which is why Vtx flips y.
            mat.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            GL.Begin(GL.TRIANGLES);
        }
        void EndGL()
        {
            GL.End();
            GL.PopMatrix();
        }
        /// <summary>
        /// Callers pass y-down GUI coordinates. gOffY is added before the flip, so a positive
        /// offset moves a vertex down the screen, and the colour's alpha is scaled by gFade.
        /// </summary>
        static void Vtx(Vector2 p, Color c)
        {
            c.a *= gFade;
            GL.Color(c);
            GL.Vertex3(p.x, Screen.height - (p.y + gOffY), 0f);
        }
        /// <summary>
        /// y is negated so positive angles turn counterclockwise on a y-down screen.
        /// </summary>
        static Vector2 Dir(float a) { return new Vector2(Mathf.Cos(a), -Mathf.Sin(a)); }
        /// <summary>
        /// A thick line as two triangles spread th/2 to each side; segments shorter than 0.001
        /// pixels are skipped, since their normal would be zero.
        /// </summary>
        static void Seg(Vector2 a, Vector2 b, float th, Color col)
        {
            Vector2 d = b - a;
            if (d.sqrMagnitude < 1e-6f) return;
            Vector2 nrm = new Vector2(-d.y, d.x).normalized * (th / 2f);
            Vtx(a + nrm, col); Vtx(a - nrm, col); Vtx(b - nrm, col);
            Vtx(a + nrm, col); Vtx(b - nrm, col); Vtx(b + nrm, col);
        }
        void Line(Vector2 a, Vector2 b, float th, Color col)
        {
            BeginGL();
            Seg(a, b, th, col);
            EndGL();
        }
        /// <summary>
        /// Triangle fan with the centre in the inner colour and the rim in the outer colour, which
        /// gives a radial gradient when they differ.
        /// </summary>
        void Disc(Vector2 c, float r, Color inner, Color outer, int seg = 40)
        {
            BeginGL();
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * 2f * Mathf.PI / seg, a1 = (i + 1) * 2f * Mathf.PI / seg;
                Vtx(c, inner);
                Vtx(c + Dir(a0) * r, outer);
                Vtx(c + Dir(a1) * r, outer);
            }
            EndGL();
        }
        void ArcBand(Vector2 c, float r, float a0, float a1, float thick, Color col, bool round)
        {
            float len = Mathf.Abs(a1 - a0) * r;
            // At least one segment per 0.09 rad and per 25 pixels of arc, clamped to 2 to 160: a
            // full ring of radius 92 needs 70 by angle and 24 by length, so it gets 70.
            int seg = Mathf.Clamp(Mathf.Max(Mathf.CeilToInt(Mathf.Abs(a1 - a0) / 0.09f), Mathf.CeilToInt(len / 25f)), 2, 160);
            float rIn = r - thick / 2f, rOut = r + thick / 2f;
            BeginGL();
            for (int i = 0; i < seg; i++)
            {
                Vector2 d0 = Dir(Mathf.Lerp(a0, a1, (float)i / seg));
                Vector2 d1 = Dir(Mathf.Lerp(a0, a1, (float)(i + 1) / seg));
                Vector2 p0 = c + d0 * rIn, p1 = c + d0 * rOut, p2 = c + d1 * rOut, p3 = c + d1 * rIn;
                Vtx(p0, col); Vtx(p1, col); Vtx(p2, col);
                Vtx(p0, col); Vtx(p2, col); Vtx(p3, col);
            }
            EndGL();
            // Round ends are discs of half the thickness at both end angles.
            if (round)
            {
                Disc(c + Dir(a0) * r, thick / 2f, col, col, 12);
                Disc(c + Dir(a1) * r, thick / 2f, col, col, 12);
            }
        }
        //an arc that fades out towards both ends
        void ArcBandFade(Vector2 c, float r, float a0, float a1, float thick, Color col)
        {
            float rIn = r - thick / 2f, rOut = r + thick / 2f;
            BeginGL();
            for (int i = 0; i < 60; i++)
            {
                float t0 = i / 60f, t1 = (i + 1) / 60f;
                Color c0 = col, c1 = col;
                // Alpha ramps over the first and last 30% of the arc: at t = 0.15 it is half.
                c0.a *= Mathf.Clamp01(Mathf.Min(t0, 1f - t0) / 0.3f);
                c1.a *= Mathf.Clamp01(Mathf.Min(t1, 1f - t1) / 0.3f);
                Vector2 d0 = Dir(Mathf.Lerp(a0, a1, t0)), d1 = Dir(Mathf.Lerp(a0, a1, t1));
                Vector2 p0 = c + d0 * rIn, p1 = c + d0 * rOut, p2 = c + d1 * rOut, p3 = c + d1 * rIn;
                Vtx(p0, c0); Vtx(p1, c0); Vtx(p2, c1);
                Vtx(p0, c0); Vtx(p2, c1); Vtx(p3, c1);
            }
            EndGL();
        }
        /// <summary>
        /// Fan from the first point; only convex outlines fill correctly, and fewer than three
        /// points draw nothing.
        /// </summary>
        void Poly(Vector2[] pts, Color col)
        {
            BeginGL();
            for (int i = 1; i < pts.Length - 1; i++)
            {
                Vtx(pts[0], col); Vtx(pts[i], col); Vtx(pts[i + 1], col);
            }
            EndGL();
        }
        void FillRect(float x, float y, float w, float h, Color c)
        {
            Poly(new Vector2[] { new Vector2(x, y), new Vector2(x + w, y), new Vector2(x + w, y + h), new Vector2(x, y + h) }, c);
        }
        /// <summary>
        /// Transparent at the band's top, shadeOpacity black at the screen bottom.
        /// </summary>
        void BottomFade(float height)
        {
            float w = Screen.width, h = Screen.height, top = h - height;
            Color clear = new Color(0, 0, 0, 0), shade = new Color(0, 0, 0, cfg.shadeOpacity);
            BeginGL();
            Vtx(new Vector2(0, top), clear); Vtx(new Vector2(w, top), clear); Vtx(new Vector2(w, h), shade);
            Vtx(new Vector2(0, top), clear); Vtx(new Vector2(w, h), shade); Vtx(new Vector2(0, h), shade);
            EndGL();
        }

        /// <summary>
        /// Built lazily on the first OnGUI, since GUI.skin is only usable inside OnGUI; the font
        /// comes from the first of three OS font names found, and its size is overridden per call.
        /// </summary>
        void MakeStyles()
        {
            if (style != null) return;
            hudFont = Font.CreateDynamicFontFromOSFont(new string[] { "Bahnschrift", "Segoe UI", "Arial" }, 32);
            style = new GUIStyle(GUI.skin.label) { wordWrap = false, richText = false };
            style.font = hudFont;
            style.clipping = TextClipping.Overflow;
        }
        Vector2 Measure(string t, int size, bool bold)
        {
            style.fontSize = size;
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            return style.CalcSize(new GUIContent(t));
        }
        /// <summary>
        /// Centred text sits in a 700-pixel box around x, left-aligned text starts at x; the box is
        /// twice the size tall, centred on y. rot turns the text in degrees about (x, y) through
        /// GUI.matrix, which is restored afterwards.
        /// </summary>
        void Text(float x, float y, string t, int size, Color col, bool bold = false, bool left = false, float rot = 0f)
        {
            style.fontSize = size;
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            col.a *= gFade;
            style.normal.textColor = col;
            y += gOffY;
            Matrix4x4 saved = GUI.matrix;
            if (Mathf.Abs(rot) > 0.01f) GUIUtility.RotateAroundPivot(rot, new Vector2(x, y));
            if (left)
            {
                style.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(x, y - size, 700f, size * 2), t, style);
            }
            else
            {
                style.alignment = TextAnchor.MiddleCenter;
                GUI.Label(new Rect(x - 350f, y - size, 700f, size * 2), t, style);
            }
            GUI.matrix = saved;
        }
        /// <summary>
        /// The look is drawn only on Repaint, while the invisible GUI.Button does the click
        /// handling in every event; the border is at least 1.5 pixels.
        /// </summary>
        bool Btn(Rect r, string label, int size)
        {
            if (Event.current.type == EventType.Repaint)
            {
                float b = Mathf.Max(1.5f, 1.5f * Scale());
                bool hover = r.Contains(Event.current.mousePosition);
                Color edge = new Color(1, 1, 1, hover ? 0.9f : 0.45f);
                FillRect(r.x, r.y, r.width, b, edge);
                FillRect(r.x, r.yMax - b, r.width, b, edge);
                FillRect(r.x, r.y, b, r.height, edge);
                FillRect(r.xMax - b, r.y, b, r.height, edge);
                FillRect(r.x + b, r.y + b, r.width - 2f * b, r.height - 2f * b, new Color(0.05f, 0.05f, 0.05f, hover ? 0.9f : 0.75f));
                Text(r.center.x, r.center.y, label, size, new Color(1, 1, 1, 0.92f), true);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        void DialBack(Vector2 c, float R)
        {
            Disc(c, R, new Color(0.17f, 0.17f, 0.17f, 0.5f), new Color(0.05f, 0.05f, 0.05f, 0.5f));
        }
        /// <summary>
        /// A faint track covers the full 270 degrees, and the white arc fills clockwise from GStart
        /// by frac of that sweep.
        /// </summary>
        void Gauge(Vector2 c, float R, float frac, string label, string value, string unit, float u)
        {
            DialBack(c, R);
            ArcBand(c, R, GStart, -Mathf.PI / 4f, 2.5f * u, Faint, false);
            frac = Mathf.Clamp01(frac);
            if (frac > 0.002f) ArcBand(c, R, GStart, GStart - GSweep * frac, 5.5f * u, Color.white, true);
            Text(c.x, c.y - R * 0.46f, label, Mathf.RoundToInt(19f * u), Dim, true);
            Text(c.x, c.y, value, Mathf.RoundToInt(52f * u), Color.white, true);
            Text(c.x, c.y + R * 0.45f, unit, Mathf.RoundToInt(19f * u), Dim, true);
        }

        /// <summary>
        /// The throttle arc is the mean throttle over lit dots, counted per dot, so an engine with
        /// several nozzles weighs more. A single dot is drawn at 0.2 R; clusters of more than 12
        /// dots spread to 0.76 R instead of 0.58 R.
        /// </summary>
        void EngineCluster(Vector2 c, float R, EngCluster cl, float u, bool hover, int index)
        {
            DialBack(c, R);
            ArcBand(c, R, 0f, 2f * Mathf.PI, hover ? 4f * u : 2.5f * u, hover ? new Color(1, 1, 1, 0.8f) : Faint, false);
            if (cl == null) return;
            float throttle = 0f;
            int lit = 0;
            for (int i = 0; i < cl.dots.Count; i++)
            {
                ModuleEngines e = cl.dots[i].e;
                if (e != null && e.EngineIgnited && !e.flameout) { throttle += e.currentThrottle; lit++; }
            }
            float frac = SmoothFrac("ENG" + index, lit > 0 ? Mathf.Clamp01(throttle / lit) : 0f);
            if (frac > 0.002f) ArcBand(c, R, GStart, GStart - GSweep * frac, 5.5f * u, Color.white, true);
            float spread = R * (cl.dots.Count > 12 ? 0.76f : 0.58f);
            float dotR = cl.dots.Count == 1 ? R * 0.2f : cl.dotNorm * spread;
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < cl.dots.Count; i++)
            {
                EngDot d = cl.dots[i];
                bool on = d.e != null && d.e.EngineIgnited && !d.e.flameout;
                float k = on ? 1f : 0f;
                if (d.e != null && cfg.animations)
                {
                    if (!litAnim.TryGetValue(d.e, out k)) k = 0f;
                    // Brightness moves 5 per second, so a light-up or shutdown takes 0.2 s.
                    k = Mathf.MoveTowards(k, on ? 1f : 0f, dt * 5f);
                    litAnim[d.e] = k;
                }
                Color col = new Color(1, 1, 1, Mathf.Lerp(0.28f, 1f, k));
                // 1 + 1.4k(1 - k) peaks at 1.35 when k is 0.5, so dots swell mid-transition and
                // settle at normal size.
                float pop = 1f + 1.4f * k * (1f - k);
                // Cluster coordinates have y up and the screen y down, hence the negated y.
                Vector2 p = c + new Vector2(d.p.x, -d.p.y) * spread;
                Disc(p, dotR * pop, col, col, 14);
            }
        }
        /// <summary>
        /// Shared by drawing, hit-testing in UpdateStockBlock and clicks in DoEngineClicks, so all
        /// three agree: the column is 205 pixels from the right edge and ring i sits 232 pixels
        /// above ring i - 1.
        /// </summary>
        Vector2 EnginePos(int i, float w, float gy, float u)
        {
            return new Vector2(w - 205f * u, gy - i * 232 * u);
        }
        //clicking a ring shuts its engines down, or lights them if none are burning
        void ToggleCluster(EngCluster cl)
        {
            // A set, since an engine with several dots must be switched only once. With any engine
            // of the ring burning all ignited ones shut down; otherwise all unignited ones are
            // activated.
            HashSet<ModuleEngines> set = new HashSet<ModuleEngines>();
            foreach (EngDot d in cl.dots) if (d.e != null) set.Add(d.e);
            bool anyLit = false;
            foreach (ModuleEngines e in set)
                if (e.EngineIgnited && !e.flameout) { anyLit = true; break; }
            foreach (ModuleEngines e in set)
            {
                if (anyLit) { if (e.EngineIgnited) e.Shutdown(); }
                else if (!e.EngineIgnited) e.Activate();
            }
            // Forces a rescan on the next Update, so the rings reflect the new engine state at
            // once.
            nextScan = 0f;
        }
        /// <summary>
        /// Runs in every OnGUI event, not just Repaint, because clicks arrive in input events; each
        /// ring's hit area is its 2R square.
        /// </summary>
        void DoEngineClicks(Vessel v)
        {
            if (!stockHidden || v == null || !cfg.showEngines) return;
            float u = Scale();
            float w = Screen.width, h = Screen.height;
            float R = 92f * u, gy = h - (cfg.bottomGap + 122f) * u;
            for (int i = 0; i < clusters.Count; i++)
            {
                Vector2 p = EnginePos(i, w, gy, u);
                if (GUI.Button(new Rect(p.x - R, p.y - R, 2f * R, 2f * R), GUIContent.none, GUIStyle.none)) ToggleCluster(clusters[i]);
            }
        }

        /// <summary>
        /// A trapezoid 470 pixels wide at its top that widens toward the screen bottom by 0.8 of
        /// its height.
        /// </summary>
        void SidePanel(bool left, float u)
        {
            float w = Screen.width, h = Screen.height;
            float top = h - (239f + cfg.bottomGap) * u;
            float slant = 0.8f * (h - top);
            Color col = new Color(0.04f, 0.04f, 0.04f, cfg.panelOpacity);
            if (left)
                Poly(new Vector2[] { new Vector2(0, top), new Vector2(470f * u, top), new Vector2(470f * u + slant, h), new Vector2(0, h) }, col);
            else
                Poly(new Vector2[] { new Vector2(w, top), new Vector2(w - 470f * u, top), new Vector2(w - 470f * u - slant, h), new Vector2(w, h) }, col);
        }

        //the events laid out on a wide arc, the current moment at its peak
        void Timeline(float cx, float peakY, float u, float reveal)
        {
            // The arc is a piece of a 17000-pixel circle, so it is nearly flat. On a 2560 by 1440
            // screen at u = 1, halfW is 690, span about 0.0406 rad and step about 0.0079 rad, or
            // 135 pixels per event: about five nodes fit on each side.
            float w = Screen.width;
            float R = 17000f * u;
            float halfW = Mathf.Max(300f * u, Mathf.Min(690f * u, w / 2f - 540f * u));
            float span = Mathf.Asin(Mathf.Min(0.99f, halfW / R));
            Vector2 centre = new Vector2(cx, peakY + R);
            int n = events.Count;
            float dt = Time.unscaledDeltaTime, now = Time.realtimeSinceStartup;
            float step = 135f * u / R;
            float rev = Mathf.Clamp01(reveal);
            float shown = span * rev;
            float up = Mathf.PI / 2f;
            ArcBandFade(centre, R, up + shown, up - shown, 2f * u, new Color(1, 1, 1, 0.3f));
            // Done events sit to the left of the marker: with progShown 2 the white arc runs two
            // steps left of the top, clamped to the revealed half.
            float past = Mathf.Clamp(-progShown * step, -shown, 0f);
            if (past < -0.0001f) ArcBand(centre, R, up - past, up, 2.5f * u, Color.white, false);
            if (rev > 0.05f)
            {
                Vector2 nowPt = centre + new Vector2(0, -R);
                float pulse = cfg.animations ? 0.5f + 0.5f * Mathf.Sin(now * 4f) : 0f;
                Disc(nowPt, 7f * u, new Color(1, 1, 1, 0.12f + 0.15f * pulse), new Color(1, 1, 1, 0f), 20);
                Line(nowPt + new Vector2(0, -9f * u), nowPt + new Vector2(0, 9f * u), 2f * u, Color.white);
            }
            for (int i = 0; i < n && i < nodeLit.Length; i++)
            {
                // Uses the applied mission's done flags; nodes fill or empty at 3 per second.
                nodeLit[i] = cfg.animations ? Mathf.MoveTowards(nodeLit[i], done[i] ? 1f : 0f, dt * 3f) : (done[i] ? 1f : 0f);
                float ang = (i - progShown) * step;
                if (Mathf.Abs(ang) > shown) continue;
                // Nodes fade to 15% toward the ends of the arc and fade in while the reveal passes
                // them; gFade is restored after each node.
                float edgeFade = 1f - 0.85f * Smooth(0.1f, 0.85f, Mathf.Abs(ang) / span);
                float revealFade = Mathf.Clamp01((shown - Mathf.Abs(ang)) / (0.12f * span));
                float fadeBefore = gFade;
                gFade = fadeBefore * edgeFade * revealFade;
                float lit = nodeLit[i];
                Vector2 outward = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
                Vector2 p = centre + outward * R;
                Color ring = new Color(1, 1, 1, Mathf.Lerp(0.45f, 1f, lit));
                Disc(p, 7f * u, Dark, Dark, 16);
                ArcBand(p, 6f * u, 0f, 2f * Mathf.PI, 2f * u, ring, false);
                if (lit > 0.01f) Disc(p, 2.4f * u * lit, Color.white, Color.white, 10);
                float since = now - nodeFlash[i];
                if (since >= 0f && since < 1.2f)
                {
                    float k = since / 1.2f;
                    ArcBand(p, 7f * u + 26f * u * k, 0f, 2f * Mathf.PI, Mathf.Max(0.8f, 2.5f * u * (1f - k)), new Color(1, 1, 1, 0.8f * (1f - k)), false);
                }
                // Labels alternate inside and outside the arc, so neighbours do not overlap, and
                // turn with the node's angle.
                Vector2 lp = i % 2 == 0 ? p - outward * 25f * u : p + outward * 25f * u;
                Text(lp.x, lp.y, (events[i].name ?? "").ToUpper(), Mathf.RoundToInt(19f * u), new Color(1, 1, 1, 0.95f), true, false, ang * Mathf.Rad2Deg);
                gFade = fadeBefore;
            }
        }

        /// <summary>
        /// A 1440-line screen is the reference: 1080 lines with scale 1 gives 0.75, and the result
        /// is clamped to 0.4 to 3.
        /// </summary>
        float Scale() { return Mathf.Clamp(Screen.height / 1440f * cfg.scale, 0.4f, 3f); }

        void OnGUI()
        {
            if (mat == null) return;
            MakeStyles();
            Vessel v = FlightGlobals.ActiveVessel;
            // The HUD draws only on Repaint, while the click handlers and the window run in every
            // event; DrawHud resets gFade and gOffY before DoSwitch draws.
            if (stockHidden && v != null && Event.current.type == EventType.Repaint) DrawHud(v);
            DoEngineClicks(v);
            DoSwitch();
            DoSettingsWindow();
        }

        void DoSwitch()
        {
            float u = Scale();
            float w = Screen.width;
            int size = Mathf.Max(11, Mathf.RoundToInt(15f * u));
            if (!stockHidden)
            {
                Rect r = new Rect(w / 2f - 130f * u, 8f * u, 260f * u, 30f * u);
                // The button only exists while the stock UI is showing; while the HUD shows, only
                // the fading hint is drawn.
                if (Btn(r, "SWITCH TO SPACEX UI  [H]", size)) ToggleStock();
            }
            else if (Event.current.type == EventType.Repaint)
            {
                float left = hintUntil - Time.realtimeSinceStartup;
                if (left > 0f)
                {
                    // The hint is fully visible until its last second, then fades out with left.
                    float a = Mathf.Clamp01(left);
                    FillRect(w / 2f - 190f * u, 8f * u, 380f * u, 30f * u, new Color(0.05f, 0.05f, 0.05f, 0.7f * a));
                    Text(w / 2f, 8f * u + 15f * u, "PRESS H TO RETURN TO THE NORMAL UI", size, new Color(1, 1, 1, 0.9f * a), true);
                }
            }
        }

        void DrawHud(Vessel v)
        {
            float u = Scale();
            float w = Screen.width, h = Screen.height;
            float R = 92f * u;
            float baseY = h - cfg.bottomGap * u;
            float gy = baseY - 122f * u;
            float cx = w / 2f;
            // Groups appear with staggered delays: background and timeline at once, the left panel
            // after 0.35 s, the right after 0.5 s.
            float a0 = Anim(0f), a1 = Anim(0.35f), a2 = Anim(0.5f);
            // Orbital speed is used only above a body's atmosphere; on an airless body this shows
            // surface speed.
            double speed = v.mainBody.atmosphere && v.altitude > v.mainBody.atmosphereDepth ? v.obt_speed : v.srfSpeed;
            SetAnim(a0, u);
            BottomFade((260f + cfg.bottomGap) * u);

            if (cfg.showSpeed || cfg.showAltitude)
            {
                SetAnim(a1, u);
                SidePanel(true, u);
                float x = 205f * u;
                if (cfg.showSpeed)
                {
                    // Converted from m/s: 3.6 for km/h, 2.23694 for mph, 1.94384 for knots.
                    double shownSpeed = speed * 3.6;
                    switch (cfg.speedUnit)
                    {
                        case 1: shownSpeed = speed; break;
                        case 2: shownSpeed = speed * 2.23694; break;
                        case 3: shownSpeed = speed * 1.94384; break;
                    }
                    // The dial fill always uses km/h over a 10000 km/h full scale, whatever unit
                    // is shown: 2000 m/s gives 7200 km/h and a 0.72 fill.
                    GaugeNum(new Vector2(x, gy), R, (float)(speed * 3.6 / 10000.0), "SPEED", shownSpeed, "0", SpeedUnitNames[cfg.speedUnit], u);
                    x += 220f * u;
                }
                if (cfg.showAltitude)
                {
                    double alt = v.altitude / 1000.0;
                    string fmt = "0.0";
                    switch (cfg.altUnit)
                    {
                        case 1: alt = v.altitude; fmt = "0"; break;
                        case 2: alt = v.altitude * 3.28084; fmt = "0"; break;
                        case 3: alt = v.altitude / 1609.344; fmt = "0.0"; break;
                    }
                    // The altitude dial is full at 100 km.
                    GaugeNum(new Vector2(x, gy), R, (float)(v.altitude / 1000.0 / 100.0), "ALTITUDE", alt, fmt, AltUnitNames[cfg.altUnit], u);
                }
            }

            if (cfg.showGForce || cfg.showEngines)
            {
                SetAnim(a2, u);
                SidePanel(false, u);
                float x = w - 205f * u;
                if (cfg.showEngines)
                {
                    Vector2 mouse = Event.current.mousePosition;
                    for (int i = 0; i < clusters.Count; i++)
                    {
                        Vector2 p = EnginePos(i, w, gy, u);
                        EngineCluster(p, R, clusters[i], u, (mouse - p).magnitude <= R, i);
                    }
                    x -= 222f * u;
                }
                // The G dial is full at 6 G.
                if (cfg.showGForce) GaugeNum(new Vector2(x, gy), R, (float)(v.geeForce / 6.0), "G-FORCE", v.geeForce, "0.0", "G", u);
            }

            SetAnim(a0, u);
            if (cfg.showTimeline) Timeline(cx, baseY - 196f * u, u, a0);
            if (cfg.showClock)
            {
                int s = Mathf.Max(0, (int)v.missionTime);
                // 3725 s of mission time gives 01:02:05. The T- sign shows until the vessel first
                // leaves the ground, while the digits show mission time, clamped at 0.
                string clock = string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
                string sign = airborneOnce ? "T+" : "T-";
                int small = Mathf.RoundToInt(36f * u), big = Mathf.RoundToInt(64f * u);
                Vector2 signSize = Measure("T+", small, true);
                // Centring uses the width of a fixed "00:00:00", so the clock does not shift as
                // digits change.
                Vector2 clockSize = Measure("00:00:00", big, true);
                float gap = 8f * u;
                float x = cx - (signSize.x + gap + clockSize.x) / 2f;
                Text(x, gy, sign, small, Dim, true, true);
                Text(x + signSize.x + gap, gy, clock, big, Color.white, true, true);
                Text(cx, baseY - 78f * u, v.vesselName.ToUpper(), Mathf.RoundToInt(19f * u), Dim);
            }
            // Later drawing in this OnGUI must not be faded or offset.
            SetAnim(1f, 0f);
        }

        //  ------------------------------------------------------------------ settings window

        void OnLauncherReady()
        {
            // Returns when the button exists or the launcher is gone, so repeated ready events add
            // no second button.
            if (launcherBtn != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            if (icon == null)
            {
                // A texture shipped at that GameData path wins; otherwise one is drawn in code.
                icon = GameDatabase.Instance.GetTexture("SpaceXHud/icon", false);
                if (icon == null) icon = MakeIcon();
            }
            launcherBtn = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(OnLauncherOn, OnLauncherOff, null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, icon);
            // Keeps the button's pressed look in step with a window that is already open.
            if (showSettings) launcherBtn.SetTrue(false);
        }
        void OnLauncherOn() { showSettings = true; }
        void OnLauncherOff() { showSettings = false; }
        void SetSettingsOpen(bool open)
        {
            showSettings = open;
            if (launcherBtn != null)
            {
                // The false argument changes the button's look without running the on or off
                // callbacks.
                if (open) launcherBtn.SetTrue(false); else launcherBtn.SetFalse(false);
            }
        }

        //an X inside an open ring, drawn when no icon file ships with the mod
        static Texture2D MakeIcon()
        {
            // A 38 by 38 white icon whose alpha comes from two soft diagonal strokes plus, where
            // dy is negative, a circle arc of radius 16 around the centre; alpha falls off within
            // a few pixels of each shape.
            Texture2D t = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float d = Mathf.Min(DistSeg(px, py, 10, 9, 28, 29), DistSeg(px, py, 28, 9, 10, 29));
                    float a = Mathf.Clamp01(3f - d);
                    float dx = px - 19f, dy = py - 19f;
                    float ring = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 16f);
                    float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    if (ang > -170f && ang < -10f) a = Mathf.Max(a, Mathf.Clamp01(1.8f - ring));
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            t.Apply();
            return t;
        }
        /// <summary>
        /// Distance from a point to a segment: the projection parameter is clamped to 0 to 1, so
        /// points past an end measure to that end.
        /// </summary>
        static float DistSeg(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
        static Texture2D SolidTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Works on a copy of the current skin, so the stock skin is untouched. It uses hudFont, so
        /// MakeStyles must run first, as OnGUI ensures.
        /// </summary>
        void BuildSettingsSkin()
        {
            if (settingsSkin != null) return;
            settingsSkin = Instantiate(GUI.skin);
            Texture2D winBg = SolidTex(new Color(0.06f, 0.06f, 0.07f, 0.95f));
            Texture2D btn = SolidTex(new Color(0.2f, 0.2f, 0.21f, 0.95f));
            Texture2D btnHover = SolidTex(new Color(0.32f, 0.32f, 0.33f, 0.98f));
            Texture2D btnOn = SolidTex(new Color(0.92f, 0.92f, 0.92f, 1f));
            Texture2D track = SolidTex(new Color(1, 1, 1, 0.28f));
            Texture2D thumb = SolidTex(Color.white);
            Texture2D field = SolidTex(new Color(0.14f, 0.14f, 0.15f, 1f));
            Texture2D fieldFocus = SolidTex(new Color(0.22f, 0.22f, 0.24f, 1f));

            GUIStyle win = settingsSkin.window;
            win.normal.background = winBg; win.onNormal.background = winBg;
            win.normal.textColor = Color.white; win.onNormal.textColor = Color.white;
            win.border = new RectOffset(2, 2, 2, 2);
            win.padding = new RectOffset(14, 14, 10, 12);

            settingsSkin.label.normal.textColor = Color.white;
            settingsSkin.label.font = hudFont;

            GUIStyle b = settingsSkin.button;
            b.font = hudFont;
            b.normal.background = btn; b.hover.background = btnHover; b.active.background = btnOn;
            b.onNormal.background = btnOn; b.onHover.background = btnOn; b.onActive.background = btnOn;
            b.normal.textColor = Color.white; b.hover.textColor = Color.white; b.active.textColor = Color.black;
            b.onNormal.textColor = Color.black; b.onHover.textColor = Color.black; b.onActive.textColor = Color.black;
            b.border = new RectOffset(2, 2, 2, 2);
            b.fontStyle = FontStyle.Bold;

            GUIStyle tf = settingsSkin.textField;
            tf.font = hudFont;
            tf.normal.background = field; tf.hover.background = field;
            tf.focused.background = fieldFocus; tf.active.background = fieldFocus;
            tf.normal.textColor = Color.white; tf.hover.textColor = Color.white;
            tf.focused.textColor = Color.white; tf.active.textColor = Color.white;
            tf.border = new RectOffset(2, 2, 2, 2);
            tf.padding = new RectOffset(6, 6, 3, 3);

            settingsSkin.horizontalSlider.normal.background = track;
            settingsSkin.horizontalSlider.fixedHeight = 6f;
            settingsSkin.horizontalSlider.border = new RectOffset(0, 0, 0, 0);
            settingsSkin.horizontalSliderThumb.normal.background = thumb;
            settingsSkin.horizontalSliderThumb.hover.background = thumb;
            settingsSkin.horizontalSliderThumb.active.background = thumb;
            settingsSkin.horizontalSliderThumb.fixedWidth = 14f;
            settingsSkin.horizontalSliderThumb.fixedHeight = 16f;
            settingsSkin.horizontalSliderThumb.border = new RectOffset(0, 0, 0, 0);

            // Built from the copied styles, so they share its font and textures;
            // DrawSettingsWindow resizes them each frame.
            headerStyle = new GUIStyle(settingsSkin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            checkStyle = new GUIStyle(b) { alignment = TextAnchor.MiddleLeft };
            checkStyle.padding = new RectOffset(10, 6, 3, 3);
            centerStyle = new GUIStyle(settingsSkin.label) { alignment = TextAnchor.MiddleCenter };
        }

        void SectionLabel(string t)
        {
            GUILayout.Space(8f * winU);
            GUI.contentColor = new Color(1, 1, 1, 0.55f);
            GUILayout.Label(t);
            GUI.contentColor = Color.white;
        }
        /// <summary>
        /// A toggle drawn in the button look, lit while on.
        /// </summary>
        bool Check(string label, bool v) { return GUILayout.Toggle(v, label, checkStyle); }
        float SliderRow(string label, float v, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            // Label, slider and value share one row; widths follow winU so the row scales with the
            // window.
            GUILayout.Label(label, GUILayout.Width(130f * winU));
            v = GUILayout.HorizontalSlider(v, min, max, GUILayout.Height(22f * winU));
            GUILayout.Label(v.ToString(fmt, CultureInfo.InvariantCulture), GUILayout.Width(48f * winU));
            GUILayout.EndHorizontal();
            return v;
        }
        /// <summary>
        /// Unparsable text such as "" or "abc" leaves target unchanged, so a half-typed number
        /// keeps the last valid value.
        /// </summary>
        static void ParseInto(string s, ref float target)
        {
            float v;
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) target = v;
        }

        void DrawHudTab()
        {
            SectionLabel("LAYOUT");
            // Slider ranges match the clamps in LoadSettings; changes reach the HUD at once
            // because drawing reads cfg each frame, but persist only through SAVE.
            cfg.scale = SliderRow("Size", cfg.scale, 0.6f, 1.6f, "0.00");
            cfg.bottomGap = SliderRow("Bottom gap", cfg.bottomGap, 0f, 200f, "0");
            cfg.panelOpacity = SliderRow("Panel opacity", cfg.panelOpacity, 0f, 1f, "0.00");
            cfg.shadeOpacity = SliderRow("Bottom shade", cfg.shadeOpacity, 0f, 1f, "0.00");

            SectionLabel("SHOW");
            GUILayout.BeginHorizontal();
            cfg.showSpeed = Check("Speed", cfg.showSpeed);
            cfg.showAltitude = Check("Altitude", cfg.showAltitude);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            cfg.showGForce = Check("G-force", cfg.showGForce);
            cfg.showEngines = Check("Engines", cfg.showEngines);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            cfg.showTimeline = Check("Timeline", cfg.showTimeline);
            cfg.showClock = Check("T+ clock", cfg.showClock);
            GUILayout.EndHorizontal();

            SectionLabel("UNITS");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Speed", GUILayout.Width(70f * winU));
            int su = GUILayout.Toolbar(cfg.speedUnit, SpeedUnitNames);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Altitude", GUILayout.Width(70f * winU));
            int au = GUILayout.Toolbar(cfg.altUnit, AltUnitNames);
            GUILayout.EndHorizontal();
            // Changing either unit clears the shown values, so numbers glide up from zero rather
            // than between units.
            if (su != cfg.speedUnit || au != cfg.altUnit)
            {
                cfg.speedUnit = su;
                cfg.altUnit = au;
                shownVal.Clear();
            }

            SectionLabel("BEHAVIOUR");
            cfg.animations = Check("Animations", cfg.animations);
            cfg.autoStart = Check("Switch to SpaceX UI when a flight starts", cfg.autoStart);

            GUILayout.Space(10f * winU);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SAVE", GUILayout.Height(30f * winU))) SaveSettings();
            if (GUILayout.Button("DEFAULTS", GUILayout.Height(30f * winU)))
            {
                // DEFAULTS replaces the settings without writing them; SAVE still has to be
                // pressed.
                cfg = new Settings();
                shownVal.Clear();
            }
            if (GUILayout.Button("REPLAY INTRO", GUILayout.Height(30f * winU))) introStart = Time.realtimeSinceStartup;
            GUILayout.EndHorizontal();
        }

        void CycleTrig(EventDef e, int dir)
        {
            int n = TrigNames.Length;
            // Wraps in both directions: one step past Manual gives EngineStart, and one back from
            // EngineStart gives Manual. param resets to the new trigger's default.
            e.trig = (Trig)(((int)e.trig + dir + n) % n);
            e.param = TrigDefault[(int)e.trig];
            e.SyncParam();
        }

        void DrawTimelineTab()
        {
            // Control names start with "spcx" so DrawSettingsWindow can tell that one of this
            // tab's fields has focus.
            if (edit == null) edit = active.Clone();
            Vessel v = FlightGlobals.ActiveVessel;

            SectionLabel("MISSION");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", GUILayout.Width(100f * winU));
            GUI.SetNextControlName("spcx_name");
            edit.name = GUILayout.TextField(edit.name ?? "", 24);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Rocket name", GUILayout.Width(100f * winU));
            GUI.SetNextControlName("spcx_match");
            edit.match = GUILayout.TextField(edit.match ?? "", 32);
            GUILayout.EndHorizontal();
            GUI.contentColor = new Color(1, 1, 1, 0.5f);
            GUILayout.Label("This mission loads by itself for rockets whose name contains the text above.");
            GUI.contentColor = Color.white;
            cfg.autoMission = Check("Pick the mission by rocket name", cfg.autoMission);

            SectionLabel("START FROM");
            GUILayout.BeginHorizontal();
            for (int i = 0; i < PresetNames.Length; i++)
            {
                if (GUILayout.Button(PresetNames[i], GUILayout.Height(26f * winU)))
                {
                    // Preset builds a fresh mission and ApplyMission clones it, so edit and active
                    // stay separate objects.
                    edit = Preset(i);
                    ApplyMission(edit);
                    statusText = "Loaded " + PresetNames[i] + ".";
                    savedAt = Time.realtimeSinceStartup;
                }
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("SUGGEST FROM MY ROCKET", GUILayout.Height(28f * winU)))
            {
                if (v != null)
                {
                    // Built from the last part scan; SuggestMission names it after the vessel.
                    edit = SuggestMission(v);
                    ApplyMission(edit);
                    statusText = "Built a mission for " + v.vesselName + ".";
                }
                else statusText = "No rocket to look at.";
                savedAt = Time.realtimeSinceStartup;
            }

            if (saved.Count > 0)
            {
                SectionLabel("SAVED MISSIONS");
                // LOAD and X only record an index during the row loop and act after it, so the
                // list is not changed while its rows are drawn.
                int load = -1, remove = -1;
                for (int i = 0; i < saved.Count; i++)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(saved[i].name + (saved[i].match.Length > 0 ? "   (" + saved[i].match + ")" : ""));
                    if (GUILayout.Button("LOAD", GUILayout.Width(60f * winU))) load = i;
                    if (GUILayout.Button("X", GUILayout.Width(28f * winU))) remove = i;
                    GUILayout.EndHorizontal();
                }
                if (load >= 0)
                {
                    edit = saved[load].Clone();
                    ApplyMission(edit);
                    // The loaded name goes into cfg.mission but is written only when settings are
                    // saved.
                    cfg.mission = edit.name;
                    statusText = "Loaded " + edit.name + ".";
                    savedAt = Time.realtimeSinceStartup;
                }
                if (remove >= 0) DeleteMission(saved[remove].name);
            }

            SectionLabel("EVENTS  (in the order they happen)");
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(270f * winU));
            // Moves and removals are applied after the scroll view, so the rows stay the same for
            // the whole layout and repaint of this event.
            int moveIdx = -1, moveDir = 0, removeIdx = -1;
            for (int i = 0; i < edit.events.Count; i++)
            {
                EventDef e = edit.events[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label((i + 1).ToString(), GUILayout.Width(26f * winU));
                GUI.SetNextControlName("spcx_n" + i);
                e.name = GUILayout.TextField(e.name ?? "", 16, GUILayout.Width(140f * winU));
                GUILayout.Label("next in", GUILayout.Width(52f * winU));
                GUI.SetNextControlName("spcx_g" + i);
                // The text is parsed back on every draw, so a valid number typed here changes gap
                // at once.
                e.gapText = GUILayout.TextField(e.gapText ?? "", 6, GUILayout.Width(46f * winU));
                ParseInto(e.gapText, ref e.gap);
                GUILayout.Label("s", GUILayout.Width(12f * winU));
                if (GUILayout.Button("^", GUILayout.Width(24f * winU))) { moveIdx = i; moveDir = -1; }
                if (GUILayout.Button("v", GUILayout.Width(24f * winU))) { moveIdx = i; moveDir = 1; }
                if (GUILayout.Button("X", GUILayout.Width(24f * winU))) removeIdx = i;
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Space(26f * winU);
                if (GUILayout.Button("<", GUILayout.Width(24f * winU))) CycleTrig(e, -1);
                GUILayout.Label(TrigNames[(int)e.trig], centerStyle, GUILayout.Width(190f * winU));
                if (GUILayout.Button(">", GUILayout.Width(24f * winU))) CycleTrig(e, 1);
                if (HasParam(e.trig))
                {
                    GUI.SetNextControlName("spcx_p" + i);
                    e.paramText = GUILayout.TextField(e.paramText ?? "", 8, GUILayout.Width(56f * winU));
                    ParseInto(e.paramText, ref e.param);
                    GUILayout.Label(TrigUnits[(int)e.trig], GUILayout.Width(40f * winU));
                }
                else if (e.trig == Trig.Manual && i < manual.Length)
                {
                    // manual is sized to the applied mission, hence the bound check; the button
                    // toggles the flag at the same index in it.
                    if (GUILayout.Button(manual[i] ? "DONE" : "MARK", GUILayout.Width(66f * winU))) manual[i] = !manual[i];
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f * winU);
            }
            GUILayout.EndScrollView();
            // The last event cannot be removed, so a mission always keeps at least one.
            if (removeIdx >= 0 && edit.events.Count > 1) edit.events.RemoveAt(removeIdx);
            if (moveIdx >= 0)
            {
                int to = moveIdx + moveDir;
                if (to >= 0 && to < edit.events.Count)
                {
                    EventDef tmp = edit.events[moveIdx];
                    edit.events[moveIdx] = edit.events[to];
                    edit.events[to] = tmp;
                }
            }

            GUILayout.BeginHorizontal();
            // At most 24 events; a new one is an Altitude trigger at the 10 km default with a 30 s
            // gap.
            if (GUILayout.Button("+ ADD EVENT", GUILayout.Height(26f * winU)) && edit.events.Count < 24)
                edit.events.Add(Ev("EVENT", Trig.Altitude, 30));
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * winU);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("APPLY NOW", GUILayout.Height(30f * winU)))
            {
                ApplyMission(edit);
                statusText = "Mission applied.";
                savedAt = Time.realtimeSinceStartup;
            }
            if (GUILayout.Button("SAVE MISSION", GUILayout.Height(30f * winU)))
            {
                // A name that is empty after Clean becomes "MISSION", so the file gets a usable
                // name.
                if (string.IsNullOrEmpty(Clean(edit.name))) edit.name = "MISSION";
                bool ok = SaveMission(edit);
                ApplyMission(edit);
                // Saving the mission name in the settings lets Start find it again through
                // FindMission in the next flight; a mission that could not be written isn't named.
                if (ok) { cfg.mission = edit.name; SaveSettings(); }
                statusText = ok ? "Mission saved and applied." : "Mission applied, but could not be saved.";
                savedAt = Time.realtimeSinceStartup;
            }
            GUILayout.EndHorizontal();
        }

        void DrawSettingsWindow(int id)
        {
            GUISkin oldSkin = GUI.skin;
            GUI.skin = settingsSkin;
            // Sizes are set on every draw, since winU follows the screen height.
            int fs = Mathf.Max(11, Mathf.RoundToInt(15f * winU));
            settingsSkin.label.fontSize = fs;
            settingsSkin.button.fontSize = fs;
            settingsSkin.toggle.fontSize = fs;
            settingsSkin.textField.fontSize = fs;
            headerStyle.fontSize = Mathf.RoundToInt(24f * winU);
            checkStyle.fontSize = fs;
            centerStyle.fontSize = fs;

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            if (icon != null) GUILayout.Label(icon, GUILayout.Width(30f * winU), GUILayout.Height(30f * winU));
            GUILayout.Label("SPCX", headerStyle, GUILayout.Height(30f * winU));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", GUILayout.Width(30f * winU), GUILayout.Height(26f * winU))) SetSettingsOpen(false);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * winU);
            tab = GUILayout.Toolbar(tab, TabNames, GUILayout.Height(28f * winU));
            if (tab == 0) DrawHudTab(); else DrawTimelineTab();

            bool fresh = Time.realtimeSinceStartup - savedAt < 3f;
            GUI.contentColor = new Color(1, 1, 1, fresh ? 0.9f : 0.45f);
            GUILayout.Label(fresh && statusText.Length > 0 ? statusText : "Changes apply instantly. SAVE keeps them for next time.");
            GUI.contentColor = Color.white;
            GUILayout.EndVertical();

            string focused = GUI.GetNameOfFocusedControl();
            // Focus is read after the controls are drawn, so typing reflects this frame's focus.
            typing = !string.IsNullOrEmpty(focused) && focused.StartsWith("spcx");
            // Only the top 40 scaled pixels drag the window.
            GUI.DragWindow(new Rect(0, 0, 10000f, 40f * winU));
            GUI.skin = oldSkin;
        }

        void DoSettingsWindow()
        {
            if (!showSettings)
            {
                typing = false;
            }
            else
            {
                // The window has its own scale, 0.75 to 2 times the 1440-line reference, and
                // ignores the HUD size slider.
                winU = Mathf.Clamp(Screen.height / 1440f, 0.75f, 2f);
                BuildSettingsSkin();
                float width = 450f * winU;
                if (!winPlaced)
                {
                    winPlaced = true;
                    // The starting height of 10 is grown to fit the content by GUILayout.Window.
                    winRect = new Rect(Screen.width - width - 20f * winU, 60f * winU, width, 10f);
                }
                winRect.width = width;
                winRect = GUILayout.Window(918273, winRect, DrawSettingsWindow, GUIContent.none, settingsSkin.window, GUILayout.Width(width));
                // Keeps the window on screen horizontally and at least 40 pixels of it above the
                // bottom edge, so the drag bar stays reachable.
                winRect.x = Mathf.Clamp(winRect.x, 0f, Screen.width - winRect.width);
                winRect.y = Mathf.Clamp(winRect.y, 0f, Screen.height - 40f);
            }
            //while typing in a field, keys must not fly the rocket
            bool lockNow = showSettings && typing;
            if (lockNow && !inputLocked)
            {
                // ALLBUTCAMERAS stops keys from flying the vessel while typing; the named lock is
                // removed when typing stops, the window closes or the object is destroyed.
                InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, "SpaceXHudTyping");
                inputLocked = true;
            }
            else if (!lockNow && inputLocked)
            {
                InputLockManager.RemoveControlLock("SpaceXHudTyping");
                inputLocked = false;
            }
        }

        //  ---- settings ----

        static float GetF(ConfigNode n, string key, float def)
        { float v; return n.HasValue(key) && float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }
        /// <summary>
        /// Like GetF and GetB, a missing or unparsable value returns the default.
        /// </summary>
        static int GetI(ConfigNode n, string key, int def)
        { int v; return n.HasValue(key) && int.TryParse(n.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }
        static bool GetB(ConfigNode n, string key, bool def)
        { bool v; return n.HasValue(key) && bool.TryParse(n.GetValue(key), out v) ? v : def; }
        static string GetS(ConfigNode n, string key, string def)
        { return n.HasValue(key) ? n.GetValue(key) : def; }
        /// <summary>
        /// Floats are written with up to three decimals, culture-independent, to match the
        /// invariant parsing in GetF.
        /// </summary>
        static void Put(ConfigNode n, string key, float v) { n.AddValue(key, v.ToString("0.###", CultureInfo.InvariantCulture)); }
        static void Put(ConfigNode n, string key, int v) { n.AddValue(key, v.ToString(CultureInfo.InvariantCulture)); }
        static void Put(ConfigNode n, string key, bool v) { n.AddValue(key, v ? "True" : "False"); }
        /// <summary>
        /// Removes braces and '=', which ConfigNode uses as syntax, and turns newlines into spaces;
        /// null becomes an empty string.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("{", "").Replace("}", "").Replace("=", "").Replace("\n", " ").Trim(); }

        /// <summary>
        /// Ranges are clamped to the same limits as the sliders and unit indices to their arrays.
        /// An exception is logged, and values read before it stay.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                ConfigNode n = ConfigNode.Load(SettingsPath); if (n == null) return;
                Settings d = new Settings();
                cfg.scale = Mathf.Clamp(GetF(n, "scale", d.scale), 0.6f, 1.6f);
                cfg.bottomGap = Mathf.Clamp(GetF(n, "bottomGap", d.bottomGap), 0f, 200f);
                cfg.panelOpacity = Mathf.Clamp01(GetF(n, "panelOpacity", d.panelOpacity));
                cfg.shadeOpacity = Mathf.Clamp01(GetF(n, "shadeOpacity", d.shadeOpacity));
                cfg.showSpeed = GetB(n, "showSpeed", d.showSpeed);
                cfg.showAltitude = GetB(n, "showAltitude", d.showAltitude);
                cfg.showGForce = GetB(n, "showGForce", d.showGForce);
                cfg.showEngines = GetB(n, "showEngines", d.showEngines);
                cfg.showTimeline = GetB(n, "showTimeline", d.showTimeline);
                cfg.showClock = GetB(n, "showClock", d.showClock);
                cfg.speedUnit = Mathf.Clamp(GetI(n, "speedUnit", d.speedUnit), 0, SpeedUnitNames.Length - 1);
                cfg.altUnit = Mathf.Clamp(GetI(n, "altUnit", d.altUnit), 0, AltUnitNames.Length - 1);
                cfg.animations = GetB(n, "animations", d.animations);
                cfg.autoStart = GetB(n, "autoStart", d.autoStart);
                cfg.mission = GetS(n, "mission", d.mission);
                cfg.autoMission = GetB(n, "autoMission", d.autoMission);
            }
            catch (Exception e) { Debug.LogWarning("[SpaceXHud] Could not read settings: " + e.Message); }
        }

        void SaveSettings()
        {
            try
            {
                ConfigNode n = new ConfigNode("SPCX");
                Put(n, "scale", cfg.scale); Put(n, "bottomGap", cfg.bottomGap);
                Put(n, "panelOpacity", cfg.panelOpacity); Put(n, "shadeOpacity", cfg.shadeOpacity);
                Put(n, "showSpeed", cfg.showSpeed); Put(n, "showAltitude", cfg.showAltitude);
                Put(n, "showGForce", cfg.showGForce); Put(n, "showEngines", cfg.showEngines);
                Put(n, "showTimeline", cfg.showTimeline); Put(n, "showClock", cfg.showClock);
                Put(n, "speedUnit", cfg.speedUnit); Put(n, "altUnit", cfg.altUnit);
                Put(n, "animations", cfg.animations); Put(n, "autoStart", cfg.autoStart);
                n.AddValue("mission", Clean(cfg.mission)); Put(n, "autoMission", cfg.autoMission);
                // Creates the data folder if it is absent; an existing one is left as is.
                Directory.CreateDirectory(DataDir);
                n.Save(SettingsPath);
                savedAt = Time.realtimeSinceStartup; statusText = "Settings saved.";
            }
            catch (Exception e) { Debug.LogWarning("[SpaceXHud] Could not save settings: " + e.Message); }
        }

        //  ---- missions ----

        static Trig ParseTrig(string s)
        {
            // Trigger names are matched case-insensitively; an unknown name becomes Manual.
            try { return (Trig)Enum.Parse(typeof(Trig), s, true); }
            catch (Exception) { return Trig.Manual; }
        }
        /// <summary>
        /// A file with no EVENT nodes gives null and is skipped by RefreshSaved; gap is floored at
        /// 0, and a param of 0 is kept rather than replaced by the default.
        /// </summary>
        static Mission ReadMission(ConfigNode n)
        {
            Mission m = new Mission { name = Clean(GetS(n, "name", "MISSION")), match = Clean(GetS(n, "match", "")) };
            foreach (ConfigNode e in n.GetNodes("EVENT"))
            {
                EventDef ev = new EventDef
                {
                    name = Clean(GetS(e, "name", "EVENT")),
                    trig = ParseTrig(GetS(e, "trigger", "Manual")),
                    param = GetF(e, "param", 0),
                    gap = Mathf.Max(0f, GetF(e, "gap", 30)),
                };
                ev.SyncText();
                m.events.Add(ev);
            }
            return m.events.Count > 0 ? m : null;
        }
        /// <summary>
        /// Characters not allowed in file names become '_', so names differing only there share one
        /// file and a later save overwrites it.
        /// </summary>
        static string MissionFile(string name)
        {
            string f = Clean(name);
            foreach (char c in Path.GetInvalidFileNameChars()) f = f.Replace(c, '_');
            if (f.Length == 0) f = "MISSION";
            return MissionDir + f + ".cfg";
        }
        /// <summary>
        /// Files that fail to load or read are skipped silently; the others appear in the order the
        /// directory listing returns them.
        /// </summary>
        void RefreshSaved()
        {
            saved.Clear();
            try
            {
                if (!Directory.Exists(MissionDir)) return;
                foreach (string f in Directory.GetFiles(MissionDir, "*.cfg"))
                {
                    try
                    {
                        ConfigNode n = ConfigNode.Load(f);
                        Mission m = n != null ? ReadMission(n) : null;
                        if (m != null) saved.Add(m);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e) { Debug.LogWarning("[SpaceXHud] Could not list missions: " + e.Message); }
        }
        /// <summary>
        /// Writes one file per mission name, overwriting a mission of the same name, then reloads
        /// the list; any exception is logged and gives false.
        /// </summary>
        bool SaveMission(Mission m)
        {
            try
            {
                ConfigNode n = new ConfigNode("MISSION");
                n.AddValue("name", Clean(m.name)); n.AddValue("match", Clean(m.match));
                foreach (EventDef e in m.events)
                {
                    ConfigNode en = n.AddNode("EVENT");
                    en.AddValue("name", Clean(e.name));
                    en.AddValue("trigger", e.trig.ToString());
                    Put(en, "param", e.param); Put(en, "gap", e.gap);
                }
                Directory.CreateDirectory(MissionDir);
                n.Save(MissionFile(m.name));
                RefreshSaved();
                savedAt = Time.realtimeSinceStartup; statusText = "Mission saved.";
                return true;
            }
            catch (Exception e) { Debug.LogWarning("[SpaceXHud] Could not save mission: " + e.Message); return false; }
        }
        /// <summary>
        /// The file is found through MissionFile, the same name-to-path mapping SaveMission uses.
        /// </summary>
        void DeleteMission(string name)
        {
            try
            {
                string f = MissionFile(name);
                if (File.Exists(f)) File.Delete(f);
                RefreshSaved();
                savedAt = Time.realtimeSinceStartup; statusText = "Mission deleted.";
            }
            catch (Exception e) { Debug.LogWarning("[SpaceXHud] Could not delete mission: " + e.Message); }
        }

        //the saved mission whose match text appears in the rocket's name
        Mission FindMissionForVessel(string vesselName)
        {
            // Returns the first saved mission whose match occurs anywhere in the name, ignoring
            // case: "hop" matches "Test Hopper 2".
            if (string.IsNullOrEmpty(vesselName)) return null;
            foreach (Mission m in saved)
                if (m.match.Length > 0 && vesselName.IndexOf(m.match, StringComparison.OrdinalIgnoreCase) >= 0) return m;
            return null;
        }

        /// <summary>
        /// Presets are tried before saved missions, and a preset is rebuilt fresh each call.
        /// </summary>
        Mission FindMission(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < PresetNames.Length; i++)
                if (string.Equals(PresetNames[i], name, StringComparison.OrdinalIgnoreCase)) return Preset(i);
            foreach (Mission m in saved)
                if (string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        //a sensible starting point built from the rocket's stages, legs and parachutes
        Mission SuggestMission(Vessel v)
        {
            // The name is upper-cased and cut to 24 characters to fit the editor's name field;
            // match keeps the vessel name's case.
            Mission m = new Mission { name = Clean(v.vesselName).ToUpper(), match = Clean(v.vesselName) };
            if (m.name.Length > 24) m.name = m.name.Substring(0, 24);
            m.events.Add(Ev("STARTUP", Trig.EngineStart, 3));
            m.events.Add(Ev("LIFTOFF", Trig.Liftoff, 45));
            if (v.mainBody.atmosphere) m.events.Add(Ev("MAX Q", Trig.MaxQ, 40));
            // Up to three decoupler stages each add a cut-off, a separation and a restart. Two
            // stages with a fairing, legs and air give STARTUP, LIFTOFF, MAX Q, MECO 1, STAGE SEP
            // 1, SES-1, FAIRING, SECO 2, STAGE SEP 2, SES-2, SPACE, SECO, ENTRY BURN, LANDING BURN
            // and LANDING.
            int stages = Mathf.Min(decouplerStages.Count, 3);
            if (stages == 0)
            {
                if (sawFairing) m.events.Add(Ev("FAIRING", Trig.Fairing, 40));
                if (v.mainBody.atmosphere) m.events.Add(Ev("SPACE", Trig.EnterSpace, 60));
                m.events.Add(Ev("CUTOFF", Trig.EnginesOut, 60));
            }
            else
            {
                for (int i = 0; i < stages; i++)
                {
                    string suffix = stages > 1 ? " " + (i + 1) : "";
                    m.events.Add(Ev((i == 0 ? "MECO" : "SECO") + suffix, Trig.EnginesOut, 4));
                    m.events.Add(Ev("STAGE SEP" + suffix, Trig.StageSep, 8));
                    m.events.Add(Ev("SES-" + (i + 1), Trig.EngineStart, 34));
                    if (i == 0 && sawFairing) m.events.Add(Ev("FAIRING", Trig.Fairing, 60));
                }
                if (v.mainBody.atmosphere) m.events.Add(Ev("SPACE", Trig.EnterSpace, 60));
                m.events.Add(Ev("SECO", Trig.EnginesOut, 60));
            }
            if (hasLegs)
            {
                m.events.Add(Ev("ENTRY BURN", Trig.DescentBurn, 67));
                m.events.Add(Ev("LANDING BURN", Trig.LowBurn, 33));
                m.events.Add(Ev("LANDING", Trig.Landed, 0));
            }
            else
            {
                m.events.Add(Ev("ORBIT", Trig.InOrbit, hasChutes ? 120 : 0));
                if (hasChutes) m.events.Add(Ev("LANDING", Trig.Landed, 0));
            }
            // The last event is given a gap of 0, and its text is synced to match.
            m.events[m.events.Count - 1].gap = 0f;
            m.events[m.events.Count - 1].SyncText();
            return m;
        }
    }
}

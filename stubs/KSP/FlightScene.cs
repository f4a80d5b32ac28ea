// Stand-in for the game (KSP): the flight scene, the part of the game that starts add-ons. It
// creates every [KSPAddon(Startup.Flight)] class of the plug-in, calls Awake and Start as Unity
// does, then runs frames (Update, then OnGUI for Layout, each input event and Repaint), staging
// and, at the end, OnDestroy. It plays the vessel's flight from the data it is given.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.EventSystems;
using Event = UnityEngine.Event;

public class FlightScene
{
    /// <summary>Twenty frames a second.</summary>
    public const float FrameTime = 0.05f;
    public readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
    readonly List<Event> pending = new List<Event>();
    /// <summary>Pointer in screen pixels from the top left.</summary>
    Vector2 mouse;

    public FlightScene(Assembly plugin)
    {
        GameEvents.onStageActivate = new EventData<int>();
        GameEvents.onGUIApplicationLauncherReady = new EventVoid();
        FlightGlobals.ActiveVessel = null;
        FlightGlobals.ready = false;
        InputLockManager.lockStack.Clear();
        ApplicationLauncher.Instance = new ApplicationLauncher();
        ApplicationLauncher.Ready = true;
        UIMasterController.Instance = new UIMasterController();
        EventSystem.current = new EventSystem();
        Time.time = Time.realtimeSinceStartup = 0f;
        Screen.width = 1920;
        Screen.height = 1080;
        Input.keysDown.Clear();
        GUI.FocusControl("");
        foreach (Type t in plugin.GetTypes())
        {
            KSPAddon a = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
            if (a != null && a.startup == KSPAddon.Startup.Flight) addons.Add((MonoBehaviour)Activator.CreateInstance(t));
        }
        Call("Awake");
        Call("Start");
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }

    void Call(string method)
    {
        foreach (MonoBehaviour a in addons)
        {
            MethodInfo m = a.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { if (m != null) m.Invoke(a, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
    void OnGUI(Event e)
    {
        GUIUtility.BeginOnGUI(e);
        Call("OnGUI");
    }

    public void Frame()
    {
        Time.unscaledDeltaTime = FrameTime;
        Time.time += FrameTime;
        Time.realtimeSinceStartup += FrameTime;
        Vessel v = FlightGlobals.ActiveVessel;
        if (v != null && v.situation != Vessel.Situations.PRELAUNCH) v.missionTime += FrameTime;
        Input.mousePosition = new Vector3(mouse.x, Screen.height - mouse.y, 0f);
        Call("Update");
        OnGUI(new Event { type = EventType.Layout, mousePosition = mouse });
        foreach (Event e in pending) OnGUI(e);
        OnGUI(new Event { type = EventType.Repaint, mousePosition = mouse });
        pending.Clear();
        Input.keysDown.Clear();
    }
    public void Wait(float seconds) { for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--) Frame(); }
    /// <summary>Ends the scene.</summary>
    public void End() { Call("OnDestroy"); }

    //  ----- the player: each input is one frame -----
    void Send(Event e) { pending.Add(e); Frame(); }
    public void Key(KeyCode key) { Input.keysDown.Add(key); Frame(); }
    public void Mouse(float x, float y) { mouse = new Vector2(x, y); Frame(); }
    public void Click(float x, float y)
    {
        mouse = new Vector2(x, y);
        Send(new Event { type = EventType.MouseDown, mousePosition = mouse });
    }
    public void Drag(float x, float y, float dx, float dy)
    {
        mouse = new Vector2(x + dx, y + dy);
        Send(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(x, y), delta = new Vector2(dx, dy) });
    }
    public void Press(string text, int place = 1) { Send(new Event { type = EventType.MouseDown, target = text, place = place, mousePosition = mouse }); }
    public void Type(string fieldName, string text) { Send(new Event { type = EventType.KeyDown, target = fieldName, text = text, mousePosition = mouse }); }
    public void Slide(string label, float value) { Send(new Event { type = EventType.MouseDrag, target = label, value = value, mousePosition = mouse }); }
    public void ClickToolbarButton()
    {
        ApplicationLauncher.Instance.buttons[0].Click();
        Frame();
    }

    //  ----- the vessel -----
    /// <summary>Names the active vessel; a new one sits on the pad of a body with a 70 km atmosphere.</summary>
    public Vessel SetVessel(string name)
    {
        if (FlightGlobals.ActiveVessel == null) FlightGlobals.ActiveVessel = new Vessel();
        FlightGlobals.ready = true;
        FlightGlobals.ActiveVessel.vesselName = name;
        return FlightGlobals.ActiveVessel;
    }
    public Part FindPart(string id) { return FlightGlobals.ActiveVessel.parts.Find(p => p.name == id); }
    /// <summary>An engine gets one nozzle at the part, thrust down.</summary>
    public Part AddPart(string id, string parentId, int stage, float x, float z, params string[] modules)
    {
        Vessel v = FlightGlobals.ActiveVessel;
        Part p = new Part { name = id, parent = parentId != null ? FindPart(parentId) : null, inverseStage = stage };
        p.transform.position = new Vector3(x, 0f, z);
        foreach (string m in modules)
        {
            ModuleEngines e = p.AddModule(m) as ModuleEngines;
            if (e != null) e.thrustTransforms.Add(new Transform { position = p.transform.position, forward = -Vector3.up });
        }
        v.parts.Add(p);
        if (stage >= v.currentStage) v.currentStage = stage + 1;
        return p;
    }
    /// <summary>The engines of one part, or of every part for "all".</summary>
    public List<ModuleEngines> Engines(string id)
    {
        return FlightGlobals.ActiveVessel.FindPartModulesImplementing<ModuleEngines>().FindAll(e => id == "all" || e.part.name == id);
    }
    public void Ignite(string id, float throttle = 1f)
    {
        foreach (ModuleEngines e in Engines(id)) { e.Activate(); e.currentThrottle = throttle; }
    }
    public void Cutoff(string id) { foreach (ModuleEngines e in Engines(id)) e.Shutdown(); }
    /// <summary>The next stage: its engines light.</summary>
    public void Stage()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        v.currentStage--;
        GameEvents.onStageActivate.Fire(v.currentStage);
        foreach (ModuleEngines e in v.FindPartModulesImplementing<ModuleEngines>())
            if (e.part.inverseStage == v.currentStage) e.Activate();
    }
    /// <summary>The part and all below it leave the vessel.</summary>
    public void Drop(string id)
    {
        Part root = FindPart(id);
        FlightGlobals.ActiveVessel.parts.RemoveAll(p =>
        {
            for (; p != null; p = p.parent) if (p == root) return true;
            return false;
        });
    }
}

// Stand-in for the game (KSP, Assembly-CSharp): the members SpaceXHud calls. The game itself can't
// run here; these classes keep the state that the flight scene and the flight host set and read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire() { foreach (OnEvent h in handlers.ToArray()) h(); }
}
public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}
public static class GameEvents
{
    public static EventData<int> onStageActivate = new EventData<int>();
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

public static class KSPUtil
{
    /// <summary>The game folder, ending in a slash.</summary>
    public static string ApplicationRootPath = Directory.GetCurrentDirectory() + "/";
}
public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    /// <summary>No texture files are loaded here.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap) { return null; }
}

public enum ControlTypes : ulong { ALLBUTCAMERAS }
public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public class CelestialBody : MonoBehaviour
{
    public bool atmosphere = true;
    /// <summary>In metres.</summary>
    public double atmosphereDepth = 70000;
}
public class Orbit
{
    /// <summary>Apoapsis and periapsis above sea level, in metres.</summary>
    public double ApA, PeA;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static bool ready;
}
public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING }
    public string vesselName = "";
    public Situations situation = Situations.PRELAUNCH;
    public CelestialBody mainBody = new CelestialBody();
    public Orbit orbit = new Orbit();
    public double altitude, srfSpeed, obt_speed, verticalSpeed, dynamicPressurekPa, geeForce, missionTime;
    /// <summary>Height above the terrain in metres, negative when unknown.</summary>
    public float heightFromTerrain = -1f;
    public int currentStage;
    public readonly List<Part> parts = new List<Part>();
    public Transform ReferenceTransform { get { return transform; } }
    public List<T> FindPartModulesImplementing<T>() where T : PartModule
    {
        List<T> found = new List<T>();
        foreach (Part p in parts)
            foreach (PartModule m in p.Modules)
                if (m is T) found.Add((T)m);
        return found;
    }
}

public class Part : MonoBehaviour
{
    public Part parent;
    public int inverseStage;
    public readonly PartModuleList Modules = new PartModuleList();
    public T FindModuleImplementing<T>() where T : PartModule
    {
        foreach (PartModule m in Modules) if (m is T) return (T)m;
        return null;
    }
    /// <summary>Adds the module of that name: a game class where one has it, else a plain module.</summary>
    public PartModule AddModule(string moduleName)
    {
        Type t = typeof(Part).Assembly.GetType(moduleName);
        PartModule m = t != null && t.IsSubclassOf(typeof(PartModule)) ? (PartModule)Activator.CreateInstance(t) : new PartModule();
        m.moduleName = moduleName;
        m.part = this;
        Modules.Add(m);
        return m;
    }
}
public class PartModuleList : List<PartModule>
{
    public bool Contains(string moduleName) { return Exists(m => m.moduleName == moduleName); }
}
public class PartModule : MonoBehaviour
{
    public string moduleName;
    public Part part;
}
public class ModuleEngines : PartModule
{
    public bool EngineIgnited, flameout;
    public float currentThrottle = 1f;
    public List<Transform> thrustTransforms = new List<Transform>();
    public void Activate() { EngineIgnited = true; }
    public void Shutdown() { EngineIgnited = false; }
}
public class ModuleDecouple : PartModule { }
public class ModuleAnchoredDecoupler : PartModule { }

/// <summary>
/// The game's text form: "key = value" lines and "NAME { ... }" blocks. Save writes the node's
/// values and nodes; Load reads them back into a node.
/// </summary>
public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public ConfigNode(string name = "") { this.name = name; }

    public bool HasValue(string key) { return values.Exists(v => v.Key == key); }
    public string GetValue(string key) { return values.Find(v => v.Key == key).Value; }
    public void AddValue(string key, string value) { values.Add(new KeyValuePair<string, string>(key, value)); }
    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode n = new ConfigNode(nodeName);
        nodes.Add(n);
        return n;
    }
    public ConfigNode[] GetNodes(string nodeName) { return nodes.FindAll(n => n.name == nodeName).ToArray(); }

    public void Save(string path)
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, "");
        File.WriteAllText(path, sb.ToString());
    }
    void Write(StringBuilder sb, string indent)
    {
        foreach (KeyValuePair<string, string> v in values) sb.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(sb, indent + "\t");
            sb.Append(indent).Append("}\n");
        }
    }

    /// <summary>Reads a file; a brace without its partner makes it unreadable.</summary>
    public static ConfigNode Load(string path)
    {
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pending = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            if (line.EndsWith("{") && line.Length > 1) { pending = line.TrimEnd('{').Trim(); line = "{"; }
            if (line.Length == 0) continue;
            if (line == "{")
            {
                if (pending == null) throw new FormatException(path + ": a block without a name");
                open.Push(open.Peek().AddNode(pending));
                pending = null;
            }
            else if (line == "}")
            {
                if (open.Count == 1) throw new FormatException(path + ": a '}' too many");
                open.Pop();
            }
            else
            {
                int eq = line.IndexOf('=');
                if (eq < 0) pending = line;
                else open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }
        if (open.Count != 1) throw new FormatException(path + ": a '{' without its '}'");
        return open.Peek();
    }
}

namespace KSP.UI
{
    public class UIMasterController
    {
        public static UIMasterController Instance;
        /// <summary>Whether the stock flight UI shows.</summary>
        public bool uiShown = true;
        public void HideUI() { uiShown = false; }
        public void ShowUI() { uiShown = true; }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public Texture texture;
        public bool isOn;
        public void SetTrue(bool makeCall = true) { isOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { isOn = false; if (makeCall && onFalse != null) onFalse(); }
        /// <summary>A click by the player: the button turns on or off and calls its callback.</summary>
        public void Click() { if (isOn) SetFalse(); else SetTrue(); }
    }
    public class ApplicationLauncher
    {
        public enum AppScenes { FLIGHT }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture };
            buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }
}

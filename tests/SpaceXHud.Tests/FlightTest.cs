using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The stand-ins keep static state, as the game does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceXHud.Tests
{
    /// <summary>SpaceXHud started by the flight scene, as the game starts it, in a fresh game folder.</summary>
    public abstract class FlightTest : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test gets its own folder;
        /// the trailing slash lets DataDir and other paths be joined by plain concatenation.
        /// </summary>
        protected readonly string root = Path.Combine(Path.GetTempPath(), "spcx-" + Guid.NewGuid().ToString("N")) + "/";
        protected string DataDir { get { return root + "GameData/SpaceXHud/PluginData/"; } }
        protected FlightScene scene;
        protected Vessel vessel;

        protected FlightTest()
        {
            // The root is set before anything is written, so the files the test writes and the
            // game root lie in the same folder; CreateDirectory also makes every missing parent
            // folder on the way to Missions.
            KSPUtil.ApplicationRootPath = root;
            Directory.CreateDirectory(DataDir + "Missions");
        }
        /// <summary>
        /// The delete is recursive, so it removes the folder together with everything the test
        /// wrote into it.
        /// </summary>
        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>
        /// WriteAllLines replaces any existing file; the name is relative to DataDir, for example
        /// "Missions/T.cfg".
        /// </summary>
        protected void Write(string file, params string[] lines) { File.WriteAllLines(DataDir + file, lines); }
        protected string Read(string file) { return File.ReadAllText(DataDir + file); }

        protected void Start(string vesselName = "Test Rocket")
        {
            scene = new FlightScene(typeof(SpaceXHudUI).Assembly);
            // A null name starts the scene without a vessel and leaves vessel null, so Set then
            // throws a NullReferenceException.
            vessel = vesselName != null ? scene.SetVessel(vesselName) : null;
        }
        /// <summary>Starts with a saved mission T, named in the settings, of events "Trigger [param]".</summary>
        protected void StartWithMission(params string[] events)
        {
            List<string> lines = new List<string> { "name = T" };
            foreach (string e in events)
            {
                string[] w = e.Split(' ');
                // Each event is split on spaces, and only its first two words are used: "Launch 5"
                // gives name and trigger Launch with param 5, and "Staging" gives param 0; every
                // event gets a gap of 30.
                lines.AddRange(new[] { "EVENT", "{", "name = " + w[0], "trigger = " + w[0], "param = " + (w.Length > 1 ? w[1] : "0"), "gap = 30", "}" });
            }
            Write("Missions/T.cfg", lines.ToArray());
            Write("settings.cfg", "mission = T");
            Start();
        }

        protected void Set(Vessel.Situations situation) { vessel.situation = situation; }
        /// <summary>A fairing (stage 1) over a decoupler (stage 2) over a tank with an engine (stage 3).</summary>
        protected void SmallRocket()
        {
            scene.AddPart("top", null, 1, 0, 0, "ModuleProceduralFairing");
            scene.AddPart("dec", "top", 2, 0, 0, "ModuleDecouple");
            scene.AddPart("tank", "dec", 0, 0, 0);
            scene.AddPart("eng", "tank", 3, 0, 0, "ModuleEngines");
        }
        /// <summary>Nine core engines under a decoupler, one upper-stage engine, a fairing and legs.</summary>
        protected void TwoStageRocket()
        {
            scene.AddPart("payload", null, 0, 0, 0);
            scene.AddPart("fairing", "payload", 1, 0, 0, "ModuleProceduralFairing");
            scene.AddPart("mvac", "payload", 2, 0, 0, "ModuleEngines");
            scene.AddPart("interstage", "mvac", 3, 0, 0, "ModuleDecouple");
            scene.AddPart("tank1", "interstage", 0, 0, 0, "ModuleLandingLeg");
            for (int i = 0; i < 9; i++)
                scene.AddPart("m" + i, "tank1", 4, i == 0 ? 0 : Mathf.Cos(i * 0.785f), i == 0 ? 0 : Mathf.Sin(i * 0.785f), "ModuleEngines");
        }

        protected object Hud { get { return scene.addons[0]; } }
        protected static object Get(object o, string field)
        {
            // Only instance fields are found, public or private; properties and static fields are
            // not, and a wrong name makes GetField return null, so GetValue then throws a
            // NullReferenceException.
            return o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }
        protected object Cfg(string field) { return Get(Get(Hud, "cfg"), field); }
        protected bool[] Done { get { return (bool[])Get(Hud, "done"); } }
        protected int DoneCount { get { return Done.Count(d => d); } }
        protected List<string> ActiveEvents
        {
            get { return ((IEnumerable)Get(Get(Hud, "active"), "events")).Cast<object>().Select(e => (string)Get(e, "name")).ToList(); }
        }
        protected List<string> Texts { get { return GUI.texts.Select(t => t.text).ToList(); } }
        protected List<string> Controls { get { return GUILayout.controls.Select(c => c.text).ToList(); } }
        /// <summary>
        /// This returns the first label with exactly this text and throws an
        /// InvalidOperationException if none has it.
        /// </summary>
        protected GUI.DrawnText Text(string text) { return GUI.texts.First(t => t.text == text); }
        protected void OpenTimelineTab()
        {
            // The press is aimed by the text a control shows, so it only takes effect if the
            // controls drawn after the key include one showing TIMELINE.
            scene.Key(KeyCode.Backslash);
            scene.Press("TIMELINE");
        }
    }
}

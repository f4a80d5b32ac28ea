/*
 * Drives the HUD through scripted flight-scene sessions, with one test for each job a player does.
 * The jobs are starting with a mission, switching between the stock UI and the HUD, reading
 * gauges, using the engine rings, following the timeline, using the settings window and its tabs,
 * handling mission files and blocking clicks. Each test begins with Start, which picks up whatever
 * files Write placed beforehand. It then pushes keys, clicks, waits and vessel changes through
 * scene. It checks the shown Texts and Controls, plus private HUD fields read with Get.
 */
using System.IO;
using System.Linq;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace SpaceXHud.Tests
{
    /// <summary>One test a job, played through the flight scene.</summary>
    public class JobTests : FlightTest
    {
        [Fact]
        public void StartAppliesTheNamedMissionAndTheSceneEndUndoesEveryChange()
        {
            // The saved mission has a single Liftoff event and is chosen by name in settings.cfg,
            // so ActiveEvents must hold only UP instead of the eleven-event default.
            Write("Missions/hop.cfg", "name = MY HOP", "EVENT", "{", "name = UP", "trigger = Liftoff", "}");
            Write("settings.cfg", "mission = MY HOP");
            Start();
            Assert.Equal(new[] { "UP" }, ActiveEvents);
            Texture2D icon = (Texture2D)ApplicationLauncher.Instance.buttons.Single().texture;
            // The toolbar icon must be opaque at pixel 19,19 and transparent at 0,0, so a blank or
            // fully filled texture fails.
            Assert.True(icon.GetPixel(19, 19).a > 0.9f && icon.GetPixel(0, 0).a == 0f);

            // Every kind of change is made before the scene ends: the HUD shown, the window open,
            // text typed into a field, and the mouse over the window, which disables the event
            // system.
            scene.Key(KeyCode.H);
            scene.Key(KeyCode.Backslash);
            scene.Press("TIMELINE");
            scene.Type("spcx_name", "X");
            scene.Mouse(1700, 100);
            Assert.False(UIMasterController.Instance.uiShown || EventSystem.current.enabled);
            Assert.NotEmpty(InputLockManager.lockStack);

            // Ending the scene must remove the toolbar button, release every input lock and
            // restore the stock UI and event system, whatever state the test left behind.
            scene.End();
            Assert.Empty(ApplicationLauncher.Instance.buttons);
            Assert.Empty(InputLockManager.lockStack);
            Assert.True(UIMasterController.Instance.uiShown && EventSystem.current.enabled);
        }

        [Fact]
        public void KeyHAndTheButtonSwitchToTheHudWithAHintAndTheIntro()
        {
            Start();
            // Clicking at 960,15 switches to the HUD and hides the stock UI.
            scene.Click(960, 15);
            Assert.False(UIMasterController.Instance.uiShown);
            Assert.Contains("PRESS H TO RETURN TO THE NORMAL UI", Texts);
            // The intro starts with the gauges transparent. At 4.5 s the SPEED label is above 0.6
            // alpha while the hint is still shown, and by 5.1 s the hint is gone.
            Assert.Equal(0f, Text("SPEED").color.a);
            scene.Wait(4.5f);
            Assert.Contains("PRESS H TO RETURN TO THE NORMAL UI", Texts);
            Assert.True(Text("SPEED").color.a > 0.6f);
            scene.Wait(0.6f);
            Assert.DoesNotContain("PRESS H TO RETURN TO THE NORMAL UI", Texts);

            // H switches back, and the stock UI shows the switch label. Switching again replays
            // the intro from zero alpha.
            scene.Key(KeyCode.H);
            Assert.True(UIMasterController.Instance.uiShown);
            Assert.Contains("SWITCH TO SPACEX UI  [H]", Texts);
            scene.Key(KeyCode.H);
            Assert.Equal(0f, Text("SPEED").color.a);
        }

        [Fact]
        public void GaugesShowSpeedAltitudeGForceClockAndName()
        {
            Start();
            scene.Key(KeyCode.H);
            Assert.Contains("T-", Texts);
            // Flying is set before the readings so the clock turns from T- to T+. The three-second
            // wait lets the shown values catch up with the new readings.
            Set(Vessel.Situations.FLYING);
            vessel.srfSpeed = 100;
            vessel.altitude = 12345;
            vessel.geeForce = 2.5;
            scene.Wait(3);
            vessel.missionTime = 3725;
            scene.Frame();
            // Worked values: 100 m/s × 3.6 = 360 KM/H, 12345 m shows as 12.3 KM, and 3725 s = 1 h
            // 2 min 5 s gives 01:02:05.
            foreach (string s in new[] { "360", "KM/H", "12.3", "KM", "2.5", "G", "T+", "01:02:05", "TEST ROCKET" })
                Assert.Contains(s, Texts);
        }

        [Fact]
        public void EngineRingsGroupTheBurningEnginesByDecoupler()
        {
            Start();
            // The core at x 0 carries three engines and an upper engine. Four boosters hang off
            // the core by anchored decouplers at x -6, -3, 3 and 6, with 2, 1, 2 and 2 engines.
            scene.AddPart("core", null, 1, 0, 0);
            foreach (float x in new[] { -0.5f, 0f, 0.5f }) scene.AddPart("c" + x, "core", 1, x, 0, "ModuleEngines");
            scene.AddPart("upper", "core", 0, 0, 0, "ModuleEngines");
            float[] boosters = { -6, -3, 3, 6 };
            int[] counts = { 2, 1, 2, 2 };
            for (int b = 0; b < 4; b++)
            {
                scene.AddPart("d" + b, "core", 1, boosters[b], 0, "ModuleAnchoredDecoupler");
                scene.AddPart("t" + b, "d" + b, 1, boosters[b], 0);
                for (int i = 0; i < counts[b]; i++) scene.AddPart("b" + b + i, "t" + b, 1, boosters[b] + i * 0.5f, 0, "ModuleEngines");
            }
            scene.Key(KeyCode.H);
            // After the upper engine and b20 are cut off, nine engines burn: three on the core and
            // six on the boosters. That matches the sum of the asserted dot counts, 2+3+2+2.
            scene.Ignite("all", 0.5f);
            scene.Cutoff("upper");
            scene.Cutoff("b20");
            scene.Wait(2);
            var clusters = ((System.Collections.IList)Get(Hud, "clusters")).Cast<object>().ToList();
            // Clusters must come out sorted left to right by their centre x.
            Assert.Equal(new[] { 2, 3, 2, 2 }, clusters.Select(c => ((System.Collections.IList)Get(c, "dots")).Count));
            Assert.Equal(clusters.Select(c => (float)Get(c, "cx")).OrderBy(x => x), clusters.Select(c => (float)Get(c, "cx")));
            var fill = (System.Collections.Generic.Dictionary<string, float>)Get(Hud, "shownFrac");
            // The first ring's fill settles near the 0.5 given to Ignite.
            Assert.InRange(fill["ENG0"], 0.49f, 0.51f);
        }

        [Fact]
        public void ClickingARingShutsItsLitEnginesDownOrLightsThem()
        {
            Start();
            // eng2 is added but only eng is ignited. The first ring click must leave no engine
            // burning, and the second must light both.
            SmallRocket();
            scene.AddPart("eng2", "tank", 3, 1, 0, "ModuleEngines");
            scene.Key(KeyCode.H);
            scene.Ignite("eng");
            scene.Wait(0.5f);
            scene.Click(1766, 988);
            Assert.DoesNotContain(scene.Engines("all"), e => e.EngineIgnited);
            scene.Wait(0.5f);
            scene.Click(1766, 988);
            Assert.True(scene.Engines("all").All(e => e.EngineIgnited));
        }

        /// <summary>
        /// Each step advances DoneCount by exactly one. The steps are a staging, liftoff, dynamic
        /// pressure falling from a 10 kPa peak to 8.9 kPa (below 90 % of it), all engines out, a
        /// staging with the interstage dropped, and two more stagings.
        /// </summary>
        [Fact]
        public void TimelineFollowsTheFalcon9Flight()
        {
            Start();
            TwoStageRocket();
            scene.Wait(0.5f);
            scene.Stage();
            scene.Wait(1);
            Assert.Equal(1, DoneCount);
            Set(Vessel.Situations.FLYING);
            vessel.dynamicPressurekPa = 10;
            scene.Frame();
            Assert.Equal(2, DoneCount);
            // After 30 s of flight the timeline progress value settles between 1.44 and 1.47.
            scene.Wait(30);
            Assert.InRange((float)Get(Hud, "progShown"), 1.44f, 1.47f);
            vessel.dynamicPressurekPa = 8.9;
            scene.Frame();
            Assert.Equal(3, DoneCount);
            scene.Cutoff("all");
            scene.Frame();
            Assert.Equal(4, DoneCount);
            scene.Stage();
            scene.Drop("interstage");
            scene.Frame();
            Assert.Equal(5, DoneCount);
            scene.Stage();
            scene.Frame();
            Assert.Equal(6, DoneCount);
            scene.Stage();
            scene.Frame();
            Assert.Equal(7, DoneCount);
        }

        [Fact]
        public void SettingsWindowOpensClosesDragsAndLocksWhileTyping()
        {
            Start();
            ApplicationLauncherButton button = ApplicationLauncher.Instance.buttons[0];
            // Backslash opens the window and turns the toolbar button on. The toolbar button
            // closes and reopens the window, and the window's X closes it and turns the button
            // off.
            scene.Key(KeyCode.Backslash);
            Assert.True(button.isOn);
            Assert.Contains("<HUD> TIMELINE", Controls);
            scene.ClickToolbarButton();
            Assert.Empty(Controls);
            scene.ClickToolbarButton();
            scene.Press("X");
            Assert.False(button.isOn);
            Assert.Empty(Controls);

            scene.Key(KeyCode.Backslash);
            Rect before = (Rect)Get(Hud, "winRect");
            // A drag starting 100 px below the window top leaves it in place, while one starting 5
            // px inside the top edge moves it by the full -300.
            scene.Drag(before.x + 5, before.y + 100, -300, 50);
            Assert.Equal(before.x, ((Rect)Get(Hud, "winRect")).x);
            scene.Drag(before.x + 5, before.y + 5, -300, 50);
            Assert.Equal(before.x - 300, ((Rect)Get(Hud, "winRect")).x);
            // A huge drag is clamped to x 0 and y 1040, which keeps 40 px of the window inside a
            // 1080-high screen.
            scene.Drag(before.x - 295, before.y + 55, -5000, 5000);
            Rect kept = (Rect)Get(Hud, "winRect");
            Assert.True(kept.x == 0 && kept.y == 1080 - 40);

            scene.Press("TIMELINE");
            // Typing into the name field takes the SpaceXHudTyping lock. The H and backslash
            // presses that follow neither switch the UI nor change the field, which still reads
            // HH\.
            scene.Type("spcx_name", "HH\\");
            Assert.Contains("SpaceXHudTyping", InputLockManager.lockStack.Keys);
            scene.Key(KeyCode.H);
            scene.Key(KeyCode.Backslash);
            Assert.True(UIMasterController.Instance.uiShown);
            Assert.Contains("spcx_name: \"HH\\\"", Controls);
            // Leaving the TIMELINE tab for HUD releases the typing lock.
            scene.Press("HUD");
            Assert.Empty(InputLockManager.lockStack);
        }

        [Fact]
        public void HudTabChangesTheHudAndSavesTheSettings()
        {
            Start();
            scene.Key(KeyCode.H);
            scene.Key(KeyCode.Backslash);
            // Size 5 is stored as scale 1.6, the same ceiling a settings file asking for 9 is
            // clamped to.
            scene.Slide("Size", 5);
            scene.Slide("Panel opacity", 0.25f);
            scene.Press("Speed");
            scene.Press("FT");
            scene.Wait(2);
            Assert.DoesNotContain("SPEED", Texts);
            Assert.Contains("FT", Texts);
            Assert.Equal(1.6f, Cfg("scale"));
            scene.Press("SAVE");
            string saved = Read("settings.cfg");
            // Choosing FT is saved as altUnit 2, and hiding the speed gauge is saved as showSpeed
            // False.
            foreach (string line in new[] { "scale = 1.6", "panelOpacity = 0.25", "showSpeed = False", "altUnit = 2" }) Assert.Contains(line, saved);

            // DEFAULTS brings back the speed gauge and KM. REPLAY INTRO sets the gauge labels back
            // to zero alpha.
            scene.Press("DEFAULTS");
            scene.Frame();
            Assert.Contains("[x] Speed", Controls);
            Assert.Contains("KM", Texts);
            scene.Wait(2);
            scene.Press("REPLAY INTRO");
            Assert.Equal(0f, Text("ALTITUDE").color.a);
        }

        [Fact]
        public void SavedSettingsAreReadClampedAndAutoStartSwitchesToTheHud()
        {
            // Out-of-range values are clamped: scale 9 to 1.6, bottomGap -5 to 0 and speedUnit 7
            // to 3. Unreadable values fall back: altUnit two to 0 and showClock maybe to true.
            Write("settings.cfg", "scale = 9", "bottomGap = -5", "speedUnit = 7", "altUnit = two", "showClock = maybe",
                "panelOpacity = 0.3", "showSpeed = False", "autoStart = True");
            // With no vessel, the stock UI stays up despite autoStart. The HUD takes over once a
            // vessel appears.
            Start(null);
            scene.Frame();
            Assert.True(UIMasterController.Instance.uiShown);
            scene.SetVessel("Late");
            scene.Frame();
            Assert.False(UIMasterController.Instance.uiShown);
            Assert.Equal(new object[] { 1.6f, 0f, 3, 0, true, 0.3f, false },
                new[] { "scale", "bottomGap", "speedUnit", "altUnit", "showClock", "panelOpacity", "showSpeed" }.Select(Cfg));
        }

        [Fact]
        public void TimelineTabEditsTheEvents()
        {
            Start();
            OpenTimelineTab();
            // BLANK leaves STARTUP and LIFTOFF, so the added event sits at index 2 and starts with
            // parameter 10.
            scene.Press("BLANK");
            scene.Press("+ ADD EVENT");
            Assert.Contains("spcx_p2: \"10\"", Controls);
            // Three presses of > turn the new event's trigger into Speed reached. The 20-character
            // name is later cut to 16.
            scene.Press(">", 3);
            Assert.Contains("Speed reached", Controls);
            scene.Type("spcx_p2", "1500");
            scene.Type("spcx_g2", "12");
            scene.Type("spcx_n2", "FASTFASTFASTFASTFAST");
            // The move and delete presses leave the fast event ahead of LIFTOFF with STARTUP gone,
            // and APPLY NOW makes this list the active mission.
            scene.Press("^", 3);
            scene.Press("v", 1);
            scene.Press("X", 3);
            scene.Press("<", 2);
            scene.Press("<", 2);
            scene.Press("APPLY NOW");
            Assert.Equal(new[] { "FASTFASTFASTFAST", "LIFTOFF" }, ActiveEvents);
            object fast = ((System.Collections.IList)Get(Get(Hud, "active"), "events"))[0];
            Assert.Equal(new object[] { "Speed", 1500f, 12f }, new[] { Get(fast, "trig").ToString(), Get(fast, "param"), Get(fast, "gap") });
            // After MARK and one frame, both events are done and the list shows [DONE].
            scene.Press("MARK");
            scene.Frame();
            Assert.Equal(new[] { true, true }, Done);
            Assert.Contains("[DONE]", Controls);
        }

        [Fact]
        public void PresetsReplaceTheMission()
        {
            Start();
            // The default mission has eleven events. Each preset replaces the whole list, and
            // FALCON 9 restores all eleven with LANDING last.
            Assert.Equal(11, ActiveEvents.Count);
            OpenTimelineTab();
            scene.Press("ORBIT");
            Assert.Equal(new[] { "STARTUP", "LIFTOFF", "MAX Q", "STAGE SEP", "SPACE", "CUTOFF", "ORBIT" }, ActiveEvents);
            scene.Press("HOP");
            Assert.Equal(new[] { "STARTUP", "LIFTOFF", "MAX Q", "CUTOFF", "LANDING BURN", "LANDING" }, ActiveEvents);
            scene.Press("BLANK");
            Assert.Equal(new[] { "STARTUP", "LIFTOFF" }, ActiveEvents);
            scene.Press("FALCON 9");
            Assert.Equal("LANDING", ActiveEvents[10]);
            Assert.Contains("Loaded FALCON 9.", Controls);
        }

        [Fact]
        public void SuggestionIsBuiltFromTheRocket()
        {
            Start(null);
            OpenTimelineTab();
            // With no vessel, the suggestion only reports that there is nothing to look at.
            scene.Press("SUGGEST FROM MY ROCKET");
            Assert.Contains("No rocket to look at.", Controls);
            scene.SetVessel("Falcon 9");
            TwoStageRocket();
            scene.Wait(0.5f);
            scene.Press("SUGGEST FROM MY ROCKET");
            // For the two-stage rocket named Falcon 9, twelve events are built. The mission name
            // is the vessel name in upper case, and the match text keeps the name as typed.
            Assert.Equal(new[] { "STARTUP", "LIFTOFF", "MAX Q", "MECO", "STAGE SEP", "SES-1", "FAIRING", "SPACE", "SECO",
                "ENTRY BURN", "LANDING BURN", "LANDING" }, ActiveEvents);
            Assert.Contains("spcx_name: \"FALCON 9\"", Controls);
            Assert.Contains("spcx_match: \"Falcon 9\"", Controls);
        }

        [Fact]
        public void MissionsAreSavedListedLoadedAndDeleted()
        {
            Start();
            OpenTimelineTab();
            scene.Press("HOP");
            scene.Type("spcx_name", "HOP TEST");
            scene.Type("spcx_match", "Hopper");
            // Saving writes the match line into the mission file, selects the mission in
            // settings.cfg and lists it with its match in brackets.
            scene.Press("SAVE MISSION");
            Assert.Contains("match = Hopper", Read("Missions/HOP TEST.cfg"));
            Assert.Contains("mission = HOP TEST", Read("settings.cfg"));
            Assert.Contains("HOP TEST   (Hopper)", Controls);
            scene.Press("ORBIT");
            // LOAD brings the saved six events back over the ORBIT preset.
            scene.Press("LOAD");
            Assert.Equal("HOP TEST", Get(Get(Hud, "active"), "name"));
            Assert.Equal(6, ActiveEvents.Count);
            // This X deletes the saved file. With no saved missions left, the list heading
            // disappears.
            scene.Press("X", 2);
            Assert.False(File.Exists(DataDir + "Missions/HOP TEST.cfg"));
            Assert.DoesNotContain("SAVED MISSIONS", Controls);
        }

        [Fact]
        public void SavedMissionIsPickedByRocketName()
        {
            // The match text kestrel picks this file for the vessel Big Kestrel II, so matching
            // ignores case and accepts part of the name.
            Write("Missions/k.cfg", "name = KESTREL", "match = kestrel", "EVENT", "{", "name = K1", "trigger = Liftoff", "}");
            Start("Big Kestrel II");
            scene.Frame();
            Assert.Equal(new[] { "K1" }, ActiveEvents);

            // With autoMission False, the same vessel keeps the eleven-event default.
            Write("settings.cfg", "autoMission = False");
            Start("Big Kestrel II");
            scene.Frame();
            Assert.Equal(11, ActiveEvents.Count);
        }

        [Fact]
        public void StockClicksAreBlockedOverTheWindowTheBandAndTheRings()
        {
            Start();
            SmallRocket();
            scene.AddPart("d2", "top", 3, 5, 0, "ModuleAnchoredDecoupler");
            scene.AddPart("booster", "d2", 3, 5, 0, "ModuleEngines");
            scene.Key(KeyCode.Backslash);
            // The open window blocks stock clicks at 1700,100 but not at 900,500. With the HUD on,
            // the bottom band at 100,1000 and the ring at 1766,814 also block them, while 1766,600
            // does not.
            scene.Mouse(1700, 100);
            Assert.False(EventSystem.current.enabled);
            scene.Mouse(900, 500);
            Assert.True(EventSystem.current.enabled);
            scene.Key(KeyCode.H);
            scene.Mouse(100, 1000);
            Assert.False(EventSystem.current.enabled);
            scene.Mouse(1766, 814);
            Assert.False(EventSystem.current.enabled);
            scene.Mouse(1766, 600);
            Assert.True(EventSystem.current.enabled);
        }
    }
}

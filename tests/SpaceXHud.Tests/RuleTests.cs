/*
 * Checks, one at a time, the rules the jobs rest on: trigger thresholds, later events completing
 * earlier ones, mission file parsing, list limits, suggestions built from the rocket, and unit
 * conversion. Most tests start a mission of the named triggers with StartWithMission. They then
 * bring the flight just short of a threshold, assert the event is not done, and cross it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using S = Vessel.Situations;

namespace SpaceXHud.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : FlightTest
    {
        /// <summary>
        /// Sets the vessel flying and runs a frame, so liftoff is seen before the next change is
        /// made.
        /// </summary>
        void Fly() { Set(S.FLYING); scene.Frame(); }

        [Fact]
        public void EachTriggerCompletesItsEventFromTheFlightData()
        {
            // Each case is a trigger with an optional parameter, then a setup that stops just
            // short of firing, then a change that crosses the threshold.
            var cases = new List<Tuple<string, Action, Action>>
            {
                Tuple.Create<string, Action, Action>("EngineStart", () => { }, () => scene.Ignite("all")),
                Tuple.Create<string, Action, Action>("Liftoff", () => { }, () => Set(S.FLYING)),
                Tuple.Create<string, Action, Action>("MaxQ", () => { vessel.dynamicPressurekPa = 20; Fly(); vessel.dynamicPressurekPa = 18.1; },
                    () => vessel.dynamicPressurekPa = 17.9),
                Tuple.Create<string, Action, Action>("EnginesOut", () => { scene.Ignite("all"); Fly(); }, () => scene.Cutoff("all")),
                Tuple.Create<string, Action, Action>("StageSep", () => { Fly(); scene.Stage(); }, () => scene.Stage()),
                Tuple.Create<string, Action, Action>("Fairing", () => { Fly(); scene.Stage(); scene.Stage(); }, () => scene.Stage()),
                Tuple.Create<string, Action, Action>("Staging", () => scene.Stage(), () => { Fly(); scene.Stage(); }),
                Tuple.Create<string, Action, Action>("Altitude 10", () => vessel.altitude = 9990, () => vessel.altitude = 10000),
                Tuple.Create<string, Action, Action>("Speed 1000", () => vessel.srfSpeed = 277, () => vessel.srfSpeed = 278),
                Tuple.Create<string, Action, Action>("Time 60", () => { Fly(); vessel.missionTime = 59; }, () => vessel.missionTime = 60),
                Tuple.Create<string, Action, Action>("Apoapsis 80", () => { Fly(); vessel.orbit.ApA = 79900; }, () => vessel.orbit.ApA = 80000),
                Tuple.Create<string, Action, Action>("Periapsis 80", () => { Fly(); vessel.orbit.PeA = 79900; }, () => vessel.orbit.PeA = 80000),
                Tuple.Create<string, Action, Action>("EnterSpace", () => { Fly(); vessel.altitude = 70000; }, () => vessel.altitude = 70001),
                Tuple.Create<string, Action, Action>("InOrbit", () => Set(S.SUB_ORBITAL), () => Set(S.ORBITING)),
                Tuple.Create<string, Action, Action>("DescentBurn -20", () => { scene.Ignite("all"); Fly(); vessel.verticalSpeed = -19; },
                    () => vessel.verticalSpeed = -21),
                Tuple.Create<string, Action, Action>("LowBurn 3000", () => { scene.Ignite("all"); Fly(); vessel.verticalSpeed = -20; vessel.heightFromTerrain = 3001; },
                    () => vessel.heightFromTerrain = 2999),
                Tuple.Create<string, Action, Action>("Landed", () => { Fly(); Set(S.LANDED); vessel.missionTime = 14.9; }, () => vessel.missionTime = 16),
            };
            // For Max Q, a 20 kPa peak that falls to 18.1 kPa is not yet done, but 17.9 kPa, below
            // 90 % of the peak, is. Speed 1000 is in km/h, so 277 m/s (997.2 km/h) is short and
            // 278 m/s (1000.8 km/h) is past.
            foreach (var c in cases)
            {
                StartWithMission(c.Item1);
                SmallRocket();
                scene.Wait(0.3f);
                c.Item2();
                scene.Frame();
                // EnterSpace needs altitude above 70000 m, not equal to it. Staging before liftoff
                // does not count. Landed stays undone at 14.9 s of mission time and fires at 16 s.
                Assert.False(Done[0], c.Item1 + " fired too early");
                c.Item3();
                scene.Frame();
                Assert.True(Done[0], c.Item1 + " did not fire");
            }
        }

        [Fact]
        public void MaxQNeedsAPeakOverHalfAKilopascalOrLeavingTheAtmosphere()
        {
            // A peak of only 0.5 kPa falling to 0.1 kPa does not count as Max Q. Rising to 71000
            // m, out of the atmosphere, completes it anyway.
            StartWithMission("MaxQ", "Manual");
            vessel.dynamicPressurekPa = 0.5;
            Fly();
            vessel.dynamicPressurekPa = 0.1;
            scene.Wait(1);
            Assert.False(Done[0]);
            vessel.altitude = 71000;
            scene.Frame();
            Assert.True(Done[0]);
        }

        [Fact]
        public void EngineStartNeedsEveryEngineOutSinceTheLastEvent()
        {
            // The first EngineStart fires on ignition. The second stays undone after a shutdown
            // alone and fires only on the next ignition.
            StartWithMission("EngineStart", "EngineStart", "Manual");
            SmallRocket();
            scene.Ignite("all");
            scene.Wait(1);
            Assert.Equal(new[] { true, false, false }, Done);
            scene.Cutoff("all");
            scene.Frame();
            Assert.False(Done[1]);
            scene.Ignite("all");
            scene.Frame();
            Assert.True(Done[1]);
        }

        [Fact]
        public void LaterEventsCompleteEarlierOnesAndAMissingFairingFollowsInOrder()
        {
            StartWithMission("Manual", "Altitude 1", "Fairing", "Manual");
            scene.Wait(1);
            Assert.Equal(new[] { false, false, false, false }, Done);
            // Reaching 1000 m completes Altitude 1, the Manual event before it and the Fairing
            // event after it, but not the final Manual event.
            vessel.altitude = 1000;
            scene.Frame();
            Assert.Equal(new[] { true, true, true, false }, Done);
        }

        [Fact]
        public void MissionFilesAreCleanedAndBadOnesSkipped()
        {
            // Braces and equals signs are stripped from names. An unknown trigger becomes Manual,
            // a negative gap becomes 0, and a lower-case altitude is read as Altitude. Files with
            // no events or with a stray closing brace are left out.
            Write("Missions/a.cfg", "name = A{B}=C", "EVENT", "{", "name = X=Y", "trigger = Warp", "gap = -5", "}");
            Write("Missions/b.cfg", "name = NO EVENTS");
            Write("Missions/c.cfg", "name = BROKEN", "}");
            Write("Missions/d.cfg", "name = ZED", "EVENT", "{", "trigger = altitude", "param = 5", "}");
            Write("Missions/ORBIT.cfg", "name = ORBIT", "EVENT", "{", "trigger = Liftoff", "}");
            Write("settings.cfg", "mission = orbit");
            Start();
            // The setting asks for orbit in lower case, and seven events load. Seven is the ORBIT
            // preset's count, not the single event in the saved ORBIT file.
            Assert.Equal(7, ActiveEvents.Count);
            var saved = ((IEnumerable)Get(Hud, "saved")).Cast<object>().ToDictionary(m => (string)Get(m, "name"), m => ((IList)Get(m, "events"))[0]);
            Assert.Equal(new[] { "ABC", "ORBIT", "ZED" }, saved.Keys.OrderBy(k => k));
            Assert.Equal(new object[] { "XY", "Manual", 0f }, new[] { Get(saved["ABC"], "name"), Get(saved["ABC"], "trig").ToString(), Get(saved["ABC"], "gap") });
            Assert.Equal("Altitude", Get(saved["ZED"], "trig").ToString());

            OpenTimelineTab();
            // The slash in the typed name becomes an underscore in the file name.
            scene.Type("spcx_name", "A/B");
            scene.Press("SAVE MISSION");
            Assert.True(File.Exists(DataDir + "Missions/A_B.cfg"));
        }

        [Fact]
        public void EventListKeepsOneEventAndHoldsAtMost24()
        {
            Start();
            OpenTimelineTab();
            scene.Press("BLANK");
            // The last remaining event, LIFTOFF, cannot be deleted. Thirty adds stop at 24 events,
            // indices 0 to 23.
            scene.Press("X", 2);
            scene.Press("X", 2);
            Assert.Contains("spcx_n0: \"LIFTOFF\"", Controls);
            Assert.DoesNotContain(Controls, c => c.StartsWith("spcx_n1"));
            for (int i = 0; i < 30; i++) scene.Press("+ ADD EVENT");
            Assert.Contains(Controls, c => c.StartsWith("spcx_n23"));
            Assert.DoesNotContain(Controls, c => c.StartsWith("spcx_n24"));
        }

        [Fact]
        public void SuggestionFollowsStagesFairingAndParachutes()
        {
            Start("Two Stage");
            SmallRocket();
            // A second decoupler gives numbered MECO, SEP and SES events for each stage, and the
            // parachute adds LANDING.
            scene.AddPart("dec2", "eng", 4, 0, 0, "ModuleDecouple");
            scene.AddPart("chute", "top", 0, 0, 0, "ModuleParachute");
            scene.Wait(0.5f);
            OpenTimelineTab();
            scene.Press("SUGGEST FROM MY ROCKET");
            Assert.Equal(new[] { "STARTUP", "LIFTOFF", "MAX Q", "MECO 1", "STAGE SEP 1", "SES-1", "FAIRING", "SECO 2", "STAGE SEP 2",
                "SES-2", "SPACE", "SECO", "ORBIT", "LANDING" }, ActiveEvents);

            // With no atmosphere and dec dropped, MAX Q, SPACE and the per-stage events fall away.
            vessel.mainBody.atmosphere = false;
            scene.Drop("dec");
            scene.Wait(0.5f);
            scene.Press("SUGGEST FROM MY ROCKET");
            Assert.Equal(new[] { "STARTUP", "LIFTOFF", "FAIRING", "CUTOFF", "ORBIT", "LANDING" }, ActiveEvents);
        }

        [Fact]
        public void GaugesConvertUnitsAndUseOrbitalSpeedAboveTheAtmosphere()
        {
            Start();
            scene.Key(KeyCode.H);
            scene.Key(KeyCode.Backslash);
            // Animations is toggled before the unit checks, each of which is made without a wait.
            scene.Press("Animations");
            vessel.srfSpeed = 100;
            vessel.obt_speed = 2000;
            vessel.altitude = 12345;
            // Worked conversions: 100 m/s is 224 MPH and 194 KTS, and 12345 m is 40502 FT and 7.7
            // MI.
            var shown = new Dictionary<string, string[]>
            {
                { "M/S", new[] { "100" } }, { "MPH", new[] { "224" } }, { "KTS", new[] { "194" } },
                { "M", new[] { "12345" } }, { "FT", new[] { "40502" } }, { "MI", new[] { "7.7" } },
            };
            foreach (var unit in shown)
            {
                scene.Press(unit.Key);
                Assert.Contains(unit.Value[0], Texts);
            }
            scene.Press("KM/H");
            // Above 70000 m the gauge uses orbital speed: 2000 m/s × 3.6 = 7200 km/h, not the 360
            // km/h from surface speed.
            vessel.altitude = 70001;
            scene.Frame();
            Assert.Contains("7200", Texts);
        }
    }
}

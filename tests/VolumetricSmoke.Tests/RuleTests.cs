// The rules and error paths the jobs rest on.
using System;
using UnityEngine;
using Xunit;

namespace VolumetricSmoke.Tests
{
    public class RuleTests
    {
        static int TrailsAfter(Action<Scene, ModuleEngines> setup, string settings = "")
        {
            using (Scene s = new Scene(settings))
            {
                ModuleEngines e = s.Rocket();
                Scene.Fire(e);
                setup(s, e);
                s.Start();
                s.Play(1f);
                return Scene.Trails.Count;
            }
        }

        [Fact]
        public void NoSmokeFromIdleEnginesInVacuumOrWithoutProfile()
        {
            // The pair brackets a cutoff near 2% of max thrust: 0.021 × 215 ≈ 4.5 kN still leaves
            // one trail, while 0.019 × 215 ≈ 4.1 kN leaves none.
            Assert.Equal(1, TrailsAfter((s, e) => e.finalThrust = 0.021f * e.maxThrust));
            Assert.Equal(0, TrailsAfter((s, e) => e.finalThrust = 0.019f * e.maxThrust));
            Assert.Equal(0, TrailsAfter((s, e) =>
            {
                // Lifts vessel and camera to 80 km, above the 70 km atmosphere the scene gives the
                // planet; the camera keeps its 60 m side offset so it still looks at the engine.
                s.Vessel.transform.position = new Vector3(0f, 80000f, 0f);
                s.Cam.transform.position = new Vector3(60f, 80000f, 0f);
            }));
            // With the shipped settings, an engine burning only this propellant draws no trail.
            Assert.Equal(0, TrailsAfter((s, e) => e.propellants[0].name = "IntakeAir"));
        }

        [Fact]
        public void ProfileIsChosenByPartNameThenPriorityAndExcludes()
        {
            // The extra profile is disabled; the last assertion shows that a module naming it
            // falls back to matching by propellants.
            using (Scene s = new Scene("PROFILE\n{\nname = Off\nenabled = false\n}"))
            {
                // Reads the settings.cfg the Scene constructor just wrote, so the added Off
                // profile is known.
                VSSettings.Load();
                ModuleEngines Engine(params string[] props) => s.AddEngine(Vector3.zero, props);
                ModuleVolumetricSmoke Mod(string profile)
                {
                    ModuleVolumetricSmoke m = new GameObject("m").AddComponent<ModuleVolumetricSmoke>();
                    m.profile = profile;
                    return m;
                }
                // Propellant lists alone pick these profiles; a lone XenonGas propellant matches
                // none, and Match returns null.
                Assert.Equal("Default", VSSettings.Match(Engine("LiquidFuel", "Oxidizer"), null).name);
                Assert.Equal("Solid", VSSettings.Match(Engine("SolidFuel"), null).name);
                Assert.Equal("Hydrolox", VSSettings.Match(Engine("LqdHydrogen", "Oxidizer"), null).name);
                Assert.Null(VSSettings.Match(Engine("XenonGas"), null));
                // A profile named by the module wins even where the propellants would match
                // nothing.
                Assert.Equal("Methalox", VSSettings.Match(Engine("XenonGas"), Mod("Methalox")).name);
                Assert.Equal("Default", VSSettings.Match(Engine("LiquidFuel"), Mod("Off")).name);
            }
        }

        [Fact]
        public void NearbyNozzlesShareATrailAndClustersAreCapped()
        {
            // Builds one engine with two nozzles spaced apart on X, fires it for two seconds, and
            // then counts the trail draw calls of one final frame.
            int Trails(string settings, float apart)
            {
                using (Scene s = new Scene(settings))
                {
                    ModuleEngines e = s.AddEngine(Vector3.zero, null, new Vector3(0f, -1.5f, 0f), new Vector3(apart, -1.5f, 0f));
                    Scene.Fire(e);
                    s.Start();
                    s.Play(2f);
                    e.EngineIgnited = false;   // unlit, so no puff is faded out near the nozzle
                    s.Play(0.02f);
                    return Scene.Trails.Count;
                }
            }
            // Nozzles 2 m apart share one trail, and 40 m apart they give two; a cap of one
            // cluster per vessel brings the 40 m case back to one.
            Assert.Equal(1, Trails("", 2f));
            Assert.Equal(2, Trails("", 40f));
            Assert.Equal(1, Trails("maxClustersPerVessel = 1", 40f));
        }

        [Fact]
        public void WarpClearsTrailsAndMapViewHidesThem()
        {
            using (Scene s = new Scene())
            {
                ModuleEngines e = s.Rocket();
                s.Start();
                Scene.Fire(e);
                // Map view is on from the first frame, so two seconds of firing must produce no
                // draw calls at all.
                MapView.MapIsEnabled = true;
                s.Play(2f);
                Assert.Empty(Graphics.calls);
                MapView.MapIsEnabled = false;
                e.EngineIgnited = false;
                s.Play(0.02f);
                Assert.Single(Scene.Trails);   // ticked unseen in map view
                // The engine is already unlit here, so no new smoke starts: one frame at 5× warp
                // and one back at 1× leave nothing drawn, because warp dropped the trail.
                TimeWarp.CurrentRate = 5f;
                s.Play(0.02f);
                TimeWarp.CurrentRate = 1f;
                s.Play(0.02f);
                Assert.Empty(Graphics.calls);
            }
        }

        [Fact]
        public void VaporNeedsVabOriginStillnessFullTanksAndLowThrottle()
        {
            // Lights the rocket at 15% thrust, rolls it out from the given facility, applies the
            // change, and counts vapor draw calls after one second.
            int Vents(Action<Scene> setup, EditorFacility facility = EditorFacility.VAB)
            {
                using (Scene s = new Scene())
                {
                    Scene.Fire(s.Rocket(), 0.15f);
                    s.Rollout(facility);
                    setup(s);
                    s.Start();
                    s.Play(1f);
                    return Scene.Vapor.Count;
                }
            }
            Assert.Equal(1, Vents(s => { }));
            Assert.Equal(0, Vents(s => { }, EditorFacility.SPH));
            // Oxidizer drained to 0.019 × 440 = 8.36 units means the tank is no longer full, so
            // nothing vents.
            Assert.Equal(0, Vents(s => s.Vessel.rootPart.Resources[1].amount = 0.019 * 440));
            // parts[1] is the engine, because Rocket adds the tank first; 0.17 × 215 ≈ 36.6 kN is
            // above the 15% throttle of the passing case.
            Assert.Equal(0, Vents(s => s.Vessel.parts[1].FindModuleImplementing<ModuleEngines>().finalThrust = 0.17f * 215f));
            // A surface speed of 2.1 m/s breaks the stillness condition.
            Assert.Equal(0, Vents(s => s.Vessel.srf_velocity = new Vector3d(0, 0, 2.1)));
        }

        [Fact]
        public void OnlyTheHighestTanksVent()
        {
            using (Scene s = new Scene("vaporMaxTanks = 1"))
            {
                // Tanks 9 m apart on a vessel at y = 8 put their centres at 8, 17 and 26 m, each
                // spanning 4 m either way; the first one becomes the root part.
                for (int i = 0; i < 3; i++) s.AddTank(new Vector3(0f, 9f * i, 0f));
                s.Rollout(EditorFacility.VAB);
                s.Start();
                s.Play(2f);
                DrawCall vapor = Assert.Single(Scene.Vapor);
                // The top tank spans 22..30 m; the one below it ends at 21 m.
                Assert.All(vapor.mesh.vertices, v => Assert.True(v.y > 21f, "vapor at " + v.y));
            }
        }

        [Fact]
        public void ExceptionInAFrameTurnsTheManagerOffForGood()
        {
            using (Scene s = new Scene())
            {
                ModuleEngines e = s.Rocket();
                Scene.Fire(e);
                s.Start();
                // With no bodies left, the next frame throws inside the manager, which logs an
                // error containing this text.
                FlightGlobals.Bodies.Clear();
                s.Play(0.02f);
                Assert.Contains(s.Log, l => l.type == LogType.Error && l.text.Contains("error, desactivado"));
                // Restoring the bodies does not revive the manager: another second draws nothing,
                // and the message stays logged exactly once.
                FlightGlobals.Bodies.AddRange(new[] { s.Sun, s.Planet });
                s.Play(1f);
                Assert.Empty(Graphics.calls);
                Assert.Single(s.Log, l => l.text.Contains("desactivado"));
            }
        }

        [Fact]
        public void LoadWithoutFileKeepsDefaults()
        {
            // Null settings means the Scene writes no settings.cfg at all.
            using (Scene s = new Scene(null))
            {
                // Spoils two values first, so the assertions prove that Load reset them to
                // defaults when the file was missing.
                VSSettings.windSpeed = 99f;
                VSSettings.ventRequires.Clear();
                VSSettings.Load();
                Assert.Equal(2f, VSSettings.windSpeed);
                Assert.Equal(new[] { "LiquidFuel", "Oxidizer" }, VSSettings.ventRequires);
                // Without a file, the Default profile matches even an engine that burns only
                // IntakeAir.
                Assert.Equal("Default", VSSettings.Match(s.AddEngine(Vector3.zero, new[] { "IntakeAir" }), null).name);
                Assert.Contains(s.Log, l => l.type == LogType.Warning && l.text.Contains("settings.cfg"));
            }
        }
    }
}

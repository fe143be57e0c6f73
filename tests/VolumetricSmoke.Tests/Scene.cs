// Builds a flight scene the way the game does: a game root with the shipped GameData (plus extra
// settings), the sun, a planet with air and ground, the flight camera and a vessel on the pad with
// its VabOrigin; parts, the rollout and the SmokeManager addon are added by each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VolumetricSmoke;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VolumetricSmoke.Tests
{
    /// <summary>
    /// Each instance owns a temporary game root and a log listener, and Dispose removes both, so
    /// tests wrap it in using. The static game state is reset both when a scene is built and when
    /// it is disposed, which is why the assembly turns test parallelization off.
    /// </summary>
    public sealed class Scene : IDisposable
    {
        /// <summary>
        /// Computed once per test run and shared by every scene.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// A fresh directory for each scene (the N format gives 32 hex digits with no hyphens),
        /// deleted recursively in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vs-" + Guid.NewGuid().ToString("N"));
        public readonly CelestialBody Sun, Planet;
        public readonly Camera Cam;
        public readonly Vessel Vessel;
        /// <summary>
        /// Every Unity log message raised while the scene lives, in arrival order.
        /// </summary>
        public readonly List<(LogType type, string text)> Log = new List<(LogType, string)>();
        /// <summary>
        /// Null until Start is called.
        /// </summary>
        public SmokeManager Manager;

        /// <param name="settings">lines added to the shipped VOLUMETRIC_SMOKE node; null: no settings.cfg</param>
        public Scene(string settings = "")
        {
            // Clears static state left by earlier tests; otherwise their bodies, vessels, rollout
            // records, warp rate or map view would leak into this one.
            Engine.Reset();
            FlightGlobals.Bodies.Clear();
            FlightGlobals.VesselsLoaded.Clear();
            AssemblyLoader.loadedAssemblies.Clear();
            RolloutWatcher.FromVab.Clear();
            TimeWarp.CurrentRate = 1f;
            MapView.MapIsEnabled = false;

            string dir = Path.Combine(Root, "GameData", "VolumetricSmoke");
            Directory.CreateDirectory(Path.Combine(dir, "Shaders"));
            // Copies only the files directly in the shipped Shaders folder, not its subfolders.
            foreach (string f in Directory.GetFiles(Path.Combine(RepoRoot, "GameData", "VolumetricSmoke", "Shaders")))
                File.Copy(f, Path.Combine(dir, "Shaders", Path.GetFileName(f)));
            // The extra lines are spliced in right after the node's opening brace. Replace only
            // matches if the shipped file contains that exact text with a bare newline; otherwise
            // the file is copied unchanged.
            if (settings != null)
                File.WriteAllText(Path.Combine(dir, "settings.cfg"), File.ReadAllText(Path.Combine(RepoRoot, "GameData", "VolumetricSmoke", "settings.cfg"))
                    .Replace("VOLUMETRIC_SMOKE\n{", "VOLUMETRIC_SMOKE\n{\n" + settings));
            // The game root is given with a trailing separator.
            KSPUtil.ApplicationRootPath = Root + "/";
            Application.logMessageReceived += OnLog;

            new GameObject("RolloutWatcher").AddComponent<RolloutWatcher>();
            Sun = new GameObject("Sun").AddComponent<CelestialBody>();
            Sun.transform.position = new Vector3(0f, 1.4e10f, 0f);
            GameObject ground = new GameObject("Planet") { layer = 15 };
            Planet = ground.AddComponent<CelestialBody>();
            // The planet's centre is 600 km below the origin and its radius is 600 km, so its
            // surface passes through y = 0 and the vessel at y = 8 stands 8 m above it.
            Planet.transform.position = new Vector3(0f, -600000f, 0f);
            Planet.Radius = 600000.0;
            Planet.atmosphere = true;
            Planet.atmosphereDepth = 70000.0;
            Planet.atmospherePressureSeaLevel = 101.325;
            Planet.flightGlobalsIndex = 1;
            // The collider matches the body's radius, so the physical ground coincides with the
            // surface at y = 0.
            ground.AddComponent<SphereCollider>().radius = 600000f;
            FlightGlobals.Bodies.AddRange(new[] { Sun, Planet });

            Cam = new GameObject("Camera 00").AddComponent<Camera>();
            // The camera is 60 m to the side and 2 m above the ground, roughly level with the
            // engine.
            Cam.transform.position = new Vector3(60f, 2f, 0f);
            new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera = Cam;

            Vessel = new GameObject("Rocket").AddComponent<Vessel>();
            Vessel.mainBody = Planet;
            Vessel.transform.position = new Vector3(0f, 8f, 0f);
            Vessel.gameObject.AddComponent<VabOrigin>();
            FlightGlobals.ActiveVessel = Vessel;
            FlightGlobals.VesselsLoaded.Add(Vessel);
        }

        static string FindRepoRoot()
        {
            // Walks up from the test binary's folder until one of them holds GameData; past the
            // filesystem root, GetDirectoryName returns null and Path.Combine throws.
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "GameData"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            return d;
        }

        void OnLog(string text, string stack, LogType type) { Log.Add((type, text)); }

        public Part AddPart(string name, Vector3 local, Vector3 size)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = Vessel.transform;
            go.transform.localPosition = local;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
            Part p = go.AddComponent<Part>();
            // IDs follow insertion order starting at 1, and craftID and flightID are equal.
            p.craftID = p.flightID = (uint)(Vessel.parts.Count + 1);
            p.vessel = Vessel;
            p.partInfo = new AvailablePart { name = name };
            Vessel.parts.Add(p);
            if (Vessel.rootPart == null) Vessel.rootPart = p;
            return p;
        }

        public Part AddTank(Vector3 local, double fill = 1.0)
        {
            // The 2.5 × 8 × 2.5 m bounds are centred on the part, so a tank spans 4 m above and
            // below its position.
            Part p = AddPart("tank", local, new Vector3(2.5f, 8f, 2.5f));
            // The fill factor scales both amounts, while the capacities stay at 360 and 440.
            p.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 360 * fill, maxAmount = 360 });
            p.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 440 * fill, maxAmount = 440 });
            return p;
        }

        /// <summary>
        /// An engine part with one nozzle per offset (default one at its bottom), pointing down.
        /// </summary>
        public ModuleEngines AddEngine(Vector3 local, string[] propellants = null, params Vector3[] nozzles)
        {
            Part p = AddPart("engine", local, new Vector3(1.5f, 3f, 1.5f));
            ModuleEngines e = p.gameObject.AddComponent<ModuleEngines>();
            e.maxThrust = 215f;
            // Null propellants means liquid fuel plus oxidizer.
            foreach (string name in propellants ?? new[] { "LiquidFuel", "Oxidizer" }) e.propellants.Add(new Propellant { name = name });
            // With no offsets, a single nozzle sits at y = -1.5, the bottom face of the 3 m
            // engine.
            foreach (Vector3 n in nozzles.Length > 0 ? nozzles : new[] { new Vector3(0f, -1.5f, 0f) })
            {
                Transform t = new GameObject("thrustTransform").transform;
                t.parent = p.transform;
                t.localPosition = n;
                // A 90° turn about X maps the transform's forward axis (0,0,1) onto (0,-1,0), so
                // thrust points down.
                t.localRotation = Quaternion.Euler(90f, 0f, 0f);
                e.thrustTransforms.Add(t);
            }
            return e;
        }

        /// <summary>
        /// The usual rocket: a tank as root part and an engine under it.
        /// </summary>
        public ModuleEngines Rocket()
        {
            AddTank(Vector3.zero);
            // The tank's bottom is at -4 and the engine's top at -5.5 + 1.5 = -4, so the two parts
            // touch.
            return AddEngine(new Vector3(0f, -5.5f, 0f));
        }

        public static void Fire(ModuleEngines e, float fraction = 1f)
        {
            e.EngineIgnited = true;
            // For example, a fraction of 0.15 on the 215 engine sets finalThrust to 32.25.
            e.finalThrust = fraction * e.maxThrust;
        }

        public void Rollout(EditorFacility facility)
        {
            ShipConstruct ship = new ShipConstruct { shipFacility = facility };
            ship.parts.AddRange(Vessel.parts);
            // The construct holds only the parts added so far; parts added after Rollout are not
            // part of the event.
            GameEvents.OnVesselRollout.Fire(ship);
        }

        /// <summary>
        /// Tests build parts, and a rollout where they need one, before calling this.
        /// </summary>
        public void Start() { Manager = new GameObject("SmokeManager").AddComponent<SmokeManager>(); }

        public void Play(float seconds, float dt = 0.02f)
        {
            // Runs ceil(seconds / dt - 0.001) frames; the 0.001 absorbs float error, so 1 s at
            // 0.02 gives 50 frames rather than 51, and 0.02 s gives one.
            for (int i = 0; i < Mathf.CeilToInt(seconds / dt - 0.001f); i++) Engine.PlayFrame(dt);
        }

        // Vapor writes -1e9 as the noise phase of its quads, trails 0.
        static bool IsVapor(DrawCall c) => c.mesh.uvs[3][0].w < -1e8f;
        /// <summary>
        /// Each read filters Graphics.calls again and returns a new list.
        /// </summary>
        public static List<DrawCall> Trails => Graphics.calls.Where(c => !IsVapor(c)).ToList();
        public static List<DrawCall> Vapor => Graphics.calls.Where(IsVapor).ToList();

        public void Dispose()
        {
            // Unhooks the listener first, then resets static state, then deletes the temporary
            // root along with its contents.
            Application.logMessageReceived -= OnLog;
            Engine.Reset();
            Directory.Delete(Root, true);
        }
    }
}

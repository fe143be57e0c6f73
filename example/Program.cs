// The game's part, played on the stand-ins: it loads the plug-in's addons, builds a planet with air
// and ground, a camera and a rocket on the pad, rolls it out of the VAB and flies a scripted
// launch, printing once a second what the plug-in drew: the meshes and the quads of each.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VolumetricSmoke;

string root = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
// Without an argument the game root is the repository, found above the build output.
while (args.Length == 0 && !Directory.Exists(Path.Combine(root, "GameData")) && Directory.GetParent(root) != null)
    root = Directory.GetParent(root.TrimEnd('/', '\\')).FullName;
KSPUtil.ApplicationRootPath = root.TrimEnd('/', '\\') + "/";

Assembly plugin = typeof(SmokeManager).Assembly;
AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = plugin.GetName().Name });
void StartAddons(KSPAddon.Startup when)
{
    foreach (Type t in plugin.GetTypes().Where(t => t.GetCustomAttribute<KSPAddon>()?.startup == when))
        new GameObject(t.Name).AddComponent(t);
}
StartAddons(KSPAddon.Startup.Instantly);

// The sun overhead, and a planet whose surface at latitude 0, longitude 0 is the world origin.
CelestialBody sun = new GameObject("Sun").AddComponent<CelestialBody>();
sun.transform.position = new Vector3(0f, 1.4e10f, 0f);
GameObject planetGo = new GameObject("Planet") { layer = 15 };
CelestialBody planet = planetGo.AddComponent<CelestialBody>();
planet.transform.position = new Vector3(0f, -600000f, 0f);
planet.Radius = 600000.0;
planet.atmosphere = true;
planet.atmosphereDepth = 70000.0;
planet.atmospherePressureSeaLevel = 101.325;
planet.flightGlobalsIndex = 1;
planetGo.AddComponent<SphereCollider>().radius = 600000f;
FlightGlobals.Bodies.AddRange(new[] { sun, planet });

Camera cam = new GameObject("Camera 00").AddComponent<Camera>();
new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera = cam;

// A rocket: a tank as root part, an engine under it with a stock smoke emitter.
Vessel vessel = new GameObject("Rocket").AddComponent<Vessel>();
vessel.mainBody = planet;
vessel.transform.position = new Vector3(0f, 8f, 0f);
Part MakePart(string name, uint id, Vector3 local, Vector3 size)
{
    GameObject go = new GameObject(name);
    go.transform.parent = vessel.transform;
    go.transform.localPosition = local;
    go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
    go.AddComponent<MeshRenderer>();
    Part p = go.AddComponent<Part>();
    p.craftID = id; p.flightID = 100 + id; p.vessel = vessel;
    p.partInfo = new AvailablePart { name = name };
    vessel.parts.Add(p);
    return p;
}
Part tank = MakePart("fuelTank", 1, Vector3.zero, new Vector3(2.5f, 8f, 2.5f));
tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 360, maxAmount = 360 });
tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 440, maxAmount = 440 });
vessel.rootPart = tank;
Part enginePart = MakePart("liquidEngine", 2, new Vector3(0f, -5.5f, 0f), new Vector3(1.5f, 3f, 1.5f));
ModuleEngines engine = enginePart.gameObject.AddComponent<ModuleEngines>();
engine.maxThrust = 215f;
engine.propellants.Add(new Propellant { name = "LiquidFuel" });
engine.propellants.Add(new Propellant { name = "Oxidizer" });
Transform thrust = new GameObject("thrustTransform").transform;
thrust.parent = enginePart.transform;
thrust.localPosition = new Vector3(0f, -1.5f, 0f);
thrust.localRotation = Quaternion.Euler(90f, 0f, 0f);   // pointing down
engine.thrustTransforms.Add(thrust);
GameObject fx = new GameObject("fx_smokeTrail_medium");
fx.transform.parent = enginePart.transform;
KSPParticleEmitter stockSmoke = fx.AddComponent<KSPParticleEmitter>();
vessel.gameObject.AddComponent<VabOrigin>();
FlightGlobals.ActiveVessel = vessel;
FlightGlobals.VesselsLoaded.Add(vessel);

ShipConstruct ship = new ShipConstruct { shipFacility = EditorFacility.VAB };
ship.parts.AddRange(vessel.parts);
GameEvents.OnVesselRollout.Fire(ship);
StartAddons(KSPAddon.Startup.Flight);
Console.WriteLine("settings.cfg gives the engine the profile " + VSSettings.Match(engine, null).name);

// 3 s on the pad with the engine idle, then full thrust and a climb at 15 m/s² for 10 s.
const float dt = 0.02f;
float speed = 0f;
for (int frame = 1; frame <= 650; frame++)
{
    float t = frame * dt;
    if (t > 3f)
    {
        engine.EngineIgnited = true;
        engine.finalThrust = engine.maxThrust;
        vessel.situation = Vessel.Situations.FLYING;
        speed += 15f * dt;
        vessel.transform.position += Vector3.up * (speed * dt);
        vessel.srf_velocity = Vector3.up * speed;
    }
    cam.transform.position = vessel.transform.position + new Vector3(60f, -6f, 0f);
    Engine.PlayFrame(dt);
    if (frame % 50 == 0)
        Console.WriteLine($"t={t,5:F1}s alt={vessel.altitude,7:F1}m meshes={Graphics.calls.Count} " +
            $"quads={string.Join("+", Graphics.calls.Select(c => c.vertexCount / 4))} quality={VSSettings.quality:F2} " +
            $"stockSmokeOff={!stockSmoke.emit && !stockSmoke.enabled}");
}

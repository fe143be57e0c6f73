// Stand-in for the game's API (Assembly-CSharp): bodies, vessels, parts, modules, events and the
// global flight state, with only the members the plug-in, the example and the tests call. The host
// (the example, a test) fills them in as the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

/// <summary>
/// A sphere with an atmosphere: latitude and longitude in degrees about its +Z pole, longitude 0
/// along +Y, so the point at latitude 0, longitude 0 has world up +Y.
/// </summary>
public class CelestialBody : MonoBehaviour
{
    public double Radius;
    public bool atmosphere;
    public double atmosphereDepth;
    public double atmospherePressureSeaLevel;   // kPa
    public int flightGlobalsIndex;

    public Vector3d position => transform.position;

    /// <summary>
    /// kPa, falling exponentially with a scale height of 2/25 of the atmosphere's depth (5.6 km
    /// for 70 km), and 0 at or above its top.
    /// </summary>
    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude >= atmosphereDepth) return 0.0;
        return atmospherePressureSeaLevel * Math.Exp(-Math.Max(altitude, 0.0) * 12.5 / atmosphereDepth);
    }

    /// <summary>
    /// Points use fixed world axes and the body never rotates here, so a given latitude and
    /// longitude always give the same world position. The game's bodies turn, and their surface
    /// points move with them.
    /// </summary>
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0, r = Radius + alt;
        return position + new Vector3d(Math.Cos(la) * Math.Sin(lo), Math.Cos(la) * Math.Cos(lo), Math.Sin(la)) * r;
    }

    /// <summary>
    /// The worldToLocal argument is ignored, here and in GetLongitude. The result depends only on
    /// the offset from the body's centre, measured along the world axes.
    /// </summary>
    public double GetLatitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.z, Math.Sqrt(d.x * d.x + d.y * d.y)) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.x, d.y) * 180.0 / Math.PI;
    }

    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;
}

public class Vessel : MonoBehaviour
{
    /// <summary>
    /// The game's enum has more situations, such as splashed down, sub-orbital and orbiting. Only
    /// these three exist in this stub.
    /// </summary>
    public enum Situations { LANDED = 1, PRELAUNCH = 4, FLYING = 8 }

    public CelestialBody mainBody;
    public Situations situation = Situations.PRELAUNCH;
    public readonly List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true, packed;
    public Vector3d srf_velocity;

    public Transform vesselTransform => transform;
    /// <summary>
    /// Computed from the transform on each read, so it changes as soon as the host moves the
    /// vessel. The game's vessel keeps altitude as a field that its own update refreshes.
    /// </summary>
    public double altitude => mainBody.GetAltitude(GetWorldPos3D());
    public Vector3d GetWorldPos3D() => transform.position;
}

public class VesselModule : MonoBehaviour
{
    protected Vessel vessel;

    void Awake() { vessel = GetComponent<Vessel>(); }
}

public class AvailablePart
{
    public string name;
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
}

public class Part : MonoBehaviour
{
    public uint craftID, flightID;
    public AvailablePart partInfo;
    public Vessel vessel;
    public readonly List<PartResource> Resources = new List<PartResource>();

    public T FindModuleImplementing<T>() where T : class => GetComponent<T>();
    public List<T> FindModulesImplementing<T>() where T : class => gameObject.GetComponents<T>().ToList();
}

public class PartModule : MonoBehaviour
{
    public Part part;

    void Awake() { part = GetComponent<Part>(); }
}

public class Propellant
{
    public string name;
}

public class ModuleEngines : PartModule
{
    public float maxThrust, finalThrust;
    public bool EngineIgnited, flameout;
    public readonly List<Transform> thrustTransforms = new List<Transform>();
    public readonly List<Propellant> propellants = new List<Propellant>();
}

public class KSPParticleEmitter : MonoBehaviour
{
    public bool emit = true;
}

public enum EditorFacility { None, VAB, SPH }

public class ShipConstruct
{
    public readonly List<Part> parts = new List<Part>();
    public EditorFacility shipFacility;
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (OnEvent h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<ShipConstruct> OnVesselRollout = new EventData<ShipConstruct>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;

    void Awake() { fetch = this; }
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
    public static float deltaTime => Time.deltaTime;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    /// <summary>
    /// Empty until the host sets it, unlike the game, which gives its install folder.
    /// </summary>
    public static string ApplicationRootPath = "";
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only two of the game's startup scenes exist here. Nothing in this stub creates addons, so
    /// the host must find and instantiate each marked type itself.
    /// </summary>
    public enum Startup { Instantly = -2, Flight = 7 }

    public readonly Startup startup;
    /// <summary>
    /// Only stored here. The game's loader uses it to start the addon just once rather than each
    /// time its scene loads.
    /// </summary>
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
}

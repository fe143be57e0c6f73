// Stand-in for the Unity engine's runtime services: log, application, time, and physics ray casts
// against sphere colliders, computed for real.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    public static class Debug
    {
        public static void Log(object message) { Write(message, LogType.Log); }
        public static void LogWarning(object message) { Write(message, LogType.Warning); }
        public static void LogError(object message) { Write(message, LogType.Error); }

        static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.RaiseLog(text, type);
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// The standalone player of the system this runs on.
        /// </summary>
        public static RuntimePlatform platform =
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        internal static void RaiseLog(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }
    }

    public static class Time
    {
        public static float deltaTime, unscaledDeltaTime;
        public static int frameCount;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
    }

    public class Collider : Component
    {
        public Collider() { Physics.colliders.Add(this); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>
        /// Nearest entry into a sphere collider on a layer in the mask; a ray that starts inside a
        /// sphere does not hit it. Solved in double precision, since a planet is a big sphere.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default(RaycastHit);
            bool any = false;
            Vector3 d = direction.normalized;
            foreach (Collider c in colliders)
            {
                if (c == null || !(c is SphereCollider s) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 wc = s.transform.TransformPoint(s.center);
                double ox = (double)origin.x - wc.x, oy = (double)origin.y - wc.y, oz = (double)origin.z - wc.z;
                double b = ox * d.x + oy * d.y + oz * d.z;
                double cc = ox * ox + oy * oy + oz * oz - (double)s.radius * s.radius;
                double disc = b * b - cc;
                if (cc < 0.0 || b > 0.0 || disc < 0.0) continue;
                double t = cc / (-b + Math.Sqrt(disc));
                if (t > maxDistance || (any && t >= hit.distance)) continue;
                hit.distance = (float)t;
                any = true;
            }
            return any;
        }
    }
}

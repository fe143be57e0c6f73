/*
 * Global settings and smoke profiles. Every setting is a public static field with its default;
 * Load restores the defaults and then overrides each field named in the VOLUMETRIC_SMOKE node of
 * GameData/VolumetricSmoke/settings.cfg (lists comma-separated), and turns its PROFILE nodes into
 * the profiles. Match picks the profile an engine module smokes with, or null for none.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace VolumetricSmoke
{
    public static class VSSettings
    {
        public static bool autoQuality = true;
        public static bool ignoreCloudDepth = false;
        public static bool suppressStockSmoke = true;
        public static bool vapor = true;
        public static bool volumeColumn = false;
        public static bool volumeDepth = true;

        public static int groundMask = 1 << 15;   // the terrain layer
        public static int maxClustersPerVessel = 4;
        public static int maxPuffsPerTrail = 200;
        public static int renderQueue = 3001;
        public static int steps = 24;
        public static int closeSteps = 40;
        public static int vaporMaxPuffs = 200;
        public static int vaporMaxTanks = 3;

        public static List<string> conflictAssemblies = new List<string>();
        public static List<string> stockSmokeNames = new List<string> { "smoke" };
        public static List<string> ventRequires = new List<string> { "LiquidFuel", "Oxidizer" };

        public static float ambientIntensity = 1f;
        public static float billow = 0.6f;
        public static float clusterDistance = 5f;
        public static float coneAngle = 7f;
        public static float densityScale = 1f;
        public static float detail = 0.5f;
        public static float dilution = 1.2f;
        public static float erodeEnd = 0.85f;
        public static float erodeStart = 0.3f;
        public static float exposure = 1f;
        public static float extinction = 1.2f;
        public static float fadeIn = 0.4f;
        public static float flameGlow = 1f;
        public static float groundFade = 0.6f;
        public static float growthScale = 1f;
        public static float jitter = 1f;
        public static float lifetimeScale = 1f;
        public static float lobeFineness = 1f;
        public static float maxDrawDistance = 20000f;
        public static float maxVesselDistance = 2500f;
        public static float meander = 0.4f;
        public static float meanderDetail = 0.35f;
        public static float minAGL = 0f;
        public static float minAGLFade = 0f;
        public static float minEmitInterval = 0.02f;
        public static float noiseScale = 0.04f;
        public static float nozzleScale = 1f;
        public static float radiusScale = 1f;
        public static float resolvePx = 2f;
        public static float roll = 0.5f;
        public static float shadowStrength = 0.6f;
        public static float skyDarkening = 0.5f;
        public static float softness = 0.5f;
        public static float startFade = 2f;
        public static float startOffset = 0.5f;
        public static float sunIntensity = 1f;
        public static float targetFps = 30f;
        public static float vaporDensity = 0.5f;
        public static float vaporFall = 1.5f;
        public static float vaporGrowth = 1f;
        public static float vaporJet = 1.2f;
        public static float vaporLife = 5f;
        public static float vaporMeander = 1f;
        public static float vaporPulse = 0.6f;
        public static float vaporRate = 12f;
        public static float vaporSettle = 2f;
        public static float vaporSize = 1f;
        public static float vaporSource = 0.8f;
        public static float vaporWind = 1f;
        public static float warp = 0.6f;
        public static float windAzimuth = 45f;
        public static float windSpeed = 2f;

        /// <summary>
        /// Runtime state, not read from the file: the auto-quality factor, 1 at each Load.
        /// </summary>
        public static float quality { get; set; } = 1f;

        /// <summary>
        /// The depth buffer is used unless smoke is told to ignore it.
        /// </summary>
        public static bool UseDepth => !ignoreCloudDepth;

        static readonly FieldInfo[] settingFields = typeof(VSSettings).GetFields(BindingFlags.Public | BindingFlags.Static);
        static readonly FieldInfo[] profileFields = typeof(SmokeProfile).GetFields(BindingFlags.Public | BindingFlags.Instance);
        static readonly object[] defaults = new object[settingFields.Length];
        static readonly List<SmokeProfile> profiles = new List<SmokeProfile>();
        static readonly List<string> props = new List<string>();

        static VSSettings()
        {
            for (int i = 0; i < settingFields.Length; i++) defaults[i] = settingFields[i].GetValue(null);
        }

        public static void Load()
        {
            // Each load starts again from the defaults; lists are copied so the defaults stay.
            for (int i = 0; i < settingFields.Length; i++)
            {
                object d = defaults[i];
                settingFields[i].SetValue(null, d is List<string> l ? new List<string>(l) : d);
            }
            quality = 1f;
            profiles.Clear();

            string path = KSPUtil.ApplicationRootPath + "GameData/VolumetricSmoke/settings.cfg";
            ConfigNode root = ConfigNode.Load(path);
            ConfigNode node = root != null ? root.GetNode("VOLUMETRIC_SMOKE") : null;
            if (node == null) Debug.LogWarning("[VolumetricSmoke] no se encontró " + path + ", se usan los valores por defecto");
            else
            {
                Apply(node, null, settingFields);
                foreach (ConfigNode pn in node.GetNodes("PROFILE"))
                {
                    SmokeProfile p = new SmokeProfile();
                    Apply(pn, p, profileFields);
                    profiles.Add(p);
                }
            }
            if (profiles.Count == 0) profiles.Add(new SmokeProfile());
        }

        /// <summary>
        /// A non-empty profile name on the part wins when it names an enabled profile; otherwise the
        /// enabled profile of highest priority that the engine's propellants satisfy, the first
        /// on a tie.
        /// </summary>
        public static SmokeProfile Match(ModuleEngines eng, ModuleVolumetricSmoke mod)
        {
            if (mod != null && !string.IsNullOrEmpty(mod.profile))
                for (int i = 0; i < profiles.Count; i++)
                    if (profiles[i].enabled && profiles[i].name == mod.profile) return profiles[i];
            props.Clear();
            for (int i = 0; i < eng.propellants.Count; i++) props.Add(eng.propellants[i].name);
            SmokeProfile best = null;
            for (int i = 0; i < profiles.Count; i++)
            {
                SmokeProfile p = profiles[i];
                if (p.enabled && (best == null || p.priority > best.priority) && p.Satisfies(props)) best = p;
            }
            return best;
        }

        /// <summary>
        /// Sets each field that the node names; a list gets the comma-separated items and a colour
        /// its r, g, b and optional a. A value that does not parse keeps the field as it was.
        /// </summary>
        static void Apply(ConfigNode node, object target, FieldInfo[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i];
                string s = node.GetValue(f.Name);
                if (s == null) continue;
                object cur = f.GetValue(target);
                if (cur is List<string> list)
                {
                    list.Clear();
                    foreach (string item in s.Split(','))
                        if (item.Trim().Length > 0) list.Add(item.Trim());
                    continue;
                }
                object v = Parse(f.FieldType, s);
                if (v != null) f.SetValue(target, v);
                else Debug.LogWarning("[VolumetricSmoke] valor no válido para " + f.Name + ": " + s);
            }
        }

        static object Parse(System.Type t, string s)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.TryParse(s, out bool b) ? (object)b : null;
            if (t == typeof(int)) return int.TryParse(s, NumberStyles.Integer, ci, out int n) ? (object)n : null;
            if (t == typeof(float)) return float.TryParse(s, NumberStyles.Float, ci, out float x) ? (object)x : null;
            if (t != typeof(Color)) return null;
            string[] c = s.Split(',');
            float[] rgba = { 0f, 0f, 0f, 1f };
            if (c.Length < 3 || c.Length > 4) return null;
            for (int i = 0; i < c.Length; i++)
                if (!float.TryParse(c[i].Trim(), NumberStyles.Float, ci, out rgba[i])) return null;
            return new Color(rgba[0], rgba[1], rgba[2], rgba[3]);
        }
    }
}

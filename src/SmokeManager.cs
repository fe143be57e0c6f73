/*
 * Each frame in flight, per-vessel state is kept for every loaded vessel, and the nozzles of
 * firing engines are collected as emitters. Nearby emitters that share a profile are grouped into
 * clusters, and each cluster feeds a persistent smoke trail whose key is its lowest nozzle key
 * combined with the body index. Lighting and quality values go into one shared material before
 * trails and vapor are ticked and rendered; dead trails are disposed, and a state is dropped once
 * its vessel is unloaded and empty. Engine lists, tank vents and stock smoke handles are rebuilt
 * when a vessel changes, and any exception in the frame step turns the whole component off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(10000)]
    public class SmokeManager : MonoBehaviour
    {
        /// <summary>
        /// Exponential moving average of frame rate; starting at 60 rather than 0 keeps the first
        /// readings from looking like a low frame rate.
        /// </summary>
        float fpsEma = 60f;

        /// <summary>
        /// An entry is added for each loaded vessel in Step and removed only once the vessel is
        /// unloaded with no trails left and its vapor empty.
        /// </summary>
        readonly Dictionary<Vessel, VesselState> states = new Dictionary<Vessel, VesselState>();
        // Static so each part type is logged only once per session.
        static readonly HashSet<string> loggedParts = new HashSet<string>();
        /// <summary>
        /// Copy of the state keys, so that states.Remove can run inside the per-vessel loop without
        /// breaking enumeration.
        /// </summary>
        readonly List<Vessel> keys = new List<Vessel>();
        /// <summary>
        /// Trail keys found dead while a trails dictionary is enumerated; they are removed after
        /// the loop, because a Dictionary can't be changed during enumeration.
        /// </summary>
        readonly List<ulong> deadKeys = new List<ulong>();
        /// <summary>
        /// Scratch lists that are cleared and refilled on each Emit call instead of being allocated
        /// per frame.
        /// </summary>
        readonly List<Em> ems = new List<Em>();
        readonly List<Cluster> clusters = new List<Cluster>();
        Material mat;
        float qualityTimer;
        bool drewThisFrame;
        Texture3D noise;
        /// <summary>
        /// Set once Step throws; from then on Update and LateUpdate return at once for the life of
        /// the component.
        /// </summary>
        bool failed;
        float depthTimer;

        /// <summary>
        /// One record per matched engine module; the scales stay 1 unless the part's
        /// ModuleVolumetricSmoke overrides them in Rebuild.
        /// </summary>
        class EngineRef
        {
            public ModuleEngines eng;
            public SmokeProfile prof;
            public float rScale = 1f, dScale = 1f, nozzleR = 0.5f;
        }

        class VesselState
        {
            public int partCount;
            public float regatherTimer;           // throttles stock-smoke re-gathering
            public readonly List<EngineRef> engines = new List<EngineRef>();
            public readonly Dictionary<ulong, SmokeTrail> trails = new Dictionary<ulong, SmokeTrail>();
            /// <summary>
            /// Starts true so that the first Emit for a new state runs Rebuild.
            /// </summary>
            public bool dirty = true;
            public readonly List<KSPParticleEmitter> smokeEmitters = new List<KSPParticleEmitter>();
            public readonly List<ParticleSystem> smokeSystems = new List<ParticleSystem>();
            public readonly List<Renderer> smokeRenderers = new List<Renderer>();
            // Parts whose stock smoke is suppressed, so it can be re-gathered and kept off each frame.
            public readonly List<Part> smokeParts = new List<Part>();
            public readonly VaporVent vapor = new VaporVent();
            public readonly List<VentInfo> vents = new List<VentInfo>();
        }

        /// <summary>
        /// One thrust transform of one firing engine; key packs the part flightID above the low 8
        /// bits and the transform index within them.
        /// </summary>
        struct Em { public Vector3d pos; public Vector3 dir; public float thrust, maxThrust, rScale, dScale, nozzleR; public SmokeProfile prof; public ulong key; }

        /// <summary>
        /// Running thrust-weighted sums; Pos and Dir are the weighted means, and parts is filled
        /// only in the second pass of Emit, not by Add.
        /// </summary>
        class Cluster
        {
            public Vector3d posSum;
            public Vector3 dirSum;
            public float w, thrust, maxThrust, rScale, dScale, startR;
            public SmokeProfile prof;
            /// <summary>
            /// Starts at MaxValue so the first Add takes the emitter key; keeping the minimum keeps
            /// the trail identity stable while the lowest-key nozzle stays in the cluster.
            /// </summary>
            public ulong key = ulong.MaxValue;
            public readonly List<Em> parts = new List<Em>();
            public Vector3d Pos { get { return posSum / w; } }
            public Vector3 Dir { get { return dirSum.sqrMagnitude > 1e-6f ? dirSum.normalized : Vector3.down; } }
            public void Add(Em e)
            {
                // The small extra weight keeps w above zero, so Pos never divides by zero; e.g.
                // thrusts 100 at x=0 and 300 at x=4 give Pos.x ≈ 3.0.
                float wt = e.thrust + 0.001f;
                posSum += e.pos * wt;
                dirSum += e.dir * wt;
                w += wt;
                thrust += e.thrust; maxThrust += e.maxThrust;
                if (e.key < key) key = e.key;
                rScale = Mathf.Max(rScale, e.rScale);
                dScale = Mathf.Max(dScale, e.dScale);
                if (prof == null) prof = e.prof;
            }
            public void Merge(Cluster o)
            {
                posSum += o.posSum;
                dirSum += o.dirSum;
                w += o.w;
                thrust += o.thrust; maxThrust += o.maxThrust;
                if (o.key < key) key = o.key;
                rScale = Mathf.Max(rScale, o.rScale);
                dScale = Mathf.Max(dScale, o.dScale);
                // maxThrust already includes o here, so the test holds only when o has more max
                // thrust than this cluster had: e.g. 200 and 300 give 500, and 300 > 250, so o's
                // profile wins.
                if (o.maxThrust > maxThrust * 0.5f) prof = o.prof;
            }
        }

        /// <summary>
        /// Settings load first because the material's render queue and the conflict list come from
        /// them.
        /// </summary>
        void Awake()
        {
            VSSettings.Load();
            Shader sh = ShaderLoader.Load();
            // A disabled MonoBehaviour gets no Update or LateUpdate calls, so nothing is drawn
            // without the shader.
            if (sh == null) { enabled = false; return; }
            mat = new Material(sh);
            mat.renderQueue = VSSettings.renderQueue;
            CheckConflicts();
            noise = NoiseGen.Create(96);
            mat.SetTexture("_Noise", noise);
            // Share the material with the volume column renderer.
            VolumeColumn.LightSource = mat;
            // Any vessel modification marks that vessel's state dirty, so the next Emit rebuilds
            // it; the handler is removed in OnDestroy.
            GameEvents.onVesselWasModified.Add(OnVesselModified);
            Debug.Log("[VolumetricSmoke] activo");
        }

        /// <summary>
        /// Matches any loaded assembly whose name contains a listed string, ignoring case; a
        /// failure during the scan is only logged.
        /// </summary>
        static void CheckConflicts()
        {
            // Warn in the log if another mod that also draws exhaust smoke is loaded.
            try
            {
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                    for (int k = 0; k < VSSettings.conflictAssemblies.Count; k++)
                        if (a.name != null && a.name.IndexOf(VSSettings.conflictAssemblies[k], System.StringComparison.OrdinalIgnoreCase) >= 0)
                            Debug.LogWarning("[VolumetricSmoke] mod que se superpone detectado: " + a.name + ". Quitarlo para no duplicar el humo.");
            }
            catch (System.Exception ex) { Debug.LogWarning("[VolumetricSmoke] no se pudo revisar conflictos: " + ex.Message); }
        }

        void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(OnVesselModified);
            ClearAll();
            // The noise texture is not destroyed: NoiseGen caches it for every later scene.
            if (mat != null) Destroy(mat);
        }

        void OnVesselModified(Vessel v)
        {
            VesselState st;
            // Only existing states are marked; a vessel without a state gets a fresh one that
            // starts dirty anyway.
            if (v != null && states.TryGetValue(v, out st)) st.dirty = true;
        }

        /// <summary>
        /// Disposes every trail and vapor system and then forgets all states; they are rebuilt from
        /// scratch the next time Step finds loaded vessels.
        /// </summary>
        void ClearAll()
        {
            foreach (KeyValuePair<Vessel, VesselState> kv in states)
            {
                foreach (KeyValuePair<ulong, SmokeTrail> t in kv.Value.trails) t.Value.Dispose();
                kv.Value.vapor.Dispose();
            }
            states.Clear();
        }

        void Update()
        {
            // Keep stock smoke off every frame, since the stock emitters re-emit continuously.
            if (failed || !VSSettings.suppressStockSmoke) return;
            // Runs over every state, unloaded ones included; destroyed handles in the lists are
            // skipped by null checks in SuppressStockSmoke.
            foreach (KeyValuePair<Vessel, VesselState> kv in states) SuppressStockSmoke(kv.Value);
        }

        void LateUpdate()
        {
            if (failed) return;
            try { Step(); }
            catch (System.Exception e) { failed = true; Debug.LogError("[VolumetricSmoke] error, desactivado: " + e.ToString()); }
        }

        void Step()
        {
            Vessel active = FlightGlobals.ActiveVessel;
            if (active == null || FlightCamera.fetch == null || FlightCamera.fetch.mainCamera == null) return;
            // Above 4x warp everything is cleared on every frame, so no smoke survives fast warp.
            if (TimeWarp.CurrentRate > 4f) { ClearAll(); return; }
            Vector3 camPos = FlightCamera.fetch.mainCamera.transform.position;
            // Trails are simulated in warp-scaled game time, while the timers below count unscaled
            // real time.
            float dt = TimeWarp.deltaTime;
            // In map view trails still tick and age but aren't rendered.
            bool draw = !MapView.MapIsEnabled;

            // AutoQuality runs before UpdateLighting because the lighting step writes
            // quality-scaled step counts into the material.
            AutoQuality();
            drewThisFrame = false;
            UpdateLighting(active);

            depthTimer -= Time.unscaledDeltaTime;
            // Depth texture flags are reapplied every 2 seconds of real time rather than once.
            if (depthTimer <= 0f) { depthTimer = 2f; EnsureDepth(); }

            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                Vessel v = loaded[i];
                if (v != null && !states.ContainsKey(v)) states[v] = new VesselState();
            }
            keys.Clear();
            keys.AddRange(states.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                Vessel v = keys[i];
                VesselState st = states[v];
                bool isLoaded = v != null && v.loaded;
                // Only nearby, loaded, unpacked vessels emit new smoke; trails of other vessels
                // keep ticking below until they die.
                if (isLoaded && !v.packed && (v.transform.position - camPos).magnitude < VSSettings.maxVesselDistance)
                    Emit(v, st, dt);
                // Periodically re-gather the stock smoke emitters of every loaded vessel so newly created ones are suppressed too.
                if (isLoaded && VSSettings.suppressStockSmoke)
                {
                    st.regatherTimer -= Time.unscaledDeltaTime;
                    // Rebuild resets this timer to 0, so a freshly rebuilt vessel re-gathers stock
                    // smoke on the same frame.
                    if (st.regatherTimer <= 0f) { st.regatherTimer = 5f; RegatherStockSmoke(st); }
                }

                deadKeys.Clear();
                Vector3 flamePos = Vector3.zero;
                float flameR = 0f;
                float flameInt = 0f;
                // Besides ticking and drawing, the loop keeps the position and radius of the
                // strongest flame, which is passed to the vapor system.
                foreach (KeyValuePair<ulong, SmokeTrail> kv in st.trails)
                {
                    SmokeTrail tr = kv.Value;
                    tr.Tick(dt);
                    if (tr.FlameInt > flameInt) { flameInt = tr.FlameInt; flamePos = tr.FlamePos; flameR = tr.FlameR; }
                    if (tr.Dead) deadKeys.Add(kv.Key);
                    else if (draw) { tr.Render(mat, camPos); drewThisFrame = true; }
                }
                // Dead trails are disposed before removal so their resources are released.
                for (int d = 0; d < deadKeys.Count; d++) { st.trails[deadKeys[d]].Dispose(); st.trails.Remove(deadKeys[d]); }

                // The vapor ticks unconditionally so its puffs age and despawn; only the render is gated on draw.
                st.vapor.SetFlame(flamePos, flameR, flameInt);
                st.vapor.Tick(dt);
                if (draw) st.vapor.Render(mat, camPos);

                // A state is dropped only when its vessel is unloaded and every trail and vapor
                // puff has faded; loaded vessels keep their state even when idle.
                if (!isLoaded && st.trails.Count == 0 && st.vapor.Empty)
                {
                    st.vapor.Dispose();
                    states.Remove(v);
                }
            }
        }

        /// <summary>
        /// Returns early outside an atmosphere, feeds the vapor vents, builds emitters, clusters
        /// them and hands each cluster to its trail.
        /// </summary>
        void Emit(Vessel v, VesselState st, float dt)
        {
            CelestialBody body = v.mainBody;
            if (body == null || !body.atmosphere) return;
            // The part count check also catches changes that didn't raise the modified event.
            if (st.dirty || st.partCount != v.parts.Count) Rebuild(v, st);
            VabOrigin origin = v.GetComponent<VabOrigin>();
            // Vapor runs only for vessels whose VabOrigin component reports IsFromVab.
            if (VSSettings.vapor && origin != null && origin.IsFromVab())
            {
                float ignited = 0f, max = 0f;
                for (int i = 0; i < st.engines.Count; i++)
                {
                    ModuleEngines e = st.engines[i].eng;
                    if (e == null) continue;
                    max += e.maxThrust;
                    if (e.EngineIgnited && !e.flameout) ignited += e.finalThrust;
                }
                // Throttle fraction over all matched engines: e.g. two engines of max 200, one
                // running at 150, give 150/400 = 0.375; it is 0 when total max thrust is 0.
                st.vapor.Feed(v, st.vents, max > 0f ? ignited / max : 0f, dt);
            }

            ems.Clear();
            for (int i = 0; i < st.engines.Count; i++)
            {
                EngineRef er = st.engines[i];
                ModuleEngines eng = er.eng;
                if (eng == null || eng.part == null || eng.part.vessel != v) continue;
                // Engines below 2% of their max thrust don't smoke; e.g. a max of 1000 needs a
                // finalThrust of at least 20.
                if (!eng.EngineIgnited || eng.flameout || eng.maxThrust <= 0f || eng.finalThrust < 0.02f * eng.maxThrust) continue;
                int nT = eng.thrustTransforms.Count;
                if (nT == 0) continue;
                // Thrust is split evenly across the transforms, and radius shrinks by the square
                // root of their number so that total area matches one nozzle: 4 transforms with
                // nozzleR 1 give 0.5 each, 4 × 0.25π = π.
                float thrustEach = eng.finalThrust / nT;
                float maxEach = eng.maxThrust / nT;
                for (int t = 0; t < nT; t++)
                {
                    Transform th = eng.thrustTransforms[t];
                    if (th == null) continue;
                    Em e = new Em();
                    e.pos = th.position;
                    e.dir = th.forward;
                    e.thrust = thrustEach;
                    e.maxThrust = maxEach;
                    e.rScale = er.rScale;
                    e.dScale = er.dScale;
                    e.prof = er.prof;
                    e.nozzleR = er.nozzleR / Mathf.Sqrt(nT);
                    // Only 8 bits hold the transform index, so index 256 would repeat the key of
                    // index 0.
                    e.key = ((ulong)eng.part.flightID << 8) | (uint)(t & 255);
                    ems.Add(e);
                }
            }

            clusters.Clear();
            // Greedy grouping: each emitter joins the first cluster with the same profile whose
            // current weighted centre is within clusterDistance, so the result depends on emitter
            // order.
            for (int i = 0; i < ems.Count; i++)
            {
                Em e = ems[i];
                Cluster cl = null;
                for (int ci = 0; ci < clusters.Count; ci++)
                {
                    if (clusters[ci].prof != e.prof) continue;
                    if ((clusters[ci].Pos - e.pos).magnitude < VSSettings.clusterDistance) { cl = clusters[ci]; break; }
                }
                if (cl == null) { cl = new Cluster(); clusters.Add(cl); }
                cl.Add(e);
            }
            while (clusters.Count > Mathf.Max(1, VSSettings.maxClustersPerVessel)) MergeClosest();

            // Second pass: each emitter joins the nearest cluster that now has its profile; an
            // emitter with no such cluster is left out of every nozzle list.
            for (int i = 0; i < ems.Count; i++)
            {
                Cluster best = null;
                double bd = double.MaxValue;
                for (int ci = 0; ci < clusters.Count; ci++)
                {
                    if (clusters[ci].prof != ems[i].prof) continue;
                    double d = (clusters[ci].Pos - ems[i].pos).magnitude;
                    if (d < bd) { bd = d; best = clusters[ci]; }
                }
                if (best != null)
                {
                    best.parts.Add(ems[i]);
                    // startR reaches the farthest nozzle edge: a nozzle 2 m from the centre with
                    // radius 0.5 gives at least 2.5.
                    best.startR = Mathf.Max(best.startR, (float)bd + ems[i].nozzleR);
                }
            }

            // The body index fills the top 8 bits of the key, so the same cluster around another
            // body maps to another trail.
            ulong bodyBits = (ulong)(uint)body.flightGlobalsIndex << 56;
            for (int ci = 0; ci < clusters.Count; ci++)
            {
                Cluster cl = clusters[ci];
                ulong ckey = cl.key | bodyBits;
                SmokeTrail tr;
                // A trail is reused only if body and profile still match; otherwise it is disposed
                // and replaced under the same key.
                if (!st.trails.TryGetValue(ckey, out tr) || tr.body != body || tr.prof != cl.prof)
                {
                    if (tr != null) tr.Dispose();
                    tr = new SmokeTrail(body, cl.prof);
                    st.trails[ckey] = tr;
                }
                tr.sideRef = v.vesselTransform != null ? v.vesselTransform.right : Vector3.right;
                // Nozzle lists are refilled each frame as position xyz plus radius in w, with a
                // matching direction at each index.
                tr.nozzles.Clear();
                tr.nozzleDirs.Clear();
                for (int k = 0; k < cl.parts.Count; k++)
                {
                    Vector3 np = cl.parts[k].pos;
                    tr.nozzles.Add(new Vector4(np.x, np.y, np.z, cl.parts[k].nozzleR));
                    tr.nozzleDirs.Add(cl.parts[k].dir);
                }
                tr.Feed(cl.Pos, cl.Dir, cl.thrust, cl.maxThrust, cl.rScale, cl.dScale, cl.startR, dt);
            }
        }

        /// <summary>
        /// Searches all pairs by squared distance, merges the later cluster into the earlier one
        /// and removes the later index; the while loop in Emit only calls it with at least 2
        /// clusters.
        /// </summary>
        void MergeClosest()
        {
            int best1 = 0, best2 = 1;
            double bd = double.MaxValue;
            for (int ci = 0; ci < clusters.Count; ci++)
                for (int cj = ci + 1; cj < clusters.Count; cj++)
                {
                    double d = (clusters[ci].Pos - clusters[cj].Pos).sqrMagnitude;
                    if (d < bd) { bd = d; best1 = ci; best2 = cj; }
                }
            clusters[best1].Merge(clusters[best2]);
            clusters.RemoveAt(best2);
        }

        /// <summary>
        /// Clears every cached list and scans all parts again; resetting regatherTimer makes the
        /// next Step gather stock smoke again at once.
        /// </summary>
        void Rebuild(Vessel v, VesselState st)
        {
            st.engines.Clear();
            st.dirty = false;
            st.partCount = v.parts.Count;
            st.smokeEmitters.Clear();
            st.smokeSystems.Clear();
            st.smokeRenderers.Clear();
            st.smokeParts.Clear();
            st.vents.Clear();
            st.regatherTimer = 0f;
            for (int pi = 0; pi < v.parts.Count; pi++)
            {
                Part p = v.parts[pi];
                // Vents are gathered before the opt-out check, so a part with disabled smoke can
                // still vent vapor.
                if (VSSettings.vapor) GatherVents(p, st);
                ModuleVolumetricSmoke mod = p.FindModuleImplementing<ModuleVolumetricSmoke>();
                if (mod != null && mod.disable) continue;     // per-part opt-out
                List<ModuleEngines> mods = p.FindModulesImplementing<ModuleEngines>();
                bool addedEngine = false;
                for (int k = 0; k < mods.Count; k++)
                {
                    // A module for which Match gives no profile is ignored and gets no stock smoke
                    // suppression.
                    SmokeProfile prof = VSSettings.Match(mods[k], mod);
                    if (prof == null) continue;
                    EngineRef er = new EngineRef();
                    er.eng = mods[k];
                    er.prof = prof;
                    er.nozzleR = EstimateNozzleRadius(p, mods[k]);
                    if (mod != null) { er.rScale = mod.radiusScale; er.dScale = mod.densityScale; }
                    st.engines.Add(er);
                    addedEngine = true;
                }
                // Only suppress/gather stock smoke for parts we actually handle.
                if (addedEngine && VSSettings.suppressStockSmoke)
                {
                    st.smokeParts.Add(p);
                    GatherStockSmoke(p, st);
                }
            }

            // Keep only the highest tanks along the vessel axis, up to the configured limit.
            if (v.vesselTransform != null && st.vents.Count > VSSettings.vaporMaxTanks)
            {
                Transform root = v.vesselTransform;
                st.vents.Sort((a, b) => root.InverseTransformPoint(b.part.transform.position).y
                    .CompareTo(root.InverseTransformPoint(a.part.transform.position).y));
                // Sorted by height along the vessel axis, highest first; e.g. 5 vents with a limit
                // of 3 keep the 3 highest.
                st.vents.RemoveRange(VSSettings.vaporMaxTanks, st.vents.Count - VSSettings.vaporMaxTanks);
            }
        }

        /// <summary>
        /// Starts from 0.026·√maxThrust (400 gives 0.52), then takes the geometric mean with a size
        /// taken from the part's visible renderers, clamped to 0.15–4; any exception leaves the
        /// thrust-only value.
        /// </summary>
        static float EstimateNozzleRadius(Part p, ModuleEngines e)
        {
            float r = 0.026f * Mathf.Sqrt(Mathf.Max(e.maxThrust, 1f));
            float scaled = r;
            try
            {
                if (e.thrustTransforms != null && e.thrustTransforms.Count > 0 && e.thrustTransforms[0] != null)
                {
                    Vector3 dir = e.thrustTransforms[0].forward;
                    Renderer[] rends = p.GetComponentsInChildren<Renderer>(false);
                    bool first = false;
                    Bounds b = new Bounds();
                    for (int i = 0; i < rends.Length; i++)
                    {
                        // Particle renderers are left out so existing smoke and flames don't
                        // inflate the bounds.
                        if (rends[i] is ParticleSystemRenderer) continue;
                        if (!first) { b = rends[i].bounds; first = true; }
                        else b.Encapsulate(rends[i].bounds);
                    }
                    if (first)
                    {
                        float maxPerp = 0f;
                        for (int k = 0; k < 8; k++)
                        {
                            // c is a corner's offset from the box centre.
                            Vector3 c = new Vector3(((k & 1) == 0 ? -1 : 1) * b.extents.x, ((k & 2) == 0 ? -1 : 1) * b.extents.y, ((k & 4) == 0 ? -1 : 1) * b.extents.z);
                            // Strips the part along the thrust axis, leaving the corner's sideways
                            // distance from it.
                            Vector3 perp = c - dir * Vector3.Dot(c, dir);
                            maxPerp = Mathf.Max(maxPerp, perp.magnitude);
                        }
                        const float kVis = 0.8f;
                        const float fudge = 1.3f;
                        float target = kVis * maxPerp / fudge;
                        // e.g. maxPerp 1.3 gives target 0.8; with r = 0.52 the result is √(0.8 ×
                        // 0.52) ≈ 0.645.
                        if (target > 0.05f) scaled = Mathf.Sqrt(target * r);
                    }
                }
            }
            catch (System.Exception) { }
            return Mathf.Clamp(scaled, 0.15f, 4f);
        }

        // A tank qualifies by holding every required propellant; we track one PartResource per needed type.
        static void GatherVents(Part p, VesselState st)
        {
            List<string> want = VSSettings.ventRequires;
            if (want.Count == 0) return;
            // found[i] holds the first resource with capacity named want[i]; any gap means the
            // part doesn't qualify.
            PartResource[] found = new PartResource[want.Count];
            foreach (PartResource pr in p.Resources)
            {
                if (pr.maxAmount <= 0) continue;
                for (int i = 0; i < want.Count; i++)
                    if (found[i] == null && pr.resourceName == want[i]) found[i] = pr;
            }
            for (int i = 0; i < found.Length; i++) if (found[i] == null) return;
            // Phase spreads vents over 0 to π by flightID: e.g. flightID 725 gives 5/360·π ≈
            // 0.044.
            float phase = (p.flightID % 360) / 360f * Mathf.PI;
            VentInfo vi = VaporVent.MakeVent(p, found, phase);
            if (vi != null) st.vents.Add(vi);
        }

        // Re-gather the stock smoke emitters for every engine part we've suppressed, so newly created
        // emitters are picked up without a rebuild.
        static void RegatherStockSmoke(VesselState st)
        {
            // Only the handle lists are cleared; smokeParts stays, so the same parts are scanned
            // for emitters that may be new.
            st.smokeEmitters.Clear();
            st.smokeSystems.Clear();
            st.smokeRenderers.Clear();
            for (int i = 0; i < st.smokeParts.Count; i++)
                if (st.smokeParts[i] != null) GatherStockSmoke(st.smokeParts[i], st);
        }

        // True when any object from `t` up to (and including) the part root is named like a stock smoke fx. We walk the
        // whole ancestor chain rather than a single transform so smoke mounted deeper in the fx hierarchy still matches.
        static bool IsStockSmoke(Transform t, Transform root)
        {
            // The walk stops at root, or at the top of the hierarchy if root isn't an ancestor.
            for (Transform c = t; c != null; c = c.parent)
            {
                string n = c.name;
                List<string> names = VSSettings.stockSmokeNames;
                for (int k = 0; k < names.Count; k++)
                    if (n.IndexOf(names[k], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (c == root) break;
            }
            return false;
        }

        /// <summary>
        /// Appends to the state lists without clearing them, so callers must clear first; inactive
        /// children are included, so emitters that aren't active yet are caught too.
        /// </summary>
        static void GatherStockSmoke(Part p, VesselState st)
        {
            // HashSet.Add returns false for a name already seen, so each part type is logged only
            // on its first gather.
            bool first = p.partInfo != null && loggedParts.Add(p.partInfo.name);
            string allNames = "", matchedNames = "";
            KSPParticleEmitter[] ems = p.GetComponentsInChildren<KSPParticleEmitter>(true);
            for (int i = 0; i < ems.Length; i++)
            {
                allNames += ems[i].name + "; ";
                // Match on any name from the emitter up to the part root rather than just this transform, so emitters
                // under an intermediate fx/anchor object that names them are still caught.
                if (IsStockSmoke(ems[i].transform, p.transform))
                {
                    st.smokeEmitters.Add(ems[i]);
                    matchedNames += ems[i].name + "; ";
                    st.smokeRenderers.AddRange(ems[i].GetComponentsInChildren<Renderer>(true));
                }
            }
            ParticleSystem[] pss = p.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < pss.Length; i++)
            {
                allNames += pss[i].name + "(PS); ";
                if (IsStockSmoke(pss[i].transform, p.transform))
                {
                    st.smokeSystems.Add(pss[i]);
                    matchedNames += pss[i].name + "(PS); ";
                    st.smokeRenderers.AddRange(pss[i].GetComponentsInChildren<Renderer>(true));
                }
            }
            if (first) Debug.Log("[VolumetricSmoke] " + p.partInfo.name + ": humo stock apagado = [" + matchedNames + "] | todos los emisores = [" + allNames + "]");
        }

        /// <summary>
        /// Null checks skip handles to objects destroyed since the last gather; checking enabled
        /// first avoids setting the flag again each frame.
        /// </summary>
        static void SuppressStockSmoke(VesselState st)
        {
            for (int i = 0; i < st.smokeEmitters.Count; i++)
            {
                KSPParticleEmitter em = st.smokeEmitters[i];
                if (em == null) continue;
                em.emit = false;
                if (em.enabled) em.enabled = false;
            }
            for (int i = 0; i < st.smokeSystems.Count; i++)
            {
                ParticleSystem ps = st.smokeSystems[i];
                if (ps == null) continue;
                ParticleSystem.EmissionModule emission = ps.emission;
                if (emission.enabled) emission.enabled = false;
                // Clear(false) removes particles already emitted from this system alone, not from
                // its children.
                if (ps.particleCount > 0) ps.Clear(false);
            }
            for (int i = 0; i < st.smokeRenderers.Count; i++)
            {
                Renderer r = st.smokeRenderers[i];
                if (r != null && r.enabled) r.enabled = false;
            }
        }

        /// <summary>
        /// Treats body 0 as the sun and computes sun direction and local up at the active vessel;
        /// sunDot is the cosine between them, above 0 when the sun is over the horizon.
        /// </summary>
        void UpdateLighting(Vessel av)
        {
            CelestialBody star = FlightGlobals.Bodies[0];
            Vector3d wp = av.GetWorldPos3D();
            Vector3 sunDir = ((Vector3)(star.position - wp)).normalized;
            Vector3 upDir = ((Vector3)(wp - av.mainBody.position)).normalized;
            float sunDot = Vector3.Dot(upDir, sunDir);
            // Shadow factor: smoothstep across the terminator band.
            float shade = Mathf.Clamp01((sunDot + 0.12f) / 0.3f);
            // Smoothstep over sunDot from -0.12 to 0.18: e.g. sunDot 0.03 gives 0.5 both before
            // and after the curve.
            shade = shade * shade * (3f - 2f * shade);

            // Warm orange near the horizon to white higher up, faded by `shade` and scaled by sunIntensity.
            float warm = Mathf.Clamp01(sunDot * 5f);
            Color sun = Color.Lerp(new Color(1f, 0.52f, 0.28f), new Color(1f, 0.96f, 0.9f), warm) * (1.3f * shade * VSSettings.sunIntensity);

            // Ambient: a fixed cool tint scaled by ambientIntensity, optionally dimmed with thin air (skyDarkening).
            float thin = 1f;
            if (VSSettings.skyDarkening > 0f && av.mainBody != null && av.mainBody.atmosphere)
            {
                double p0 = av.mainBody.GetPressure(0.0);
                // Pressure ratio to sea level raised to 0.3: a ratio of 0.1 gives about 0.5, so
                // with skyDarkening 1 thin becomes Lerp(0.25, 1, 0.5) = 0.625.
                float f = Mathf.Pow(Mathf.Clamp01((float)(p0 > 1e-6 ? av.mainBody.GetPressure(av.altitude) / p0 : 1.0)), 0.3f);
                thin = Mathf.Lerp(1f - 0.75f * Mathf.Clamp01(VSSettings.skyDarkening), 1f, f);  // floor: never black, only dimmer
            }
            // With shade from 0 to 1 the ambient scale runs from 0.03 to 0.22 before the intensity
            // and thin-air factors.
            Color amb = new Color(0.5f, 0.6f, 0.78f) * ((0.03f + 0.19f * shade) * VSSettings.ambientIntensity * thin);

            Color bounce = new Color(0.4f, 0.36f, 0.3f) * ((0.01f + 0.09f * shade) * VSSettings.ambientIntensity);

            mat.SetVector("_VS_SunDir", sunDir);
            mat.SetColor("_VS_SunColor", sun);
            mat.SetColor("_VS_Ambient", amb);
            mat.SetColor("_VS_Bounce", bounce);
            // _VS_Up carries the radial-up plus the shadowStrength setting as its w.
            mat.SetVector("_VS_Up", new Vector4(upDir.x, upDir.y, upDir.z, VSSettings.shadowStrength));
            // _VS_Look carries the four look/erode knobs.
            mat.SetVector("_VS_Look", new Vector4(VSSettings.warp, VSSettings.detail, VSSettings.erodeStart, VSSettings.erodeEnd));
            // Values match Unity's CompareFunction: 8 is Always, so smoke ignores the depth
            // buffer, and 4 is LessEqual.
            mat.SetFloat("_VS_ZTest", VSSettings.ignoreCloudDepth ? 8f : 4f);
            mat.SetVector("_VS_Shape", new Vector4(VSSettings.resolvePx, VSSettings.jitter, VSSettings.exposure, 0f));
            // _VS_Soft carries roll/softness as .xy, lobe fineness as .z, and a quality-scaled sample budget as .w.
            mat.SetVector("_VS_Soft", new Vector4(VSSettings.roll, VSSettings.softness, VSSettings.lobeFineness, Mathf.Max(VSSettings.steps, VSSettings.closeSteps) * VSSettings.quality));
            // _VS_Params carries the ray-march step count (scaled by the current quality), extinction, noise scale, and the depth-available flag in w.
            mat.SetVector("_VS_Params", new Vector4(Mathf.Max(5f, VSSettings.steps * VSSettings.quality), VSSettings.extinction, VSSettings.noiseScale, VSSettings.UseDepth ? 1f : 0f));
        }

        /// <summary>
        /// Frame rate is averaged with a 0.05 factor per frame and checked every 0.5 s; below
        /// target, quality drops by 0.08 to a floor of 0.35; more than 8 fps above target, it rises
        /// by 0.04 to 1.
        /// </summary>
        void AutoQuality()
        {
            if (!VSSettings.autoQuality) { VSSettings.quality = 1f; return; }
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;
            fpsEma = Mathf.Lerp(fpsEma, 1f / dt, 0.05f);
            // With auto quality off, quality is held at 1 on every frame.
            qualityTimer -= dt;
            if (qualityTimer > 0f) return;
            qualityTimer = 0.5f;
            if (drewThisFrame && fpsEma < VSSettings.targetFps) VSSettings.quality = Mathf.Max(0.35f, VSSettings.quality - 0.08f);
            else if (fpsEma > VSSettings.targetFps + 8f) VSSettings.quality = Mathf.Min(1f, VSSettings.quality + 0.04f);
        }

        /// <summary>
        /// Adds the depth flag to cameras with those two names, and |= keeps any other depth
        /// texture modes they already had.
        /// </summary>
        void EnsureDepth()
        {
            // Needed either when depth is in use or by the volume column's depth option.
            if (!VSSettings.UseDepth && !(VSSettings.volumeColumn && VSSettings.volumeDepth)) return;
            Camera[] cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                string nm = cams[i].name;
                if (nm == "Camera 00" || nm == "Camera 01") cams[i].depthTextureMode |= DepthTextureMode.Depth;
            }
        }
    }
}

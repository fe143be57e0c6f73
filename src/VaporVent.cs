/*
 * Feed spawns vapor puffs into one stream per vent each frame. It does so only while the vessel is
 * prelaunch or landed, slower than 2 m/s, in air of at least 0.3 atm, below about 16 percent
 * throttle, with every listed resource above 2 percent. Tick ages the puffs, drops expired ones
 * and removes streams that stayed empty and unfed for over a second; when none remain it clears
 * the shared anchor. Render has BuildStream rebuild each puff's position from its stored age and
 * anchor and join neighbouring puffs into capsule segments. It then sorts the segments far to
 * near, writes them as quads into one dynamic mesh and draws it with per-frame shader properties.
 * The scratch lists and the property block are static, so every instance shares them and Render
 * calls must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke
{
    // venting vapor from the engine bells while the throttle is down on a vessel that sits still
    // (prelaunch or landed). Every puff is anchored body-fixed by lat/lon/alt, is thrown out off
    // the bell rim by a short jet, then falls, spreads with the wind and wiggles per stream.
    //
    // Renders ride one shared Mesh, sorted farthest first, with the noise frame and an optional
    // flame tint passed through a MaterialPropertyBlock.
    public class VaporVent
    {
        /// <summary>
        /// Exponential time constants: the jet dies out over TauJet, the fall builds through a
        /// blend with TauFall, and wind drift eases in over TauWind. TauJet also serves as the
        /// growth exponent and as the lower bound of the jet's random factor.
        /// </summary>
        const float TauJet = 0.8f, TauFall = 1.4f, TauWind = 2.2f;   // drag-feel time constants
        /// <summary>
        /// Feed stops adding at this count; Tick's expiry is what frees room again.
        /// </summary>
        const int MaxPerStream = 150;   // hard cap per stream

        /// <summary>
        /// tmp gathers the segments of all streams for one Render; the vertex lists and TR below
        /// are refilled from it on every call.
        /// </summary>
        static readonly List<DrawPuff> tmp = new List<DrawPuff>(512);
        /// <summary>
        /// Holds one stream's kept nodes at a time; BuildStream clears it on entry.
        /// </summary>
        static readonly List<Nd> nodes = new List<Nd>(128);
        static readonly List<Vector3> V = new List<Vector3>(1024);
        static readonly List<Vector2> U0 = new List<Vector2>(1024);
        static readonly List<Vector4> U1 = new List<Vector4>(1024);
        static readonly List<Vector4> U2 = new List<Vector4>(1024);
        static readonly List<Vector4> U3 = new List<Vector4>(1024);
        static readonly List<Color32> C = new List<Color32>(1024);
        static readonly List<int> TR = new List<int>(2048);
        /// <summary>
        /// Sorts by descending squared camera distance, so farther quads come earlier in the index
        /// buffer.
        /// </summary>
        static readonly System.Comparison<DrawPuff> FarFirst = (a, b) => b.d2.CompareTo(a.d2);
        static readonly System.Predicate<Vp> DeadPred = q => q.age >= q.life;
        /// <summary>
        /// Each puff emits four vertices that share one center position and differ only in this
        /// corner value, stored in UV0.
        /// </summary>
        static readonly Vector2[] corners =
        {
            new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f)
        };
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

        /// <summary>
        /// Feed sets body before its other checks, and Render does nothing until it is set.
        /// </summary>
        CelestialBody body;
        Mesh mesh;
        /// <summary>
        /// Lat/lon/alt of the first puff spawned since the streams last emptied; the noise frame is
        /// built from it until Tick removes the last stream or Dispose runs.
        /// </summary>
        double refLat, refLon, refAlt;
        bool hasRef;

        /// <summary>
        /// A kept solver node: world position, noise anchor nz, radius, faded density, life
        /// fraction and age.
        /// </summary>
        struct Nd
        {
            public Vector3 pos, nz;
            public float r, dens, a01, age;
        }

        /// <summary>
        /// A puff keeps its spawn state plus its age; BuildStream recomputes its position from age
        /// every frame, so nothing is integrated step by step.
        /// </summary>
        struct Vp
        {
            public double lat, lon, alt;
            public Vector3 outDir;    // out off the bell (jet at spawn)
            public Vector3 down;      // local "down" at spawn (fall direction, surface-anchored)
            public float age, life, r0, dens, jet;
            public float te, wa, wb, bil, ground;   // birth time, wiggle coefficients, billow coefficient, ground probe
        }

        /// <summary>
        /// acc carries the fractional spawn count between frames, clock is the stream time that
        /// Tick advances, and idle counts seconds since Feed last reached the stream.
        /// </summary>
        class Stream
        {
            public float acc, clock, idle;
            public float ph1, ph2, ph3, ph4;        // identity: per-stream phases the noise cycles key off
            public readonly List<Vp> p = new List<Vp>(160);
        }

        // ground probe: distance along "down" to whatever the puff would land on (0 = nothing
        // within range). One probe per spawn batch; the solver eases the fall to a stop above it.
        static float ProbeGround(Vector3 pos, Vector3 down)
        {
            // The ray is capped at 250 and ignores trigger colliders; a miss returns 0, which
            // BuildStream reads as no ground.
            RaycastHit hit;
            return Physics.Raycast(pos, down, out hit, 250f, VSSettings.groundMask,
                QueryTriggerInteraction.Ignore) ? hit.distance : 0f;
        }

        // minimum node spacing in units of the mean radius; adapted in Render to hold the puff budget
        float spacingK = 0.9f;

        // stream key = ventInfo.uid * 2 + nozzle index
        readonly Dictionary<int, Stream> streams = new Dictionary<int, Stream>();
        /// <summary>
        /// Tick collects keys here during enumeration and removes them afterwards, because a
        /// Dictionary cannot change while it is being enumerated.
        /// </summary>
        readonly List<int> deadIds = new List<int>();

        /// <summary>
        /// True before the first Feed, after Tick removes the last stream and after Dispose.
        /// </summary>
        public bool Empty => streams.Count == 0;

        /// <summary>
        /// Destroys the mesh and forgets every stream and the anchor, leaving the shared static
        /// lists as they are; a later Feed starts from scratch.
        /// </summary>
        public void Dispose()
        {
            if (mesh != null) Object.Destroy(mesh);
            mesh = null;
            streams.Clear();
            deadIds.Clear();
            hasRef = false;
        }

        // Bell centerline (world) + torch radius + flame strength: the shader tints the cloud
        // warm orange near the flame; intensity 0 = classic white everywhere.
        Vector3 flamePos;
        float flameR, flameInt;
        /// <summary>
        /// Only stores the values, which Render reads; the tint applies when intensity exceeds 0.02
        /// and radius is positive, and the fields start at zero.
        /// </summary>
        public void SetFlame(Vector3 pos, float radius, float intensity)
        {
            flamePos = pos; flameR = radius; flameInt = intensity;
        }

        // ---------- deterministic noise for the per-stream and per-particle identities ----------
        // hash the integer lattice, interpolate along one axis; the phase keeps one stream's
        // wiggle decorrelated from its neighbors'
        static float Hash1(float x)
        {
            // The fractional part of a scaled sine gives a value in [0,1) that jumps sharply
            // between nearby inputs.
            float s = Mathf.Sin(x) * 43758.5453f;
            return s - Mathf.Floor(s);
        }
        static float VNoise(float x, float k)
        {
            // Hashes lattice points i and i+1 under key k, blends them by a smoothstep of the
            // fraction, and maps the result to [-1,1]; x = 2.5 gives f = 0.5, the midpoint of the
            // two hashes.
            float i = Mathf.Floor(x), f = x - i;
            f = f * f * (3f - 2f * f);
            float a = Hash1(i * 12.9898f + k * 78.233f), b = Hash1((i + 1f) * 12.9898f + k * 78.233f);
            return (a + (b - a) * f) * 2f - 1f;
        }

        /// <summary>
        /// Hermite smoothstep; a and b must differ, or the division is undefined.
        /// </summary>
        static float Sstep(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // bell geometry: bounds of every renderer under the part, gathered in vessel space
        // (world space when there is no vessel transform)
        public static VentInfo MakeVent(Part p, PartResource[] res, float az0)
        {
            // The box is gathered in vessel space when possible, so h.y measures height along the
            // vessel axis.
            Transform vt = (p.vessel != null && p.vessel.vesselTransform != null) ? p.vessel.vesselTransform : null;
            // Starts inverted so the first corner sets both bounds.
            Vector3 mn = new Vector3(1e30f, 1e30f, 1e30f), mx = new Vector3(-1e30f, -1e30f, -1e30f);
            bool any = false;
            // Inactive children are left out.
            MeshFilter[] mfs = p.GetComponentsInChildren<MeshFilter>(false);
            for (int i = 0; i < mfs.Length; i++)
            {
                if (mfs[i].sharedMesh == null) continue;
                Renderer r = mfs[i].GetComponent<Renderer>();
                if (r == null || r is ParticleSystemRenderer || !r.enabled) continue;   // plume effects, not the bell
                Bounds b = mfs[i].sharedMesh.bounds;
                // All eight corners of each mesh's local bounds pass through the child transform,
                // so rotated or scaled children still fall inside; the box can be looser than the
                // mesh.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = b.center + new Vector3(((k & 1) == 0 ? -1f : 1f) * b.extents.x,
                                                            ((k & 2) == 0 ? -1f : 1f) * b.extents.y,
                                                            ((k & 4) == 0 ? -1f : 1f) * b.extents.z);
                    Vector3 w = mfs[i].transform.TransformPoint(corner);
                    Vector3 v = vt != null ? vt.InverseTransformPoint(w) : w;
                    mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); any = true;
                }
            }
            // With no usable renderer the part gets no vent.
            if (!any) return null;
            Vector3 c = (mn + mx) * 0.5f, h = (mx - mn) * 0.5f;
            VentInfo vi = new VentInfo();
            vi.part = p; vi.res = res;
            // Stored relative to the part, so Feed can recover the world center each frame as the
            // part moves.
            Vector3 wc = vt != null ? vt.TransformPoint(c) : c;
            vi.localCenter = p.transform.InverseTransformPoint(wc);
            vi.radius = Mathf.Clamp(Mathf.Max(h.x, h.z), 0.3f, 6f);
            vi.halfH = Mathf.Clamp(h.y, 0.3f, 30f);
            // Example: radius 1.25 and halfH 5 give sqrt(6.25) = 2.5, then 2.08, which is clamped
            // to 2.
            vi.rateK = Mathf.Clamp(Mathf.Sqrt(vi.radius * vi.halfH) / 1.2f, 0.5f, 2f);   // small tank -> gentle cloud, tank farm -> full
            vi.az0 = az0;
            vi.uid = (int)p.flightID;
            return vi;
        }

        // fresh random identity per stream
        static Stream NewStream()
        {
            // Phases in [0,100]: ph1 and ph2 offset the pulse sines and the two wiggle noises, ph3
            // the billow noise and ph4 the braid, so streams created together drift apart.
            return new Stream
            {
                ph1 = Random.value * 100f, ph2 = Random.value * 100f,
                ph3 = Random.value * 100f, ph4 = Random.value * 100f
            };
        }

        // feed while the vessel stands still at low throttle in thick enough air and each
        // vent's resources are not dry
        public void Feed(Vessel v, List<VentInfo> vents, float thrustFrac, float dt)
        {
            // Set before any check, so Render follows the body of the last vessel fed.
            body = v.mainBody;
            if (body == null || !body.atmosphere || vents.Count == 0) return;
            // && binds tighter than ||, so this returns on a non-positive dt or on any situation
            // other than prelaunch and landed.
            if (dt <= 0f || v.situation != Vessel.Situations.PRELAUNCH && v.situation != Vessel.Situations.LANDED) return;
            // A squared speed above 4 means more than 2 m/s over the surface.
            if (v.srf_velocity.sqrMagnitude > 4.0) return;
            // Dividing by 101.325 turns the kPa reading into atmospheres.
            if (body.GetPressure(v.altitude) / 101.325 < 0.3) return;
            // only the throttle range near cutoff reads as venting
            float closed = Mathf.Clamp01(1f - thrustFrac * 6f);
            if (closed < 0.02f) return;
            Vector3 up = v.vesselTransform != null ? v.vesselTransform.up : Vector3.up;
            // e1 and e2 span the plane across the vessel axis; when the axis is almost parallel to
            // world up the first cross product vanishes, and world right is used instead.
            Vector3 e1 = Vector3.Cross(up, Vector3.up); if (e1.sqrMagnitude < 0.0001f) e1 = Vector3.Cross(up, Vector3.right);
            e1.Normalize();
            Vector3 e2 = Vector3.Cross(up, e1).normalized;
            // At 0 the puffs are steady; at 1 they take the full drive modulation through the Lerp
            // below.
            float pulse = Mathf.Clamp01(VSSettings.vaporPulse);
            for (int vi = 0; vi < vents.Count; vi++)
            {
                VentInfo vinfo = vents[vi];
                // Skips vents that are unloaded, missing resources, or on another vessel.
                if (vinfo == null || vinfo.part == null || vinfo.part.vessel != v || vinfo.res == null) continue;
                bool dry = false;
                // A missing, zero-capacity or below-2-percent resource marks the vent dry; an
                // empty array counts as not dry.
                for (int ri = 0; ri < vinfo.res.Length; ri++)
                    if (vinfo.res[ri] == null || vinfo.res[ri].maxAmount <= 0 || vinfo.res[ri].amount < 0.02 * vinfo.res[ri].maxAmount) { dry = true; break; }
                if (dry) continue;   // dry tanks don't dump
                Vector3 center = vinfo.part.transform.TransformPoint(vinfo.localCenter);
                // ek takes only the value 0, so each vent has one stream keyed uid*2 and the ek
                // terms below drop to their base values.
                for (int ek = 0; ek < 1; ek++)
                {
                    int key = vinfo.uid * 2 + ek;
                    Stream s;
                    if (!streams.TryGetValue(key, out s)) { s = NewStream(); streams[key] = s; }
                    // Reset before the rate check, so Tick keeps a fed stream alive even while it
                    // spawns nothing.
                    s.idle = 0f;
                    float trate = VSSettings.vaporRate * vinfo.rateK * closed * VSSettings.quality;
                    // Returns before acc changes, so an accumulated fraction is kept while the
                    // rate is tiny.
                    if (trate < 0.05f) continue;
                    // Example: trate 10 and dt 0.016 add 0.16 per frame; about every seventh frame
                    // acc passes 1, one puff spawns, and the remainder carries over.
                    s.acc += dt * trate;
                    int n = (int)s.acc;
                    if (n <= 0) continue;
                    s.acc -= n;
                    // The cap is applied after the subtraction, so spawns beyond 6 are dropped
                    // rather than carried over.
                    if (n > 6) n = 6;   // slew guard: at most a handful of cells per frame
                    float az = vinfo.az0 + ek * Mathf.PI;
                    Vector3 outw = e1 * Mathf.Cos(az) + e2 * Mathf.Sin(az);
                    // vaporSource slides the spawn center along the engine axis, just outside the rim
                    float src = vinfo.halfH * Mathf.Clamp01(VSSettings.vaporSource)
                              * (0.96f + 0.04f * ek);
                    // The center is raised along the axis by src and pushed past the bell rim by
                    // radius + 0.06 along outw.
                    Vector3 origin = center + up * src + outw * (vinfo.radius + 0.06f);
                    // ONE ground probe for the whole batch
                    Vector3d dpos = origin;
                    // down points toward the body's center; the whole batch shares this anchor,
                    // direction and ground distance.
                    Vector3 outward = (Vector3)(dpos - body.position);
                    Vector3 down = -outward.normalized;
                    double sLat = body.GetLatitude(dpos, false), sLon = body.GetLongitude(dpos, false);
                    double sAlt = body.GetAltitude(dpos);
                    float groundD = ProbeGround(origin, down);
                    for (int k = 0; k < n; k++)
                    {
                        if (s.p.Count >= MaxPerStream) break;
                        // Back-dates puffs across the frame: n = 3 with trate 10 gives ages 0.2,
                        // 0.1 and 0 s.
                        float lag = (n - 1 - k) / trate;   // most recent spawn has 0s of age
                        float tBirth = s.clock - lag;
                        // pulse drive, one read per puff off its own birth clock: two slow sines
                        // give each stream its own gaps and surges
                        float drv = 0.55f * Mathf.Sin(tBirth * 0.95f + s.ph1) + 0.45f * Mathf.Sin(tBirth * 0.37f + s.ph2);
                        // drv lies in [-1,1] and is remapped to [0,1]; values under 0.2 give no
                        // drive and values over 0.85 give full drive, producing gaps and surges.
                        float drive = Sstep(0.2f, 0.85f, 0.5f + 0.5f * drv);
                        float ampMod = Mathf.Lerp(1f, drive, pulse);
                        // spawn azimuth wanders with the stream's noise
                        float braid = VNoise(tBirth * 1.3f, s.ph4);
                        float az2 = az + 0.18f * braid;
                        Vector3 out2 = e1 * Mathf.Cos(az2) + e2 * Mathf.Sin(az2);
                        // Example r0: a radius-1 bell with vaporSize 1 and ampMod 1 gives 0.12 ×
                        // 1.15 before the random factor.
                        Vp vp = new Vp
                        {
                            lat = sLat, lon = sLon, alt = sAlt,
                            outDir = out2, down = down, age = lag,
                            life = VSSettings.vaporLife * Random.Range(0.9f, 1.1f),
                            r0 = Mathf.Clamp(0.12f * vinfo.radius, 0.08f, 0.4f) * VSSettings.vaporSize * Random.Range(0.9f, 1.12f) * (0.85f + 0.3f * ampMod),
                            dens = VSSettings.vaporDensity * closed * ampMod * Random.Range(0.9f, 1.1f),
                            jet = VSSettings.vaporJet * Random.Range(TauJet, 1.2f) * (0.7f + 0.5f * ampMod),
                            te = tBirth, wa = VNoise(tBirth * 0.85f, s.ph1), wb = VNoise(tBirth * 0.85f, s.ph2), bil = VNoise(tBirth * 1.9f, s.ph3),
                            ground = groundD
                        };
                        // The first puff spawned sets the noise anchor.
                        if (!hasRef) { refLat = sLat; refLon = sLon; refAlt = sAlt; hasRef = true; }
                        s.p.Add(vp);
                    }
                }
            }
        }

        // ---------- aging: puffs past their life drop out, idle empty streams are removed ----------
        public void Tick(float dt)
        {
            if (dt <= 0f) return;
            foreach (var kv in streams)
            {
                Stream s = kv.Value;
                s.clock += dt; s.idle += dt;
                List<Vp> p = s.p;
                // Vp is a struct, so each puff is copied, aged and written back.
                for (int k = 0; k < p.Count; k++) { Vp q = p[k]; q.age += dt; p[k] = q; }
                p.RemoveAll(DeadPred);
                // A stream is removed when it has no puffs and Feed has not reached it for over a
                // second.
                if (p.Count == 0 && s.idle > 1f) deadIds.Add(kv.Key);
            }
            for (int i = 0; i < deadIds.Count; i++) streams.Remove(deadIds[i]);
            deadIds.Clear();
            // Clearing the anchor lets the next Feed set the noise frame at the new spawn point.
            if (streams.Count == 0) hasRef = false;
        }

        // per-puff solver keyed to the anchor: jet past the nozzle, fall, wind drift, wiggle and
        // billow; neighbouring nodes are joined into capsule segments
        void BuildStream(Stream s, NoiseFrame nf, Vector3 wind, float H, Vector3 camPos)
        {
            nodes.Clear();
            List<Vp> p = s.p;
            float fall = VSSettings.vaporFall;
            // ts is at least 1, and w2 combines ts and TauFall harmonically; with ts 1, w2 = 1/(1
            // + 1/1.4) ≈ 0.583.
            float ts = Mathf.Max(VSSettings.vaporSettle, 1f), w2 = 1f / (1f / ts + 1f / TauFall);
            float growGain = 0.55f * VSSettings.vaporGrowth;
            float billow = VSSettings.billow, meander = VSSettings.vaporMeander;

            Vector3 prev = Vector3.zero; float prevR = 0f; bool any = false;
            // Walks newest to oldest, so nodes run outward from the nozzle and each is spaced
            // against the younger node kept before it.
            for (int k = p.Count - 1; k >= 0; k--)
            {
                Vp q = p[k];
                float a = q.age, f = Mathf.Clamp01(a / q.life);
                float fadeIn = Sstep(0f, 0.6f, a);
                float fadeOut = Mathf.Pow(1f - f, 1.3f);
                float billowT = Mathf.Clamp01(a / 6f);
                // Example: at age 3 the growth term is 1 + growGain, while billow scales the
                // radius by up to ±22% × billow over the first 6 s.
                float z = q.r0 * (1f + growGain * Mathf.Pow(a / 3f, TauJet))
                          * (1f + 0.22f * billow * billowT * q.bil);
                float thin = Mathf.Pow(q.r0 / Mathf.Max(z, 0.01f), 0.35f);
                // Fades in over 0.6 s, fades out as (1-f)^1.3, and thins as (r0/z)^0.35 while the
                // puff grows.
                float dens = q.dens * fadeIn * fadeOut * thin;
                // Faint puffs are skipped here but stay in the list until Tick expires them.
                if (dens < 0.004f) continue;
                // Rebuilt from lat/lon/alt, so the anchor turns with the body.
                Vector3 center = (Vector3)body.GetWorldSurfacePosition(q.lat, q.lon, q.alt);
                // Rises toward jet × TauJet as the jet dies out.
                float rise = q.jet * TauJet * (1f - Mathf.Exp(-a / TauJet));
                // The difference of two exponential approaches starts with zero slope and tends to
                // fall × (ts − w2), which is fall × 0.417 when ts is 1.
                float fspan = fall * (ts * (1f - Mathf.Exp(-a / ts)) - w2 * (1f - Mathf.Exp(-a / w2)));
                // landing: stop the drop shy of the probed ground with a soft knee over 0.6x of the
                // limit; the overshoot turns into outward spread instead
                float lift = 0f;
                if (q.ground > 0f)
                {
                    float lim = Mathf.Max(q.ground - 0.4f, 0.5f);
                    float knee = lim * 0.6f;
                    if (fspan > knee)
                    {
                        float over = (fspan - knee) / (lim - knee);
                        lift = Mathf.Clamp01(over);
                        // Example: ground 5 gives lim 4.6 and knee 2.76; an fspan of 4.6 gives
                        // over 1, lift 1 and fspan 3.92, and fspan approaches lim without passing
                        // it.
                        fspan = knee + (lim - knee) * (1f - Mathf.Exp(-over));
                    }
                }
                // wind grows with altitude and eases in over TauWind; the wiggle grows with sqrt(age)
                float sq = Mathf.Sqrt(a);
                // windK runs from 0.2 at sea level to 1.5 at altitude H.
                float windK = 0.2f + 1.3f * Sstep(0f, 1f, (float)q.alt / H);
                // Starts with zero slope and then grows linearly, lagging age by TauWind.
                float windT = a - TauWind * (1f - Mathf.Exp(-a / TauWind));
                float wig = 0.55f * q.r0 * sq * meander;
                Vector3 side = Vector3.Cross(q.down, q.outDir);
                Vector3 pos = center + q.outDir * (rise + lift * 0.5f * sq + (0.5f + 0.5f * q.wa) * wig)
                            + q.down * fspan + wind * (windK * windT) + side * (q.wb * wig);
                // A dropped puff leaves prev unchanged. Example: spacingK 0.9 with radii 0.2 and
                // 0.3 merges nodes closer than 0.225.
                if (any && (pos - prev).magnitude < spacingK * 0.5f * (prevR + z)) continue;
                Nd nd = default(Nd);
                // nz shifts along down by birth time × 7, so each node's noise offset pn depends
                // on when it was born.
                nd.pos = pos; nd.nz = center + q.down * (q.te * 7f);
                nd.r = z; nd.dens = dens; nd.a01 = f; nd.age = a;
                nodes.Add(nd);
                prev = pos; prevR = z; any = true;
            }
            int cnt = nodes.Count;
            if (cnt == 0) return;
            // A squared distance of 9e6 culls segments more than 3000 from the camera.
            float cull = 9e6f;
            // A lone node becomes a capsule along −nf.up whose length equals its radius.
            if (cnt == 1)
            {
                Nd nd = nodes[0];
                float d2 = (nd.pos - camPos).sqrMagnitude;
                if (d2 > cull) return;
                DrawPuff dp = default(DrawPuff);
                dp.cen = nd.pos; dp.ax = -nf.up; dp.hl = nd.r; dp.r = nd.r; dp.dens = nd.dens;
                dp.seed = nd.age; dp.age01 = nd.a01;
                dp.pn = nd.pos - nd.nz; dp.ps = -1e9f; dp.d2 = d2;
                dp.col = new Color32(0, 0, 0, 0);
                tmp.Add(dp);
                return;
            }
            // Each consecutive node pair becomes one segment with averaged attributes.
            for (int i = 1; i < cnt; i++)
            {
                Nd A = nodes[i - 1], B = nodes[i];
                Vector3 seg = B.pos - A.pos; float len = seg.magnitude;
                if (len < 0.02f) continue;   // two nodes clamped onto one point
                Vector3 cen = (A.pos + B.pos) * 0.5f;
                float d2 = (cen - camPos).sqrMagnitude;
                if (d2 > cull) continue;
                float rmax = 0.5f * (A.r + B.r);
                DrawPuff dp = default(DrawPuff);
                dp.cen = cen; dp.ax = seg / len;
                // Very short segments still get a length near 0.9 of their mean radius.
                dp.hl = Mathf.Max(len, 0.9f * rmax);
                dp.r = rmax; dp.dens = 0.5f * (A.dens + B.dens);
                dp.seed = 0.5f * (A.age + B.age); dp.age01 = 0.5f * (A.a01 + B.a01);
                dp.pn = cen - 0.5f * (A.nz + B.nz); dp.ps = -1e9f; dp.d2 = d2;
                dp.col = new Color32(0, 0, 0, 0);
                tmp.Add(dp);
            }
        }

        // ---------- render + sort ----------
        public void Render(Material mat, Vector3 camPos)
        {
            if (streams.Count == 0 || body == null || !hasRef) return;
            NoiseFrame nf = NoiseFrame.Build(body, refLat, refLon, refAlt);
            float ph = VSSettings.windAzimuth * Mathf.Deg2Rad;
            // Azimuth is measured from east toward north, in the anchor's noise frame.
            Vector3 wind = (nf.east * Mathf.Cos(ph) + nf.north * Mathf.Sin(ph)) * (VSSettings.windSpeed * VSSettings.vaporWind);
            // altitude scale for the wind ramp
            float H = 0.15f * (body.atmosphereDepth > 1.0 ? (float)body.atmosphereDepth : 70000f);
            tmp.Clear();
            foreach (var kv in streams) BuildStream(kv.Value, nf, wind, H, camPos);
            int n = tmp.Count;
            // Example: with a target of 200, 250 segments widen spacingK by 5% per frame up to
            // 3.5, and fewer than 140 shrink it by 1.5% down to 0.7. The change takes effect on
            // the next frame.
            float target = Mathf.Max(40f, VSSettings.vaporMaxPuffs * VSSettings.quality);   // puff budget: spacing widens above it, tightens well below it
            if (n > target) spacingK = Mathf.Min(spacingK * 1.05f, 3.5f);
            else if (n < target * 0.7f) spacingK = Mathf.Max(spacingK * 0.985f, 0.7f);
            // Returns after adapting the spacing, so an empty frame still loosens the budget.
            if (n == 0) return;
            tmp.Sort(FarFirst);
            V.Clear(); U0.Clear(); U1.Clear(); U2.Clear(); U3.Clear(); C.Clear(); TR.Clear();
            Vector3 bmn = new Vector3(1e30f, 1e30f, 1e30f), bmx = new Vector3(-1e30f, -1e30f, -1e30f);
            for (int i = 0; i < n; i++)
            {
                DrawPuff d = tmp[i];
                // The per-puff data rides in the UV channels: UV1 holds radius, density, seed and
                // age fraction; UV2 the axis and hl; UV3 the noise offset and ps.
                Vector4 w1 = new Vector4(d.r, d.dens, d.seed, d.age01);
                Vector4 w2 = new Vector4(d.ax.x, d.ax.y, d.ax.z, d.hl);
                Vector4 w3 = new Vector4(d.pn.x, d.pn.y, d.pn.z, d.ps);
                for (int k = 0; k < 4; k++)
                {
                    V.Add(d.cen); U0.Add(corners[k]); U1.Add(w1); U2.Add(w2); U3.Add(w3); C.Add(d.col);
                }
                // Two triangles per quad, indexed from the base i × 4.
                int b = i * 4; TR.Add(b); TR.Add(b + 1); TR.Add(b + 2); TR.Add(b); TR.Add(b + 2); TR.Add(b + 3);
                // bounds margin covers the capsule ends past hl
                float m = Mathf.Max(d.hl, d.r) * 1.3f;
                bmn = Vector3.Min(bmn, d.cen - new Vector3(m, m, m));
                bmx = Vector3.Max(bmx, d.cen + new Vector3(m, m, m));
            }
            // Created on first use and marked dynamic because it is rewritten every frame.
            if (mesh == null) { mesh = new Mesh(); mesh.MarkDynamic(); }
            // Clearing first keeps old indices from pointing past a shorter vertex list.
            mesh.Clear();
            mesh.SetVertices(V); mesh.SetUVs(0, U0); mesh.SetUVs(1, U1); mesh.SetUVs(2, U2); mesh.SetUVs(3, U3); mesh.SetColors(C);
            mesh.SetTriangles(TR, 0, false);
            Bounds bd = new Bounds(); bd.SetMinMax(bmn, bmx);
            // SetTriangles was told not to compute bounds, and all four vertices share a center,
            // so these padded bounds are what culling uses.
            mesh.bounds = bd;
            // The block is shared by all instances, so it is cleared and refilled on every call.
            mpb.Clear();
            mpb.SetColor("_VS_Tint", new Color(0.97f, 0.98f, 1f, 1f));
            mpb.SetVector("_VS_NoiseO", new Vector4(nf.origin.x, nf.origin.y, nf.origin.z, 0f));
            mpb.SetMatrix("_VS_NoiseM", nf.worldToPlanet);
            if (flameInt > 0.02f && flameR > 0f)
            {
                mpb.SetVector("_VS_Flame", new Vector4(flamePos.x, flamePos.y, flamePos.z, flameR));
                // Intensity 1 scales the color to (1.5, 0.87, 0.375), above 1 in red.
                mpb.SetColor("_VS_FlameCol", new Color(1f, 0.58f, 0.25f, 1f) * (1.5f * flameInt));
            }
            else mpb.SetVector("_VS_Flame", Vector4.zero);
            // Drawn with the identity matrix because the vertices are already in world space, on
            // layer 0 for every camera.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, mat, 0, null, 0, mpb);
        }
    }

    /// <summary>
    /// One vent per part: MakeVent fills it and Feed reads it each frame.
    /// </summary>
    public class VentInfo
    {
        public Part part;
        public PartResource[] res;     // the part's resources: dry = no plume
        /// <summary>
        /// localCenter is in part space; radius and halfH are clamped half-extents; az0 is the
        /// vent's azimuth in Feed's e1/e2 plane.
        /// </summary>
        public Vector3 localCenter;
        public float radius, halfH, az0;
        public float acc;
        public int uid;                // the part's flightID
        public float rateK = 1f;       // spawn-rate scale from bell size
    }
}

/*
 * Builds and draws one smoke trail per engine. Feed runs each physics frame: it derives the puff
 * size, lifetime and density from pressure, height above ground and thrust, and stores a new
 * anchor puff in body-relative latitude, longitude and altitude whenever the head has moved far
 * enough or waited long enough. Tick ages and culls the puffs and breaks the chain when no Feed
 * came that frame, so fed must be set by Feed before Tick reads it. Render turns the anchors into
 * world-space nodes with wind, meander and rise, then either hands them to VolumeColumn or builds
 * a mesh of camera-sorted billboard puffs with shared static buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke {

    public class SmokeTrail {
        public readonly CelestialBody body;
        public readonly SmokeProfile  prof;
        public bool fed, Dead;

        /// <summary>
        /// Anchors are kept in body coordinates so they stay fixed to the ground as the world frame
        /// moves; s is arc length along the linked chain and drives the meander and billow noise,
        /// and linked means the puff joins the one before it.
        /// </summary>
        struct Pt { public double lat, lon, alt; public float age, life, r0, dens, seed, s, alt0; public bool linked; }
        readonly List<Pt> pts = new List<Pt>();
        float emitTimer, sParam;
        double pLat, pLon, pAlt; bool hasP;
        float speedEst;
        double refLat, refLon, refAlt; bool hasRef;
        /// <summary>
        /// Starts true so the first emitted puff opens a new chain instead of linking to nothing.
        /// </summary>
        bool breakNext = true;

        // live state for the matching shader flame
        public bool Empty => pts.Count == 0;
        public Vector3 FlamePos => flamePos;
        public float FlameR => flameR;
        public float FlameInt => flameInt;
        public Vector3 sideRef = Vector3.right;   // body-face direction under the stack, for the plume
        /// <summary>
        /// Cleared by the ascent pass on any render where no head was fed that frame.
        /// </summary>
        public readonly List<Vector4> nozzles = new List<Vector4>();   // per-engine xyz + exit radius
        public readonly List<Vector3> nozzleDirs = new List<Vector3>(); // per-engine exhaust axis (for flap)
        RaycastHit gHit;

        public SmokeTrail(CelestialBody body, SmokeProfile prof)
        { this.body = body; this.prof = prof; }

        public void Dispose()
        { if (mesh != null) UnityEngine.Object.Destroy(mesh); mesh = null; }

        // ---- inlined noise: no per-puff method calls ----
        static float Hash1(float x) { float v = Mathf.Sin(x) * 43758.5453f; return v - Mathf.Floor(v); }
        /// <summary>
        /// Value noise in [-1, 1]: hashed values at the integers around x are blended with a
        /// smoothstep weight, and k offsets the hash so different k give independent channels.
        /// </summary>
        static float VNoise(float x, float k) {
            float i = Mathf.Floor(x), f = x - i; f = f * f * (3f - 2f * f);
            float a = Hash1(i * 12.9898f + k * 78.233f), b = Hash1((i + 1f) * 12.9898f + k * 78.233f);
            return (a + (b - a) * f) * 2f - 1f;
        }

        /// <summary>
        /// Takes the smaller of the sea-level altitude and the ground distance from a ray cast
        /// downward from 1 m above pos; the 1 is subtracted back off the hit distance. Terrain more
        /// than 600 m below leaves the altitude unchanged.
        /// </summary>
        float ProbeAGL(Vector3d pos, double alt) {
            float agl = (float)alt;
            Vector3 rel = (Vector3)(pos - body.position), up = rel.normalized;
            if (Physics.Raycast((Vector3)pos + up, -up, out aglHit, 600f, VSSettings.groundMask, QueryTriggerInteraction.Ignore))
                agl = Mathf.Min(agl, aglHit.distance - 1f);
            return agl;
        }

        // ======================================================================
        // FEED: once per physics frame per engine
        // ======================================================================
        public void Feed(Vector3d pos, Vector3 dir, float thrust, float maxThrust,
            float rScale, float dScale, float nozzleRadius, float dt) {
            fed = true;
            headFed = false;
            flamePos = (Vector3)pos;

            double alt = body.GetAltitude(pos);
            double pAtm = body.GetPressure(alt) / 101.325; // kPa→atm
            // Maps 0.004 atm to 0 and 0.1 atm to 1, then applies the 0.7 power; for example 0.052
            // atm gives 0.5, which becomes about 0.62.
            float atm = Mathf.Clamp01((float)((pAtm - 0.004) / 0.096));
            atm = Mathf.Pow(atm, 0.7f);
            // Near vacuum emits nothing and marks a break, so puffs from before and after a gap
            // never link.
            if (atm < 0.01f) { breakNext = true; return; }

            float agl01 = 1f;
            if (VSSettings.minAGL > 0f) {
                float agl = ProbeAGL(pos, alt);
                if (VSSettings.minAGLFade > 0.01f) {
                    // Smoothstep fade over minAGLFade metres above minAGL; when the fade width is
                    // near zero it becomes a hard cutoff instead.
                    float t = Mathf.Clamp01((agl - VSSettings.minAGL) / VSSettings.minAGLFade);
                    agl01 = t * t * (3f - 2f * t);
                } else agl01 = agl >= VSSettings.minAGL ? 1f : 0f;
                // Clears hasP so the speed estimate does not see a jump when emission resumes.
                if (agl01 <= 0f) { breakNext = true; flameInt = 0f; hasP = false; return; }
            }

            float force = Mathf.Clamp01(thrust / Mathf.Max(maxThrust, 0.001f));
            // Size grows with maxThrust to the power 0.4: 1000 gives about 15.8, so about 4 m
            // before the profile and setting scales.
            float r0 = 0.25f * Mathf.Pow(Mathf.Max(maxThrust, 1f), 0.4f) * prof.radius
                       * rScale * VSSettings.radiusScale;
            startR = VSSettings.coneAngle > 0f && nozzleRadius > 0f ? nozzleRadius * VSSettings.nozzleScale : 0f;
            // Keeps the starting puff at least 1.3 times the nozzle exit radius when the cone is
            // active.
            if (startR > 0f) r0 = Mathf.Max(r0, 1.3f * startR);
            unit = startR > 0f ? startR : r0;      // unit length / distance scale
            // Thin air widens puffs: 0.5 atm or more gives 1, 0.25 atm gives 2 and vacuum gives 3.
            float grow = 1f + 2f * (1f - Mathf.Clamp01((float)(pAtm / 0.5)));
            float life = prof.lifetime * VSSettings.lifetimeScale * Mathf.Lerp(6f, 22f, atm);
            float dens = prof.density * dScale * VSSettings.densityScale * atm
                         * Mathf.Pow(force, 0.7f) * agl01;

            flameR   = Mathf.Max(8f, 11f * r0);
            flameInt = VSSettings.flameGlow * prof.glow * atm * force;

            // Ground straight ahead along the exhaust thins the smoke by up to groundFade.
            dens *= 1f - VSSettings.groundFade * ProbeGround(pos, dir, r0);
            lastR0 = r0;

            // the nozzle exit region, raymarched by the mesher under the cap
            Vector3d head = pos + (Vector3d)(dir * (VSSettings.startOffset * unit));
            headPos = (Vector3)head;
            headDens = dens;
            headR0 = r0 * grow;
            headLife = life;
            headFed = true;

            // Tracks speed and sets the reference point from the head position, not the engine
            // position, so the spacing and noise frame follow where puffs are actually placed.
            UpdateSpeed(head, dt);
            if (!hasRef) {
                refLat = body.GetLatitude(head); refLon = body.GetLongitude(head);
                refAlt = body.GetAltitude(head); hasRef = true;
            }

            emitTimer += dt;

            // ---- anchor cadence: follow desired arc-length spacing ----
            if (emitTimer < VSSettings.minEmitInterval) return;

            // desired spacing so the trail is roughly continuous on screen
            float desired = Mathf.Max(1f, 0.6f * r0);
            // Also spreads the puff budget over one lifetime of travel: speed 300, life 10 and
            // maxPuffsPerTrail 200 give 3000/170, about 17.6 m.
            desired = Mathf.Max(desired, speedEst * life /
                      Mathf.Max(60f, 0.85f * VSSettings.maxPuffsPerTrail));

            bool doEmit = false;
            float dd = 0f;
            // A pending break or an empty trail always emits at once, so a new chain starts the
            // moment feeding resumes.
            if (pts.Count == 0 || breakNext) doEmit = true;
            else {
                Pt last = pts[pts.Count - 1];
                Vector3d lw = body.GetWorldSurfacePosition(last.lat, last.lon, last.alt);
                dd = (float)(head - lw).magnitude;
                if (dd >= desired) doEmit = true;
                else {
                    // time fallback so a hovering stack still breathes
                    float tGate = desired / Mathf.Max(0.2f * VSSettings.windSpeed, 1f);
                    tGate = Mathf.Clamp(Mathf.Max(tGate, life /
                            Mathf.Max(60f, 0.85f * VSSettings.maxPuffsPerTrail)),
                            VSSettings.minEmitInterval, 1.5f);
                    if (emitTimer >= tGate) doEmit = true;
                }
            }

            if (doEmit) {
                Pt p = new Pt();
                p.lat = body.GetLatitude(head);
                p.lon = body.GetLongitude(head);
                p.alt = body.GetAltitude(head);
                float re = r0 * grow * UnityEngine.Random.Range(0.9f, 1.15f);
                p.age = 0f; p.life = life; p.dens = dens;
                // Makes the radius cover at least 0.3 of the spacing so neighbours overlap, but
                // never more than four times the jittered radius.
                p.r0 = Mathf.Max(re, Mathf.Min(0.3f * desired, 4f * re));
                p.seed = UnityEngine.Random.value * 10f;
                p.alt0 = (float)p.alt;
                p.linked = !breakNext && pts.Count > 0;
                // Arc length accumulates only along linked puffs; a break keeps the previous
                // value, so the noise carries on without a jump.
                if (p.linked) sParam += dd;
                p.s = sParam;
                // Thins the list before adding, so the count after Add can equal the limit.
                if (pts.Count >= VSSettings.maxPuffsPerTrail) Decimate();
                pts.Add(p);
                breakNext = false;
                emitTimer = 0f;
            }
        }

        // keep every other cell in the older half; coarser reconstruction upstream
        void Decimate() {
            // Only indices below 60 % of the count can be dropped; of those, odd linked entries
            // go, while the last entry and unlinked ones stay. With 10 entries, indices 1, 3 and 5
            // can go. Kept entries are compacted in place through w, so the order is preserved.
            int n = pts.Count, mid = (int)(n * 0.6f), w = 0;
            for (int i = 0; i < n; i++) {
                if (i >= mid || (i & 1) != 1 || i == n - 1 || !pts[i].linked) pts[w++] = pts[i];
            }
            pts.RemoveRange(w, n - w);
        }

        RaycastHit aglHit;

        float ProbeGround(Vector3d pos, Vector3 dir, float r0) {
            if (VSSettings.groundFade <= 0f || prof.groundEffect <= 0f) return 0f;
            // The ray reaches at least 30 m or 16 radii; the return value is a smoothstep of
            // closeness, so 1 means ground at the nozzle and 0 means nothing within range.
            float range = Mathf.Max(30f, 16f * r0);
            if (!Physics.Raycast((Vector3)pos, dir, out gHit, range,
                    VSSettings.groundMask, QueryTriggerInteraction.Ignore)) return 0f;
            float a = 1f - Mathf.Clamp01(gHit.distance / range);
            return a * a * (3f - 2f * a);
        }

        void UpdateSpeed(Vector3d ep, float dt) {
            if (hasP && dt > 0.0001f) {
                Vector3d lw = body.GetWorldSurfacePosition(pLat, pLon, pAlt);
                Vector3d dl = ep - lw;
                // Speed is capped at 4000 m/s and smoothed with a 10 % step per call, so a
                // teleport or a first frame after a reset cannot spike the spacing.
                float s = Mathf.Min((float)(dl.magnitude / dt), 4000f);
                speedEst = Mathf.Lerp(speedEst, s, 0.1f);
            }
            // Stored in body coordinates so the next frame measures true movement against the
            // surface.
            pLat = body.GetLatitude(ep); pLon = body.GetLongitude(ep); pAlt = body.GetAltitude(ep);
            hasP = true;
        }

        static bool IsDeadPt(Pt p) => p.age >= p.life;
        static readonly Predicate<Pt> DeadPred = IsDeadPt;

        // ======================================================================
        // TICK: ages, cone fade, cleanup
        // ======================================================================
        public void Tick(float dt) {
            bool wasFed = fed;
            // Cleared before anything else so an unfed frame is seen on the next Tick even if an
            // exception follows.
            fed = false;   // FIRST
            if (!wasFed) {
                breakNext = true;
                flameInt = 0f;          // every return path that didn't Feed → flame off
                hasP = false;
                speedEst = 0f;
                headFed = false;
            }
            // Moves 2 per second, so a switch from plume to free puffs and back takes half a
            // second.
            coneK = Mathf.MoveTowards(coneK, wasFed ? 1f : 0f, dt * 2f);
            if (dt > 0f) {
                for (int i = 0; i < pts.Count; i++) {
                    Pt p = pts[i]; p.age += dt; pts[i] = p;
                }
                // Uses a cached delegate so removal does not allocate each frame.
                pts.RemoveAll(DeadPred);
            }
            // An empty trail drops its reference and arc length, so the next emission sets a fresh
            // noise frame.
            if (pts.Count == 0) { hasRef = false; sParam = 0f; }
            // Dead needs both no feed and no puffs left, so an engine that cuts out keeps
            // rendering until its smoke has aged away.
            Dead = !wasFed && pts.Count == 0;
        }

        // ======================================================================
        // RENDER: full ascent group, far-first
        // ======================================================================
        struct Node { public Vector3 anchor; public float age, life, r0, dens, alt0, s; public bool linked; }

        // reused across frames
        static readonly List<Node> nodes = new List<Node>(512), exp = new List<Node>(512);
        /// <summary>
        /// Static buffers shared by every trail: each Render clears and refills them, so one
        /// trail's mesh must be fully built before another trail renders.
        /// </summary>
        static readonly List<DrawPuff> tmp = new List<DrawPuff>(1024);
        static readonly List<Vector3> V = new List<Vector3>(2048);
        static readonly List<Vector2> U0 = new List<Vector2>(2048);
        static readonly List<Vector4> U1 = new List<Vector4>(2048);
        static readonly List<Vector4> U2 = new List<Vector4>(2048);
        static readonly List<Vector4> U3 = new List<Vector4>(2048);
        static readonly List<Color32> C = new List<Color32>(2048);
        static readonly List<int> TR = new List<int>(4096);
        static readonly Comparison<DrawPuff> FarFirst = (a, b) => b.d2.CompareTo(a.d2);
        static readonly Vector2[] corners = { new Vector2(-1,-1), new Vector2(1, -1), Vector2.one,
            new Vector2(-1, 1) };
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        Mesh mesh;
        /// <summary>
        /// Per-trail arrays that only grow, with 64 spare slots, so the precompute loop never
        /// writes past them.
        /// </summary>
        Vector3[] scratchW = new Vector3[0], scratchD = new Vector3[0];
        float[] scratchR = new float[0], scratchDn = new float[0], scratchA = new float[0];
        Vector3 flamePos; float flameR, flameInt;
        float lastR0 = 1f, unit = 1f, startR;
        bool headFed;
        Vector3 headPos; float headDens, headR0, headLife;
        float coneK = 1f;   // 0 = plume, 1 = free (Lagrangian) puffs

        Vector3 Place(ref Node n, NoiseFrame nf, Vector3 wind, float hLift, out Vector3 D) {
            float age = n.age;
            // Wind grows with the height at which the puff was emitted: at hLift 10500 m, a puff
            // from 5250 m gets a factor of 0.85, rising from 0.2 at the surface to 1.5 at hLift
            // and above.
            float wUp = Mathf.Clamp01(n.alt0 / hLift);
            float wFac = 0.2f + 1.3f * wUp * wUp * (3f - 2f * wUp);
            D = wind * (wFac * age);
            // Meander grows with the square root of age and is sampled on arc length, so
            // neighbouring puffs bend together into one smooth wandering line.
            float m = VSSettings.meander * 3f * Mathf.Sqrt(age);
            D += nf.east * (VNoise(n.s / 350f, 1f) * m) + nf.north * (VNoise(n.s / 350f, 7f) * m);
            float md = m * VSSettings.meanderDetail;
            if (md > 0f)
                D += nf.east * (VNoise(n.s / 85f, 3f) * md) + nf.north * (VNoise(n.s / 85f, 11f) * md);
            // Rise stops after 8 s of age.
            return n.anchor + D
                 + nf.up * (prof.rise * 0.5f * Mathf.Min(age, 8f));
        }

        /// <summary>
        /// The ascent group: far-to-near, lifting advecting drifting billowing puffs in this
        /// trail's own tangent frame. Plume cell = old trail puff; free region = Lagrangian.
        /// </summary>
        void CollectAscent(Vector3 camPos, NoiseFrame nf) {
            int n0 = pts.Count;
            if (n0 == 0) return;

            float az = VSSettings.windAzimuth * Mathf.Deg2Rad;
            Vector3 wind = (nf.east * Mathf.Cos(az) + nf.north * Mathf.Sin(az)) * VSSettings.windSpeed;
            // Falls back to 70 km when the body reports no atmosphere depth.
            float H1 = body.atmosphereDepth > 1 ? (float)body.atmosphereDepth : 70000f;
            float hLift = 0.15f * H1;                                       // NB: not ambient scale height
            float fade = 1.6f * prof.growth * VSSettings.growthScale;

            bool useCone = VSSettings.coneAngle > 0 && startR > 0 && coneK > 0.001f;
            float kgr = Mathf.Tan(VSSettings.coneAngle * Mathf.Deg2Rad);
            // breakup distance from r≈1.7 R0 − startR, so radius is monotonic into it
            float bDist = Mathf.Max((1.7f * lastR0 - startR) / Mathf.Max(kgr, 0.001f), 1f);
            float chainGap = Mathf.Max(1f, 0.3f * lastR0);   // max virtual-cell spacing
            float fi = Mathf.Max(VSSettings.fadeIn, 0.01f);

            nodes.Clear();
            for (int i = 0; i < n0; i++) {
                Pt p = pts[i];
                Node nd = new Node {
                    anchor = (Vector3)body.GetWorldSurfacePosition(p.lat, p.lon, p.alt),
                    age = p.age, life = p.life, r0 = p.r0, dens = p.dens,
                    alt0 = p.alt0, s = p.s, linked = p.linked
                };
                nodes.Add(nd);
            }
            // live plume head: a node at the nozzle end of the cell chain, so the first cell emerges
            // from it instead of appearing as a standalone puff
            if (useCone && headFed && !breakNext) {
                Node last = nodes[nodes.Count - 1];
                Node h = new Node { anchor = headPos, age = 0f, life = headLife, r0 = headR0,
                    dens = headDens, alt0 = (float)body.GetAltitude(headPos) };
                h.s = last.s + (headPos - last.anchor).magnitude;
                h.linked = true;
                nodes.Add(h);
            }
            int N = nodes.Count;

            // Short cells are radially uniform blobs, so the exit plan with its petals reads as
            // floating rings at fixed altitude. Splitting any linked span whose midpoint is inside
            // the plume length into sub-cells makes every slice join its own neighbours; each is a
            // thin disc with the petal noise interpolating between them, so the exit structure sits
            // on the trajectory instead of stacking. Only cells still in the plume are touched.
            if (useCone) {
                exp.Clear();
                Node pn = nodes[0];
                Vector3 prev = Place(ref pn, nf, wind, hLift, out _);
                exp.Add(pn);
                for (int i = 1; i < N; i++) {
                    Node n = nodes[i];
                    Vector3 w = Place(ref n, nf, wind, hLift, out _);
                    if (n.linked) {
                        float L = (w - prev).magnitude;
                        // A span is split when it overlaps the plume length plus 5 % and is longer
                        // than chainGap: with chainGap 1.2 a 5 m span becomes 5 pieces, with 4 new
                        // nodes, and never more than 10 pieces.
                        if (((prev + w) * 0.5f - headPos).magnitude - L * 0.5f < bDist * 1.05f && L > chainGap) {
                            int seg = Mathf.Min(Mathf.CeilToInt(L / chainGap), 10);
                            for (int q = 1; q < seg; q++) {
                                float t = (float)q / seg;
                                // Sub-nodes take the lifetime of the earlier node and interpolate
                                // everything else, so they age and fade with the span they fill.
                                Node s = new Node {
                                    anchor = Vector3.Lerp(pn.anchor, n.anchor, t),
                                    age = Mathf.Lerp(pn.age, n.age, t), life = pn.life,
                                    dens = Mathf.Lerp(pn.dens, n.dens, t), alt0 = Mathf.Lerp(pn.alt0, n.alt0, t),
                                    r0 = Mathf.Lerp(pn.r0, n.r0, t), s = Mathf.Lerp(pn.s, n.s, t), linked = true
                                };
                                exp.Add(s);
                            }
                        }
                    }
                    exp.Add(n);
                    pn = n; prev = w;
                }
                nodes.Clear();
                nodes.AddRange(exp);
            }
            N = nodes.Count;

            // precompute
            if (scratchW.Length < N + 64) {
                scratchW = new Vector3[N + 64]; scratchD = new Vector3[N + 64];
                scratchR = new float[N + 64]; scratchDn = new float[N + 64]; scratchA = new float[N + 64];
            }
            for (int i = 0; i < N; i++) {
                Node n = nodes[i];
                float age = n.age;
                float aN = Mathf.Clamp01(age / n.life);
                // Growth follows age to the power 0.8: at 3 s the radius is (1 + fade) times r0.
                float r = n.r0 * (1f + fade * Mathf.Pow(age / 3f, 0.8f));
                Vector3 cen = Place(ref n, nf, wind, hLift, out Vector3 D);

                if (useCone) {
                    float r0Vis = startR;
                    float dist = (cen - headPos).magnitude;
                    float d = (r0Vis + dist * kgr) / Mathf.Max(n.r0, 0.001f);     // ≈ radius/R0
                    // Soft minimum of d and 1: d 0.5 gives about 0.49 and d 3 gives about 0.997,
                    // so near the nozzle the radius follows the cone and further out it settles at
                    // the free-puff size. coneK blends this in.
                    float k = d / Mathf.Pow(1f + d * d * d * d, 0.25f);           // plume → free cap
                    r *= Mathf.Lerp(1f, k, coneK);
                }

                // local structure
                float localN = 1f;
                if (VSSettings.billow > 0f) {
                    float bb = Mathf.Clamp01(age / 6f); bb = bb * bb * (3f - 2f * bb);
                    float roll = 0.28f * VNoise(n.s / 60f, 5f) + 0.14f * VNoise(n.s / 23f, 9f);
                    r *= 1f + VSSettings.billow * bb * roll;                      // jagged releasing front
                    localN = 1f + 0.3f * VSSettings.billow * bb * VNoise(n.s / 37f, 3f);
                }

                float fin = Mathf.Clamp01(age / fi);
                float fout = Mathf.Pow(1f - aN, 1.5f);
                // Density falls as the puff spreads, with dilution as the exponent; the radius is
                // floored at 0.3 r0 so a pinched plume cannot raise density more than that ratio
                // allows. fin ramps in over fadeIn seconds and fout falls to 0 at end of life.
                float denF = n.dens * Mathf.Pow(n.r0 / Mathf.Max(r, 0.3f * n.r0), VSSettings.dilution)
                             * fin * fout * localN;

                scratchR[i] = r;
                scratchDn[i] = denF;
                scratchA[i] = aN;
                scratchD[i] = D;
                scratchW[i] = cen;
            }

            // When the volume renderer is ready it draws the whole column from the precomputed
            // arrays and no billboards are made.
            if (VolumeColumn.Ready && N > 1) {
                bool[] link = new bool[N];
                for (int i = 0; i < N; i++) link[i] = nodes[i].linked;
                if (!headFed) { nozzles.Clear(); nozzleDirs.Clear(); }
                string pn = prof.name ?? "";
                Color baseCol = pn == "Hydrolox" ? new Color(0.75f, 0.8f, 1.4f)
                              : pn == "Methalox" ? new Color(1.2f, 0.75f, 1.1f)
                              : pn == "Solid" ? new Color(1.6f, 1.25f, 0.7f)
                              : new Color(1.6f, 0.85f, 0.35f);
                // Alpha follows flameInt, so the hot core dims and disappears with the flame.
                baseCol.a = Mathf.Clamp01(1.2f * flameInt);   // the core is the hot flame, dimmed with it
                VolumeColumn.Draw(scratchW, scratchR, scratchDn, scratchD, link, N,
                    prof.color, nf, headPos, nozzles, nozzleDirs, baseCol,
                    (Vector3)body.position, (float)body.Radius);
                return;
            }

            for (int i = 0; i < N; i++) {
                Node n = nodes[i];
                float denF = scratchDn[i];
                if (flameInt > 0.02f && VSSettings.startFade > 0f) {
                    // While the flame is lit, puffs within startFade units of the head are
                    // smoothly faded out.
                    float f = (scratchW[i] - headPos).magnitude / (VSSettings.startFade * unit);
                    f = Mathf.Clamp01(f); f = f * f * (3f - 2f * f);              // smoothstep
                    denF *= f;
                }
                if (denF < 0.004f) continue;
                Vector3 cen = scratchW[i];
                float r = scratchR[i], aN = scratchA[i];
                // Averaging with the previous cell's radius keeps the joins along the plume tube
                // from stepping.
                if (useCone && i > 0 && n.linked) r = 0.5f * (scratchR[i - 1] + r);

                // axis = smoothed curve tangent. Cap centres are pulled apart by the petal noise,
                // so a per-cell planet-up axis reads as rings floating at fixed altitude; rotating
                // the axis over about half a radius turns that into one tube. Falls back to planet-up
                // where the curve is degenerate, and for isolated cells.
                Vector3 axis; float hl;
                if (i > 0 && n.linked) {
                    Vector3 wP = scratchW[i - 1];
                    Vector3 dP = cen - wP;
                    float seg = dP.magnitude;
                    if (seg > 0.05f) {
                        // Short segments keep mostly planet-up and those longer than half a radius
                        // turn fully to the tangent; the puff is then centred between the two caps
                        // and stretched to reach both.
                        float wp = Mathf.SmoothStep(0f, 1f, seg / (0.5f * r));
                        axis = Vector3.Lerp(nf.up, dP / seg, wp).normalized;
                        hl = Mathf.Max(seg, r * 0.9f);
                        cen = (wP + cen) * 0.5f;                   // centroid of the two caps
                    } else { axis = nf.up; hl = r; }
                } else { axis = nf.up; hl = r; }

                float d2 = (cen - camPos).sqrMagnitude;
                // Compares squared distances, so no square root is taken per puff.
                if (d2 > VSSettings.maxDrawDistance * VSSettings.maxDrawDistance) continue;

                DrawPuff dp = new DrawPuff {
                    cen = cen, ax = axis, hl = hl, r = r, dens = denF,
                    seed = n.age, age01 = aN, pn = scratchD[i], ps = 0f,
                    d2 = d2, col = new Color32(0, 0, 0, 0)   // colour comes from the uniform tint
                };
                tmp.Add(dp);
            }
        }

        public void Render(Material mat, Vector3 camPos) {
            // Needs a reference point because the noise frame is built from it; it is cleared
            // whenever the trail empties.
            if (Empty || !hasRef) return;
            NoiseFrame nf = NoiseFrame.Build(body, refLat, refLon, refAlt);

            tmp.Clear();
            CollectAscent(camPos, nf);
            int n = tmp.Count;
            if (n == 0) return;
            // Sorting far to near makes nearer puffs come later in the index buffer.
            tmp.Sort(FarFirst);

            V.Clear(); U0.Clear(); U1.Clear(); U2.Clear(); U3.Clear(); C.Clear(); TR.Clear();
            Vector3 mn = new Vector3(1e30f, 1e30f, 1e30f), mx = new Vector3(-1e30f, -1e30f, -1e30f);
            for (int i = 0; i < n; i++) {
                DrawPuff d = tmp[i];
                Vector4 u1 = new Vector4(d.r, d.dens, d.seed, d.age01);
                Vector4 u2 = new Vector4(d.ax.x, d.ax.y, d.ax.z, d.hl);
                Vector4 u3 = new Vector4(d.pn.x, d.pn.y, d.pn.z, d.ps);
                for (int k = 0; k < 4; k++) {
                    // All four corners share the puff centre; the corner sign in UV0 tells the
                    // shader which way to expand the quad, and UV1 to UV3 carry size, density,
                    // axis and drift.
                    V.Add(d.cen); U0.Add(corners[k]); U1.Add(u1); U2.Add(u2); U3.Add(u3); C.Add(d.col);
                }
                int b = i * 4;
                TR.Add(b); TR.Add(b + 1); TR.Add(b + 2); TR.Add(b); TR.Add(b + 2); TR.Add(b + 3);
                // The vertices all sit at puff centres, so the bounds are widened by 1.3 times the
                // larger of half-length and radius to cover the expanded quads, otherwise Unity
                // could cull visible smoke.
                float e = Mathf.Max(d.hl, d.r) * 1.3f;
                mn = Vector3.Min(mn, d.cen - new Vector3(e, e, e));
                mx = Vector3.Max(mx, d.cen + new Vector3(e, e, e));
            }

            if (mesh == null) { mesh = new Mesh(); mesh.MarkDynamic(); }
            mesh.Clear();
            mesh.SetVertices(V);
            mesh.SetUVs(0, U0); mesh.SetUVs(1, U1); mesh.SetUVs(2, U2); mesh.SetUVs(3, U3);
            mesh.SetColors(C);
            mesh.SetTriangles(TR, 0, false);
            Bounds bounds = new Bounds();
            bounds.SetMinMax(mn, mx);
            mesh.bounds = bounds;

            mpb.Clear();
            mpb.SetColor("_VS_Tint", prof.color);
            mpb.SetVector("_VS_NoiseO", new Vector4(nf.origin.x, nf.origin.y, nf.origin.z, 0f));
            mpb.SetMatrix("_VS_NoiseM", nf.worldToPlanet);
            // A zero flame vector disables the flame term when the glow is too faint.
            if (flameInt > 0.02f) {
                mpb.SetVector("_VS_Flame", new Vector4(flamePos.x, flamePos.y, flamePos.z, flameR));
                mpb.SetColor("_VS_FlameCol", new Color(1.0f, 0.58f, 0.25f, 1f) * (1.5f * flameInt));
            } else mpb.SetVector("_VS_Flame", Vector4.zero);

            Graphics.DrawMesh(mesh, Matrix4x4.identity, mat, 0, null, 0, mpb);
        }
    }
}

// One test per job of the plug-in, each through the scene as the game builds it.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VolumetricSmoke.Tests
{
    /// <summary>
    /// These tests all read and change static state: Graphics.calls, MonoBehaviour.all,
    /// Application.platform, VSSettings and the cached fields of ShaderLoader and NoiseGen. xUnit
    /// runs the methods of one class one at a time, so each test sees only what it sets up itself
    /// and what a previous test left in those statics.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void FiringEngineDrawsTrailThatAgesOutAfterCutoff()
        {
            using (Scene s = new Scene())
            {
                ModuleEngines e = s.Rocket();
                s.Start();
                Scene.Fire(e);
                s.Play(3f);
                // Graphics.calls is cleared at the start of each frame, so it holds the calls of
                // the last played frame only. Assert.Single therefore means exactly one trail in
                // that frame.
                DrawCall trail = Assert.Single(Scene.Trails);
                Assert.True(trail.vertexCount >= 4);

                e.EngineIgnited = false;
                s.Play(1f);
                // One second after the flame is cut, the trail is still drawn. After a further 25
                // s no draw call of any kind is left.
                Assert.Single(Scene.Trails);   // the smoke outlives the flame
                s.Play(25f);
                Assert.Empty(Graphics.calls);
            }
        }

        [Fact]
        public void SettingsFileSetsValuesAndProfilesAndPartModuleOverrides()
        {
            // The settings text sets renderQueue and defines a PROFILE named Blue with priority 50
            // and a blue color. The engine has no module of its own, yet its trail takes both
            // values, so the profile is applied to it.
            using (Scene s = new Scene("renderQueue = 3500\nPROFILE\n{\nname = Blue\npriority = 50\ncolor = 0, 0, 1, 1\n}"))
            {
                ModuleEngines e = s.Rocket();
                s.Start();
                Scene.Fire(e);
                s.Play(1f);
                DrawCall trail = Assert.Single(Scene.Trails);
                Assert.Equal(3500, trail.material.renderQueue);
                Assert.Equal(new Color(0f, 0f, 1f, 1f), trail.properties.GetColor("_VS_Tint"));
            }
            using (Scene s = new Scene())
            {
                // The three engines sit 100 apart and each gets one override. Only the engine
                // named to the Solid profile draws: disable = true and densityScale = 0 each leave
                // their engine without a trail.
                ModuleEngines named = s.AddEngine(Vector3.zero), off = s.AddEngine(new Vector3(100f, 0f, 0f)),
                    thin = s.AddEngine(new Vector3(-100f, 0f, 0f));
                named.gameObject.AddComponent<ModuleVolumetricSmoke>().profile = "Solid";
                off.gameObject.AddComponent<ModuleVolumetricSmoke>().disable = true;
                thin.gameObject.AddComponent<ModuleVolumetricSmoke>().densityScale = 0f;
                s.Start();
                foreach (ModuleEngines e in new[] { named, off, thin }) Scene.Fire(e);
                s.Play(1f);
                DrawCall trail = Assert.Single(Scene.Trails);
                Assert.Equal(new Color(0.95f, 0.93f, 0.9f, 1f), trail.properties.GetColor("_VS_Tint"));
            }
        }

        [Fact]
        public void VolumeColumnDrawsTheTrailAsOneColumn()
        {
            using (Scene s = new Scene("volumeColumn = true"))
            {
                ModuleEngines e = s.Rocket();
                s.Start();
                Scene.Fire(e);
                s.Play(3f);
                DrawCall column = Assert.Single(Scene.Trails);
                Assert.Same(VolumeColumn.LightSource, column.material);
                // In column mode the whole trail is one call with the shared LightSource material.
                // The checks pin the w of _VS_Body, an opaque flame core, and one entry in
                // _VS_Nozzles for this rocket.
                Assert.Equal(600000f, column.properties.GetVector("_VS_Body").w);
                Assert.True(column.properties.GetColor("_VS_Core").a > 0.5f);   // the lit flame core
                Assert.Single(column.properties.GetVectorArray("_VS_Nozzles"));
            }
        }

        [Fact]
        public void VabRocketOnThePadVentsVapor()
        {
            using (Scene s = new Scene())
            {
                s.Rocket();
                s.Rollout(EditorFacility.VAB);
                s.Start();
                s.Play(2f);
                DrawCall vapor = Assert.Single(Scene.Vapor);
                // The engine is never fired, so there is no trail. Rolling out from the VAB alone
                // gives one vapor draw of at least 20 vertices.
                Assert.True(vapor.vertexCount >= 4 * 5);
                Assert.Empty(Scene.Trails);
            }
        }

        [Fact]
        public void VabOriginIsResolvedAtPrelaunchAndKept()
        {
            using (Scene s = new Scene())
            {
                s.Rocket();
                VabOrigin origin = s.Vessel.GetComponent<VabOrigin>();
                s.Rollout(EditorFacility.VAB);
                // The answer is read at rollout and kept on the component. Changing the situation
                // to FLYING and clearing RolloutWatcher.FromVab afterwards still gives true, with
                // origin stored as 1.
                Assert.True(origin.IsFromVab());
                s.Vessel.situation = Vessel.Situations.FLYING;
                RolloutWatcher.FromVab.Clear();
                Assert.True(origin.IsFromVab());
                Assert.Equal(1, origin.origin);
            }
            using (Scene s = new Scene())
            {
                s.Rocket();
                s.Rollout(EditorFacility.SPH);
                Assert.False(s.Vessel.GetComponent<VabOrigin>().IsFromVab());
            }
        }

        [Fact]
        public void StockSmokeOnHandledEnginesIsSwitchedOffAndRegathered()
        {
            using (Scene s = new Scene())
            {
                ModuleEngines e = s.Rocket();
                KSPParticleEmitter smoke = new GameObject("fx_smokeTrail_light").AddComponent<KSPParticleEmitter>();
                smoke.transform.parent = e.transform;
                KSPParticleEmitter flame = new GameObject("fx_exhaustFlame").AddComponent<KSPParticleEmitter>();
                flame.transform.parent = e.transform;
                s.Start();
                s.Play(0.1f);
                // Matching is by emitter name under the engine. The smoke trail emitter gets both
                // emit and enabled off, while the flame emitter is left alone.
                Assert.False(smoke.emit);
                Assert.False(smoke.enabled);
                Assert.True(flame.emit && flame.enabled);

                // A particle system created later is found by the re-gather within 5 s.
                GameObject late = new GameObject("smokePuffs");
                late.transform.parent = e.transform;
                ParticleSystem ps = late.AddComponent<ParticleSystem>();
                // The stub counts Emit(10) because emission starts enabled. After 5.1 s the
                // re-gather has found the system, turned its emission off and cleared its
                // particles to 0.
                ps.Emit(10);
                s.Play(5.1f);
                Assert.False(ps.emission.enabled);
                Assert.Equal(0, ps.particleCount);
            }
        }

        [Fact]
        public void LightingFollowsTheSunAndQualityFollowsFrameRate()
        {
            using (Scene s = new Scene())
            {
                ModuleEngines e = s.Rocket();
                Camera other = new GameObject("Camera 02").AddComponent<Camera>();
                s.Start();
                Material mat = VolumeColumn.LightSource;
                s.Play(0.1f);
                Assert.True(mat.GetColor("_VS_SunColor").r > 1f);
                // Only the camera the scene hands out gets a depth texture. The extra Camera 02
                // keeps None.
                Assert.Equal(DepthTextureMode.Depth, s.Cam.depthTextureMode);
                Assert.Equal(DepthTextureMode.None, other.depthTextureMode);
                // With the sun moved to this point, the red channel of _VS_SunColor drops from
                // above 1 to exactly 0.
                s.Sun.transform.position = new Vector3(0f, -1.4e10f, 0f);
                s.Play(0.1f);
                Assert.Equal(0f, mat.GetColor("_VS_SunColor").r);

                Scene.Fire(e);
                s.Play(5f, 0.1f);   // 10 fps while smoke is drawn
                float low = VSSettings.quality;
                Assert.True(low < 0.8f);
                // The step count is steps times quality with a floor of 5. For example, if steps
                // were 40 and quality 0.1, then 40 × 0.1 = 4, which is raised to 5.
                Assert.Equal(Mathf.Max(5f, VSSettings.steps * low), mat.GetVector("_VS_Params").x, 3);
                s.Play(5f, 0.01f);  // 100 fps
                Assert.True(VSSettings.quality > low + 0.2f);
            }
        }

        [Fact]
        public void ConflictingAssemblyIsLogged()
        {
            using (Scene s = new Scene())
            {
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = "VolumetricSmoke" });
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { name = "smokescreen-extra" });
                s.Start();
                (LogType type, string text) = Assert.Single(s.Log, l => l.text.Contains("superpone"));
                Assert.Equal(LogType.Warning, type);
                Assert.Contains("smokescreen-extra", text);
            }
        }

        /// <summary>
        /// Sets ShaderLoader's private statics so the next Load searches again: the bool field
        /// tried goes back to false and cached goes to null. If either field is renamed, GetField
        /// returns null and the SetValue call throws.
        /// </summary>
        static void ResetShaderLoader()
        {
            foreach (string f in new[] { "tried", "cached" })
            {
                FieldInfo fi = typeof(ShaderLoader).GetField(f, BindingFlags.NonPublic | BindingFlags.Static);
                fi.SetValue(null, fi.FieldType == typeof(bool) ? (object)false : null);
            }
        }

        [Fact]
        public void ShaderComesFromThePlatformBundleOrTheManagerTurnsOff()
        {
            using (Scene s = new Scene())
            {
                ResetShaderLoader();
                s.Start();
                Assert.True(s.Manager.enabled);
                Assert.Equal("VolumetricSmoke/Puff", VolumeColumn.LightSource.shader.name);
            }
            using (Scene s = new Scene())
            {
                ResetShaderLoader();
                // With every file in the Shaders folder deleted, Load gives null and logs an
                // error, and Start then leaves the manager disabled.
                foreach (string f in Directory.GetFiles(Path.Combine(s.Root, "GameData", "VolumetricSmoke", "Shaders"))) File.Delete(f);
                Assert.Null(ShaderLoader.Load());
                Assert.Contains(s.Log, l => l.type == LogType.Error && l.text.Contains("falta el bundle"));
                s.Start();
                Assert.False(s.Manager.enabled);
                ResetShaderLoader();
                RuntimePlatform platform = Application.platform;
                // WindowsEditor is set to reach the unsupported-platform branch. The platform is
                // restored and the loader reset afterwards, since both are statics that later
                // tests read.
                Application.platform = RuntimePlatform.WindowsEditor;
                Assert.Null(ShaderLoader.Load());
                Assert.Contains(s.Log, l => l.type == LogType.Error && l.text.Contains("plataforma no soportada"));
                Application.platform = platform;
                ResetShaderLoader();
            }
        }

        [Fact]
        public void NoiseTextureIsBuiltOnceAndVaries()
        {
            // Clearing NoiseGen's private cache makes Create build a fresh texture instead of
            // returning one left by another test.
            typeof(NoiseGen).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Texture3D tex = NoiseGen.Create(16);
            Assert.Equal(16, tex.width);
            Assert.Equal(16, tex.depth);
            Color[] px = tex.GetPixels();
            // A 16-cube has 16 × 16 × 16 = 4096 pixels. More than 100 distinct red and alpha
            // values rule out a flat fill.
            Assert.Equal(16 * 16 * 16, px.Length);
            Assert.True(px.Select(c => c.r).Distinct().Count() > 100);
            Assert.True(px.Select(c => c.a).Distinct().Count() > 100);
            // A later call with a different size, 32, still returns the first texture: the cache
            // is kept whatever the size asked for. The scene then binds that same texture as
            // _Noise.
            Assert.Same(tex, NoiseGen.Create(32));
            using (Scene s = new Scene())
            {
                s.Start();
                Assert.Same(tex, VolumeColumn.LightSource.GetTexture("_Noise"));
            }
        }
    }
}

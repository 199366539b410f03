/*
 * Runs the program's form and scene end to end under xUnit, reaching their private fields and
 * methods by reflection through Get, Set and Call. Start repeats the start-up order of Main:
 * working directory, form shown, graphics initialised, then InitializeScene. Most tests start
 * there and dispose the form at the end of a using block. They call ProcessNextFrame before
 * DrawScene, then read effect parameters through EffectValue, along with the device's presentation
 * parameters and its PresentCount. The last test runs Main itself, and a WinForms timer ends its
 * message loop.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace Echtzeitgrafik.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// These flags cover public and private, instance and static members, so the helpers reach
        /// a member whatever its access. GetField gives null for an unknown name, so a renamed
        /// field fails as a NullReferenceException rather than as an assertion.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Members).GetValue(target);

        private static void Set(object target, string field, object value) => target.GetType().GetField(field, Members).SetValue(target, value);

        /// <summary>
        /// Invoke wraps any exception from the called method in a TargetInvocationException.
        /// GetMethod throws AmbiguousMatchException if the name is overloaded.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, Members).Invoke(target, args);

        /// <summary>
        /// The parameter is looked up by name first and by semantic only when the name gives null.
        /// </summary>
        private static object EffectValue(Scene scene, string effect, string parameter)
        {
            var fx = Get<Effect>(scene, effect);
            return fx.GetValue(fx.GetParameter(null, parameter) ?? fx.GetParameterBySemantic(null, parameter));
        }

        /// <summary>The form shown and its graphics initialised, then its scene made and loaded, as Main does.</summary>
        private static DX_Form Start()
        {
            // Relative file paths then resolve against the folder the tests run from, not wherever
            // the runner started.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var form = new DX_Form();
            form.Show();
            Assert.True(form.InitializeGraphics());
            Call(form, "InitializeScene");
            return form;
        }

        [Fact]
        public void InitializeGraphics_checks_the_adapter_and_makes_a_windowed_hardware_device()
        {
            using (var form = new DX_Form())
            {
                form.Show();
                Assert.True(form.InitializeGraphics());
                var device = Get<Device>(form, "device");
                // A hardware device with hardware vertex processing and a pure device is expected.
                Assert.Equal(CreateFlags.HardwareVertexProcessing | CreateFlags.PureDevice, device.CreateFlags);
                Assert.True(device.PresentationParameters.Windowed);
                Assert.Equal(DepthFormat.D16, device.PresentationParameters.AutoDepthStencilFormat);
            }
        }

        [Fact]
        public void LoadScene_adds_normals_blends_the_skinned_mesh_and_links_its_bones()
        {
            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                var root = Get<AnimationRootFrame>(scene, "rootFrame").FrameHierarchy;
                // Both meshes are expected to carry normals as well as positions.
                Assert.Equal(VertexFormats.Position | VertexFormats.Normal, Frame.Find(root, "pillar").MeshContainer.MeshData.Mesh.VertexFormat);
                Assert.Equal(VertexFormats.Position | VertexFormats.Normal, Frame.Find(root, "skySphere").MeshContainer.MeshData.Mesh.VertexFormat);

                var flag = (MeshContainerDerived)Frame.Find(root, "flag").MeshContainer;
                // Each vertex of the flag is blended by at most two bones, and its bones fall into
                // two bone combinations.
                Assert.Equal(2, flag.NumberInfluences);
                Assert.Equal(2, flag.NumberAttributes);
                // Combination 0 uses bone 0 only, with -1 marking its unused slot. Combination 1
                // uses bones 0 and 1.
                Assert.Equal(new[] { 0, -1 }, flag.GetBones()[0].BoneId);
                Assert.Equal(new[] { 0, 1 }, flag.GetBones()[1].BoneId);
                // The first bone's offset matrix translates by -30 along X.
                Assert.Equal(-30, flag.GetOffsetMatrices()[0].M41);
                Assert.Equal(new[] { "boneRoot", "boneTip" }, flag.GetFrames().Select(f => f.Name));

                Assert.Equal("camPos", Get<FrameDerived>(scene, "camPosNull").Name);
                Assert.Equal("camInterest", Get<FrameDerived>(scene, "camInterestNull").Name);
                Assert.Equal("hardware", Get<Effect>(scene, "shadowMapEffect").Technique);
                Assert.Equal(16, Get<Vector4[]>(scene, "pcfSampleOffsets").Length);
            }
        }

        [Fact]
        public void ProcessNextFrame_moves_the_sun_through_the_day_and_places_the_camera_and_the_light()
        {
            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                var device = Get<Device>(form, "device");
                // time is in hours / 0.75: 0 is midnight, 8 is six o'clock, 16 noon, 24 six in the evening
                foreach (var (time, low, high) in new[] { (0f, -1f, -0.9f), (8f, -0.05f, 0.05f), (16f, 0.9f, 1f), (24f, -0.05f, 0.05f), (32f, -1f, -0.9f) })
                {
                    // The time is forced before each frame, so a row does not depend on the frames
                    // before it.
                    Set(scene, "time", time);
                    scene.ProcessNextFrame();
                    Assert.InRange(Get<float>(scene, "time") - time, 0f, 1f); // the timer's seconds since the previous frame
                    Assert.InRange(Get<Vector3>(scene, "lightDirection").Y, low, high);

                    // the light looks at the scene's centre and sees its whole bounding sphere
                    var center = Get<Vector3>(scene, "objectCenter");
                    var light = Get<Vector3>(scene, "lightDirection");
                    var radius = Get<float>(scene, "objectRadius");
                    var lightMatrix = Get<Matrix>(scene, "lightMatrix");
                    var c = center;
                    c.TransformCoordinate(lightMatrix);
                    // The scene's centre must land on the light's axis, within 1e-3 in X plus Y.
                    Assert.InRange(Math.Abs(c.X) + Math.Abs(c.Y), 0f, 1e-3f);
                    // This is the point of the bounding sphere nearest the light: the centre moved
                    // by one radius along lightDirection.
                    var near = new Vector3(center.X + light.X * radius, center.Y + light.Y * radius, center.Z + light.Z * radius);
                    near.TransformCoordinate(lightMatrix);
                    // Its depth must not lie before the near plane (1e-3 slack) and must fall in
                    // the first half of the depth range.
                    Assert.InRange(near.Z, -1e-3f, 0.5f);
                }

                // the camera stands at camPos and looks at camInterest, both moved by the scene's centre
                var view = device.Transform.View;
                var eye = Get<FrameDerived>(scene, "camPosNull").CombinedTransformationMatrix;
                var camPos = new Vector3(eye.M41, eye.M42, eye.M43);
                // Under the view matrix, the camera's world position must map to the origin, with
                // squared length at most 1e-3.
                camPos.TransformCoordinate(view);
                Assert.InRange(camPos.X * camPos.X + camPos.Y * camPos.Y + camPos.Z * camPos.Z, 0f, 1e-3f);
                // The camera stands 40 units above the scene's centre, checked to 3 decimal
                // places.
                Assert.Equal(40, eye.M42 - Get<Vector3>(scene, "objectCenter").Y, 3);
            }
        }

        [Fact]
        public void DrawScene_runs_the_shadow_sky_object_and_post_processing_passes_and_presents()
        {
            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                var device = Get<Device>(form, "device");
                scene.ProcessNextFrame();
                scene.DrawScene();

                // These checks trace the chain of passes. The shadow map feeds shadowEffect and
                // shadowBuffer feeds the object pass. hdrTexture feeds the high pass, tempTexture
                // feeds bloom and streaks, and bloomTexture feeds compositing.
                Assert.NotNull(EffectValue(scene, "shadowMapEffect", "LightViewProjection"));
                Assert.Same(Get<Texture>(scene, "shadowMap"), EffectValue(scene, "shadowEffect", "shadowMap"));
                Assert.Equal(0.8f, EffectValue(scene, "skyEffect", "g"));
                Assert.Same(Get<Texture>(scene, "shadowBuffer"), EffectValue(scene, "objectEffect", "shadows"));
                Assert.Equal(0.002f, EffectValue(scene, "objectEffect", "fogDensity"));
                Assert.Same(Get<Texture>(scene, "hdrTexture"), EffectValue(scene, "highPassEffect", "hdrBuffer"));
                Assert.Same(Get<Texture>(scene, "tempTexture"), EffectValue(scene, "bloomEffect", "hdrBuffer"));
                Assert.Same(Get<Texture>(scene, "tempTexture"), EffectValue(scene, "streakEffect", "hdrBuffer"));
                Assert.Same(Get<Texture>(scene, "bloomTexture"), EffectValue(scene, "compositingEffect", "bloomTexture"));
                // One DrawScene must present exactly once.
                Assert.Equal(1, device.PresentCount);
            }
        }

        [Fact]
        public void Shadow_bloom_and_streak_samples_are_spread_and_weighted_as_the_effects_expect()
        {
            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                scene.ProcessNextFrame();
                scene.DrawScene();

                // PCF: a 4x4 grid of shadow-map texel steps round the centre
                var pcf = (Vector4[])EffectValue(scene, "shadowEffect", "pcfSampleOffsets");
                // Scaled by 1024 texels, the X offsets of the first row are -1.5, -0.5, 0.5 and
                // 1.5. Y offsets summing to zero mean the rows balance about the centre.
                Assert.Equal(new[] { -1.5f, -0.5f, 0.5f, 1.5f }, pcf.Take(4).Select(o => o.X * 1024));
                Assert.Equal(0, pcf.Sum(o => o.Y), 5);

                // bloom: the last pass blurs downwards with weights that keep the brightness
                var bloomOffsets = (Vector4[])EffectValue(scene, "bloomEffect", "sampleOffsets");
                var bloomWeights = (float[])EffectValue(scene, "bloomEffect", "sampleWeights");
                Assert.Equal(9, bloomWeights.Length);
                // The weights sum to 1 within 5 decimals, so the blur neither brightens nor
                // darkens.
                Assert.Equal(1, bloomWeights.Sum(), 5);
                // Every X offset is zero, so this pass samples only vertically.
                Assert.All(bloomOffsets, o => Assert.Equal(0, o.X));
                // The ninth tap lies 4 texels away in a quarter-height target. With a height of
                // 600 that is 4 / 150 ≈ 0.0267.
                Assert.Equal(4f / (scene.height / 4), bloomOffsets[8].Y, 5);
                // Tap 4 is the centre and has the largest weight. Taps 3 and 5 mirror each other.
                Assert.True(bloomWeights[4] > bloomWeights[3] && bloomWeights[3] == bloomWeights[5]);

                // streaks: each pass reaches four times as far, and weights fall off with the distance
                var args = new object[] { 2, -1f, 1f, null, null };
                Call(scene, "getStreakSampling", args);
                var offsets = (Vector4[])args[3];
                var weights = (float[])args[4];
                Assert.Equal(4, weights.Length);
                // In this pass samples lie 4 texels apart, so sample 3 is 12 texels away. With a
                // width of 800 that is -12 / 200 = -0.06 in X.
                Assert.Equal(-12f / (scene.width / 4), offsets[3].X, 5);
                Assert.Equal(12f / (scene.height / 4), offsets[3].Y, 5);
                // The weight falls off as 0.96 to the power of the distance: 0.96^12 ≈ 0.613 for
                // 12 texels, and 1 for sample 0.
                Assert.Equal(Math.Pow(0.96, 12), weights[3], 5);
                Assert.Equal(1, weights[0]);
            }
        }

        [Fact]
        public void DoubleClick_switches_to_fullscreen_and_back_and_the_scene_renews_its_targets()
        {
            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                var device = Get<Device>(form, "device");
                var hdr = Get<Texture>(scene, "hdrTexture");

                // The first double-click goes fullscreen at 1024×768 in X8R8G8B8. The scene's
                // hdrTexture must be a new object, showing that its render targets were made again
                // for the new device state.
                Call(form, "OnDoubleClick", EventArgs.Empty);
                Assert.False(device.PresentationParameters.Windowed);
                Assert.Equal(Format.X8R8G8B8, device.PresentationParameters.BackBufferFormat);
                Assert.Equal(1024, device.PresentationParameters.BackBufferWidth);
                Assert.Equal(768, device.PresentationParameters.BackBufferHeight);
                Assert.NotSame(hdr, Get<Texture>(scene, "hdrTexture"));

                // The second double-click returns to an 800×600 window.
                Call(form, "OnDoubleClick", EventArgs.Empty);
                Assert.True(device.PresentationParameters.Windowed);
                Assert.Equal(800, device.PresentationParameters.BackBufferWidth);
                Assert.Equal(600, device.PresentationParameters.BackBufferHeight);
            }
        }

        [Fact]
        public void Resize_hands_the_size_to_the_scene_and_is_harmless_before_it_exists()
        {
            // OnResize runs here on a form whose graphics and scene were never initialised, and it
            // must not throw.
            using (var bare = new DX_Form())
            {
                Call(bare, "OnResize", EventArgs.Empty);
            }

            using (var form = Start())
            {
                var scene = Get<Scene>(form, "scene");
                // The sizes are zeroed first, so the asserts prove that OnResize wrote them.
                scene.width = scene.height = 0;
                Call(form, "OnResize", EventArgs.Empty);
                Assert.Equal(form.Width, scene.width);
                Assert.Equal(form.Height, scene.height);
            }
        }

        [Fact]
        public void Main_draws_frames_while_idle_and_Escape_closes_it_and_disposes_the_device()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Device device = null;
            var ticks = 0;
            // A WinForms timer ticks on the UI thread inside Main's message loop, every 50 ms.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.OfType<DX_Form>().FirstOrDefault();
                // Ticks before the form opens are ignored.
                if (form == null) return;
                device = Get<Device>(form, "device");
                // Escape is sent after three presented frames, or after 100 ticks (about 5
                // seconds) as a limit so the test cannot hang.
                if (device.PresentCount >= 3 || ++ticks > 100)
                {
                    timer.Stop();
                    Call(form, "OnKeyUp", new KeyEventArgs(Keys.Escape));
                }
            };
            timer.Start();

            // Main is static and has no arguments. This call blocks until the form closes.
            typeof(DX_Form).GetMethod("Main", Members).Invoke(null, null);

            timer.Dispose();
            // The message reports the count drawn if fewer than three frames were presented.
            Assert.True(device.PresentCount >= 3, "frames drawn: " + device.PresentCount);
            // Closing through Escape must also dispose the device.
            Assert.True(device.Disposed);
        }
    }
}

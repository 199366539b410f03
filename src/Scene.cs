/*
 * Renders an animated scene loaded from an .x frame hierarchy with shadow mapping, an atmospheric
 * sky and a bloom-and-streak post process, using Managed DirectX effects. LoadScene loads the
 * hierarchy, links skin bones to frames, loads the effect files and creates the render targets
 * through OnDeviceReset, so the device, width and height must already be set when it is called.
 * Each frame, ProcessNextFrame advances time, animation, frame matrices, camera and sky values.
 * DrawScene then walks the hierarchy three times, with a different currentPassType each time,
 * before the post-process chain writes to the back buffer. Each pass reads textures that earlier
 * passes wrote, so the order in DrawScene matters.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Drawing;

namespace Echtzeitgrafik
{
    public partial class Scene
    {
        //order of the passes
        enum PassType
        {
            /// <summary>
            /// DrawScene sets currentPassType to each value in this order before it walks the
            /// hierarchy. DrawMeshContainer switches on it to pick the effect for non-skinned
            /// meshes; skinned meshes ignore it.
            /// </summary>
            ShadowMap,
            Shadowing,
            Surface
        };
            
        //definition of objects
        private Device device; //device object
	    /// <summary>
	    /// Holds both the frame tree walked by DrawFrame, UpdateFrameMatrices and getFrameByName,
	    /// and the AnimationController advanced in ProcessNextFrame.
	    /// </summary>
	    private AnimationRootFrame rootFrame; //the hihgest animation frame
	    /// <summary>
	    /// Set from the bounding sphere in LoadScene and used as the translation of the root world
	    /// matrix in every ProcessNextFrame, so the whole hierarchy is shifted by this point.
	    /// </summary>
	    private Vector3 objectCenter; //center point of the objects
    	private float objectRadius; //radius of the surrounding sphere
        private float elapsedTime; //time elossed since previous frame
        /// <summary>
        /// Every shadow-related size reads this constant: the depth texture, its color target,
        /// renderToShadowMap, the DrawScene viewport, shadowTextureMatrix and the PCF offsets.
        /// Changing it here keeps all of them consistent.
        /// </summary>
        private const int shadowMapSize = 1024; //texture size used for the shadowMap
        /// <summary>
        /// Must be set before LoadScene, which builds screenTextureMatrix and the render targets
        /// from it. The quarter-resolution targets use integer division, so a width of 1280 gives
        /// 320 and a width of 1366 gives 341.
        /// </summary>
        public int width; //size of the main texture
        public int height;

        //matrices for the scene, related to the camera placement and the shadow
        private Matrix worldMatrix; //position of the model in 3d-space
        /// <summary>
        /// Set only in ProcessNextFrame. The sky pass inverts a copy of it to hand the camera
        /// transform to the sky shader.
        /// </summary>
        private Matrix viewMatrix; //matrix for the position, target and rotation of the viewing camera
        private Matrix projMatrix; //matrix for the lense and viewplane
        /// <summary>
        /// Rebuilt in every ProcessNextFrame as view times projection. With DirectX row vectors, a
        /// mesh is transformed by world * viewProjMatrix, which is the product DrawMeshContainer
        /// builds.
        /// </summary>
        private Matrix viewProjMatrix; //view- and projection-matrix joined together
        /// <summary>
        /// Built once in LoadScene from shadowMapSize and passed to shadow.fx as textureMatrix.
        /// </summary>
        private Matrix shadowTextureMatrix; //matrix to transfer points to the shadow-texture domain
        /// <summary>
        /// Replaced in LoadScene by makePCFSamples(shadowMapSize); the Shadowing pass sends all 16
        /// entries as pcfSampleOffsets.
        /// </summary>
        private Vector4[] pcfSampleOffsets = new Vector4[16]; //offset values between different shadow-texture samples
        /// <summary>
        /// Computed in LoadScene and again in every OnDeviceReset, so it follows width and height
        /// as they were at the last reset. Both the compositing effect and object.fx use it.
        /// </summary>
        private Matrix screenTextureMatrix; //matrix to transform points into screen-resulution-dependent textures
        /// <summary>
        /// Not unit length: as given its length is about 1.044. Its Y component drives the sky
        /// coefficients in ProcessNextFrame, and it reaches the shaders as (x, y, z, 1) and also
        /// sets fixed-function light 0.
        /// </summary>
        private Vector3 lightDirection = new Vector3(0, -1.0f, -0.3f); //direction of the light (according to fx-shader)
        /// <summary>
        /// Combined with each frame's world matrix in both the ShadowMap and Shadowing passes, so
        /// the depth written in the first pass and the depth handed to shadow.fx in the second come
        /// from the same transform.
        /// </summary>
        private Matrix lightMatrix; //view- and projection-matrix from the lights point of view
        /// <summary>
        /// Like screenTextureMatrix but for width/4 by height/4, and rebuilt only in OnDeviceReset.
        /// The high-pass and streak passes use it.
        /// </summary>
        private Matrix screenQuarterTextureMatrix; //matrix to transform points on 1/4 of the resolution

        //camera placement taken from the scene file
        FrameDerived camPosNull; //reference to camerapossition in 3-dim space
        /// <summary>
        /// Read only inside the branch of ProcessNextFrame that found a camPos frame.
        /// </summary>
        FrameDerived camInterestNull; //reference to lookingtargget in 3-dim space
        /// <summary>
        /// Created in LoadScene by Mesh.Polygon with side length 1 and five sides. Every
        /// full-screen pass draws its subset 0 with that pass's effect.
        /// </summary>
        private Mesh screenAlignedQuad; //display plane for the full-screen passes

        //instances of the shader-functions
        private Microsoft.DirectX.Direct3D.Effect lambertShader;
        /// <summary>
        /// Each effect is loaded from its .fx file in LoadScene with one fixed technique and freed
        /// in Dispose. The per-object effects get their parameters in DrawMeshContainer, the
        /// post-process effects in the postProcess methods.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Effect shadowMapEffect;
        private Microsoft.DirectX.Direct3D.Effect shadowEffect;
        private Microsoft.DirectX.Direct3D.Effect skyEffect;
        private Microsoft.DirectX.Direct3D.Effect objectEffect;
        private Microsoft.DirectX.Direct3D.Effect highPassEffect;
        private Microsoft.DirectX.Direct3D.Effect bloomEffect;
        private Microsoft.DirectX.Direct3D.Effect streakEffect;
        private Microsoft.DirectX.Direct3D.Effect compositingEffect;

        //texture- and surface-instances
        private Microsoft.DirectX.Direct3D.Texture shadowMap; //texture for the shadow
        /// <summary>
        /// RenderToSurface.BeginScene needs a color surface, so the ShadowMap pass renders into
        /// this one with color writes switched off while the real output goes to the depth texture.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture colorTexture; //color target while rendering the shadow map
        private Microsoft.DirectX.Direct3D.Surface shadowMapSurface; //surface for the shadow-texture
        private Microsoft.DirectX.Direct3D.Surface colorSurface; //surface of the color target

        /// <summary>
        /// Its own depth buffer is swapped out during the ShadowMap pass: DrawScene installs
        /// shadowMapSurface as the depth-stencil surface right after BeginScene.
        /// </summary>
        private Microsoft.DirectX.Direct3D.RenderToSurface renderToShadowMap; //object containing information about the targeted surface while rendering the shadow map
        private Microsoft.DirectX.Direct3D.RenderToSurface renderToScreenBuffer; //same for the final display
        private Microsoft.DirectX.Direct3D.RenderToSurface renderToQuarterScreen; //same for postproduction/streaks etc.

        /// <summary>
        /// Full-resolution result of the Shadowing pass. object.fx receives it as "shadows" in the
        /// Surface pass, together with screenTextureMatrix.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture shadowBuffer;
        private Microsoft.DirectX.Direct3D.Surface shadowSurface;
        /// <summary>
        /// Full-resolution result of the Surface pass; both the high-pass filter and the final
        /// compositing read it.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture hdrTexture;
        private Microsoft.DirectX.Direct3D.Surface hdrSurface;

        /// <summary>
        /// Quarter-resolution output of postProcessHighPass, and the starting input of each of the
        /// four streak directions.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture highPassTexture;
        private Microsoft.DirectX.Direct3D.Surface highPassSurface;
        /// <summary>
        /// Middle step of every streak direction: pass two writes here and pass three reads it
        /// back. One temp texture can serve all four directions because each direction finishes
        /// before the next one starts.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture tempTexture;
        private Microsoft.DirectX.Direct3D.Surface tempSurface;

        /// <summary>
        /// Passed to the compositing effect as bloomTexture.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture bloomTexture;
        private Microsoft.DirectX.Direct3D.Surface bloomSurface;

        /// <summary>
        /// One target per diagonal direction of postProcessStreak. Each ends up holding the third
        /// pass of its direction and is read by compositing.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture streakTexture1;
        private Microsoft.DirectX.Direct3D.Surface streakSurface1;
        private Microsoft.DirectX.Direct3D.Texture streakTexture2;
        private Microsoft.DirectX.Direct3D.Surface streakSurface2;
        private Microsoft.DirectX.Direct3D.Texture streakTexture3;
        private Microsoft.DirectX.Direct3D.Surface streakSurface3;
        private Microsoft.DirectX.Direct3D.Texture streakTexture4;
        private Microsoft.DirectX.Direct3D.Surface streakSurface4;

        //Environment parameters
        private float rayleigh; //level of "rayleigh scattering", atmosphere effect
        /// <summary>
        /// rayleigh and mie scale the coefficients derived in ProcessNextFrame, and both are also
        /// passed unchanged to object.fx.
        /// </summary>
        private float mie; //level of "mie scattering", atmosphere effect
        private float g; //influence of the mie- and rayleigh-scattering (mie only as directed forward)
        /// <summary>
        /// These colors are multiplied into the derived coefficients; mieColor is also the starting
        /// end of the lightColor blend.
        /// </summary>
        private Vector4 rayleighColor; //color of the rayleigh scattering
        private Vector4 mieColor; //color of the mie scattering
        /// <summary>
        /// Derived from lightDirection.Y at the end of every ProcessNextFrame. mieCoeff and
        /// rayleighCoeff are sent to sky.fx and object.fx.
        /// </summary>
        private Vector4 mieCoeff;
        private Vector4 rayleighCoeff;
        private Vector4 rayleighCoeff2;
        /// <summary>
        /// For Y between -1 and 1, this ranges from 25 when the light points straight up or down to
        /// 100 when it is horizontal.
        /// </summary>
        private float lightIntensity;
        private Vector4 lightColor;
        /// <summary>
        /// fogDensity and groundColor are sent to object.fx as they stand.
        /// </summary>
        private float fogDensity;
        private Vector4 skyColor;
        private Vector4 groundColor;

        //effects for the hdr
        private float threshold = 4.0f;
        /// <summary>
        /// These constants feed the post process: threshold goes to the high-pass effect, while
        /// exposure, bloomAmount and streakAmount go to compositing.
        /// </summary>
        private float bloomAmount = 0.4f;
        private float streakAmount = 2.0f;
        private float streakAttenuation = 0.96f;
        private float exposure = 0.3f;

        //Animation of the scene
        private float time = 0.0f; //timer

        //conditional variable to contain the rendering permission from shadow to end texture
        private PassType currentPassType;

        /// <summary>
        /// The order here matters. The hierarchy must be loaded before the bounding sphere, the
        /// bone linking and the camera lookups, which all walk rootFrame. The effects and matrices
        /// follow, and OnDeviceReset runs last to create the render targets from the current width
        /// and height.
        /// </summary>
        public void LoadScene(string file) //loading of the scene
        {
            // LoadHierarchyFromFile calls this allocator to create the frames and mesh containers,
            // and the casts to FrameDerived and MeshContainerDerived throughout the class depend
            // on the types it returns.
            AllocateHierarchyDerived allocH = new AllocateHierarchyDerived(); //create allocHierarchy

            //load all models from the .x-file into the rootFrame-animator
            rootFrame = Mesh.LoadHierarchyFromFile(file, MeshFlags.Managed, device, allocH, null);

            // bounding sphere of the whole hierarchy
            objectRadius = Frame.CalculateBoundingSphere(rootFrame.FrameHierarchy, out objectCenter);

            // "BoneMatrizen und ihre Frames werden verbunden"
            SetupBoneMatrices((FrameDerived)rootFrame.FrameHierarchy);

            // "Zeitvariable für die timebasierte Animation wird festgelegt"
            DXUtil.Timer(DirectXTimer.Start);

            //read starting camerapossition from the .x-file
            camPosNull = getFrameByName("camPos");
            // Each lookup returns null when the file has no frame of that name; a null camPosNull
            // makes ProcessNextFrame use a fixed fallback camera.
            camInterestNull = getFrameByName("camInterest");

            //All effects add unique placements on the texture
            lambertShader = Effect.FromFile(device, "lambert.fx", null, "", ShaderFlags.None, null);
            // The technique name must exist in the .fx file. Setting it once here means every
            // later Begin(0) on this effect runs that technique.
            lambertShader.Technique = "standard";

            shadowMapEffect = Effect.FromFile(device, "shadowMap.fx", null, "", ShaderFlags.None, null);
            shadowMapEffect.Technique = "hardware";

            shadowEffect = Effect.FromFile(device, "shadow.fx", null, "", ShaderFlags.None, null);
            shadowEffect.Technique = "standard";

            skyEffect = Effect.FromFile(device, "sky.fx", null, "", ShaderFlags.None, null);
            skyEffect.Technique = "standard";

            objectEffect = Effect.FromFile(device, "object.fx", null, "", ShaderFlags.None, null);
            objectEffect.Technique = "standard";

            highPassEffect = Effect.FromFile(device, "highpass.fx", null, "", ShaderFlags.None, null);
            highPassEffect.Technique = "standard";

            bloomEffect = Effect.FromFile(device, "bloom.fx", null, "", ShaderFlags.None, null);
            bloomEffect.Technique = "standard";
            streakEffect = Effect.FromFile(device, "streak.fx", null, "", ShaderFlags.None, null);
            streakEffect.Technique = "standard";
            compositingEffect = Effect.FromFile(device, "compositing.fx", null, "", ShaderFlags.None, null);
            compositingEffect.Technique = "standard";

            //set the time of the day (noon)
            setDayTime(12.0f);

            //calculate the texturematrix for the shadow
            shadowTextureMatrix = MakeTextureProjectionMatrix(shadowMapSize, shadowMapSize);
            // The PCF offsets and shadowTextureMatrix depend only on shadowMapSize, so they are
            // computed once here and not on reset.
            pcfSampleOffsets = makePCFSamples(shadowMapSize);
            // Also recomputed in OnDeviceReset, which is called at the end of this method.
            screenTextureMatrix = MakeTextureProjectionMatrix(width, height);

            // plane used for the full-screen post processing passes
            screenAlignedQuad = Mesh.Polygon(device, 1, 5);

            device.DeviceReset += new EventHandler(this.OnDeviceReset);
            // Called directly once, with the device as sender, because the DeviceReset event fires
            // only on later resets; the handler casts sender to Device.
            OnDeviceReset(device, null);
        }

        //create the textures
        private void OnDeviceReset(object sender, EventArgs e) // OnDeviceReset Event
        {
            // create the textures
            Device dev = (Device)sender;

            // Runs from LoadScene and on every DeviceReset. Pool.Default resources do not survive
            // a reset, which is why every render target and its level-0 surface are created here.
            // The shadow map has to be a depth-stencil texture so the ShadowMap pass can write it
            // as a depth buffer. D24X8 is checked first against the default adapter, and the
            // MakeFourCC format is tried only if that check fails.
            if (Manager.CheckDeviceFormat(Manager.Adapters.Default.Adapter, DeviceType.Hardware, Format.X8R8G8B8, Usage.DepthStencil, ResourceType.Textures, Format.D24X8))
            {
                shadowMap = new Microsoft.DirectX.Direct3D.Texture(dev, shadowMapSize, shadowMapSize, 1, Usage.DepthStencil, Format.D24X8, Pool.Default);
            }
            else if (Manager.CheckDeviceFormat(Manager.Adapters.Default.Adapter, DeviceType.Hardware, Format.X8R8G8B8, Usage.DepthStencil, ResourceType.Textures, (Format)(MakeFourCC('D', 'F', '1', '6'))))
            {
                shadowMap = new Microsoft.DirectX.Direct3D.Texture(dev, shadowMapSize, shadowMapSize, 1, Usage.DepthStencil, (Format)(MakeFourCC('D', 'F', '1', '6')), Pool.Default);
            }

            // Its color format matches colorTexture, whose surface is the target passed to
            // renderToShadowMap.BeginScene.
            renderToShadowMap = new RenderToSurface(dev, shadowMapSize, shadowMapSize, Format.X8R8G8B8, true, DepthFormat.D16);

            // The texture was created with one level, so level 0 is the only one. DrawScene
            // installs this surface as the depth-stencil buffer for the ShadowMap pass.
            shadowMapSurface = shadowMap.GetSurfaceLevel(0);

            // Shared by the Shadowing and Surface passes, which both render at full width and
            // height into A8R8G8B8 targets.
            renderToScreenBuffer = new RenderToSurface(dev, width, height, Format.A8R8G8B8, true, DepthFormat.D16);

            shadowBuffer = new Microsoft.DirectX.Direct3D.Texture(dev, width, height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            shadowSurface = shadowBuffer.GetSurfaceLevel(0);

            hdrTexture = new Microsoft.DirectX.Direct3D.Texture(dev, width, height, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            hdrSurface = hdrTexture.GetSurfaceLevel(0);

            // Sized to shadowMapSize to match the depth texture; Direct3D 9 requires a bound depth
            // buffer to be at least as large as the render target.
            colorTexture = new Microsoft.DirectX.Direct3D.Texture(dev, shadowMapSize, shadowMapSize, 1, Usage.RenderTarget, Format.X8R8G8B8, Pool.Default);
            colorSurface = colorTexture.GetSurfaceLevel(0);

            // Quarter-resolution RenderToSurface used for every quarter-size target of the
            // high-pass and streak passes.
            renderToQuarterScreen = new RenderToSurface(dev, width/4, height/4, Format.A8R8G8B8, true, DepthFormat.D16);

            highPassTexture = new Microsoft.DirectX.Direct3D.Texture(dev, width/4, height/4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            highPassSurface = highPassTexture.GetSurfaceLevel(0);

            tempTexture = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            tempSurface = tempTexture.GetSurfaceLevel(0);

            bloomTexture = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            bloomSurface = bloomTexture.GetSurfaceLevel(0);

            streakTexture1 = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            streakSurface1 = streakTexture1.GetSurfaceLevel(0);
            streakTexture2 = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            streakSurface2 = streakTexture2.GetSurfaceLevel(0);
            streakTexture3 = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            streakSurface3 = streakTexture3.GetSurfaceLevel(0);
            streakTexture4 = new Microsoft.DirectX.Direct3D.Texture(dev, width / 4, height / 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
            streakSurface4 = streakTexture4.GetSurfaceLevel(0);


            // Recomputed so the screen-space lookups match the current width and height. The
            // quarter matrix uses float division, e.g. 1280 / 4f = 320.
            screenTextureMatrix = MakeTextureProjectionMatrix(width, height);
            screenQuarterTextureMatrix = MakeTextureProjectionMatrix(width / 4f, height / 4f);
        }

        /// <summary>
        /// Packs four characters into an int with the first in the lowest byte, e.g. MakeFourCC(1,
        /// 2, 3, 4) = 0x04030201. Each argument is cast to byte, so only its low eight bits count.
        /// </summary>
        public static int MakeFourCC(int ch0, int ch1, int ch2, int ch3)
        {
            return ((byte)ch0 | ((byte)ch1 << 8) | ((byte)ch2 << 16) | ((byte)ch3 << 24));
        }

        /// <summary>
        /// Must run after ProcessNextFrame, which fills viewProjMatrix, the sky values and the
        /// frame matrices read here. It makes three full walks of the hierarchy and then runs the
        /// post-process chain, which presents the frame.
        /// </summary>
        public void DrawScene() //Drawing the Scene
        {
            // The viewport covers the whole shadow map. MinZ, X and Y stay 0 from the default
            // struct constructor.
            Viewport viewport = new Viewport(); //set aufbauen
            viewport.Width = shadowMapSize;
            viewport.Height = shadowMapSize;
            viewport.MaxZ = 1.0f;

            //draw the shadow-texture
            renderToShadowMap.BeginScene(colorSurface, viewport);
            // Saved so the main depth buffer can be put back after the ShadowMap pass; the depth
            // texture replaces it for this pass only.
            Surface oldSurface = device.DepthStencilSurface;
            device.DepthStencilSurface = shadowMapSurface;
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.CornflowerBlue, 1.0f, 0);

            // Only depth is written in the ShadowMap pass. The slope-scaled bias adds 5 times each
            // polygon's depth slope to the stored depth, and culling uses the opposite winding
            // from the camera passes. All three settings are restored after EndScene.
            device.RenderState.ColorWriteEnable = 0;
            device.RenderState.CullMode = Cull.CounterClockwise;
            device.RenderState.SlopeScaleDepthBias = 5.0f;

            // Set before each DrawFrame because DrawMeshContainer reads this field instead of
            // taking the pass as a parameter.
            currentPassType = PassType.ShadowMap;

            DrawFrame((FrameDerived)rootFrame.FrameHierarchy);
            renderToShadowMap.EndScene(Filter.None);

            viewport = new Viewport(); //set aufbauen
            viewport.Width = this.width;
            viewport.Height = this.height;
            viewport.MaxZ = 1.0f;
            // Puts back the saved depth-stencil surface, so the shadow-map depth texture is no
            // longer bound as the depth buffer when the Shadowing pass hands it to shadow.fx as a
            // texture.
            device.DepthStencilSurface = oldSurface;

            device.RenderState.ColorWriteEnable = ColorWriteEnable.RedGreenBlueAlpha;
            device.RenderState.CullMode = Cull.Clockwise;
            device.RenderState.SlopeScaleDepthBias = 0.0f;

            //draw the scene into an 8bit-texture (shadowBuffer)
            renderToScreenBuffer.BeginScene(shadowSurface, viewport);
            // Cleared to black. The sky sphere is skipped in this pass, so pixels no mesh covers
            // keep black in shadowBuffer.
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            currentPassType = PassType.Shadowing;

            DrawFrame((FrameDerived)rootFrame.FrameHierarchy);
            renderToScreenBuffer.EndScene(Filter.None);


            //draw the surface into another (hdr-)texture
            renderToScreenBuffer.BeginScene(hdrSurface, viewport);
            // Cleared to red. The sky sphere is drawn in this pass, so only pixels that nothing
            // covers keep the red.
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Red, 1.0f, 0);

            currentPassType = PassType.Surface;

            DrawFrame((FrameDerived)rootFrame.FrameHierarchy);
            renderToScreenBuffer.EndScene(Filter.None);

            //post processing including final image-composition
            postProcessHighPass();
            // The high pass must run first because the streak passes read highPassTexture.
            // Compositing runs last because it reads hdrTexture, bloomTexture and all four streak
            // textures, and it presents the result.
            postProcessBloom();
            postProcessStreak();
            postProcessCompositing();
        }

        //final image-composition
        private void postProcessCompositing()
        {
            // Draws to the device's own render target, not a RenderToSurface, so the quad lands in
            // the back buffer that Present shows. Every parameter handle is looked up by name on
            // each call.
            EffectHandle eh = compositingEffect.GetParameter(null, "textureMatrix");
            compositingEffect.SetValue(eh, screenTextureMatrix);

            eh = compositingEffect.GetParameter(null, "hdrBuffer");
            compositingEffect.SetValue(eh, hdrTexture);

            eh = compositingEffect.GetParameter(null, "bloomTexture");
            compositingEffect.SetValue(eh, bloomTexture);

            eh = compositingEffect.GetParameter(null, "exposure");
            compositingEffect.SetValue(eh, exposure);

            eh = compositingEffect.GetParameter(null, "bloomAmount");
            compositingEffect.SetValue(eh, bloomAmount);

            eh = compositingEffect.GetParameter(null, "streakAmount");
            compositingEffect.SetValue(eh, streakAmount);

            eh = compositingEffect.GetParameter(null, "streakTexture1");
            compositingEffect.SetValue(eh, streakTexture1);

            eh = compositingEffect.GetParameter(null, "streakTexture2");
            compositingEffect.SetValue(eh, streakTexture2);

            eh = compositingEffect.GetParameter(null, "streakTexture3");
            compositingEffect.SetValue(eh, streakTexture3);

            eh = compositingEffect.GetParameter(null, "streakTexture4");
            compositingEffect.SetValue(eh, streakTexture4);

            device.BeginScene();

            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            compositingEffect.Begin(0);
            compositingEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            compositingEffect.EndPass();
            compositingEffect.End();

            device.EndScene();

            // Present ends the frame; none of the earlier passes in DrawScene draw to the screen.
            device.Present();
        }

        //streak filter on the bright parts, in four diagonal directions with three passes each
        private void postProcessStreak()
        {
            // For each diagonal (1,1), (-1,1), (1,-1) and (-1,-1), this runs three
            // quarter-resolution passes. Pass one renders highPassTexture into that direction's
            // streak texture, pass two renders that into tempTexture, and pass three renders
            // tempTexture back into the streak texture. A texture can't be read while it is the
            // render target, which is why the passes alternate targets.
            Viewport viewport = new Viewport();
            viewport.Width = width / 4;
            viewport.Height = height / 4;
            viewport.MaxZ = 1.0f;

            // The effect and textureMatrix are shared by all twelve passes; only hdrBuffer,
            // sampleOffsets and sampleWeights change between them.
            EffectHandle eh = streakEffect.GetParameter(null, "textureMatrix");
            streakEffect.SetValue(eh, screenQuarterTextureMatrix);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, highPassTexture);

            Vector4[] sampleOffsets;
            float[] sampleWeights;

            // getStreakSampling receives the pass number (1 to 3) and the two direction signs, and
            // it returns the offset and weight arrays that the next two SetValue calls upload.
            getStreakSampling(1, 1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface1, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            // The second pass reads the first pass's output.
            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, streakTexture1);

            getStreakSampling(2, 1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(tempSurface, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            // The third pass reads tempTexture and writes back into streakSurface1, so
            // streakTexture1 ends up holding the final streak for this direction.
            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, tempTexture);

            getStreakSampling(3, 1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface1, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            // -------------------------------------------

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            // The next direction flips x to (-1, 1). It restarts from highPassTexture, not from
            // the previous direction's result.
            streakEffect.SetValue(eh, highPassTexture);

            getStreakSampling(1, -1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface2, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, streakTexture2);

            getStreakSampling(2, -1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(tempSurface, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, tempTexture);

            getStreakSampling(3, -1.0f, 1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface2, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            // -------------------------------------------

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            // Third direction, (1, -1); again the source is highPassTexture.
            streakEffect.SetValue(eh, highPassTexture);

            getStreakSampling(1, 1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface3, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, streakTexture3);

            getStreakSampling(2, 1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(tempSurface, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, tempTexture);

            getStreakSampling(3, 1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface3, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            // -------------------------------------------

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            // Fourth direction, (-1, -1). After its third pass, tempTexture is not used again
            // until the next frame.
            streakEffect.SetValue(eh, highPassTexture);

            getStreakSampling(1, -1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface4, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, streakTexture4);

            getStreakSampling(2, -1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(tempSurface, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);

            eh = streakEffect.GetParameter(null, "hdrBuffer");
            streakEffect.SetValue(eh, tempTexture);

            getStreakSampling(3, -1.0f, -1.0f, out sampleOffsets, out sampleWeights);

            eh = streakEffect.GetParameter(null, "sampleOffsets");
            streakEffect.SetValue(eh, sampleOffsets);

            eh = streakEffect.GetParameter(null, "sampleWeights");
            streakEffect.SetValue(eh, sampleWeights);

            renderToQuarterScreen.BeginScene(streakSurface4, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            streakEffect.Begin(0);
            streakEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            streakEffect.EndPass();
            streakEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);
        }

        //filter to allow only bright parts in the picture
        private void postProcessHighPass()
        {
            // Renders the quad at quarter resolution, reading hdrTexture and writing
            // highPassTexture, with threshold passed to the shader.
            Viewport viewport = new Viewport(); //what a beautiful Viewport
            viewport.Width = width/4;
            viewport.Height = height/4;
            viewport.MaxZ = 1.0f;

            // Culling is turned off so the quad is drawn whatever its winding. Nothing in the
            // streak or compositing code here turns it back on; DrawScene sets it again on the
            // next frame.
            device.RenderState.CullMode = Cull.None;

            EffectHandle eh = highPassEffect.GetParameter(null, "textureMatrix");
            highPassEffect.SetValue(eh, screenQuarterTextureMatrix);

            eh = highPassEffect.GetParameter(null, "threshold");
            highPassEffect.SetValue(eh, threshold);

            eh = highPassEffect.GetParameter(null, "hdrBuffer");
            highPassEffect.SetValue(eh, hdrTexture);

            renderToQuarterScreen.BeginScene(highPassSurface, viewport);
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.Black, 1.0f, 0);

            highPassEffect.Begin(0);
            highPassEffect.BeginPass(0);

            screenAlignedQuad.DrawSubset(0);

            highPassEffect.EndPass();
            highPassEffect.End();

            renderToQuarterScreen.EndScene(Filter.None);
        }

        //###############################################################################

        private void SetupBoneMatrices(FrameDerived frame) //Setting the boneMatrix for one frame
        {
            //check the frame for neccessary conditions
            if (frame.MeshContainer != null)
            {
                // Visits the frame's own MeshContainer first, then the whole sibling chain, then
                // the first child's subtree, so every frame in the tree is reached. LoadScene
                // calls it once on the root.
                SetupBoneMatrices((MeshContainerDerived)frame.MeshContainer);
            }
            if (frame.FrameSibling != null)
            {
                SetupBoneMatrices((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                SetupBoneMatrices((FrameDerived)(frame.FrameFirstChild));
            }
        }

        /// <summary>
        /// For a skinned container, this resolves each bone name to its frame in the hierarchy and
        /// stores the array in the container, indexed by bone number. DrawMeshContainer indexes the
        /// same array with BoneId values. Containers without skin information are left unchanged.
        /// </summary>
        private void SetupBoneMatrices(MeshContainerDerived mesh)
        {
            //check, if the matrix was correctly initialized
            if (mesh.SkinInformation != null)
            {
                int numBones = mesh.SkinInformation.NumberBones;

                FrameDerived[] frames = new FrameDerived[numBones];

                //set bonematrix for found bone-sections
                for (int boneNr = 0; boneNr < numBones; boneNr++)
                {
                    FrameDerived frame = (FrameDerived)Microsoft.DirectX.Direct3D.Frame.Find(rootFrame.FrameHierarchy, mesh.SkinInformation.GetBoneName(boneNr));
                    if (frame == null)
                    {
                        // A bone name with no matching frame aborts loading with an
                        // ArgumentException.
                        throw new System.ArgumentException();
                    }
                    frames[boneNr] = frame;
                }

                mesh.SetFrames(frames);
            }
        }

        //###############################################################################

        public void ProcessNextFrame() //updates the record and placement of all vektors of the next frame to render
        {
            //Declaration of the timedelay within the rendering and the updating-process
            elapsedTime = DXUtil.Timer(DirectXTimer.GetElapsedTime);

            // Must run before DrawScene each frame. elapsedTime is the timer's delta since the
            // previous call (the timer is started in LoadScene), and time sums those deltas.
            time += elapsedTime; //add the time of the frame to the current time of the sequence

            // Day time advances at 0.75 of the accumulated time; for example, after 8 units of
            // time setDayTime receives 6.
            setDayTime((time * 0.75f)); //calcolation of the day time

            // The root of the hierarchy gets a pure translation to objectCenter, and
            // UpdateFrameMatrices multiplies every frame's local matrix on top of it.
            Matrix m = Matrix.Translation(objectCenter); //worldmatrix of the model

            device.Transform.World = m; //update the matrix of the model to the next frame
            this.worldMatrix = m; //and its bond to the class

            if (rootFrame.AnimationController != null) //update the animation
            {
                // The animation runs at 1/200 of the timer's rate: an elapsedTime of 0.02 advances
                // the controller by 0.0001.
                rootFrame.AnimationController.AdvanceTime(elapsedTime / 200.0f, null);
            }

            // Must run before the camera is read below, because the camera position and target
            // come from the CombinedTransformationMatrix values set here.
            UpdateFrameMatrices((FrameDerived)rootFrame.FrameHierarchy, m); //update all frame-contained matrices

            if (camPosNull != null)
            {
                // Transforming the zero vector by a combined matrix yields that frame's origin in
                // world space, which is the matrix's translation part.
                Matrix camPosMatrix = camPosNull.CombinedTransformationMatrix; //collect the matrix of the camera and its interest from the x-file's writing
                Matrix camInterestMatrix = camInterestNull.CombinedTransformationMatrix;
                Vector3 camPos = new Vector3();
                camPos.TransformCoordinate(camPosMatrix); //define the camera position
                Vector3 camInterest = new Vector3();
                camInterest.TransformCoordinate(camInterestMatrix); //define the camera interest

                // Right-handed look-at with +Y as up. The copy kept in viewMatrix is what the
                // shader passes use.
                device.Transform.View = Matrix.LookAtRH(camPos, camInterest, new Vector3(0.0f, 1.0f, 0.0f));
                this.viewMatrix = Matrix.LookAtRH(camPos, camInterest, new Vector3(0.0f, 1.0f, 0.0f));
                // 90-degree vertical field of view with near plane 1 and far plane 10000. width is
                // cast to float first, so 1280/720 gives about 1.78 instead of the integer 1.
                this.projMatrix = Matrix.PerspectiveFovRH((float)Math.PI / 2, (float)width / height, 1.0f, 10000.0f);
                this.viewProjMatrix = viewMatrix * projMatrix;
            }
            else
            {
                //alternative for the main world: not relevant, but nice to have
                viewMatrix = Matrix.LookAtLH(new Vector3(0, 0, 1000f), new Vector3(), new Vector3(0, 1.0f, 0));
                // Fallback camera: left-handed, 1000 units along +Z looking at the origin, with a
                // 45-degree field of view. Unlike the other branch, it leaves
                // device.Transform.View unchanged and turns culling off.
                projMatrix = Matrix.PerspectiveFovLH((float)Math.PI / 4.0f, (float)this.width / this.height, 1, 10000);
                viewProjMatrix = viewMatrix * projMatrix;
                device.RenderState.CullMode = Cull.None; //blend all surfaces visible, not necessarily what you want
            }
            // Fixed-function light 0 follows lightDirection, and Update commits the change to the
            // device.
            device.Lights[0].Direction = lightDirection; //update light vector
            device.Lights[0].Update();

            //calculations of the sky
            float st = (float)Math.Pow(lightDirection.Y,2);
            // st is Y squared, so lightIntensity is 100 at Y = 0 and 25 at Y = ±1. At Y = -0.5, st
            // = 0.25 and lightIntensity = 75 + 6.25 = 81.25.
            lightIntensity = (1-st)*100 + st*25;
            // (Y + 1) / 2 maps Y from -1..1 onto 0..1, so rayleighCoeff is zero at Y = -1 and the
            // full rayleigh * rayleighColor at Y = 1.
            rayleighCoeff = rayleigh * rayleighColor * (lightDirection.Y + 1.0f) * 0.5f;
            // (1 - Y) squared grows as Y drops: it is 0 at Y = 1, 1 at Y = 0 and 4 at Y = -1.
            mieCoeff = mie * mieColor * (float)Math.Pow(1 - lightDirection.Y, 2);
            // Scaled by (Y + 0.2) * 10000; at Y = 0 that factor is 2000.
            rayleighCoeff2 = rayleigh * rayleighColor * (lightDirection.Y + 0.2f) * 10000.0f;
            // lerp is not clamped, so a negative Y extrapolates past mieColor. The factor max(0, Y
            // + 0.2) * 3 makes lightColor zero whenever Y is at or below -0.2; at Y = 0.3 it
            // scales the blend by 1.5.
            lightColor = lerp(mieColor, new Vector4(0.9f, 0.9f, 1.0f, 1), lightDirection.Y) * Math.Max(0, lightDirection.Y + 0.2f) * 3;
            // Grey 0.8 scaled by (Y + 1) / 2, which gives black at Y = -1 and 0.4 grey at Y = 0.
            skyColor = new Vector4(0.8f, 0.8f, 0.8f, 1) * Math.Max(0, (lightDirection.Y + 1.0f) * 0.5f);
        }

        //update the matrix for a single frame
        private void UpdateFrameMatrices(FrameDerived frame, Matrix parentMatrix)
        {
            // In row-vector order the local matrix comes first, then the parent's combined matrix.
            // Siblings share parentMatrix, while children receive this frame's combined matrix, so
            // a transform flows down to children and not across to siblings.
            frame.CombinedTransformationMatrix = frame.TransformationMatrix * parentMatrix;
            if (frame.FrameSibling != null)
            {
                UpdateFrameMatrices((FrameDerived)frame.FrameSibling, parentMatrix);
            }
            if (frame.FrameFirstChild != null)
            {
                UpdateFrameMatrices((FrameDerived)frame.FrameFirstChild, frame.CombinedTransformationMatrix);
            }
        }

        //###############################################################################

        private void DrawFrame(FrameDerived frame)
        {
            //render the whole scene
            MeshContainerDerived mesh = (MeshContainerDerived)frame.MeshContainer;
            // Draws every mesh container chained on this frame, then recurses into the sibling
            // chain and the first child. DrawScene calls it once per pass on the root.
            while (mesh != null)
            {
                DrawMeshContainer(mesh, frame);
                mesh = (MeshContainerDerived)mesh.NextContainer;
            }
            if (frame.FrameSibling != null)
            {
                DrawFrame((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                DrawFrame((FrameDerived)frame.FrameFirstChild);
            }
        }

        /// <summary>
        /// Skinned containers go through fixed-function vertex blending whatever currentPassType
        /// is. All other containers are drawn with the effect that currentPassType selects, and in
        /// the Surface pass the frame name also plays a part.
        /// </summary>
        private void DrawMeshContainer(MeshContainerDerived mesh, FrameDerived frame)
        {
            //draow a container and all containing models
            if (mesh.SkinInformation != null)
            {
                int attrib = -1;
                for (int i = 0; i < mesh.NumberAttributes; i++)
                {
                    // numInfl ends as the highest slot index holding a real bone. For example,
                    // NumberInfluences 4 with BoneId {3, 7, -1, -1} gives numInfl = 1, so two
                    // blend matrices are needed.
                    int numInfl = 0;
                    BoneCombination[] bones = mesh.GetBones();

                    for (int x = 0; x < mesh.NumberInfluences; x++)
                    {
                        if (bones[i].BoneId[x] != -1)
                        {
                            numInfl = x;
                        }
                    }
                    // If the device supports fewer blend matrices than needed, this attribute
                    // group is not drawn at all.
                    if (device.DeviceCaps.MaxVertexBlendMatrices >= numInfl + 1)
                    {
                        Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
                        FrameDerived[] frames = mesh.GetFrames();

                        for (int j = 0; j < mesh.NumberInfluences; j++)
                        {
                            int matrixIndex = bones[i].BoneId[j];
                            if (matrixIndex != -1)
                            {
                                // The bone's offset matrix is applied first, then the bone frame's
                                // combined transform. The result goes into world-matrix slot j,
                                // which the vertex blend weights index.
                                Matrix m = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                                device.Transform.SetWorldMatrixByIndex(j, m);
                            }
                        }

                        // The VertexBlend value equals numInfl, the number of stored weights,
                        // which is one fewer than the matrices used; two matrices give value 1.
                        device.RenderState.VertexBlend = (VertexBlend)(numInfl);

                        // Material and texture switch only when the attribute id differs from the
                        // previous group's; the -1 start forces the first group to set them.
                        if (attrib != bones[i].AttributeId || attrib == -1)
                        {
                            device.Material = mesh.GetMaterials()[bones[i].AttributeId].Material3D;
                            device.SetTexture(0, mesh.GetTextures()[bones[i].AttributeId]);
                            attrib = bones[i].AttributeId;
                        }

                        mesh.MeshData.Mesh.DrawSubset(i);
                    }
                }
            }
            else
            {
                // Overwrites the worldMatrix field with this frame's combined transform, and the
                // effect matrices below are built from it.
                worldMatrix = frame.CombinedTransformationMatrix;
                ExtendedMaterial[] materials;

                switch (currentPassType) //rendering cycle
                {
                    case PassType.ShadowMap: //first filling of the shadowMap
                        // The sky sphere is left out of both shadow passes, so it neither writes
                        // into the shadow map nor is drawn into shadowBuffer.
                        if (frame.Name == "skySphere")
                        {
                            return;
                        }
                        // This is the same world * lightMatrix product that the Shadowing pass
                        // builds, so the two passes agree on light-space depth.
                        Matrix tempLightMatrix = worldMatrix * lightMatrix;
                        EffectHandle eh = shadowMapEffect.GetParameterBySemantic(null, "LightViewProjection");
                        shadowMapEffect.SetValue(eh, tempLightMatrix);

                        shadowMapEffect.Begin(0);
                        shadowMapEffect.BeginPass(0);

                        materials = mesh.GetMaterials();

                        // Subsets are drawn by index from 0 to the material count minus one, all
                        // inside one effect pass, so every subset shares this pass's parameters.
                        for (int i = 0; i < materials.Length; i++)
                        {
                            mesh.MeshData.Mesh.DrawSubset(i);
                        }

                        shadowMapEffect.EndPass();
                        shadowMapEffect.End();
                        break;

                    case PassType.Shadowing: //generating the shadow-texture
                        if (frame.Name == "skySphere")
                        {
                            return;
                        }

                        // shadow.fx receives the camera transform, the light transform that was
                        // used to write the shadow map, the shadow map itself, its texture matrix
                        // and the PCF offsets.
                        Matrix wvp = worldMatrix * viewProjMatrix;
                        eh = shadowEffect.GetParameterBySemantic(null, "WorldViewProjection");
                        shadowEffect.SetValue(eh, wvp);

                        tempLightMatrix = worldMatrix * lightMatrix;
                        eh = shadowEffect.GetParameterBySemantic(null, "LightViewProjection");
                        shadowEffect.SetValue(eh, tempLightMatrix);

                        eh = shadowEffect.GetParameterBySemantic(null, "shadowMap");
                        shadowEffect.SetValue(eh, shadowMap);

                        eh = shadowEffect.GetParameter(null, "textureMatrix");
                        shadowEffect.SetValue(eh, shadowTextureMatrix);

                        eh = shadowEffect.GetParameter(null, "pcfSampleOffsets");
                        shadowEffect.SetValue(eh, pcfSampleOffsets);

                        shadowEffect.Begin(0);
                        shadowEffect.BeginPass(0);

                        materials = mesh.GetMaterials();

                        for (int i = 0; i < materials.Length; i++)
                        {
                            mesh.MeshData.Mesh.DrawSubset(i);
                        }

                        shadowEffect.EndPass();
                        shadowEffect.End();
                        break;


                    case PassType.Surface: //define the surfaces with material characteristics
                        // In the Surface pass the frame name picks the effect: "skySphere" gets
                        // sky.fx and every other frame gets object.fx.
                        switch (frame.Name)
                        {
                            case "skySphere": //sky-colour- and atmosphere-definition
                                wvp = worldMatrix * viewProjMatrix;
                                eh = skyEffect.GetParameterBySemantic(null, "WorldViewProjection");
                                skyEffect.SetValue(eh, wvp);

                                // Inverting a copy leaves viewMatrix unchanged. The inverse of the
                                // view matrix is the camera's world transform.
                                Matrix viewInverse = viewMatrix;
                                viewInverse.Invert();
                                eh = skyEffect.GetParameterBySemantic(null, "ViewInverse");
                                skyEffect.SetValue(eh, viewInverse);

                                eh = skyEffect.GetParameter(null, "lightDirection");
                                skyEffect.SetValue(eh, new Vector4(lightDirection.X, lightDirection.Y, lightDirection.Z, 1.0f));

                                eh = skyEffect.GetParameter(null, "lightIntensity");
                                skyEffect.SetValue(eh, lightIntensity);

                                eh = skyEffect.GetParameter(null, "rayleighCoeff");
                                skyEffect.SetValue(eh, rayleighCoeff);

                                eh = skyEffect.GetParameter(null, "mieCoeff");
                                skyEffect.SetValue(eh, mieCoeff);

                                eh = skyEffect.GetParameter(null, "g");
                                skyEffect.SetValue(eh, g);

                                materials = mesh.GetMaterials();
                                skyEffect.Begin(0);
                                skyEffect.BeginPass(0);

                                for (int i = 0; i < materials.Length; i++)
                                {
                                    mesh.MeshData.Mesh.DrawSubset(i);
                                }

                                skyEffect.EndPass();
                                skyEffect.End();
                                break;

                            default: //colour-definition of all other surfaces
                                wvp = worldMatrix * viewProjMatrix;
                                eh = objectEffect.GetParameterBySemantic(null, "WorldViewProjection");
                                objectEffect.SetValue(eh, wvp);

                                eh = objectEffect.GetParameterBySemantic(null, "WorldInverseTranspose");
                                // The inverse transpose of the world matrix is the usual matrix
                                // for transforming normals when the world matrix scales unevenly.
                                Matrix worldInverseTranspose = worldMatrix;
                                worldInverseTranspose.Invert();
                                worldInverseTranspose.Transpose(worldInverseTranspose);
                                objectEffect.SetValue(eh, worldInverseTranspose);

                                eh = objectEffect.GetParameterBySemantic(null, "LightDirection");
                                objectEffect.SetValue(eh, new Vector4(lightDirection.X, lightDirection.Y, lightDirection.Z, 1.0f));

                                eh = objectEffect.GetParameter(null, "textureMatrix");
                                objectEffect.SetValue(eh, this.screenTextureMatrix);

                                eh = objectEffect.GetParameter(null, "rayleighCoeff");
                                objectEffect.SetValue(eh, rayleighCoeff);

                                eh = objectEffect.GetParameter(null, "mieCoeff");
                                objectEffect.SetValue(eh, mieCoeff);

                                eh = objectEffect.GetParameter(null, "g");
                                objectEffect.SetValue(eh, g);

                                eh = objectEffect.GetParameter(null, "rayleigh");
                                objectEffect.SetValue(eh, rayleigh);

                                eh = objectEffect.GetParameter(null, "mie");
                                objectEffect.SetValue(eh, mie);

                                eh = objectEffect.GetParameter(null, "fogDensity");
                                objectEffect.SetValue(eh, fogDensity);

                                eh = objectEffect.GetParameter(null, "lightColor");
                                objectEffect.SetValue(eh, lightColor);

                                eh = objectEffect.GetParameter(null, "skyColor");
                                objectEffect.SetValue(eh, skyColor);

                                eh = objectEffect.GetParameter(null, "groundColor");
                                objectEffect.SetValue(eh, groundColor);

                                // shadowBuffer was filled by the Shadowing pass earlier in the
                                // same DrawScene, which is why that pass has to come first.
                                eh = objectEffect.GetParameter(null, "shadows");
                                objectEffect.SetValue(eh, shadowBuffer);

                                objectEffect.Begin(0);
                                objectEffect.BeginPass(0);

                                materials = mesh.GetMaterials();
                                for (int i = 0; i < materials.Length; i++)
                                {
                                    mesh.MeshData.Mesh.DrawSubset(i);
                                }

                                objectEffect.EndPass();
                                objectEffect.End();

                                break;
                        }
                        break;
                }
            }
        }

        //calculate the texturematrix of textures with its given width and height
        private Matrix MakeTextureProjectionMatrix(float texWidth, float texHeight)
        {
            //return the complete texturematrix for given parameters
            float xOffset = 0.5f + (0.5f / texWidth);
            // Maps clip coordinates -1..1 to texture coordinates 0..1, flipping y and adding half
            // a texel. For a size of 1024, x = -1 maps to 0.5/1024 ≈ 0.00049 and x = 1 maps to
            // about 1.00049. Because the offsets sit in the translation row and M44 is 1, the
            // mapping still holds after a perspective divide by w.
            float yOffset = 0.5f + (0.5f / texHeight);

            // new Matrix() starts with every entry zero, so any entry not set below stays 0.
            Matrix matrix = new Matrix();

            matrix.M11 = 0.5f;
            matrix.M22 = -0.5f;
            matrix.M33 = 1.0f;
            matrix.M41 = xOffset;
            matrix.M42 = yOffset;
            matrix.M44 = 1.0f;

            return matrix;
        }

        //calculates the mixed colour of two given masks with influence = s
        private Vector4 lerp(Vector4 a, Vector4 b, float s)
        {
            // s = 0 returns a, s = 1 returns b, and s = 0.25 returns 0.75a + 0.25b per component;
            // s is not clamped.
            float x = ((1 - s) * a.X + s * b.X);
            float y = ((1 - s) * a.Y + s * b.Y);
            float z = ((1 - s) * a.Z + s * b.Z);
            float w = ((1 - s) * a.W + s * b.W);
            return new Vector4(x, y, z, w);
        }

        //checks for a frame with a specified name
        private FrameDerived getFrameByName(string name)
        {
            // Searches from the hierarchy root and returns null when no frame has the name.
            return getFrameByName((FrameDerived)rootFrame.FrameHierarchy, name);
        }

        private FrameDerived getFrameByName(FrameDerived frame, string name)
        {
            // Depth-first: this frame, then the whole sibling chain with their subtrees, then the
            // first child's subtree. If names repeat, the first match in that order wins.
            if (frame.Name == name)
                return frame;

            if (frame.FrameSibling != null)
            {
                FrameDerived sibl = getFrameByName((FrameDerived)frame.FrameSibling, name);
                if (sibl != null)
                    return sibl;
            }


            if (frame.FrameFirstChild != null)
            {
                FrameDerived child = getFrameByName((FrameDerived)frame.FrameFirstChild, name);
                if (child != null)
                    return child;
            }


            return null;
        }

        //dispose the used ressources
        public void Dispose()
        {
            // Each field is disposed directly, so this expects LoadScene to have run first.
            screenAlignedQuad.Dispose();

            lambertShader.Dispose();
            shadowMapEffect.Dispose();
            shadowEffect.Dispose();
            skyEffect.Dispose();
            objectEffect.Dispose();
            highPassEffect.Dispose();
            bloomEffect.Dispose();
            streakEffect.Dispose();
            compositingEffect.Dispose();

            shadowMap.Dispose();
            colorTexture.Dispose();

            renderToShadowMap.Dispose();
            renderToScreenBuffer.Dispose();
            renderToQuarterScreen.Dispose();

            shadowBuffer.Dispose();
            hdrTexture.Dispose();
            highPassTexture.Dispose();
            tempTexture.Dispose();
            bloomTexture.Dispose();
            streakTexture1.Dispose();
            streakTexture2.Dispose();
            streakTexture3.Dispose();
            streakTexture4.Dispose();
        }
    }
}

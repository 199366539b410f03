/*
 * Stand-in for Managed DirectX 9's Direct3D device, adapter and resources, which run only on
 * Windows. No renderer is rebuilt: the device, its states, textures and render targets keep what
 * they are given and draw nothing. Manager describes one adapter with vertex and pixel shader 2.0,
 * 4 vertex blend matrices, hardware transform and light, pure device, and depth-stencil textures in
 * D24X8 only; a texture in a format it lacks, or a fullscreen Reset with no back-buffer format, is
 * refused, as Direct3D refuses it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware = 1 }

    [Flags]
    public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, PureDevice = 0x10 }

    public enum DepthFormat { D16 = 80 }

    public enum SwapEffect { Discard = 1 }

    public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22, D24X8 = 77 }

    [Flags]
    public enum Usage { RenderTarget = 1, DepthStencil = 2 }

    public enum ResourceType { Textures = 3 }

    public enum Pool { Default = 0 }

    public enum Filter { None = 1 }

    [Flags]
    public enum ClearFlags { Target = 1, ZBuffer = 2 }

    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }

    [Flags]
    public enum ColorWriteEnable { RedGreenBlueAlpha = 15 }

    public enum VertexBlend { }

    public enum ShaderFlags { None = 0 }

    public struct DeviceCaps
    {
        public bool SupportsHardwareTransformAndLight;
        public bool SupportsPureDevice;
    }

    public struct Caps
    {
        public int MaxVertexBlendMatrices;
        public Version VertexShaderVersion;
        public Version PixelShaderVersion;
        public DeviceCaps DeviceCaps;
    }

    public class AdapterInformation
    {
        public int Adapter { get; internal set; }
    }

    public class AdapterListCollection
    {
        public AdapterInformation Default { get; } = new AdapterInformation();
    }

    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();

        /// <summary>
        /// Caps are the same fixed values whatever adapter or device type is asked for, whereas
        /// Direct3D reports what the driver supports.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType) => new Caps
        {
            MaxVertexBlendMatrices = 4,
            VertexShaderVersion = new Version(2, 0),
            PixelShaderVersion = new Version(2, 0),
            DeviceCaps = new DeviceCaps { SupportsHardwareTransformAndLight = true, SupportsPureDevice = true }
        };

        public static bool CheckDeviceFormat(int adapter, DeviceType deviceType, Format adapterFormat, Usage usage,
            ResourceType resourceType, Format checkFormat)
        {
            if (usage == Usage.DepthStencil) return checkFormat == Format.D24X8;
            return checkFormat == Format.A8R8G8B8 || checkFormat == Format.X8R8G8B8;
        }
    }

    public class PresentParameters
    {
        public bool Windowed;
        public DepthFormat AutoDepthStencilFormat;
        public bool EnableAutoDepthStencil;
        public SwapEffect SwapEffect;
        public Format BackBufferFormat;
        public int BackBufferWidth;
        public int BackBufferHeight;

        public object Clone() => MemberwiseClone();
    }

    public class RenderStates
    {
        public ColorWriteEnable ColorWriteEnable { get; set; } = ColorWriteEnable.RedGreenBlueAlpha;
        public Cull CullMode { get; set; } = Cull.CounterClockwise;
        public float SlopeScaleDepthBias { get; set; }
        public VertexBlend VertexBlend { get; set; }
    }

    public class Transforms
    {
        private readonly Matrix[] worldByIndex = new Matrix[4];
        public Matrix World { get; set; } = Matrix.Identity;
        public Matrix View { get; set; } = Matrix.Identity;

        public void SetWorldMatrixByIndex(int index, Matrix m) => worldByIndex[index] = m;
    }

    public class Light
    {
        public Vector3 Direction;

        public void Update()
        {
        }
    }

    public class LightsCollection
    {
        private readonly Light[] lights = { new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light() };
        public Light this[int index] => lights[index];
    }

    public class Device : IDisposable
    {
        private Texture[] textures = new Texture[8];

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
        {
            CreateFlags = behaviorFlags;
            PresentationParameters = presentationParameters[0];
            DeviceCaps = Manager.GetDeviceCaps(adapter, deviceType);
            if (PresentationParameters.EnableAutoDepthStencil) DepthStencilSurface = new Surface();
        }

        public event EventHandler DeviceReset;
        public CreateFlags CreateFlags { get; }
        public PresentParameters PresentationParameters { get; private set; }
        public Caps DeviceCaps { get; }
        public Surface DepthStencilSurface { get; set; }
        public RenderStates RenderState { get; } = new RenderStates();
        public Transforms Transform { get; } = new Transforms();
        public LightsCollection Lights { get; } = new LightsCollection();
        public Material Material { get; set; }
        public int PresentCount { get; private set; }
        public bool Disposed { get; private set; }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            if (!presentationParameters[0].Windowed && presentationParameters[0].BackBufferFormat == Format.Unknown)
                throw new InvalidOperationException("A fullscreen back buffer needs a format");
            PresentationParameters = presentationParameters[0];
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }

        public void SetTexture(int stage, Texture texture) => textures[stage] = texture;

        /// <summary>
        /// Clear, BeginScene and EndScene do nothing here; on a real Direct3D device they clear the
        /// targets and bracket the drawing.
        /// </summary>
        public void Clear(ClearFlags flags, Color color, float z, int stencil)
        {
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        /// <summary>
        /// Present only counts calls, where Direct3D would show the back buffer in the window.
        /// </summary>
        public void Present() => PresentCount++;

        public void Dispose() => Disposed = true;
    }

    public class Surface
    {
    }

    public class Texture : IDisposable
    {
        private readonly Surface surface = new Surface();

        /// <summary>
        /// Only the format is checked, against a fixed X8R8G8B8 adapter format; size, levels and
        /// pool are ignored and no memory is allocated.
        /// </summary>
        public Texture(Device device, int width, int height, int levels, Usage usage, Format format, Pool pool)
        {
            if (!Manager.CheckDeviceFormat(0, DeviceType.Hardware, Format.X8R8G8B8, usage, ResourceType.Textures, format))
                throw new InvalidOperationException("The adapter has no " + usage + " texture in format " + format);
        }

        /// <summary>
        /// Every level gives the same surface, though a real texture has a distinct surface for
        /// each mipmap level.
        /// </summary>
        public Surface GetSurfaceLevel(int level) => surface;

        public void Dispose()
        {
        }
    }

    public struct Viewport
    {
        public int Width;
        public int Height;
        public float MaxZ;
    }

    public class RenderToSurface : IDisposable
    {
        public RenderToSurface(Device device, int width, int height, Format format, bool depthStencil,
            DepthFormat depthFormat)
        {
        }

        /// <summary>
        /// Nothing is drawn into the target surface here, and EndScene builds no mipmaps, unlike
        /// the D3DX render-to-surface helper.
        /// </summary>
        public void BeginScene(Surface target, Viewport viewport)
        {
        }

        public void EndScene(Filter mipFilter)
        {
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Hosts a fixed-size window that checks the default adapter's capabilities, creates a Direct3D
 * device bound to the window, and hands that device to a Scene that loads and draws the content.
 * Main runs the steps in order: show the form, initialize graphics, build the scene, then attach
 * the idle handler before Application.Run. While no window message is pending, the idle handler
 * keeps advancing and drawing frames, so rendering gives way to input as soon as a message
 * arrives. Resize passes the form size to the scene, double-click resets the device between
 * windowed and fullscreen, and Escape closes the form.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

#endregion

namespace Echtzeitgrafik
{
    public class DX_Form : Form
    {
        /// <summary>
        /// Mirrors the layout passed to the native PeekMessage call; only the call's return value
        /// is used, never the filled-in contents.
        /// </summary>
        public struct PeekMsg
        {
            public IntPtr hWnd;
            public Message msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public Point p;
        }

        private readonly Container components = null;
        private Device device = null;
        private Scene scene;
        private float RotX;
        private float RotY;
        private Point screenPoint;

        /// <summary>
        /// UserPaint together with AllPaintingInWmPaint keeps Windows Forms from erasing the
        /// background itself, so GDI painting does not draw over the Direct3D output.
        /// </summary>
        public DX_Form()
        {
            InitializeComponent();
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        //Windows Form Designer generated code
        private void InitializeComponent()
        {
            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(792, 568);
            MaximizeBox = false;
            MaximumSize = new Size(800, 600);
            MinimumSize = new Size(800, 600);
            Name = "DX_Form";
            Text = "Abydos";
            Resize += DX_Form_Resize;
            DoubleClick += DX_Form_DoubleClick;
            KeyUp += DX_Form_KeyUp;
        }

        [STAThread]
        private static void Main()
        {
            using (var dxsample = new DX_Form())
            {
                dxsample.Show();
                //Init
                var result = dxsample.InitializeGraphics(); // Initialize Direct3D

                // When a capability check fails, the form is closed before any device or scene
                // exists, so nothing else needs disposing here.
                if (!result)
                {
                    dxsample.Close();
                    dxsample.Dispose();
                }
                else
                {
                    dxsample.InitializeScene(); // Initialize our scene

                    if (dxsample.device != null)
                    {
                        // The idle handler must be attached before Run starts the message loop;
                        // Run returns when the form closes, after which the scene and then the
                        // device are released.
                        Application.Idle += dxsample.OnApplicationIdle;
                        Application.Run(dxsample);
                    }

                    dxsample.scene.Dispose();
                    dxsample.device.Dispose();
                }
            }
        }

        private void OnApplicationIdle(object sender, EventArgs e)
        {
            // Renders frames back to back until PeekMessage reports a pending message; control
            // then returns to the message loop, which raises Idle again once the queue is empty.
            while (AppStillIdle)
            {
                scene.ProcessNextFrame();
                scene.DrawScene();
            }
        }

        private bool AppStillIdle
        {
            get
            {
                PeekMsg msg;
                // Flags of 0 leave any message in the queue, and a null window handle checks every
                // window of this thread; true means a message is waiting, so the application is
                // not idle.
                return !PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
            }
        }

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool PeekMessage(out PeekMsg msg, IntPtr hWnd, uint messageFilterMin,
            uint messageFilterMax,
            uint flags);

        public bool InitializeGraphics()
        {
            var d3dpp = new PresentParameters();

            // The device starts windowed with a 16-bit depth buffer; Discard lets the driver drop
            // back-buffer contents after each present.
            d3dpp.Windowed = true;
            d3dpp.AutoDepthStencilFormat = DepthFormat.D16;
            d3dpp.EnableAutoDepthStencil = true;
            d3dpp.SwapEffect = SwapEffect.Discard;


            var adapter = Manager.Adapters.Default.Adapter;
            // Software vertex processing is the fallback unless the transform-and-light check
            // below succeeds.
            var vp = CreateFlags.SoftwareVertexProcessing;

            var caps = Manager.GetDeviceCaps(adapter, DeviceType.Hardware);
            // Check for hardwareshadowmaping
            if (!Manager.CheckDeviceFormat(adapter, DeviceType.Hardware, Format.X8R8G8B8, Usage.DepthStencil,
                    ResourceType.Textures, Format.D24X8) &&
                !Manager.CheckDeviceFormat(adapter, DeviceType.Hardware, Format.X8R8G8B8, Usage.DepthStencil,
                    ResourceType.Textures, (Format)Scene.MakeFourCC('D', 'F', '1', '6')))
            {
                MessageBox.Show("Your graphics card must support Hardware Shadow Mapping to run this demo");
                return false;
            }

            // Check for vertexblending
            if (caps.MaxVertexBlendMatrices < 4)
            {
                MessageBox.Show("Your graphics card must support vertex blending");
                return false;
            }

            // Check for at least shader 2
            if (caps.VertexShaderVersion >= new Version(2, 0) &&
                caps.PixelShaderVersion >= new Version(2, 0))
            {
                // Do we support hardware vertex processing? if so, use it. 
                // If not, downgrade to software.
                if (caps.DeviceCaps.SupportsHardwareTransformAndLight)
                {
                    vp = CreateFlags.HardwareVertexProcessing;
                    // PureDevice is only added on top of hardware vertex processing, never to the
                    // software fallback.
                    if (caps.DeviceCaps.SupportsPureDevice) vp |= CreateFlags.PureDevice;
                }

                // Create device
                device = new Device(0, DeviceType.Hardware, this, vp, d3dpp);
                return true;
            }

            MessageBox.Show("Your graphics card must support shader version 2 to run this demo");
            return false;
        }

        private void InitializeScene()
        {
            // The scene takes the form's outer Width and Height as its first size; the Resize
            // handler keeps them in sync afterwards.
            scene = new Scene(device, Width, Height);
            scene.LoadScene("testScene.x");
        }


        private void DX_Form_Resize(object sender, EventArgs e)
        {
            if (scene == null) return; // Mono resizes the form in Show, before the scene exists
            scene.width = Width;
            scene.height = Height;
        }

        private void DX_Form_DoubleClick(object sender, EventArgs e)
        {
            // Working on a clone of the current presentation parameters carries every other
            // setting over, including the depth buffer; only the mode and back-buffer size change,
            // so windowed becomes 1024x768 fullscreen and fullscreen returns to 800x600 windowed.
            // Fullscreen also needs a back-buffer format, which windowed mode leaves unknown.
            var d3dpp = (PresentParameters) device.PresentationParameters.Clone();
            if (d3dpp.Windowed)
            {
                d3dpp.Windowed = false;
                d3dpp.BackBufferFormat = Format.X8R8G8B8;
                d3dpp.BackBufferWidth = 1024;
                d3dpp.BackBufferHeight = 768;
            }
            else
            {
                d3dpp.Windowed = true;
                d3dpp.BackBufferWidth = 800;
                d3dpp.BackBufferHeight = 600;
            }

            device.Reset(d3dpp);
        }

        private void DX_Form_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void DX_Form_MouseDown(object sender, MouseEventArgs e)
        {
        }

        // Proceed input of keyboard
        private void DX_Form_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }
    } //DX_Form
} // namespace Echtzeitgrafik

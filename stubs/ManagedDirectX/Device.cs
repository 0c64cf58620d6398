// Stand-in for the Managed DirectX 1.1 Direct3D device: a plain renderer that keeps every state it is
// given, so that they can be read back, and draws nothing (there is no rasteriser).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum Compare { Never = 1, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum FillMode { Point = 1, WireFrame = 2, Solid = 3 }
    public enum ColorSource { Material = 0, Color1 = 1, Color2 = 2 }
    public enum LightType { Point = 1, Spot = 2, Directional = 3 }
    public enum TextureStageStates { ColorOperation = 1, ColorArgument1, ColorArgument2, AlphaOperation, AlphaArgument1, AlphaArgument2 }
    public enum TextureOperation { Disable = 1, SelectArg1, SelectArg2, Modulate, Modulate2X, Modulate4X }
    public enum TextureArgument { Diffuse = 0, Current = 1, TextureColor = 2 }
    public enum SamplerStageStates { MagFilter = 5, MinFilter = 6 }
    public enum TextureFilter { None = 0, Point = 1, Linear = 2 }
    public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }
    public enum DepthFormat { Unknown = 0, D16 = 80 }
    public enum Format { Unknown = 0, X8R8G8B8 = 22 }
    public enum PresentInterval { Default = 0, Immediate = unchecked((int)0x80000000) }
    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }
    [Flags] public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }
    [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2, Stencil = 4 }
    [Flags] public enum LockFlags { None = 0, ReadOnly = 0x10, Discard = 0x2000 }
    [Flags] public enum Usage { None = 0, WriteOnly = 8 }

    public class PresentParameters
    {
        public bool Windowed, EnableAutoDepthStencil;
        public SwapEffect SwapEffect;
        public DepthFormat AutoDepthStencilFormat;
        public Format BackBufferFormat;
        public int BackBufferCount, BackBufferWidth, BackBufferHeight, FullScreenRefreshRateInHz;
        public PresentInterval PresentationInterval;
    }

    public class DisplayMode
    {
        public Format Format = Format.X8R8G8B8;
        /// <summary>
        /// Format and the refresh rate of 60 are fixed in this stub, where Direct3D reports the
        /// adapter's current mode.
        /// </summary>
        public int Width = Screen.PrimaryScreen.Bounds.Width, Height = Screen.PrimaryScreen.Bounds.Height, RefreshRate = 60;
    }

    public class AdapterInformation
    {
        public DisplayMode CurrentDisplayMode { get { return new DisplayMode(); } }
    }

    public static class Manager
    {
        public static readonly AdapterInformation[] Adapters = { new AdapterInformation() };
    }

    public class RenderStates
    {
        public Cull CullMode;
        public bool ZBufferEnable, ZBufferWriteEnable, DitherEnable, SpecularEnable, NormalizeNormals, AlphaTestEnable;
        public bool Lighting, ColorVertex;
        public Compare AlphaFunction;
        public int ReferenceAlpha;
        public Color Ambient;
        public ColorSource AmbientMaterialSource;
        public FillMode FillMode = FillMode.Solid;
    }

    public class Light
    {
        public LightType Type;
        public Color Diffuse;
        public float Range;
        public Vector3 Direction;
        public bool Enabled;
    }

    public class Transforms
    {
        public Matrix View = Matrix.Identity, World = Matrix.Identity, Projection = Matrix.Identity;
    }

    public class Device : IDisposable
    {
        public readonly RenderStates RenderState = new RenderStates();
        public readonly Light[] Lights = { new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light() };
        public readonly Transforms Transform = new Transforms();
        public Material Material;
        // What the scene being drawn has been handed: the number of faces of each DrawSubset, in order.
        public readonly List<int> FacesDrawn = new List<int>();
        private readonly Dictionary<string, int> stageStates = new Dictionary<string, int>();
        private readonly Texture[] textures = new Texture[8];

        /// <summary>
        /// Every argument is ignored in this stub, unlike Direct3D, which creates the device for
        /// the window and can fail.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
        }

        public void SetTextureStageState(int stage, TextureStageStates state, int value) { stageStates[stage + "." + state] = value; }
        /// <summary>
        /// A state never set throws KeyNotFoundException in this stub, where Direct3D returns the
        /// stage's default.
        /// </summary>
        public int GetTextureStageState(int stage, TextureStageStates state) { return stageStates[stage + "." + state]; }
        public void SetSamplerState(int stage, SamplerStageStates state, int value) { stageStates[stage + "." + state] = value; }
        public int GetSamplerState(int stage, SamplerStageStates state) { return stageStates[stage + "." + state]; }
        public void SetTexture(int stage, Texture texture) { textures[stage] = texture; }
        public Texture GetTexture(int stage) { return textures[stage]; }

        /// <summary>
        /// Clears nothing in this stub, unlike Direct3D, which fills the chosen buffers.
        /// </summary>
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) { }

        public void BeginScene() { FacesDrawn.Clear(); }
        public void EndScene() { }
        // Nothing is drawn, so there is no frame to show: the window system gets its turn instead. Under Mono a
        // paint handler that invalidates its window each time, as a render loop does, would otherwise hold back
        // input and the other windows' paints.
        public void Present() { Application.DoEvents(); }
        public void Dispose() { }
    }
}

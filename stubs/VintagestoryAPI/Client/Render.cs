// Stand-in for the game's API (Vintagestory.API.Client): renderers, render stages, the render API, mesh refs, shaders and vertex flags.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage
    {
        Before,
        Opaque,
        OIT,
        AfterOIT,
        ShadowFar,
        ShadowFarDone,
        ShadowNear,
        ShadowNearDone,
        AfterPostProcessing,
        AfterBlit,
        Ortho,
        AfterFinalComposition,
        Done
    }

    /// <summary>Something drawn every frame in the stages it is registered for.</summary>
    public interface IRenderer : IDisposable
    {
        /// <summary>Lower numbers render first.</summary>
        double RenderOrder { get; }
        /// <summary>In blocks; beyond it the renderer is not called.</summary>
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    /// <summary>Render pass of a chunk face (low bits of MeshData.RenderPassesAndExtraBits).</summary>
    public enum EnumChunkRenderPass
    {
        Opaque,
        OpaqueNoCull,
        BlendNoCull,
        Transparent,
        Liquid,
        TopSoil,
        Meta
    }

    /// <summary>A mesh uploaded to graphics memory.</summary>
    public abstract class MeshRef : IDisposable
    {
        public virtual bool Initialized { get; protected set; } = true;
        public bool Disposed { get; protected set; }

        public virtual void Dispose()
        {
            Disposed = true;
        }
    }

    /// <summary>A mesh uploaded to graphics memory split by atlas texture.</summary>
    public class MultiTextureMeshRef : IDisposable
    {
        public MeshRef[] meshrefs;
        public int[] textureids;
        public bool Disposed;

        public MultiTextureMeshRef(MeshRef[] meshrefs, int[] textureids)
        {
            this.meshrefs = meshrefs;
            this.textureids = textureids;
        }

        public bool Initialized => meshrefs != null && meshrefs.Length > 0 && meshrefs[0].Initialized;

        public void Dispose()
        {
            if (meshrefs != null) foreach (var m in meshrefs) m?.Dispose();
            Disposed = true;
        }
    }

    /// <summary>The standard shader: the uniforms set by code, Stop to end its use.</summary>
    public interface IStandardShaderProgram
    {
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        int Tex2D { get; set; }
        int NormalShaded { get; set; }
        float ExtraGodray { get; set; }
        float SsaoAttn { get; set; }
        float AlphaTest { get; set; }
        float OverlayOpacity { get; set; }
        Vec4f RgbaLightIn { get; set; }
        Vec4f RgbaTint { get; set; }
        void Stop();
    }

    /// <summary>Tells whether a sphere is in the camera's view.</summary>
    public interface IFrustumCuller
    {
        bool SphereInFrustum(double x, double y, double z, double radius);
    }

    /// <summary>Uploading and drawing meshes and textures.</summary>
    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        /// <summary>The view matrix with the camera at the origin.</summary>
        double[] CameraMatrixOrigin { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        IFrustumCuller DefaultFrustumCuller { get; }

        MeshRef UploadMesh(MeshData data);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);

        /// <summary>Starts the standard shader lit at the given world position.</summary>
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);

        void GlDisableCullFace();
        void GlEnableCullFace();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);

        /// <summary>Creates or refills intoTexture from rgba pixels.</summary>
        void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture);
        /// <summary>Loads (once) the texture at that location.</summary>
        int GetOrLoadTexture(AssetLocation name);

        /// <summary>Draws the stack's icon into the atlas; onComplete gets the texture sub id. False if it cannot be done.</summary>
        bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0f, float scale = 1f);
    }

    public enum EnumBlendMode
    {
        Standard,
        Brighten,
        Multiply,
        PremultipliedAlpha,
        Glow,
        Overlay,
        Disabled
    }

    /// <summary>Bits of a vertex's flags int: glow level, and the normal packed into bits 15..26.</summary>
    public static class VertexFlags
    {
        public const int GlowLevelBitMask = 0xFF;
        public const int NormalBitPos = 15;
        public const int NormalBitMask = 0xFFF << NormalBitPos;

        /// <summary>Packs a normal as 3 signed 4-bit values (-7..7 for -1..1).</summary>
        public static int PackNormal(double x, double y, double z)
        {
            int Pack(double v)
            {
                int i = (int)Math.Round(Math.Clamp(v, -1, 1) * 7);
                return i < 0 ? (1 << 3) | -i : i;
            }
            return (Pack(x) | Pack(y) << 4 | Pack(z) << 8) << NormalBitPos;
        }

        public static int PackNormal(Vec3f normal)
        {
            return PackNormal(normal.X, normal.Y, normal.Z);
        }

        /// <summary>Reads the packed normal of a flags value into intoFloats[0..2].</summary>
        public static void UnpackNormal(int vertexFlags, float[] intoFloats)
        {
            int n = (vertexFlags & NormalBitMask) >> NormalBitPos;
            for (int i = 0; i < 3; i++)
            {
                int v = (n >> (i * 4)) & 0xF;
                float f = (v & 7) / 7f;
                intoFloats[i] = (v & 8) != 0 ? -f : f;
            }
        }
    }

    /// <summary>Ready made quads.</summary>
    public static class QuadMeshUtil
    {
        /// <summary>A 2x2 quad in the xy plane from (-1,-1) to (1,1), facing +z, white, uv 0..1.</summary>
        public static MeshData GetQuad()
        {
            var m = new MeshData(4, 6);
            int flags = VertexFlags.PackNormal(0, 0, 1);
            m.AddVertexWithFlags(-1, -1, 0, 0, 0, -1, flags);
            m.AddVertexWithFlags(1, -1, 0, 1, 0, -1, flags);
            m.AddVertexWithFlags(1, 1, 0, 1, 1, -1, flags);
            m.AddVertexWithFlags(-1, 1, 0, 0, 1, -1, flags);
            m.AddIndices(0, 1, 2, 0, 2, 3);
            return m;
        }
    }
}

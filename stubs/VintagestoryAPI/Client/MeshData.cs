// Stand-in for the game's API (Vintagestory.API.Client): mesh data (vertices, uvs, colours, flags, indices) and its transforms.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>A mesh in growable arrays: 3 floats xyz, 2 floats uv, 4 bytes rgba and one flags int per vertex.</summary>
    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Flags;
        public int[] Indices;

        /// <summary>One face id per face (0 = none), for the chunk tesselator's face culling.</summary>
        public byte[] XyzFaces;
        public int XyzFacesCount;
        /// <summary>Atlas texture ids used by the mesh, and the index into it per face.</summary>
        public int[] TextureIds = new int[0];
        public byte[] TextureIndices;
        public int TextureIndicesCount;
        /// <summary>Render pass per face (low bits = EnumChunkRenderPass).</summary>
        public short[] RenderPassesAndExtraBits;
        public int RenderPassCount;
        public byte[] ClimateColorMapIds;
        public byte[] SeasonColorMapIds;
        public int ColorMapIdsCount;

        public int VerticesCount;
        public int IndicesCount;
        public int VerticesMax;
        public int IndicesMax;
        public int VerticesPerFace = 4;
        public int IndicesPerFace = 6;

        public int XyzCount => VerticesCount * 3;
        public int UvCount => VerticesCount * 2;
        public int RgbaCount => VerticesCount * 4;
        public int FlagsCount => VerticesCount;

        public MeshData() : this(24, 36) { }

        public MeshData(bool initialiseArrays) : this(initialiseArrays ? 24 : 0, initialiseArrays ? 36 : 0) { }

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            VerticesMax = capacityVertices;
            IndicesMax = capacityIndices;
            xyz = new float[capacityVertices * 3];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
            if (withFlags) Flags = new int[capacityVertices];
            Indices = new int[capacityIndices];
        }

        // ---- growth ----

        void GrowVertices(int needed)
        {
            if (needed <= VerticesMax && xyz != null && xyz.Length >= needed * 3) return;
            int max = Math.Max(Math.Max(needed, 4), VerticesMax * 2);
            Array.Resize(ref xyz, max * 3);
            Array.Resize(ref Uv, max * 2);
            Array.Resize(ref Rgba, max * 4);
            Array.Resize(ref Flags, max);
            VerticesMax = max;
        }

        void GrowIndices(int needed)
        {
            if (needed <= IndicesMax && Indices != null && Indices.Length >= needed) return;
            int max = Math.Max(Math.Max(needed, 6), IndicesMax * 2);
            Array.Resize(ref Indices, max);
            IndicesMax = max;
        }

        void EnsureFaceArrays(int faces)
        {
            if (XyzFaces != null && XyzFaces.Length < faces) Array.Resize(ref XyzFaces, Math.Max(faces, XyzFaces.Length * 2));
            if (RenderPassesAndExtraBits != null && RenderPassesAndExtraBits.Length < faces) Array.Resize(ref RenderPassesAndExtraBits, Math.Max(faces, RenderPassesAndExtraBits.Length * 2));
            if (TextureIndices != null && TextureIndices.Length < faces) Array.Resize(ref TextureIndices, Math.Max(faces, TextureIndices.Length * 2));
            if (ClimateColorMapIds != null && ClimateColorMapIds.Length < faces) Array.Resize(ref ClimateColorMapIds, Math.Max(faces, ClimateColorMapIds.Length * 2));
            if (SeasonColorMapIds != null && SeasonColorMapIds.Length < faces) Array.Resize(ref SeasonColorMapIds, Math.Max(faces, SeasonColorMapIds.Length * 2));
        }

        // ---- building ----

        public void AddVertex(float x, float y, float z, float u, float v)
        {
            AddVertexWithFlags(x, y, z, u, v, -1, 0);
        }

        public void AddVertex(float x, float y, float z, float u, float v, int color)
        {
            AddVertexWithFlags(x, y, z, u, v, color, 0);
        }

        /// <summary>color is packed as 0xAABBGGRR (r in the low byte).</summary>
        public void AddVertexWithFlags(float x, float y, float z, float u, float v, int color, int flags)
        {
            GrowVertices(VerticesCount + 1);
            int i = VerticesCount;
            xyz[i * 3] = x; xyz[i * 3 + 1] = y; xyz[i * 3 + 2] = z;
            Uv[i * 2] = u; Uv[i * 2 + 1] = v;
            Rgba[i * 4] = (byte)color; Rgba[i * 4 + 1] = (byte)(color >> 8);
            Rgba[i * 4 + 2] = (byte)(color >> 16); Rgba[i * 4 + 3] = (byte)(color >> 24);
            Flags[i] = flags;
            VerticesCount++;
        }

        public void AddIndex(int index)
        {
            GrowIndices(IndicesCount + 1);
            Indices[IndicesCount++] = index;
        }

        public void AddIndices(params int[] indices)
        {
            foreach (int i in indices) AddIndex(i);
        }

        /// <summary>Appends a face record (face id, render pass, texture id) for the last added face.</summary>
        public void AddXyzFace(byte faceIndex)
        {
            if (XyzFaces == null) XyzFaces = new byte[Math.Max(4, VerticesMax / 4)];
            EnsureFaceArrays(XyzFacesCount + 1);
            XyzFaces[XyzFacesCount++] = faceIndex;
        }

        public void AddRenderPass(short renderPass)
        {
            if (RenderPassesAndExtraBits == null) RenderPassesAndExtraBits = new short[Math.Max(4, VerticesMax / 4)];
            EnsureFaceArrays(RenderPassCount + 1);
            RenderPassesAndExtraBits[RenderPassCount++] = renderPass;
        }

        public void AddTextureId(int textureId)
        {
            int idx = Array.IndexOf(TextureIds, textureId);
            if (idx < 0)
            {
                idx = TextureIds.Length;
                Array.Resize(ref TextureIds, idx + 1);
            }
            TextureIds[idx] = textureId;
            if (TextureIndices == null) TextureIndices = new byte[Math.Max(4, VerticesMax / 4)];
            EnsureFaceArrays(TextureIndicesCount + 1);
            TextureIndices[TextureIndicesCount++] = (byte)idx;
        }

        /// <summary>Appends all vertices, indices and face data of another mesh.</summary>
        public void AddMeshData(MeshData data)
        {
            if (data == null) return;
            int baseVertex = VerticesCount;
            GrowVertices(VerticesCount + data.VerticesCount);
            Array.Copy(data.xyz, 0, xyz, VerticesCount * 3, data.VerticesCount * 3);
            if (data.Uv != null) Array.Copy(data.Uv, 0, Uv, VerticesCount * 2, data.VerticesCount * 2);
            if (data.Rgba != null) Array.Copy(data.Rgba, 0, Rgba, VerticesCount * 4, data.VerticesCount * 4);
            else for (int i = VerticesCount * 4; i < (VerticesCount + data.VerticesCount) * 4; i++) Rgba[i] = 255;
            if (data.Flags != null) Array.Copy(data.Flags, 0, Flags, VerticesCount, data.VerticesCount);
            VerticesCount += data.VerticesCount;

            GrowIndices(IndicesCount + data.IndicesCount);
            for (int i = 0; i < data.IndicesCount; i++) Indices[IndicesCount + i] = data.Indices[i] + baseVertex;
            IndicesCount += data.IndicesCount;

            // Face records: faces this mesh had without a record get a default one first.
            int baseFaces = baseVertex / Math.Max(1, VerticesPerFace);
            if (data.XyzFaces != null)
            {
                while (XyzFacesCount < baseFaces) AddXyzFace(0);
                for (int i = 0; i < data.XyzFacesCount; i++) AddXyzFace(data.XyzFaces[i]);
            }
            if (data.RenderPassesAndExtraBits != null)
            {
                while (RenderPassCount < baseFaces) AddRenderPass(0);
                for (int i = 0; i < data.RenderPassCount; i++) AddRenderPass(data.RenderPassesAndExtraBits[i]);
            }
            if (data.TextureIndices != null)
            {
                if (TextureIds.Length > 0) while (TextureIndicesCount < baseFaces) AddTextureId(TextureIds[0]);
                for (int i = 0; i < data.TextureIndicesCount; i++) AddTextureId(data.TextureIds[data.TextureIndices[i]]);
            }
            else
                foreach (int id in data.TextureIds)
                    if (Array.IndexOf(TextureIds, id) < 0) { Array.Resize(ref TextureIds, TextureIds.Length + 1); TextureIds[^1] = id; }
            if (data.ClimateColorMapIds != null || data.SeasonColorMapIds != null)
            {
                if (ClimateColorMapIds == null) ClimateColorMapIds = new byte[Math.Max(4, ColorMapIdsCount + data.ColorMapIdsCount)];
                if (SeasonColorMapIds == null) SeasonColorMapIds = new byte[ClimateColorMapIds.Length];
                EnsureFaceArrays(ColorMapIdsCount + data.ColorMapIdsCount);
                for (int i = 0; i < data.ColorMapIdsCount; i++)
                {
                    ClimateColorMapIds[ColorMapIdsCount + i] = data.ClimateColorMapIds?[i] ?? 0;
                    SeasonColorMapIds[ColorMapIdsCount + i] = data.SeasonColorMapIds?[i] ?? 0;
                }
                ColorMapIdsCount += data.ColorMapIdsCount;
            }
        }

        /// <summary>Appends another mesh moved by the given offset.</summary>
        public void AddMeshData(MeshData data, float xOffset, float yOffset, float zOffset)
        {
            if (data == null) return;
            int start = VerticesCount;
            AddMeshData(data);
            for (int i = start; i < VerticesCount; i++)
            {
                xyz[i * 3] += xOffset; xyz[i * 3 + 1] += yOffset; xyz[i * 3 + 2] += zOffset;
            }
        }

        public void SetVerticesCount(int count) { GrowVertices(count); VerticesCount = count; }
        public void SetIndicesCount(int count) { GrowIndices(count); IndicesCount = count; }

        /// <summary>Empties the mesh but keeps its arrays.</summary>
        public MeshData Clear()
        {
            VerticesCount = 0; IndicesCount = 0;
            XyzFacesCount = 0; RenderPassCount = 0; TextureIndicesCount = 0; ColorMapIdsCount = 0;
            TextureIds = new int[0];
            return this;
        }

        public MeshData Clone()
        {
            var m = new MeshData(false)
            {
                VerticesCount = VerticesCount, IndicesCount = IndicesCount,
                VerticesMax = VerticesMax, IndicesMax = IndicesMax,
                VerticesPerFace = VerticesPerFace, IndicesPerFace = IndicesPerFace,
                XyzFacesCount = XyzFacesCount, RenderPassCount = RenderPassCount,
                TextureIndicesCount = TextureIndicesCount, ColorMapIdsCount = ColorMapIdsCount,
            };
            m.xyz = (float[])xyz?.Clone();
            m.Uv = (float[])Uv?.Clone();
            m.Rgba = (byte[])Rgba?.Clone();
            m.Flags = (int[])Flags?.Clone();
            m.Indices = (int[])Indices?.Clone();
            m.XyzFaces = (byte[])XyzFaces?.Clone();
            m.TextureIds = (int[])TextureIds?.Clone() ?? new int[0];
            m.TextureIndices = (byte[])TextureIndices?.Clone();
            m.RenderPassesAndExtraBits = (short[])RenderPassesAndExtraBits?.Clone();
            m.ClimateColorMapIds = (byte[])ClimateColorMapIds?.Clone();
            m.SeasonColorMapIds = (byte[])SeasonColorMapIds?.Clone();
            return m;
        }

        public MeshData EmptyClone()
        {
            return Clone().Clear();
        }

        // ---- transforms ----

        public MeshData Translate(Vec3f offset)
        {
            return Translate(offset.X, offset.Y, offset.Z);
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z;
            }
            return this;
        }

        /// <summary>Rotates about the given point, radians, X then Y then Z.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            float[] m = RotationMatrix(radX, radY, radZ);
            float ox = origin.X, oy = origin.Y, oz = origin.Z;
            for (int i = 0; i < VerticesCount; i++)
            {
                float x = xyz[i * 3] - ox, y = xyz[i * 3 + 1] - oy, z = xyz[i * 3 + 2] - oz;
                xyz[i * 3] = m[0] * x + m[4] * y + m[8] * z + ox;
                xyz[i * 3 + 1] = m[1] * x + m[5] * y + m[9] * z + oy;
                xyz[i * 3 + 2] = m[2] * x + m[6] * y + m[10] * z + oz;
            }
            TransformNormals(m);
            return this;
        }

        /// <summary>Rotates about the coordinate origin (0,0,0), radians.</summary>
        public MeshData Rotate(float radX, float radY, float radZ)
        {
            return Rotate(new Vec3f(0, 0, 0), radX, radY, radZ);
        }

        /// <summary>Scales about the given point.</summary>
        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            float ox = origin.X, oy = origin.Y, oz = origin.Z;
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] = (xyz[i * 3] - ox) * scaleX + ox;
                xyz[i * 3 + 1] = (xyz[i * 3 + 1] - oy) * scaleY + oy;
                xyz[i * 3 + 2] = (xyz[i * 3 + 2] - oz) * scaleZ + oz;
            }
            return this;
        }

        /// <summary>Scales about the coordinate origin (0,0,0).</summary>
        public MeshData Scale(float scaleX, float scaleY, float scaleZ)
        {
            return Scale(new Vec3f(0, 0, 0), scaleX, scaleY, scaleZ);
        }

        /// <summary>Applies a column-major 4x4 matrix (as Matrixf.Values) to every vertex.</summary>
        public MeshData MatrixTransform(float[] matrix)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                float x = xyz[i * 3], y = xyz[i * 3 + 1], z = xyz[i * 3 + 2];
                xyz[i * 3] = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
                xyz[i * 3 + 1] = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
                xyz[i * 3 + 2] = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
            }
            TransformNormals(matrix);
            return this;
        }

        /// <summary>Applies a model transform: translate, then rotate (degrees) and scale about its origin.</summary>
        public MeshData ModelTransform(ModelTransform transform)
        {
            if (transform == null) return this;
            float[] m = ModelTransformMatrix(transform);
            return MatrixTransform(m);
        }

        static float[] ModelTransformMatrix(ModelTransform t)
        {
            float ox = t.Origin?.X ?? 0.5f, oy = t.Origin?.Y ?? 0.5f, oz = t.Origin?.Z ?? 0.5f;
            float sx = t.ScaleXYZ?.X ?? 1, sy = t.ScaleXYZ?.Y ?? 1, sz = t.ScaleXYZ?.Z ?? 1;
            float rx = (t.Rotation?.X ?? 0) * (float)(Math.PI / 180), ry = (t.Rotation?.Y ?? 0) * (float)(Math.PI / 180), rz = (t.Rotation?.Z ?? 0) * (float)(Math.PI / 180);
            float tx = t.Translation?.X ?? 0, ty = t.Translation?.Y ?? 0, tz = t.Translation?.Z ?? 0;
            float[] r = RotationMatrix(rx, ry, rz);
            // p' = R * S * (p - o) + o + t
            float[] m = new float[16];
            for (int c = 0; c < 3; c++)
            {
                float s = c == 0 ? sx : c == 1 ? sy : sz;
                for (int row = 0; row < 3; row++) m[c * 4 + row] = r[c * 4 + row] * s;
            }
            m[15] = 1;
            for (int row = 0; row < 3; row++)
            {
                float o = row == 0 ? ox : row == 1 ? oy : oz;
                float tr = row == 0 ? tx : row == 1 ? ty : tz;
                m[12 + row] = -(m[row] * ox + m[4 + row] * oy + m[8 + row] * oz) + o + tr;
            }
            return m;
        }

        /// <summary>Column-major rotation matrix, X applied first, then Y, then Z.</summary>
        static float[] RotationMatrix(float radX, float radY, float radZ)
        {
            float cx = (float)Math.Cos(radX), sx = (float)Math.Sin(radX);
            float cy = (float)Math.Cos(radY), sy = (float)Math.Sin(radY);
            float cz = (float)Math.Cos(radZ), sz = (float)Math.Sin(radZ);
            // R = Rz * Ry * Rx (row, col)
            float r00 = cz * cy, r01 = cz * sy * sx - sz * cx, r02 = cz * sy * cx + sz * sx;
            float r10 = sz * cy, r11 = sz * sy * sx + cz * cx, r12 = sz * sy * cx - cz * sx;
            float r20 = -sy, r21 = cy * sx, r22 = cy * cx;
            return new float[]
            {
                r00, r10, r20, 0,
                r01, r11, r21, 0,
                r02, r12, r22, 0,
                0, 0, 0, 1
            };
        }

        void TransformNormals(float[] m)
        {
            if (Flags == null) return;
            var n = new float[3];
            for (int i = 0; i < VerticesCount; i++)
            {
                if ((Flags[i] & VertexFlags.NormalBitMask) == 0) continue;
                VertexFlags.UnpackNormal(Flags[i], n);
                float x = m[0] * n[0] + m[4] * n[1] + m[8] * n[2];
                float y = m[1] * n[0] + m[5] * n[1] + m[9] * n[2];
                float z = m[2] * n[0] + m[6] * n[1] + m[10] * n[2];
                Flags[i] = (Flags[i] & ~VertexFlags.NormalBitMask) | VertexFlags.PackNormal(x, y, z);
            }
        }

        // ---- textures and colours ----

        /// <summary>Maps the current 0..1 uvs into the given atlas rectangle.</summary>
        public MeshData SetTexPos(TextureAtlasPosition tp)
        {
            float w = tp.x2 - tp.x1, h = tp.y2 - tp.y1;
            for (int i = 0; i < VerticesCount; i++)
            {
                Uv[i * 2] = tp.x1 + Uv[i * 2] * w;
                Uv[i * 2 + 1] = tp.y1 + Uv[i * 2 + 1] * h;
            }
            if (tp.atlasTextureId != 0)
            {
                TextureIds = new[] { tp.atlasTextureId };
                if (TextureIndices != null) Array.Clear(TextureIndices, 0, TextureIndices.Length);
            }
            return this;
        }

        /// <summary>Sets every vertex colour to one rgba value.</summary>
        public MeshData SetRgba(byte r, byte g, byte b, byte a)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                Rgba[i * 4] = r; Rgba[i * 4 + 1] = g; Rgba[i * 4 + 2] = b; Rgba[i * 4 + 3] = a;
            }
            return this;
        }
    }
}

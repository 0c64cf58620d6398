// Stand-in for the Managed DirectX 1.1 mesh library (D3DX): meshes, their buffers and materials, and
// textures. Only the members that SR1-ModelEx calls; they do the real work on the mesh data.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>
    /// Many members here do less than Direct3D does. A Mesh's options argument is ignored, so it
    /// sets neither memory pool nor index size.
    /// </summary>
    [Flags] public enum VertexFormats { None = 0, Position = 0x2, Normal = 0x10, Diffuse = 0x40, Texture1 = 0x100 }
    [Flags] public enum MeshFlags { Managed = 0x220 }
    [Flags] public enum WeldEpsilonsFlags { WeldPartialMatches = 1 }
    public enum XFileFormat { Binary = 0, Text = 1, Compressed = 2 }
    public enum EffectDefaultType { String = 0, Floats = 1 }

    public struct WeldEpsilons { }

    public struct AttributeRange
    {
        public int AttributeId;
    }

    public struct Material
    {
        public Color Diffuse;
    }

    public struct ExtendedMaterial
    {
        public Material Material3D;
        public string TextureFilename;
    }

    public class EffectDefault
    {
        public string ParameterName;
        public EffectDefaultType Type;
        public object Data;
    }

    public class EffectInstance
    {
        public string EffectFilename;
        internal EffectDefault[] Defaults = new EffectDefault[0];

        public void SetDefaults(EffectDefault[] defaults) { Defaults = defaults; }
    }

    public class CustomVertex
    {
        public struct PositionNormalTextured
        {
            public float X, Y, Z, Nx, Ny, Nz, Tu, Tv;

            public PositionNormalTextured(float x, float y, float z, float nx, float ny, float nz, float u, float v)
            {
                X = x; Y = y; Z = z; Nx = nx; Ny = ny; Nz = nz; Tu = u; Tv = v;
            }
        }

        public struct PositionColoredTextured
        {
            public float X, Y, Z, Tu, Tv;
            public int Color;

            public PositionColoredTextured(float x, float y, float z, int c, float u, float v)
            {
                X = x; Y = y; Z = z; Color = c; Tu = u; Tv = v;
            }
        }
    }

    // One vertex with every component a format can have; those the format lacks stay zero.
    internal struct Vertex
    {
        public Vector3 Position, Normal;
        public int Color;
        public float Tu, Tv;

        public object Key { get { return (Position.X, Position.Y, Position.Z, Normal.X, Normal.Y, Normal.Z, Color, Tu, Tv); } }

        public static int Stride(VertexFormats format)
        {
            return 12 + ((format & VertexFormats.Normal) != 0 ? 12 : 0) + ((format & VertexFormats.Diffuse) != 0 ? 4 : 0) +
                ((format & VertexFormats.Texture1) != 0 ? 8 : 0);
        }
    }

    public class VertexBuffer
    {
        internal Vertex[] Vertices;
        internal VertexFormats Format;

        internal VertexBuffer(int count, VertexFormats format) { Vertices = new Vertex[count]; Format = format; }

        public void SetData(object data, int lockAtOffset, LockFlags flags)
        {
            int first = lockAtOffset / Vertex.Stride(Format);
            if (data is CustomVertex.PositionNormalTextured[] normalTextured)
                for (int i = 0; i < normalTextured.Length; i++)
                {
                    CustomVertex.PositionNormalTextured v = normalTextured[i];
                    Vertices[first + i] = new Vertex { Position = new Vector3(v.X, v.Y, v.Z), Normal = new Vector3(v.Nx, v.Ny, v.Nz), Tu = v.Tu, Tv = v.Tv };
                }
            else
            {
                CustomVertex.PositionColoredTextured[] coloredTextured = (CustomVertex.PositionColoredTextured[])data;
                for (int i = 0; i < coloredTextured.Length; i++)
                {
                    CustomVertex.PositionColoredTextured v = coloredTextured[i];
                    Vertices[first + i] = new Vertex { Position = new Vector3(v.X, v.Y, v.Z), Color = v.Color, Tu = v.Tu, Tv = v.Tv };
                }
            }
        }

        // The vertices as Direct3D lays them out: position, normal, colour, texture coordinates.
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            // offsetToLock and sizeToLock are ignored here: the whole buffer comes back as a new
            // copy, so writing to the stream leaves the vertices unchanged. In Direct3D the stream
            // is the locked range of the buffer itself.
            MemoryStream bytes = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(bytes);
            foreach (Vertex v in Vertices)
            {
                writer.Write(v.Position.X); writer.Write(v.Position.Y); writer.Write(v.Position.Z);
                if ((Format & VertexFormats.Normal) != 0) { writer.Write(v.Normal.X); writer.Write(v.Normal.Y); writer.Write(v.Normal.Z); }
                if ((Format & VertexFormats.Diffuse) != 0) writer.Write(v.Color);
                if ((Format & VertexFormats.Texture1) != 0) { writer.Write(v.Tu); writer.Write(v.Tv); }
            }
            return new GraphicsStream(bytes.ToArray());
        }

        /// <summary>
        /// Does nothing in this stub, so nothing written to a stream from Lock reaches the buffer.
        /// In Direct3D it ends the lock.
        /// </summary>
        public void Unlock() { }
    }

    public class IndexBuffer
    {
        internal int[] Indices;

        internal IndexBuffer(int count) { Indices = new int[count]; }

        public void SetData(object data, int lockAtOffset, LockFlags flags)
        {
            int i = lockAtOffset / 2;
            foreach (object index in (Array)data)
                Indices[i++] = Convert.ToInt32(index);
        }
    }

    public static class Geometry
    {
        // Centre = mean position, radius = the largest distance from it.
        public static float ComputeBoundingSphere(GraphicsStream pointsFvf, int numVertices, VertexFormats vertexFormat, out Vector3 center)
        {
            BinaryReader reader = new BinaryReader(pointsFvf);
            Vector3[] points = new Vector3[numVertices];
            center = new Vector3();
            for (int i = 0; i < numVertices; i++)
            {
                pointsFvf.Position = (long)i * Vertex.Stride(vertexFormat);
                points[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                center += points[i];
            }
            if (numVertices > 0) center = new Vector3(center.X / numVertices, center.Y / numVertices, center.Z / numVertices);
            float radius = 0;
            foreach (Vector3 p in points)
                radius = Math.Max(radius, (p - center).Length());
            return radius;
        }
    }

    public partial class Mesh : IDisposable
    {
        private readonly Device device;
        private int[] attributes;

        public VertexBuffer VertexBuffer { get; private set; }
        public IndexBuffer IndexBuffer { get; private set; }
        public VertexFormats VertexFormat { get { return VertexBuffer.Format; } }
        public int NumberFaces { get { return attributes.Length; } }
        public int NumberVertices { get { return VertexBuffer.Vertices.Length; } }

        public Mesh(int numFaces, int numVertices, MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            this.device = device;
            attributes = new int[numFaces];
            VertexBuffer = new VertexBuffer(numVertices, vertexFormat);
            IndexBuffer = new IndexBuffer(numFaces * 3);
        }

        // The material index of each face.
        public int[] LockAttributeBufferArray(LockFlags flags) { return (int[])attributes.Clone(); }
        public void UnlockAttributeBuffer(int[] dataAttribute) { attributes = (int[])dataAttribute.Clone(); }

        // Merges the vertices that are equal in every component and drops the spare ones.
        public void WeldVertices(WeldEpsilonsFlags flags, WeldEpsilons epsilons, int[] adjacencyIn)
        {
            // flags, epsilons and adjacencyIn are all ignored, so only exact duplicates merge.
            // D3DX welds vertices whose components differ by no more than the given epsilons and
            // uses the adjacency it is given.
            Dictionary<object, int> kept = new Dictionary<object, int>();
            List<Vertex> vertices = new List<Vertex>();
            int[] remap = new int[NumberVertices];
            for (int i = 0; i < NumberVertices; i++)
            {
                Vertex v = VertexBuffer.Vertices[i];
                if (!kept.TryGetValue(v.Key, out remap[i]))
                {
                    remap[i] = kept[v.Key] = vertices.Count;
                    vertices.Add(v);
                }
            }
            VertexBuffer.Vertices = vertices.ToArray();
            for (int i = 0; i < IndexBuffer.Indices.Length; i++)
                IndexBuffer.Indices[i] = remap[IndexBuffer.Indices[i]];
        }

        // A copy in another vertex format: the parts it adds are zero.
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            Mesh copy = new Mesh(NumberFaces, NumberVertices, options, vertexFormat, device);
            for (int i = 0; i < NumberVertices; i++)
            {
                Vertex v = VertexBuffer.Vertices[i];
                if ((VertexFormat & vertexFormat & VertexFormats.Normal) == 0) v.Normal = new Vector3();
                if ((VertexFormat & vertexFormat & VertexFormats.Diffuse) == 0) v.Color = 0;
                if ((VertexFormat & vertexFormat & VertexFormats.Texture1) == 0) v.Tu = v.Tv = 0;
                copy.VertexBuffer.Vertices[i] = v;
            }
            IndexBuffer.Indices.CopyTo(copy.IndexBuffer.Indices, 0);
            attributes.CopyTo(copy.attributes, 0);
            return copy;
        }

        // For each edge of each face, the face across it (corners at the same places, within epsilon), or -1.
        public void GenerateAdjacency(float epsilon, int[] adjacency)
        {
            Dictionary<object, int> points = new Dictionary<object, int>();
            int[] point = new int[IndexBuffer.Indices.Length];
            for (int i = 0; i < point.Length; i++)
            {
                Vector3 p = VertexBuffer.Vertices[IndexBuffer.Indices[i]].Position;
                object key = epsilon > 0 ? (object)(Math.Round(p.X / epsilon), Math.Round(p.Y / epsilon), Math.Round(p.Z / epsilon)) : (p.X, p.Y, p.Z);
                if (!points.TryGetValue(key, out point[i])) point[i] = points[key] = points.Count;
            }
            Func<int, (int, int)> edge = e => (Math.Min(point[e], point[e - e % 3 + (e + 1) % 3]), Math.Max(point[e], point[e - e % 3 + (e + 1) % 3]));
            Dictionary<(int, int), List<int>> faces = new Dictionary<(int, int), List<int>>();
            for (int e = 0; e < point.Length; e++)
            {
                if (!faces.ContainsKey(edge(e))) faces[edge(e)] = new List<int>();
                faces[edge(e)].Add(e / 3);
            }
            for (int e = 0; e < point.Length; e++)
            {
                List<int> across = faces[edge(e)].FindAll(face => face != e / 3);
                adjacency[e] = across.Count > 0 ? across[0] : -1;
            }
        }

        // Each vertex normal = the normalised sum of the normals of the faces that use it.
        public void ComputeNormals(int[] adjacency)
        {
            Vertex[] vertices = VertexBuffer.Vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i].Normal = new Vector3();
            int[] indices = IndexBuffer.Indices;
            for (int f = 0; f < NumberFaces; f++)
            {
                Vector3 p0 = vertices[indices[3 * f]].Position;
                Vector3 normal = Vector3.Cross(vertices[indices[3 * f + 1]].Position - p0, vertices[indices[3 * f + 2]].Position - p0);
                normal.Normalize();
                for (int k = 0; k < 3; k++) vertices[indices[3 * f + k]].Normal += normal;
            }
            for (int i = 0; i < vertices.Length; i++) vertices[i].Normal.Normalize();
        }

        // Hands the faces of material attributeId to the device, which draws nothing.
        public void DrawSubset(int attributeId)
        {
            device.FacesDrawn.Add(Array.FindAll(attributes, a => a == attributeId).Length);
        }

        /// <summary>
        /// Releases nothing in this stub; in Direct3D it frees the mesh and its buffers.
        /// </summary>
        public void Dispose() { }
    }

    public class Texture
    {
        internal int Width, Height;
        internal int[] Pixels;
        private bool locked;

        // The rect's pixels as 32-bit ARGB, row by row; the texture stays locked until UnlockRectangle.
        public GraphicsStream LockRectangle(int level, Rectangle rect, LockFlags flags, out int pitch)
        {
            if (locked)
                throw new DirectXException("The texture is already locked");
            if (rect.X < 0 || rect.Y < 0 || rect.Right > Width || rect.Bottom > Height)
                throw new DirectXException("The rectangle lies outside the texture");
            pitch = rect.Width * 4;
            byte[] bytes = new byte[pitch * rect.Height];
            for (int y = 0; y < rect.Height; y++)
                Buffer.BlockCopy(Pixels, ((rect.Y + y) * Width + rect.X) * 4, bytes, y * pitch, pitch);
            locked = true;
            return new GraphicsStream(bytes);
        }

        public void UnlockRectangle(int level) { locked = false; }
    }

    public static class TextureLoader
    {
        public static Texture FromFile(Device device, string srcFile)
        {
            using (Bitmap bitmap = new Bitmap(srcFile))
            {
                Texture texture = new Texture { Width = bitmap.Width, Height = bitmap.Height, Pixels = new int[bitmap.Width * bitmap.Height] };
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        texture.Pixels[y * bitmap.Width + x] = bitmap.GetPixel(x, y).ToArgb();
                return texture;
            }
        }
    }
}

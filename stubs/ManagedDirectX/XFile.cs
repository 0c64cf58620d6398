// Stand-in for the D3DX .x file members of Mesh (FromFile, Save): DirectX .x files in text, binary and
// compressed binary form, 32-bit floats, with the Mesh objects and materials that SR1-ModelEx uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
    public partial class Mesh
    {
        public void Save(string filename, int[] adjacency, ExtendedMaterial[] materials, XFileFormat format)
        {
            Save(filename, adjacency, materials, null, format);
        }

        public void Save(string filename, int[] adjacency, ExtendedMaterial[] materials, EffectInstance[] effects, XFileFormat format)
        {
            XWriter x = new XWriter(format != XFileFormat.Text);
            Vertex[] v = VertexBuffer.Vertices;
            x.Begin("Mesh");
            x.Int(v.Length, ";\n");
            x.Array(v.Length, i => x.Floats(v[i].Position.X, v[i].Position.Y, v[i].Position.Z));
            WriteFaces(x);
            if ((VertexFormat & VertexFormats.Normal) != 0)
            {
                x.Begin("MeshNormals");
                x.Int(v.Length, ";\n");
                x.Array(v.Length, i => x.Floats(v[i].Normal.X, v[i].Normal.Y, v[i].Normal.Z));
                WriteFaces(x);
                x.End();
            }
            if ((VertexFormat & VertexFormats.Texture1) != 0)
            {
                x.Begin("MeshTextureCoords");
                x.Int(v.Length, ";\n");
                x.Array(v.Length, i => x.Floats(v[i].Tu, v[i].Tv));
                x.End();
            }
            if ((VertexFormat & VertexFormats.Diffuse) != 0)
            {
                x.Begin("MeshVertexColors");
                x.Int(v.Length, ";\n");
                x.Array(v.Length, i => { x.Int(i, ";"); WriteColor(x, Color.FromArgb(v[i].Color)); });
                x.End();
            }
            x.Begin("MeshMaterialList");
            x.Int(materials.Length, ";\n");
            x.Int(NumberFaces, ";\n");
            x.Array(NumberFaces, f => x.Int(attributes[f], ""));
            for (int m = 0; m < materials.Length; m++)
            {
                x.Begin("Material");
                WriteColor(x, materials[m].Material3D.Diffuse);
                // Power, specular and emissive are always written as zeros in this stub, where
                // D3DX writes the material's own values.
                x.Float(0, ";\n");
                x.Floats(0, 0, 0);
                x.Text(";\n");
                x.Floats(0, 0, 0);
                x.Text(";\n");
                if (!string.IsNullOrEmpty(materials[m].TextureFilename))
                {
                    x.Begin("TextureFilename");
                    x.String(materials[m].TextureFilename, ";");
                    x.End();
                }
                if (effects != null) WriteEffect(x, effects[m]);
                x.End();
            }
            x.End();
            x.End();
            File.WriteAllBytes(filename, x.ToFile(format));
        }

        private void WriteFaces(XWriter x)
        {
            x.Int(NumberFaces, ";\n");
            x.Array(NumberFaces, f =>
            {
                x.Int(3, ";");
                x.Int(IndexBuffer.Indices[3 * f], ",");
                x.Int(IndexBuffer.Indices[3 * f + 1], ",");
                x.Int(IndexBuffer.Indices[3 * f + 2], ";");
            });
        }

        private static void WriteColor(XWriter x, Color c)
        {
            x.Floats(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
            x.Text(";\n");
        }

        private static void WriteEffect(XWriter x, EffectInstance effect)
        {
            x.Begin("EffectInstance");
            x.String(effect.EffectFilename, ";\n");
            foreach (EffectDefault d in effect.Defaults)
            {
                if (d.Type == EffectDefaultType.String)
                {
                    x.Begin("EffectParamString");
                    x.String(d.ParameterName, ";\n");
                    x.String((string)d.Data, ";\n");
                }
                else
                {
                    float[] values = (float[])d.Data;
                    x.Begin("EffectParamFloats");
                    x.String(d.ParameterName, ";\n");
                    x.Int(values.Length, ";\n");
                    x.Array(values.Length, i => x.Float(values[i], ""));
                }
                x.End();
            }
            x.End();
        }

        // A file that is not a readable .x throws a DirectXException.
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials, out EffectInstance[] effects)
        {
            try
            {
                XReader reader = new XReader(File.ReadAllBytes(filename));
                while (!reader.AtEnd)
                {
                    // Only the first mesh is returned in this stub and frame transforms are passed
                    // over, unlike D3DX, which gathers every mesh of the file into one, placed by
                    // its frames.
                    if (reader.IsName("Mesh"))
                        return reader.ReadMesh(options, device, out materials, out effects);
                    if (reader.IsName("Frame"))
                        reader.Open();
                    else if (reader.IsName(null) || reader.Is('{'))
                        reader.Skip();
                    else
                        reader.Next();
                }
            }
            catch (Exception e) when (!(e is DirectXException))
            {
                throw new DirectXException(filename + " is not a readable .x file: " + e.Message);
            }
            throw new DirectXException(filename + " holds no mesh");
        }

        // Builds the mesh that ReadMesh has read: faces of more than 3 corners are split into fans.
        internal static Mesh Build(MeshFlags options, Device device, Vertex[] vertices, VertexFormats format, List<int[]> faces, int[] faceMaterials)
        {
            List<int> indices = new List<int>(), attributes = new List<int>();
            for (int f = 0; f < faces.Count; f++)
                for (int k = 1; k + 1 < faces[f].Length; k++)
                {
                    indices.AddRange(new[] { faces[f][0], faces[f][k], faces[f][k + 1] });
                    attributes.Add(faceMaterials.Length == 0 ? 0 : faceMaterials[Math.Min(f, faceMaterials.Length - 1)]);
                }
            Mesh mesh = new Mesh(attributes.Count, vertices.Length, options, format, device);
            mesh.VertexBuffer.Vertices = vertices;
            mesh.IndexBuffer.Indices = indices.ToArray();
            mesh.attributes = attributes.ToArray();
            return mesh;
        }
    }

    // Writes text, or binary tokens: numbers in lists, separators only in text.
    internal class XWriter
    {
        private readonly bool binary;
        private readonly StringBuilder text = new StringBuilder("\n");
        private readonly BinaryWriter tokens = new BinaryWriter(new MemoryStream());
        private readonly List<int> ints = new List<int>();
        private readonly List<float> floats = new List<float>();

        public XWriter(bool binary) { this.binary = binary; }

        public void Text(string separator) { if (!binary) text.Append(separator); }

        public void Int(int value, string separator)
        {
            if (binary) { Flush(floats.Count > 0); ints.Add(value); }
            else text.Append(value).Append(separator);
        }

        public void Float(float value, string separator)
        {
            if (binary) { Flush(ints.Count > 0); floats.Add(value); }
            else text.Append(value.ToString("0.000000", CultureInfo.InvariantCulture)).Append(separator);
        }

        public void Floats(params float[] values)
        {
            foreach (float value in values) Float(value, ";");
        }

        public void Array(int count, Action<int> element)
        {
            for (int i = 0; i < count; i++)
            {
                element(i);
                Text(i < count - 1 ? ",\n" : ";\n");
            }
            if (count == 0) Text(";\n");
        }

        public void String(string value, string separator)
        {
            Flush(true);
            if (!binary) { text.Append('"').Append(value).Append('"').Append(separator); return; }
            tokens.Write((ushort)2);
            tokens.Write(value.Length);
            tokens.Write(Encoding.ASCII.GetBytes(value));
            tokens.Write((ushort)20);
        }

        public void Begin(string name)
        {
            Flush(true);
            if (!binary) { text.Append(name).Append(" {\n"); return; }
            tokens.Write((ushort)1);
            tokens.Write(name.Length);
            tokens.Write(Encoding.ASCII.GetBytes(name));
            tokens.Write((ushort)10);
        }

        public void End()
        {
            Flush(true);
            if (binary) tokens.Write((ushort)11);
            else text.Append("}\n");
        }

        private void Flush(bool flush)
        {
            if (!flush) return;
            if (ints.Count > 0)
            {
                tokens.Write((ushort)6);
                tokens.Write(ints.Count);
                ints.ForEach(tokens.Write);
                ints.Clear();
            }
            if (floats.Count > 0)
            {
                tokens.Write((ushort)7);
                tokens.Write(floats.Count);
                floats.ForEach(tokens.Write);
                floats.Clear();
            }
        }

        // The whole file: header, then the body as text, as binary, or as binary in deflated blocks.
        public byte[] ToFile(XFileFormat format)
        {
            Flush(true);
            string kind = format == XFileFormat.Text ? "txt " : format == XFileFormat.Binary ? "bin " : "bzip";
            byte[] body = binary ? ((MemoryStream)tokens.BaseStream).ToArray() : Encoding.ASCII.GetBytes(text.ToString());
            MemoryStream file = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(file);
            writer.Write(Encoding.ASCII.GetBytes("xof 0303" + kind + "0032"));
            if (format != XFileFormat.Compressed)
                writer.Write(body);
            else
            {
                writer.Write(16 + body.Length);
                for (int start = 0; start < body.Length; start += 32768)
                {
                    int size = Math.Min(32768, body.Length - start);
                    MemoryStream block = new MemoryStream();
                    using (DeflateStream deflate = new DeflateStream(block, CompressionMode.Compress))
                        deflate.Write(body, start, size);
                    byte[] packed = block.ToArray();
                    writer.Write((ushort)size);
                    writer.Write((ushort)(packed.Length + 2));
                    writer.Write(Encoding.ASCII.GetBytes("CK"));
                    writer.Write(packed);
                }
            }
            return file.ToArray();
        }
    }
    // Reads the tokens of a text, binary or compressed file: names, strings, numbers and braces.
    internal class XReader
    {
        private readonly List<object> tokens = new List<object>();
        private int pos;

        private class Name { public string Text; }

        public XReader(byte[] file)
        {
            string header = Encoding.ASCII.GetString(file, 0, 16);
            if (!header.StartsWith("xof ") || !header.EndsWith("0032")) throw new DirectXException("Not a .x file with 32-bit floats");
            switch (header.Substring(8, 4))
            {
                case "txt ": ReadText(Encoding.ASCII.GetString(file, 16, file.Length - 16)); break;
                case "bin ": ReadBinary(new BinaryReader(new MemoryStream(file, 16, file.Length - 16))); break;
                case "bzip": ReadBinary(new BinaryReader(new MemoryStream(Inflate(file)))); break;
                default: throw new DirectXException("Unknown .x format " + header.Substring(8, 4));
            }
        }

        private static byte[] Inflate(byte[] file)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(file, 20, file.Length - 20));
            MemoryStream body = new MemoryStream();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int size = reader.ReadUInt16(), packed = reader.ReadUInt16() - 2;
                if (Encoding.ASCII.GetString(reader.ReadBytes(2)) != "CK") throw new DirectXException("Broken compressed block");
                byte[] block = new byte[size];
                using (DeflateStream inflate = new DeflateStream(new MemoryStream(reader.ReadBytes(packed)), CompressionMode.Decompress))
                    for (int read = 0; read < size; )
                    {
                        int n = inflate.Read(block, read, size - read);
                        if (n == 0) throw new DirectXException("Short compressed block");
                        read += n;
                    }
                body.Write(block, 0, size);
            }
            return body.ToArray();
        }

        // Separators, comments, GUIDs and template punctuation are passed over.
        private void ReadText(string text)
        {
            for (int i = 0; i < text.Length; )
            {
                char c = text[i];
                int start = i;
                if (c == '{' || c == '}') { tokens.Add(c); i++; }
                else if (c == '"' || c == '<')
                {
                    i = text.IndexOf(c == '"' ? '"' : '>', i + 1) + 1;
                    if (i == 0) throw new DirectXException("Unterminated " + c);
                    if (c == '"') tokens.Add(text.Substring(start + 1, i - start - 2));
                }
                else if (c == '#' || (c == '/' && i + 1 < text.Length && text[i + 1] == '/')) { i = text.IndexOf('\n', i); if (i < 0) i = text.Length; }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '-')) i++;
                    tokens.Add(new Name { Text = text.Substring(start, i - start) });
                }
                else if (char.IsDigit(c) || ((c == '-' || c == '+' || c == '.') && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    i++;
                    while (i < text.Length && (char.IsDigit(text[i]) || "+-.eE".IndexOf(text[i]) >= 0)) i++;
                    tokens.Add(double.Parse(text.Substring(start, i - start), CultureInfo.InvariantCulture));
                }
                else i++;
            }
        }

        private void ReadBinary(BinaryReader reader)
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int token = reader.ReadUInt16();
                switch (token)
                {
                    case 1: tokens.Add(new Name { Text = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())) }); break;
                    case 2: tokens.Add(Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()))); reader.ReadUInt16(); break;
                    case 3: tokens.Add((double)reader.ReadInt32()); break;
                    case 5: reader.ReadBytes(16); break;
                    case 6: for (int n = reader.ReadInt32(); n > 0; n--) tokens.Add((double)reader.ReadUInt32()); break;
                    case 7: for (int n = reader.ReadInt32(); n > 0; n--) tokens.Add((double)reader.ReadSingle()); break;
                    case 10: tokens.Add('{'); break;
                    case 11: tokens.Add('}'); break;
                    case 31: tokens.Add(new Name { Text = "template" }); break;
                    default:
                        if (token < 12 || (token > 20 && token < 40) || token > 53) throw new DirectXException("Unknown binary token " + token);
                        break;
                }
            }
        }

        public bool AtEnd { get { return pos >= tokens.Count; } }
        public bool Is(char brace) { return !AtEnd && tokens[pos] is char && (char)tokens[pos] == brace; }
        public bool IsName(string name) { return !AtEnd && tokens[pos] is Name && (name == null || ((Name)tokens[pos]).Text == name); }
        public void Next() { pos++; }

        private object Take()
        {
            if (AtEnd) throw new DirectXException("Unexpected end of file");
            return tokens[pos++];
        }

        private int Int() { return (int)(double)Take(); }
        private float Float() { return (float)(double)Take(); }
        private string String() { return (string)Take(); }

        // Passes the object's name, its own name if it has one, and its opening brace.
        public void Open()
        {
            Take();
            if (IsName(null)) Take();
            if (!Is('{')) throw new DirectXException("Expected {");
            pos++;
        }

        private void Close()
        {
            if (!Is('}')) throw new DirectXException("Expected }");
            pos++;
        }

        // Passes a whole object (or a reference in braces) with all it holds.
        public void Skip()
        {
            while (!Is('{')) Take();
            int depth = 0;
            do
            {
                object token = Take();
                if (token is char) depth += (char)token == '{' ? 1 : -1;
            } while (depth > 0);
        }

        private Color ReadColor(bool alpha)
        {
            float r = Float(), g = Float(), b = Float(), a = alpha ? Float() : 1;
            return Color.FromArgb((int)Math.Round(a * 255), (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        private List<int[]> ReadFaces()
        {
            List<int[]> faces = new List<int[]>();
            for (int n = Int(); n > 0; n--)
            {
                int[] face = new int[Int()];
                for (int k = 0; k < face.Length; k++) face[k] = Int();
                faces.Add(face);
            }
            return faces;
        }

        public Mesh ReadMesh(MeshFlags options, Device device, out ExtendedMaterial[] materials, out EffectInstance[] effects)
        {
            Open();
            Vertex[] vertices = new Vertex[Int()];
            for (int i = 0; i < vertices.Length; i++) vertices[i].Position = new Vector3(Float(), Float(), Float());
            List<int[]> faces = ReadFaces();
            VertexFormats format = VertexFormats.Position;
            int[] faceMaterials = new int[0];
            List<ExtendedMaterial> materialList = new List<ExtendedMaterial>();
            List<EffectInstance> effectList = new List<EffectInstance>();
            while (!Is('}'))
            {
                if (IsName("MeshNormals"))
                {
                    Open();
                    Vector3[] normals = new Vector3[Int()];
                    for (int i = 0; i < normals.Length; i++) normals[i] = new Vector3(Float(), Float(), Float());
                    List<int[]> normalFaces = ReadFaces();
                    for (int f = 0; f < normalFaces.Count; f++)
                        for (int k = 0; k < normalFaces[f].Length; k++) vertices[faces[f][k]].Normal = normals[normalFaces[f][k]];
                    format |= VertexFormats.Normal;
                }
                else if (IsName("MeshTextureCoords"))
                {
                    Open();
                    for (int n = Int(), i = 0; i < n; i++) { vertices[i].Tu = Float(); vertices[i].Tv = Float(); }
                    format |= VertexFormats.Texture1;
                }
                else if (IsName("MeshVertexColors"))
                {
                    Open();
                    for (int n = Int(); n > 0; n--) vertices[Int()].Color = ReadColor(true).ToArgb();
                    format |= VertexFormats.Diffuse;
                }
                else if (IsName("MeshMaterialList"))
                {
                    Open();
                    Int();
                    faceMaterials = new int[Int()];
                    for (int f = 0; f < faceMaterials.Length; f++) faceMaterials[f] = Int();
                    while (!Is('}'))
                    {
                        if (IsName("Material")) materialList.Add(ReadMaterial(effectList));
                        else Skip();
                    }
                }
                else
                {
                    Skip();
                    continue;
                }
                Close();
            }
            materials = materialList.ToArray();
            effects = effectList.ToArray();
            return Mesh.Build(options, device, vertices, format, faces, faceMaterials);
        }

        private ExtendedMaterial ReadMaterial(List<EffectInstance> effects)
        {
            Open();
            ExtendedMaterial material = new ExtendedMaterial();
            material.Material3D.Diffuse = ReadColor(true);
            // Power, specular and emissive are read and dropped in this stub, where D3DX loads
            // them into the material.
            Float();
            ReadColor(false);
            ReadColor(false);
            while (!Is('}'))
            {
                if (IsName("TextureFilename"))
                {
                    Open();
                    material.TextureFilename = String();
                }
                else if (IsName("EffectInstance"))
                {
                    Open();
                    // Only the effect's file name is kept in this stub; its parameter defaults are
                    // passed over, unlike D3DX, which returns them.
                    effects.Add(new EffectInstance { EffectFilename = String() });
                    while (!Is('}')) Skip();
                }
                else
                {
                    Skip();
                    continue;
                }
                Close();
            }
            Close();
            return material;
        }
    }
}


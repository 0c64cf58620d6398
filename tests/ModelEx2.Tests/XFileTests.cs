/*
 * Checks that MeshLoader saves and reopens DirectX X files correctly, by reading its private mesh
 * and materials fields through reflection and dumping vertex buffers as floats. The theory loads
 * an area, saves it in each X file format, reopens it, and compares vertex format, face count,
 * vertex data, attributes, texture names, diffuse colours and the file header. The other tests
 * load a handwritten text file holding one quad without normals, and check that a non-X file
 * leaves earlier loader state unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BRITEREX;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace ModelEx2.Tests
{
	public class XFileTests
	{
		/// <summary>
		/// Reads a non-public instance field by name; a wrong name makes GetField return null, so
		/// the call throws.
		/// </summary>
		internal static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		private static float[] Floats(Mesh mesh)
		{
			GraphicsStream stream = mesh.VertexBuffer.Lock(0, 0, 0);
			// Assumes every vertex element is a 4-byte float, so a 24-byte position-plus-normal
			// vertex gives 6 values.
			float[] values = new float[stream.Length / 4];
			for(int i=0; i<values.Length; i++) values[i] = (float)stream.Read(typeof(float));
			return values;
		}

		[Theory]
		[InlineData(XFileFormat.Text, "txt ")]
		[InlineData(XFileFormat.Binary, "bin ")]
		[InlineData(XFileFormat.Compressed, "bzip")]
		public void SavedMeshOpensAgainAsItWas(XFileFormat format, string header)
		{
			string area = SoulReaverFiles.Area(), saved = Path.ChangeExtension(area, ".x");
			MeshLoader loader = new MeshLoader(new RenderPanel(), true);
			loader.LoadGexMesh(area);
			loader.SaveDXMesh(saved, format, false);
			MeshLoader reloaded = new MeshLoader(new RenderPanel(), true);
			reloaded.LoadDXMesh(saved);

			Mesh before = Field<Mesh>(loader, "mesh"), after = Field<Mesh>(reloaded, "mesh");
			Assert.Equal(before.VertexFormat, after.VertexFormat);
			Assert.Equal(before.NumberFaces, after.NumberFaces);
			// The tolerance absorbs rounding when floats go through text; Equals also lets NaN
			// match NaN.
			Assert.Equal(Floats(before), Floats(after), (a, b) => a.Equals(b) || Math.Abs(a - b) < 1e-5f);
			Assert.Equal(before.LockAttributeBufferArray(0), after.LockAttributeBufferArray(0));
			Assert.Equal(loader.TextureNames, reloaded.TextureNames);
			Assert.Equal(Field<Material[]>(loader, "materials").Select(m => m.Diffuse.ToArgb()), Field<Material[]>(reloaded, "materials").Select(m => m.Diffuse.ToArgb()));
			// The header's 16 ASCII characters are the magic word, the version, a four-character
			// format token and the float size, so this compares correctly for binary files too.
			Assert.Equal("xof 0303" + header + "0032", new string(File.ReadAllText(saved).Take(16).ToArray()));
		}

		[Fact]
		public void QuadWithoutNormalsOpensAsTwoLitTriangles()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "xof 0303txt 0032\ntemplate Vector { <3d82ab5e-62da-11cf-ab39-0020af71e433> FLOAT x; FLOAT y; FLOAT z; }\n" +
				"Frame Root { FrameTransformMatrix { 1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1;; }\n" +
				"Mesh quad { 4; 0;0;0;, 1;0;0;, 1;1;0;, 0;1;0;; 1; 4;0,1,2,3;;\n" +
				"MeshMaterialList { 1; 1; 0;; Material { 1;0;0;1;; 0; 0;0;0;; 0;0;0;; TextureFilename { \"quad.png\"; } } } } }");
			MeshLoader loader = new MeshLoader(new RenderPanel(), true);
			loader.LoadDXMesh(path);

			Mesh mesh = Field<Mesh>(loader, "mesh");
			// The one four-index face becomes two triangles.
			Assert.Equal(2, mesh.NumberFaces);
			Assert.Equal(VertexFormats.Position | VertexFormats.Normal, mesh.VertexFormat);
			float[] floats = Floats(mesh);
			// Each vertex holds 6 floats, so vertex v's normal starts at 6v+3, and every normal
			// must point along +z for this flat quad.
			for(int v=0; v<4; v++) Assert.Equal(new[] {0f, 0f, 1f}, floats.Skip(6 * v + 3).Take(3));
			Assert.Equal(new[] {"quad.png"}, loader.TextureNames);
			// The material's diffuse 1;0;0;1 is opaque red.
			Assert.Equal(System.Drawing.Color.Red.ToArgb(), Field<Material[]>(loader, "materials")[0].Diffuse.ToArgb());
		}

		[Fact]
		public void FileThatIsNotXLeavesTheLoaderAsItWas()
		{
			string path = SoulReaverFiles.Object();
			MeshLoader loader = new MeshLoader(new RenderPanel(), true);
			loader.LoadGexMesh(path);
			// The same path now holds plain text rather than a mesh.
			File.WriteAllText(path, "notes, not a mesh");
			loader.LoadDXMesh(path);

			// The name and texture list from the first load must survive the failed load.
			Assert.Equal("raziel", loader.name);
			Assert.Equal(new[] {"raziel-000.png", "raziel-001.png", "(None)"}, loader.TextureNames);
		}
	}
}

/*
 * Each test reads a generated Soul Reaver file twice: once through MeshLoader, checking name,
 * effect mode and texture names, and once through GexFile directly, checking counts, per-corner
 * vertices, materials and how faces share material objects. The last test cuts the object file
 * short and expects an exception saying it is too short. Every test deletes the temp file it made.
 */
using System;
using System.IO;
using System.Linq;
using BRITEREX;
using Xunit;

namespace ModelEx2.Tests
{
	public class GexFileTests
	{
		[Fact]
		public void ObjectIsPosedByItsBonesAndSharesMaterials()
		{
			string path = SoulReaverFiles.Object();
			MeshLoader loader = new MeshLoader(new RenderPanel(), true);
			loader.LoadGexMesh(path);
			Assert.Equal("raziel", loader.name);
			Assert.Equal(MeshLoader.EffectType.SR1Object, loader.EffectMode);
			Assert.Equal(new[] {"raziel-000.png", "raziel-001.png", "(None)"}, loader.TextureNames);

			GexFile file = new GexFile(path);
			Assert.True(file.isObject && !file.isArea);
			Assert.Equal("raziel__", file.modelName);
			Assert.Equal(new uint[] {4, 12, 3}, new[] {file.polygonCount, file.indexCount, file.materialCount});
			Assert.Equal(Enumerable.Range(0, 12).Select(i => (ushort)i), file.indices);
			// Vertices come out one per face corner, so there are 12 for 4 faces. Each position
			// adds the bone pivots down to the root. Vertex 0 is (10,0,0) plus (100,200,300).
			// Vertex 3 is (1,2,3) under bone 1 plus pivot (10,20,30) and root pivot (100,200,300),
			// which gives (111,222,333).
			Assert.Equal(new[] {(110, 200, 300), (100, 210, 300), (100, 200, 310), (111, 222, 333), (114, 225, 336), (117, 228, 339),
				(110, 200, 300), (111, 222, 333), (117, 228, 339), (100, 200, 310), (114, 225, 336), (100, 210, 300)},
				file.vertices.Select(v => Xyz(v.worldPos)));
			Assert.Equal(new[] {(4096, 0, 0), (0, 4096, 0), (0, 0, 0)}, file.vertices.Take(3).Select(v => Xyz(v.normal)));
			// Face 2 is untextured, so its three corners get (0,0). Face 3 takes 13 to 18 from its
			// own texture entry.
			Assert.Equal(new[] {(1, 2), (3, 4), (5, 6), (7, 8), (9, 10), (11, 12), (0, 0), (0, 0), (0, 0), (13, 14), (15, 16), (17, 18)},
				file.vertices.Select(v => ((int)v.u, (int)v.v)));

			// The stored colours come out with red and blue bytes swapped and full alpha. The
			// untextured face's 0x00665544 becomes 0xFF445566, and 0x2C332211 becomes 0xFF112233.
			Assert.Equal(new[] {(0, true, 0, 0xFF112233u, "raziel-000.png"), (1, true, 1, 0xFF778899u, "raziel-001.png"), (2, false, 0, 0xFF445566u, "")},
				file.materials.Select(m => ((int)m.ID, m.textureUsed, (int)m.textureID, m.colour, m.textureName)));
			// Face 3's tpage 0x65 masks to page 5 with clut 0x7C00, the same as face 0. It
			// therefore reuses material 0 as the same object rather than an equal copy.
			Assert.Equal(new[] {0, 1, 2, 0}, file.polygons.Select(p => (int)p.material.ID));
			Assert.Same(file.materials[0], file.polygons[3].material);
			File.Delete(path);
		}

		[Fact]
		public void AreaTakesEveryLeafsFacesOffsetByItsTree()
		{
			string path = SoulReaverFiles.Area();
			MeshLoader loader = new MeshLoader(new RenderPanel(), true);
			loader.LoadGexMesh(path);
			Assert.Equal("under1", loader.name);
			Assert.Equal(MeshLoader.EffectType.SR1Area, loader.EffectMode);
			Assert.Equal(new[] {"(None)", "under1-000.png"}, loader.TextureNames.OrderBy(n => n));

			GexFile file = new GexFile(path);
			Assert.True(file.isArea && !file.isObject);
			Assert.Equal("under1__", file.modelName);
			Assert.Equal(new uint[] {2, 6, 2}, new[] {file.polygonCount, file.indexCount, file.materialCount});
			// The test does not fix which polygon is the textured one, so it finds it and slices
			// each face's three vertices accordingly.
			int textured = file.polygons[0].material.textureUsed ? 0 : 1;
			ExVertex[] face0 = file.vertices.Skip(3 * textured).Take(3).ToArray();
			ExVertex[] face1 = file.vertices.Skip(3 * (1 - textured)).Take(3).ToArray();
			// Area positions add the tree's globalOffset (1000,-2000,3000). For example, vertex
			// (100,0,0) becomes (1100,-2000,3000).
			Assert.Equal(new[] {(1000, -2000, 3000), (1100, -2000, 3000), (1000, -1900, 3000)}, face0.Select(v => Xyz(v.worldPos)));
			Assert.Equal(new[] {(1100, -2000, 3000), (1000, -1900, 3000), (1000, -2000, 3100)}, face1.Select(v => Xyz(v.worldPos)));
			// Vertex colours take the three colour bytes with full alpha. Bytes 0x11,0x22,0x33
			// give 0xFF112233, and the fourth byte 0x80 does not appear.
			Assert.Equal(new[] {0xFF112233u, 0xFF445566u, 0xFF778899u}, face0.Select(v => v.colour));
			Assert.Equal(new[] {0xFF445566u, 0xFF778899u, 0xFFAABBCCu}, face1.Select(v => v.colour));
			Assert.Equal(new[] {(10, 20), (30, 40), (50, 60), (0, 0), (0, 0), (0, 0)}, face0.Concat(face1).Select(v => ((int)v.u, (int)v.v)));

			Assert.Equal(new[] {(true, 0, 0xFFFFFFFFu, "under1-000.png"), (false, 0, 0xFFFFFFFFu, "")},
				new[] {file.polygons[textured].material, file.polygons[1 - textured].material}.Select(m => (m.textureUsed, (int)m.textureID, m.colour, m.textureName)));
			Assert.Equal(new[] {0, 1}, file.materials.Select(m => (int)m.ID));
			File.Delete(path);
		}

		[Theory]
		[InlineData(0)]
		[InlineData(0x800 + 0x100)]
		public void TooShortFileIsRefused(int length)
		{
			string path = SoulReaverFiles.Object();
			File.WriteAllBytes(path, File.ReadAllBytes(path).Take(length).ToArray());
			Exception exc = Assert.Throws<Exception>(() => new GexFile(path));
			Assert.Contains("too short", exc.Message);
			File.Delete(path);
		}

		private static (int, int, int) Xyz(ExVector v)
		{
			return (v.x, v.y, v.z);
		}
	}
}

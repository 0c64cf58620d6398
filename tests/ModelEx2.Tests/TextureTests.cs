/*
 * Texture loading and SaveDXMesh's "save all" mode are tested through a MeshLoader on the Raziel
 * test object. Page writes a 256×256 PNG with one marked pixel into a textures subfolder. The
 * tests check which files are written or kept, the effect text in the X file, and which material a
 * loaded texture goes to.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BRITEREX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using static ModelEx2.Tests.XFileTests;

namespace ModelEx2.Tests
{
	public class TextureTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own random folder and
		/// loader.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		private readonly MeshLoader loader = new MeshLoader(new RenderPanel(), true);

		private string Page(string name, Color colour)
		{
			string path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "textures")).FullName, name);
			using(Bitmap page = new Bitmap(256, 256, PixelFormat.Format32bppArgb))
			{
				// A single marked pixel lets the saved copy be compared against the source.
				page.SetPixel(3, 4, colour);
				page.Save(path, ImageFormat.Png);
			}
			return path;
		}

		[Fact]
		public void SaveAllWritesTheMeshItsEffectAndTheLoadedTextures()
		{
			Page("raziel-000.png", Color.FromArgb(200, 10, 20, 30));
			loader.LoadGexMesh(SoulReaverFiles.Object());
			// Only raziel-000.png exists in the folder, so texture 1 stays null and no
			// raziel-001.png is written.
			loader.LoadTexturesFromFolder(Path.Combine(folder, "textures"));
			ExtendedTexture[] textures = Field<ExtendedTexture[]>(loader, "textures");
			Assert.NotNull(textures[0].texture);
			Assert.Null(textures[1].texture);

			loader.SaveDXMesh(Path.Combine(folder, "raziel.x"), XFileFormat.Text, true);
			string mesh = File.ReadAllText(Path.Combine(folder, "raziel.x"));
			Assert.Contains("EffectInstance {\n\"SoulReaver1Object.fx\";\nEffectParamString {\n\"texture0\";\n\"raziel-000.png\";", mesh);
			// The floats are bytes over 255: 0x44/255 = 0.266667, 0x55/255 = 0.333333 and 0x66/255
			// = 0.4.
			Assert.Contains("\"diffuse0\";\n4;\n0.266667,\n0.333333,\n0.400000,\n1.000000;", mesh);
			using(Stream effect = typeof(MeshLoader).Assembly.GetManifestResourceStream("ModelEx2.SoulReaver1Object.fx"))
			{
				byte[] embedded = new byte[effect.Length];
				effect.Read(embedded, 0, embedded.Length);
				Assert.Equal(embedded, File.ReadAllBytes(Path.Combine(folder, "SoulReaver1Object.fx")));
			}
			using(Bitmap saved = new Bitmap(Path.Combine(folder, "raziel-000.png")))
			{
				Assert.Equal(new Size(256, 256), saved.Size);
				Assert.Equal(Color.FromArgb(200, 10, 20, 30).ToArgb(), saved.GetPixel(3, 4).ToArgb());
			}
			Assert.False(File.Exists(Path.Combine(folder, "raziel-001.png")));
		}

		[Fact]
		public void SaveAllKeepsTheFilesTheUserDoesNotReplace()
		{
			loader.LoadGexMesh(SoulReaverFiles.Object());
			loader.LoadTexture(Page("raziel-000.png", Color.Red), 0);
			File.WriteAllText(Path.Combine(folder, "raziel-000.png"), "kept");
			File.WriteAllText(Path.Combine(folder, "SoulReaver1Object.fx"), "kept");
			// Overwriting is refused for texture 0 and for the effect, so the two "kept" files
			// must survive the save.
			loader.AllowTextureOverwrite(0, false);
			loader.AllowEffectOverwrite(false);
			loader.SaveDXMesh(Path.Combine(folder, "raziel.x"), XFileFormat.Binary, true);

			Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "raziel-000.png")));
			Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "SoulReaver1Object.fx")));
			Assert.True(File.Exists(Path.Combine(folder, "raziel.x")));
			// Reloading the binary X file must bring back the object effect mode.
			loader.LoadDXMesh(Path.Combine(folder, "raziel.x"));
			Assert.Equal(MeshLoader.EffectType.SR1Object, loader.EffectMode);
		}

		[Fact]
		public void SaveAllWritesATextureThatCouldNotBeWrittenBefore()
		{
			loader.LoadGexMesh(SoulReaverFiles.Object());
			loader.LoadTexture(Page("raziel-000.png", Color.Red), 0);
			// A directory with the texture's name makes writing the texture into "blocked" fail.
			// The second save must still write it.
			Directory.CreateDirectory(Path.Combine(folder, "blocked", "raziel-000.png"));
			loader.SaveDXMesh(Path.Combine(folder, "blocked", "raziel.x"), XFileFormat.Text, true);
			loader.SaveDXMesh(Path.Combine(folder, "raziel.x"), XFileFormat.Text, true);

			Assert.True(File.Exists(Path.Combine(folder, "raziel-000.png")));
		}

		[Fact]
		public void LoadGivesTheSelectedMaterialItsTexture()
		{
			loader.LoadGexMesh(SoulReaverFiles.Object());
			Assert.True(loader.LoadTexture(Page("stone.png", Color.Blue), 2));
			Assert.Equal(new[] {"raziel-000.png", "raziel-001.png", "stone.png"}, loader.TextureNames);
			Assert.NotNull(Field<ExtendedTexture[]>(loader, "textures")[2].texture);
			// A file that does not exist makes LoadTexture return false.
			Assert.False(loader.LoadTexture(Path.Combine(folder, "missing.png"), 1));

			// This ExtendedTexture loads from its DirectoryName and FileName alone.
			ExtendedTexture named = new ExtendedTexture();
			named.DirectoryName = Path.Combine(folder, "textures");
			named.FileName = "stone.png";
			Assert.True(named.Load(Field<Device>(loader, "device"), true));
		}
	}
}

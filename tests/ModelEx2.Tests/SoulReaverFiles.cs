/*
 * Two small mesh files are written to the temp folder: an object with two bones and four faces,
 * and an area with one tree of two leaves. FileBuilder writes little-endian values at chosen
 * offsets and notes where each Ptr is written. Save then puts those offsets in a fix-up table
 * ahead of the data. Each call returns a new .drm path, which the caller deletes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ModelEx2.Tests
{
	// Small Soul Reaver mesh files, laid out by the rules of sr1-format.md
	internal static class SoulReaverFiles
	{
		// raziel__: bone 0 (root, pivot 100, 200, 300) holds vertices 0-2, bone 1 (pivot 10, 20, 30) vertices 3-5.
		// Faces: textured (page 5, clut 0x7C00), textured (page 6, clut 0x7C40), untextured,
		// textured again on page 5 (tpage 0x65: 0x60 is masked off) with the first face's colour.
		public static string Object()
		{
			FileBuilder file = new FileBuilder();
			file.At(0x08).I16(1);
			file.At(0x0C).Ptr(0x40);
			file.At(0x24).Ptr(0x48);
			file.At(0x40).Ptr(0x60);
			file.At(0x48).Text("raziel__");

			// Four count-and-pointer pairs: 6 vertices at 0x80, 2 normals at 0xB0, 4 faces at 0xC0
			// and 2 bones at 0xF0.
			file.At(0x60).I32(6).Ptr(0x80).I32(2).Ptr(0xB0).I32(4).Ptr(0xC0).I32(2).Ptr(0xF0);
			file.At(0x80).I16(10, 0, 0).U16(0).I16(0, 10, 0).U16(1).I16(0, 0, 10).U16(5);
			file.I16(1, 2, 3).U16(0).I16(4, 5, 6).U16(1).I16(7, 8, 9).U16(0);
			file.At(0xB0).I16(4096, 0, 0).I16(0, 4096, 0);

			// Each face holds three vertex indices and two bytes, then a pointer to its texture
			// entry. The untextured face 2 has a 32-bit colour in that slot instead.
			file.At(0xC0).U16(0, 1, 2).U8(0, 2).Ptr(0x120);
			file.U16(3, 4, 5).U8(0, 2).Ptr(0x130);
			file.U16(0, 3, 5).U8(0, 0).U32(0x00665544);
			file.U16(2, 4, 1).U8(0, 2).Ptr(0x140);

			// Bone records sit 0x18 apart. At +0x08 each holds its first and last vertex, then its
			// pivot, then its parent index, where -1 marks the root.
			file.At(0xF0 + 0x08).I16(0, 2).I16(100, 200, 300).I16(-1);
			file.At(0x108 + 0x08).I16(3, 5).I16(10, 20, 30).I16(0);

			// A texture entry holds three UV pairs with clut and tpage after the first two pairs,
			// then two pad bytes and a colour.
			file.At(0x120).U8(1, 2).U16(0x7C00).U8(3, 4).U16(0x05).U8(5, 6, 0, 0).U32(0x2C332211);
			file.At(0x130).U8(7, 8).U16(0x7C40).U8(9, 10).U16(0x06).U8(11, 12, 0, 0).U32(0x00998877);
			file.At(0x140).U8(13, 14).U16(0x7C00).U8(15, 16).U16(0x65).U8(17, 18, 0, 0).U32(0x00332211);
			return file.Save();
		}

		// under1__: one BSP tree (globalOffset 1000, -2000, 3000): a node whose front leaf holds face 1
		// (untextured) and whose back leaf holds face 0 (textured by the second texture face).
		public static string Area()
		{
			FileBuilder file = new FileBuilder();
			file.At(0x00).Ptr(0xB0);
			file.At(0x98).Ptr(0xA0);
			file.At(0xA0).Text("under1__");

			file.At(0xB0 + 0x10).I32(4, 2);
			file.At(0xB0 + 0x1C).Ptr(0x100).Ptr(0x140);
			file.At(0xB0 + 0x34).Ptr(0x160);
			file.At(0xB0 + 0x44).I32(1).Ptr(0x180);

			// An area vertex holds a position, a 16-bit field and four colour bytes.
			file.At(0x100).I16(0, 0, 0).U16(0).U8(0x11, 0x22, 0x33, 0x80);
			file.I16(100, 0, 0).U16(0).U8(0x44, 0x55, 0x66, 0);
			file.I16(0, 100, 0).U16(0).U8(0x77, 0x88, 0x99, 0);
			file.I16(0, 0, 100).U16(0).U8(0xAA, 0xBB, 0xCC, 0);

			// A face's last field is an offset into the texture table at 0x160, so 0x0C points at
			// the entry at 0x16C. 0xFFFF marks face 1 as untextured.
			file.At(0x140).U16(0, 1, 2).U8(0, 0).U16(0, 0x0C);
			file.U16(1, 2, 3).U8(0, 0).U16(0, 0xFFFF);
			file.At(0x16C).U8(10, 20).U16(0x7C00).U8(30, 40).U16(0x09).U8(50, 60).U16(0);

			file.At(0x180).Ptr(0x1C0);
			file.At(0x180 + 0x0C).I16(1000, -2000, 3000);
			file.At(0x1C0 + 0x0E).I16(0);
			file.At(0x1C0 + 0x14).Ptr(0x1E0).Ptr(0x200);
			// Leaf 0x1E0 points at face 1 (0x14C) and leaf 0x200 at face 0 (0x140), since faces
			// are 12 bytes each.
			file.At(0x1E0 + 0x08).Ptr(0x14C).I16(1, 2);
			file.At(0x200 + 0x08).Ptr(0x140).I16(1, 2);
			return file.Save();
		}

		private class FileBuilder
		{
			private readonly MemoryStream data = new MemoryStream();
			private readonly BinaryWriter writer;
			private readonly List<uint> fixUps = new List<uint>();

			public FileBuilder()
			{
				writer = new BinaryWriter(data);
			}

			public FileBuilder At(int offset)
			{
				data.Position = offset;
				return this;
			}

			public FileBuilder Ptr(uint target)
			{
				// The position is recorded before writing, so the table lists where the pointer
				// sits, not where it points.
				fixUps.Add((uint)data.Position);
				return U32(target);
			}

			public FileBuilder U8(params byte[] values)
			{
				writer.Write(values);
				return this;
			}

			public FileBuilder I16(params short[] values)
			{
				foreach(short value in values) writer.Write(value);
				return this;
			}

			public FileBuilder U16(params ushort[] values)
			{
				foreach(ushort value in values) writer.Write(value);
				return this;
			}

			public FileBuilder I32(params int[] values)
			{
				foreach(int value in values) writer.Write(value);
				return this;
			}

			public FileBuilder U32(uint value)
			{
				writer.Write(value);
				return this;
			}

			public FileBuilder Text(string text)
			{
				return U8(Encoding.ASCII.GetBytes(text + "\0"));
			}

			// Fix-up table, padded to 2048-byte blocks, then the data
			public string Save()
			{
				// GetTempFileName creates an empty file. It is deleted so the same name can be
				// reused with a .drm extension.
				string path = Path.GetTempFileName();
				File.Delete(path);
				path = Path.ChangeExtension(path, ".drm");
				fixUps.Sort();
				using(BinaryWriter file = new BinaryWriter(File.Create(path)))
				{
					file.Write(fixUps.Count);
					foreach(uint offset in fixUps) file.Write(offset);
					// The table is a 4-byte count plus 4 bytes per entry, padded to whole 0x800
					// blocks. Up to 511 entries fit in one block (4+4×511 = 2048), while 512
					// entries need two. The object's 10 pointers therefore put its data at 0x800,
					// and pointer values are offsets within the data.
					file.Write(new byte[((fixUps.Count >> 9) + 1) * 0x800 - 4 - 4 * fixUps.Count]);
					file.Write(data.ToArray());
				}
				return path;
			}
		}
	}
}

/*
 * Loads a mesh file into flat arrays of triangles. The constructor reads a header word, picks the
 * object or area layout, and sets dataStart, which Seek adds to every pointer read from the file.
 * ReadObject and ReadArea each walk their own layout and hand every triangle to AddPolygon, which
 * appends its three corners to vertexList and a polygon with its material to polygonList.
 * ReadTextureFace numbers each distinct page and palette pair in order of first use, and that
 * number names the texture file. The lists become the public arrays only after reading; corners
 * are never shared, so indices simply counts up from 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRITEREX;

namespace ModelEx2
{
	public class GexFile
	{
		public bool isObject;
		public bool isArea;
		public string modelName;
		public uint polygonCount;
		public uint indexCount;
		public uint materialCount;
		public ExVertex[] vertices;
		public ushort[] indices;
		public ExMaterial[] materials;
		public ExPolygon[] polygons;

		/// <summary>
		/// Shared by every read helper and open only inside the constructor's using block; each
		/// read depends on the current position, so each Seek must come before the reads it sets
		/// up.
		/// </summary>
		private BinaryReader reader;
		private long dataStart;
		private List<ExVertex> vertexList = new List<ExVertex>();
		private List<ExPolygon> polygonList = new List<ExPolygon>();
		private List<ExMaterial> materialList = new List<ExMaterial>();
		private ExMaterialList materialChain;
		private List<uint> texturePages = new List<uint>();

		public GexFile(string fileName)
		{
			using(reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
			{
				try
				{
					uint fixUpCount = reader.ReadUInt32();
					// The second word is read only when the first is non-zero; a zero first word,
					// or a non-zero second word, makes the file an object.
					isArea = fixUpCount > 0 && reader.ReadUInt32() == 0;
					isObject = !isArea;
					// Rounds up to whole 0x800-byte blocks: fixUpCount 0 or 0x1FF gives 0x800, and
					// 0x200 gives (1 + 1) * 0x800 = 0x1000.
					dataStart = ((fixUpCount >> 9) + 1) * 0x800L;
					if(isObject) ReadObject();
					else ReadArea();
				}
				catch(EndOfStreamException exc)
				{
					// A read past the end means a count or pointer ran outside the file; the
					// original exception is kept as the inner one.
					throw new Exception(Path.GetFileName(fileName) + " is too short for what it holds: it is not a Soul Reaver mesh file.", exc);
				}
			}

			vertices = vertexList.ToArray();
			polygons = polygonList.ToArray();
			materials = materialList.ToArray();
			polygonCount = (uint)polygons.Length;
			indexCount = (uint)vertices.Length;
			materialCount = (uint)materials.Length;
			// Past 65535 corners the ushort cast wraps, so corner 65536 gets index 0.
			indices = new ushort[indexCount];
			for(uint i=0; i<indexCount; i++)
			{
				indices[i] = (ushort)i;
			}
		}

		// Object: the first model, posed by its segments
		private void ReadObject()
		{
			// Only the first entry of the model list is read.
			uint modelList = ReadUInt32At(0x0C);
			uint namePtr = ReadUInt32At(0x24);
			modelName = ReadName(namePtr);
			uint model = ReadUInt32At(modelList);

			Seek(model);
			int numVertices = reader.ReadInt32();
			uint vertexPtr = reader.ReadUInt32();
			int numNormals = reader.ReadInt32();
			uint normalPtr = reader.ReadUInt32();
			int numFaces = reader.ReadInt32();
			uint facePtr = reader.ReadUInt32();
			int numSegments = reader.ReadInt32();
			uint segmentPtr = reader.ReadUInt32();

			List<ExVector> positions = new List<ExVector>();
			List<ushort> normalIndices = new List<ushort>();
			Seek(vertexPtr);
			for(int i=0; i<numVertices; i++)
			{
				positions.Add(ReadVector());
				// Vertex records are 8 bytes: three position shorts, then a normal index.
				normalIndices.Add(reader.ReadUInt16());
			}

			List<ExVector> normals = new List<ExVector>();
			Seek(normalPtr);
			for(int i=0; i<numNormals; i++)
			{
				normals.Add(ReadVector());
			}

			// Segment pivots, each summed up the chain of parents
			ExVector[] pivots = new ExVector[numSegments];
			short[] parents = new short[numSegments];
			short[] firstVertices = new short[numSegments];
			short[] lastVertices = new short[numSegments];
			for(int i=0; i<numSegments; i++)
			{
				// Segment records are 0x18 bytes; the first 8 are passed over, then come the first
				// and last vertex, the pivot and the parent.
				Seek(segmentPtr + (uint)(0x18 * i) + 0x08);
				firstVertices[i] = reader.ReadInt16();
				lastVertices[i] = reader.ReadInt16();
				pivots[i] = ReadVector();
				parents[i] = reader.ReadInt16();
			}
			// A copy, so vertices outside every segment keep their raw position and each offset is
			// added to a raw position; where ranges overlap the later segment wins.
			ExVector[] worldPositions = positions.ToArray();
			for(int i=0; i<numSegments; i++)
			{
				ExVector offset = pivots[i];
				// Parent -1 ends the chain: segment 2 with parent 1, whose parent 0 has parent -1,
				// gets pivot2 + pivot1 + pivot0.
				for(int parent = parents[i]; parent != -1; parent = parents[parent])
				{
					offset = offset + pivots[parent];
				}
				for(int v = firstVertices[i]; v <= lastVertices[i]; v++)
				{
					worldPositions[v] = positions[v] + offset;
				}
			}

			for(int f=0; f<numFaces; f++)
			{
				Seek(facePtr + (uint)(12 * f));
				ExVertex[] corners = new ExVertex[3];
				for(int k=0; k<3; k++)
				{
					ushort v = reader.ReadUInt16();
					corners[k].worldPos = worldPositions[v];
					// A normal index at or past numNormals leaves the default normal.
					if(normalIndices[v] < numNormals) corners[k].normal = normals[normalIndices[v]];
				}
				reader.ReadByte();
				// Face records are 12 bytes; with flag 0x02 the last word is a pointer to a
				// texture record, and the colour sits after its 10 bytes of UVs and a skipped
				// short.
				bool textured = (reader.ReadByte() & 0x02) != 0;
				uint colour = reader.ReadUInt32();
				ushort textureID = 0;
				if(textured)
				{
					Seek(colour);
					textureID = ReadTextureFace(corners);
					reader.ReadUInt16();
					colour = reader.ReadUInt32();
				}
				colour = ToArgb(colour);
				for(int k=0; k<3; k++)
				{
					corners[k].colour = colour;
				}
				AddPolygon(corners, textured, textureID, colour);
			}
		}

		// Area: the faces of every BSP tree's leaves, lit by their vertex colours
		private void ReadArea()
		{
			uint terrain = ReadUInt32At(0x00);
			modelName = ReadName(ReadUInt32At(0x98));

			Seek(terrain + 0x10);
			int numVertices = reader.ReadInt32();
			Seek(terrain + 0x1C);
			uint vertexPtr = reader.ReadUInt32();
			Seek(terrain + 0x34);
			uint textureListPtr = reader.ReadUInt32();
			Seek(terrain + 0x44);
			int numBSPTrees = reader.ReadInt32();
			uint treePtr = reader.ReadUInt32();

			List<ExVector> positions = new List<ExVector>();
			List<uint> colours = new List<uint>();
			Seek(vertexPtr);
			for(int i=0; i<numVertices; i++)
			{
				positions.Add(ReadVector());
				reader.ReadUInt16();
				colours.Add(ToArgb(reader.ReadUInt32()));
			}

			for(int t=0; t<numBSPTrees; t++)
			{
				// Tree records are 0x24 bytes: the root node pointer first, and at 0x0C the offset
				// added to every position of that tree.
				Seek(treePtr + (uint)(0x24 * t));
				ExBSPTree root = new ExBSPTree();
				root.dataPos = reader.ReadUInt32();
				Seek(treePtr + (uint)(0x24 * t) + 0x0C);
				ExVector globalOffset = ReadVector();

				ExBSPTreeStack stack = new ExBSPTreeStack();
				stack.Push(root);
				for(ExBSPTree tree = stack.Pop(); tree != null; tree = stack.Pop())
				{
					Seek(tree.dataPos + 0x0E);
					// Flag bit 0x2 at 0x0E marks a leaf, whose face pointer is at 0x08 and face
					// count at 0x0C, read straight after it.
					tree.isLeaf = (reader.ReadInt16() & 0x2) != 0;
					if(tree.isLeaf)
					{
						uint facePtr = ReadUInt32At(tree.dataPos + 0x08);
						short numFaces = reader.ReadInt16();
						for(int f=0; f<numFaces; f++)
						{
							ReadAreaFace(facePtr + (uint)(12 * f), positions, colours, globalOffset, textureListPtr);
						}
					}
					else
					{
						tree.leftChild = new ExBSPTree();
						tree.rightChild = new ExBSPTree();
						tree.leftChild.dataPos = ReadUInt32At(tree.dataPos + 0x14);
						tree.rightChild.dataPos = reader.ReadUInt32();
						// Right is pushed first so the left child is visited first; the loop ends
						// when Pop returns null.
						stack.Push(tree.rightChild);
						stack.Push(tree.leftChild);
					}
				}
			}
		}

		private void ReadAreaFace(uint facePtr, List<ExVector> positions, List<uint> colours, ExVector globalOffset, uint textureListPtr)
		{
			Seek(facePtr);
			ExVertex[] corners = new ExVertex[3];
			for(int k=0; k<3; k++)
			{
				ushort v = reader.ReadUInt16();
				corners[k].worldPos = positions[v] + globalOffset;
				corners[k].colour = colours[v];
			}
			// Area face records are 12 bytes: three vertex numbers, four bytes passed over, then a
			// texture offset into the texture list, where 0xFFFF means untextured.
			reader.ReadUInt32();
			ushort textureOffset = reader.ReadUInt16();
			bool textured = textureOffset != 0xFFFF;
			ushort textureID = 0;
			if(textured)
			{
				Seek(textureListPtr + textureOffset);
				textureID = ReadTextureFace(corners);
			}
			// Area colour lives on the corners, so the material colour is opaque white.
			AddPolygon(corners, textured, textureID, 0xFFFFFFFF);
		}

		// Texture face: the corners' u, v and the number of its (tpage, clut) pair
		private ushort ReadTextureFace(ExVertex[] corners)
		{
			corners[0].u = reader.ReadByte();
			corners[0].v = reader.ReadByte();
			ushort clut = reader.ReadUInt16();
			corners[1].u = reader.ReadByte();
			corners[1].v = reader.ReadByte();
			ushort tpage = reader.ReadUInt16();
			corners[2].u = reader.ReadByte();
			corners[2].v = reader.ReadByte();

			// Keeps tpage bits 0x19F above the clut: tpage 0x0012 with clut 0x7F00 gives
			// 0x00127F00.
			uint page = (uint)(tpage & 0x19F) << 16 | clut;
			int textureID = texturePages.IndexOf(page);
			if(textureID < 0)
			{
				textureID = texturePages.Count;
				texturePages.Add(page);
			}
			return (ushort)textureID;
		}

		private void AddPolygon(ExVertex[] corners, bool textured, ushort textureID, uint colour)
		{
			ExMaterial material = new ExMaterial();
			material.textureUsed = textured;
			material.textureID = textureID;
			material.colour = colour;
			// TrimEnd removes only underscores: name "abc_____" with texture 7 gives
			// "abc-007.png".
			material.textureName = (textured)? modelName.TrimEnd('_') + "-" + textureID.ToString("000") + ".png" : "";

			if(materialChain == null) materialChain = new ExMaterialList(material);
			ExMaterial listed = materialChain.AddToList(material);
			// Only a material that AddToList hands back as itself gets the next ID and a slot in
			// materials; otherwise the polygon shares the one returned.
			if(listed == material)
			{
				material.ID = (ushort)materialList.Count;
				materialList.Add(material);
			}

			ExPolygon polygon = new ExPolygon();
			polygon.material = listed;
			polygonList.Add(polygon);
			vertexList.AddRange(corners);
		}

		private void Seek(uint ptr)
		{
			reader.BaseStream.Position = dataStart + ptr;
		}

		private uint ReadUInt32At(uint ptr)
		{
			Seek(ptr);
			return reader.ReadUInt32();
		}

		private ExVector ReadVector()
		{
			ExVector vector = new ExVector();
			vector.x = reader.ReadInt16();
			vector.y = reader.ReadInt16();
			vector.z = reader.ReadInt16();
			return vector;
		}

		private string ReadName(uint ptr)
		{
			Seek(ptr);
			// Always 8 bytes, one char each, with no stop at a zero byte.
			char[] name = new char[8];
			for(int i=0; i<8; i++)
			{
				name[i] = (char)reader.ReadByte();
			}
			return new string(name);
		}

		private static uint ToArgb(uint colour)
		{
			// Swaps the lowest and third bytes, drops the top one and sets alpha: 0x00112233
			// becomes 0xFF332211.
			return 0xFF000000 | (colour & 0xFF) << 16 | (colour & 0xFF00) | (colour >> 16 & 0xFF);
		}
	}
}

using System;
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

		public GexFile(string fileName)
		{
			throw new NotSupportedException("Reading " + fileName);
		}
	}
}

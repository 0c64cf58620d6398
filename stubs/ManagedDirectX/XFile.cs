using System;
namespace Microsoft.DirectX.Direct3D
{
    public partial class Mesh
    {
        public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials, out EffectInstance[] effects) { throw new NotSupportedException(); }
        public void Save(string filename, int[] adjacency, ExtendedMaterial[] materials, XFileFormat format) { throw new NotSupportedException(); }
        public void Save(string filename, int[] adjacency, ExtendedMaterial[] materials, EffectInstance[] effects, XFileFormat format) { throw new NotSupportedException(); }
    }
}

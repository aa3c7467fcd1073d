// Stand-in for Unity.Mathematics: the float3 vector MagicaCloth2 keeps its positions in.
namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}

/*
 * Replacement for Unity.Mathematics: the vector types, operators and functions that src/ uses.
 */
namespace Unity.Mathematics
{
    public struct int2
    {
        public int x, y;

        public int2(int x, int y) => (this.x, this.y) = (x, y);
    }

    public struct int4
    {
        public int x, y, z, w;

        public int4(int x, int y, int z, int w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static readonly int4 zero = default;
    }

    public struct float2
    {
        public float x, y;

        public float2(float x, float y) => (this.x, this.y) = (x, y);

        public static float2 operator *(float a, float2 b) => new(a * b.x, a * b.y);
        public static float2 operator /(float a, float2 b) => new(a / b.x, a / b.y);
    }

    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    }

    public static class math
    {
        public static float abs(float x) => System.Math.Abs(x);
    }
}

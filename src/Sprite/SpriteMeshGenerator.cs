/*
 * Builds one quad mesh per pixel rectangle of a texture. Generate copies the rectangles into
 * native arrays and runs SpriteMeshGeneratorJob, which fills four vertices, four normals, four UVs
 * and six indices per rectangle into shared buffers. It then copies each rectangle's run into its
 * own Mesh before disposing every buffer.
 */
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace ModManagement.Sprite
{
    public static class SpriteMeshGenerator
    {
        /// <summary>
        /// Each int4 is x, y, width and height in pixels, with y measured from the top of the
        /// texture; an empty input gives an empty array.
        /// </summary>
        public static Mesh[] Generate(int4[] input, int2 textureSize, float pixelsPerUnit)
        {
            var nativeInput = new NativeArray<int4>(input, Allocator.TempJob);
            // Buffers hold four entries per rectangle for vertex data and six for indices, so
            // rectangle i owns vertices 4i to 4i+3 and indices 6i to 6i+5.
            var nativeVertices = new NativeArray<float3>(input.Length * 4, Allocator.TempJob);
            var nativeIndices = new NativeArray<int>(input.Length * 6, Allocator.TempJob);
            var nativeNormals = new NativeArray<float3>(input.Length * 4, Allocator.TempJob);
            var nativeUvs = new NativeArray<float3>(input.Length * 4, Allocator.TempJob);

            // Setup job parameters
            var job = new SpriteMeshGeneratorJob
            {
                input = nativeInput,
                textureSize = textureSize,
                pixelsPerUnit = pixelsPerUnit,
                vertices = nativeVertices,
                indices = nativeIndices,
                normals = nativeNormals,
                uvs = nativeUvs,
            };

            // Schedule and complete job - run the job synchronously
            // Completing here means the buffers are filled before they are read below and before
            // they are disposed.
            job.Schedule().Complete();
            
            var meshes = Enumerable.Range(0, input.Length).Select((index) =>
            {
                var vertexIndex = index * 4;
                var mesh = new Mesh();

                // The job writes local indices 0 to 3, which works because each mesh receives only
                // its own four vertices.
                mesh.SetVertices(nativeVertices, vertexIndex, 4);
                mesh.SetIndices(nativeIndices, index * 6, 6, MeshTopology.Triangles, 0);
                mesh.SetNormals(nativeNormals, vertexIndex, 4);
                mesh.SetUVs(0, nativeUvs, vertexIndex, 4);
                
                mesh.RecalculateBounds();
                // Passing true drops the CPU copy of the mesh data after upload, so these meshes
                // can no longer be read back on the CPU.
                mesh.UploadMeshData(true);

                return mesh;
            }).ToArray();
            
            nativeInput.Dispose();

            nativeVertices.Dispose();
            nativeIndices.Dispose();
            nativeNormals.Dispose();
            nativeUvs.Dispose();

            return meshes;
        }

        private struct SpriteMeshGeneratorJob : IJob
        {
            [ReadOnly] public NativeArray<int4> input;
            [ReadOnly] public int2 textureSize;
            [ReadOnly] public float pixelsPerUnit;

            [WriteOnly] public NativeArray<float3> vertices;
            [WriteOnly] public NativeArray<int> indices;
            [WriteOnly] public NativeArray<float3> normals;
            [WriteOnly] public NativeArray<float3> uvs;

            public void Execute()
            {
                var vertexIndex = 0;
                var indexIndex = 0;

                // The inset is 0.05 of a texel on each axis; on a 256-wide texture that is about
                // 0.000195 in UV, pulling each corner slightly inward from the rectangle's edge.
                var halfPixelOffset = .05f * (1f / new float2(textureSize.x, textureSize.y));

                for (var i = 0; i < input.Length; ++i)
                {
                    var rect = input[i];

                    // For a 256 by 256 texture and rectangle (32, 0, 64, 64), u is 0.125, uvWidth
                    // is 0.25 and uvHeight is 0.25.
                    var u = (float)rect.x / textureSize.x;
                    var uvWidth = (float)rect.z / textureSize.x;
                    var uvHeight = (float)rect.w / textureSize.y;
                    // Flips the top-down pixel y into bottom-up UV v of the rect's bottom edge; y 0
                    // and height 64 on a 256 texture give v 0.75.
                    var v = 1f - (float)(rect.y + rect.w) / textureSize.y;

                    var uv0 = new float3(u + halfPixelOffset.x, v + halfPixelOffset.y, 0f);
                    var uv1 = new float3(u + halfPixelOffset.x, v + uvHeight - halfPixelOffset.y, 0f);
                    var uv2 = new float3(u + uvWidth - halfPixelOffset.x, v + uvHeight - halfPixelOffset.y, 0f);
                    var uv3 = new float3(u + uvWidth - halfPixelOffset.x, v + halfPixelOffset.y, 0f);

                    // Quads are sized from pixels and anchored at the bottom centre: 64 by 64
                    // pixels at 32 pixels per unit span x from -1 to 1 and y from 0 to 2.
                    var halfWidth = rect.z / pixelsPerUnit / 2f;
                    var height = rect.w / pixelsPerUnit;

                    var vertex0 = new float3(-halfWidth, 0f, 0f);
                    var vertex1 = new float3(-halfWidth, height, 0f);
                    var vertex2 = new float3(halfWidth, height, 0f);
                    var vertex3 = new float3(halfWidth, 0f, 0f);

                    // The third UV component carries each vertex's height in local units: 0 at the
                    // bottom edge and the quad height at the top.
                    uv0.z = vertex0.y;
                    uv1.z = vertex1.y;
                    uv2.z = vertex2.y;
                    uv3.z = vertex3.y;

                    vertices[vertexIndex] = vertex0;
                    vertices[vertexIndex + 1] = vertex1;
                    vertices[vertexIndex + 2] = vertex2;
                    vertices[vertexIndex + 3] = vertex3;

                    uvs[vertexIndex] = uv0;
                    uvs[vertexIndex + 1] = uv1;
                    uvs[vertexIndex + 2] = uv2;
                    uvs[vertexIndex + 3] = uv3;

                    normals[vertexIndex] = new float3(0f, 0f, -1f);
                    normals[vertexIndex + 1] = new float3(0f, 0f, -1f);
                    normals[vertexIndex + 2] = new float3(0f, 0f, -1f);
                    normals[vertexIndex + 3] = new float3(0f, 0f, -1f);

                    // Triangles 0,1,2 and 0,2,3 run bottom-left, top-left, top-right and
                    // bottom-left, top-right, bottom-right, which is clockwise seen from negative
                    // z, the side the normals face.
                    indices[indexIndex] = 0;
                    indices[indexIndex + 1] = 1;
                    indices[indexIndex + 2] = 2;
                    indices[indexIndex + 3] = 0;
                    indices[indexIndex + 4] = 2;
                    indices[indexIndex + 5] = 3;

                    vertexIndex += 4;
                    indexIndex += 6;
                }
            }
        }
    }
}

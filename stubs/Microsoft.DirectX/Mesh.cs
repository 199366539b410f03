/*
 * Stand-in for Managed DirectX 9's D3DX meshes and frame hierarchies, which run only on Windows.
 * A mesh keeps its own vertex positions, normals, triangles and per-triangle attributes, and works
 * on them for real (clone, normals, bounding sphere, blended mesh); drawing it draws nothing.
 * No animation is read, so an AnimationRootFrame's AnimationController stays null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.DirectX;
using Num = System.Numerics;

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum VertexFormats { Position = 0x2, Normal = 0x10 }

    [Flags]
    public enum MeshFlags { Managed = 0x220, OptimizeVertexCache = 0x4000000 }

    public class MeshOptions
    {
        internal MeshOptions(MeshFlags value) => Value = value;
        public MeshFlags Value { get; }
    }

    public class Mesh : IDisposable
    {
        internal readonly Vector3[] Positions;
        internal readonly Vector3[] Normals;
        internal readonly int[] Indices; // three a triangle
        internal int[] Attributes; // one a triangle

        internal Mesh(Device device, MeshFlags options, VertexFormats format, Vector3[] positions, Vector3[] normals,
            int[] indices, int[] attributes)
        {
            Device = device;
            Options = new MeshOptions(options);
            VertexFormat = format;
            Positions = positions;
            Normals = normals;
            Indices = indices;
            Attributes = attributes;
        }

        public Device Device { get; }
        public MeshOptions Options { get; }
        public VertexFormats VertexFormat { get; }

        /// <summary>A regular polygon of the given edge length in the xy plane, as a fan of triangles round its centre.</summary>
        public static Mesh Polygon(Device device, float length, int sides)
        {
            var radius = length / (2 * (float)Math.Sin(Math.PI / sides));
            var positions = new Vector3[sides + 1];
            var indices = new List<int>();
            for (var i = 0; i < sides; i++)
            {
                var angle = 2 * Math.PI * i / sides;
                positions[i + 1] = new Vector3(radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle), 0);
                indices.AddRange(new[] { 0, i + 1, (i + 1) % sides + 1 });
            }

            var normals = Enumerable.Repeat(new Vector3(0, 0, 1), sides + 1).ToArray();
            return new Mesh(device, MeshFlags.Managed, VertexFormats.Position | VertexFormats.Normal, positions,
                normals, indices.ToArray(), new int[sides]);
        }

        public static AnimationRootFrame LoadHierarchyFromFile(string filename, MeshFlags options, Device device,
            AllocateHierarchy allocHierarchy, object userDataLoader) =>
            XFile.Load(filename, options, device, allocHierarchy);

        /// <summary>A copy in the given vertex format; normals it gains start as zero.</summary>
        public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device)
        {
            var normals = (vertexFormat & VertexFormats.Normal) == 0 ? null
                : (Vector3[])Normals?.Clone() ?? new Vector3[Positions.Length];
            return new Mesh(device, options, vertexFormat, (Vector3[])Positions.Clone(), normals,
                (int[])Indices.Clone(), (int[])Attributes.Clone());
        }

        /// <summary>Each vertex normal becomes the normalised sum of its triangles' area-weighted normals.</summary>
        public void ComputeNormals()
        {
            if (Normals == null) throw new InvalidOperationException("The mesh's vertex format has no normals");
            var sums = new Num.Vector3[Positions.Length];
            for (var t = 0; t < Indices.Length; t += 3)
            {
                var a = Positions[Indices[t]].ToNumerics();
                var n = Num.Vector3.Cross(Positions[Indices[t + 1]].ToNumerics() - a, Positions[Indices[t + 2]].ToNumerics() - a);
                for (var k = 0; k < 3; k++) sums[Indices[t + k]] += n;
            }

            for (var v = 0; v < sums.Length; v++)
                Normals[v] = sums[v] == Num.Vector3.Zero ? new Vector3() : Vector3.From(Num.Vector3.Normalize(sums[v]));
        }

        /// <summary>
        /// Draws nothing, whereas D3DX draws the triangles whose attribute equals attributeId.
        /// </summary>
        public void DrawSubset(int attributeId)
        {
        }

        public void Dispose()
        {
        }
    }

    public struct MeshData
    {
        public Mesh Mesh;
    }

    public struct Material
    {
        public Color Diffuse;
        public Color Specular;
        public Color Emissive;
        public float SpecularSharpness;
    }

    public struct ExtendedMaterial
    {
        public Material Material3D;
    }

    public class EffectInstance
    {
    }

    public class BoneCombination
    {
        public int AttributeId;
        public int[] BoneId;
    }

    public class Frame
    {
        public string Name { get; set; }
        public Matrix TransformationMatrix { get; set; }
        public MeshContainer MeshContainer { get; set; }
        public Frame FrameSibling { get; set; }
        public Frame FrameFirstChild { get; set; }

        /// <summary>The frame of that name in the hierarchy below and beside root, or null.</summary>
        public static Frame Find(Frame root, string name)
        {
            if (root == null || root.Name == name) return root;
            return Find(root.FrameFirstChild, name) ?? Find(root.FrameSibling, name);
        }

        /// <summary>A sphere round every mesh vertex, each placed by its frames' transforms; returns its radius.</summary>
        public static float CalculateBoundingSphere(Frame root, out Vector3 center)
        {
            var points = new List<Num.Vector3>();
            Collect(root, Matrix.Identity, points);
            var mid = (points.Aggregate(Num.Vector3.Min) + points.Aggregate(Num.Vector3.Max)) / 2;
            center = Vector3.From(mid);
            return points.Max(p => Num.Vector3.Distance(p, mid));
        }

        private static void Collect(Frame frame, Matrix parent, List<Num.Vector3> points)
        {
            if (frame == null) return;
            var combined = frame.TransformationMatrix * parent;
            for (var container = frame.MeshContainer; container != null; container = container.NextContainer)
            {
                foreach (var position in container.MeshData.Mesh.Positions)
                {
                    var p = position;
                    p.TransformCoordinate(combined);
                    points.Add(p.ToNumerics());
                }
            }

            Collect(frame.FrameSibling, parent, points);
            Collect(frame.FrameFirstChild, combined, points);
        }
    }

    public class MeshContainer
    {
        private ExtendedMaterial[] materials;
        private GraphicsStream adjacency;

        public string Name { get; set; }
        public MeshData MeshData { get; set; }
        public SkinInformation SkinInformation { get; set; }
        public MeshContainer NextContainer { get; set; }

        public ExtendedMaterial[] GetMaterials() => materials;
        public void SetMaterials(ExtendedMaterial[] value) => materials = value;
        public GraphicsStream GetAdjacencyStream() => adjacency;
        public void SetAdjacency(GraphicsStream value) => adjacency = value;
    }

    public abstract class AllocateHierarchy
    {
        public abstract Frame CreateFrame(string name);

        public abstract MeshContainer CreateMeshContainer(string name, MeshData meshData, ExtendedMaterial[] materials,
            EffectInstance[] effectInstances, GraphicsStream adjacency, SkinInformation skinInfo);
    }

    public class AnimationController
    {
        private AnimationController()
        {
        }

        /// <summary>
        /// Does nothing; a D3DX animation controller moves its time on and writes the animated
        /// matrices into the frames.
        /// </summary>
        public void AdvanceTime(double time, object callbackHandler)
        {
        }
    }

    public class AnimationRootFrame
    {
        internal AnimationRootFrame(Frame frameHierarchy) => FrameHierarchy = frameHierarchy;
        public Frame FrameHierarchy { get; }
        /// <summary>
        /// Always null here, even for a file with animation, where D3DX would give a controller, so
        /// calling AdvanceTime through it throws a NullReferenceException.
        /// </summary>
        public AnimationController AnimationController => null;
    }

    public class SkinInformation
    {
        private readonly string[] names;
        private readonly int[][] vertices;
        private readonly Matrix[] offsets;

        internal SkinInformation(string[] names, int[][] vertices, Matrix[] offsets)
        {
            this.names = names;
            this.vertices = vertices;
            this.offsets = offsets;
        }

        public int NumberBones => names.Length;
        public string GetBoneName(int bone) => names[bone];
        public Matrix GetBoneOffsetMatrix(int bone) => offsets[bone];

        /// <summary>
        /// One bone combination for each material attribute, in attribute order, naming the bones that
        /// touch that attribute's triangles (padded with -1); the new mesh's triangles carry the
        /// index of their combination as attribute, so DrawSubset(i) draws combination i.
        /// </summary>
        public Mesh ConvertToBlendedMesh(Mesh mesh, MeshFlags options, GraphicsStream adjacencyIn,
            out int maxFaceInfluence, out BoneCombination[] boneCombinationTable)
        {
            var attributes = mesh.Attributes.Distinct().OrderBy(a => a).ToArray();
            var sets = attributes.Select(a => Enumerable.Range(0, NumberBones).Where(b =>
                Enumerable.Range(0, mesh.Indices.Length).Any(i =>
                    mesh.Attributes[i / 3] == a && vertices[b].Contains(mesh.Indices[i]))).ToList()).ToArray();
            var influences = sets.Max(s => s.Count);
            maxFaceInfluence = influences;
            boneCombinationTable = attributes.Select((a, i) => new BoneCombination
            {
                AttributeId = a,
                BoneId = sets[i].Concat(Enumerable.Repeat(-1, influences - sets[i].Count)).ToArray()
            }).ToArray();
            var blended = mesh.Clone(options, mesh.VertexFormat, mesh.Device);
            blended.Attributes = mesh.Attributes.Select(a => Array.IndexOf(attributes, a)).ToArray();
            return blended;
        }
    }
}

/*
 * Stand-in for D3DX's reader of the text .x format (header "xof 0303txt 0032"), which runs only on
 * Windows. It reads nested Frame with FrameTransformMatrix, Mesh, MeshNormals, MeshMaterialList with
 * Material, and SkinWeights; other templates are skipped. Like D3DX it calls the given
 * AllocateHierarchy for every frame and mesh and links what it returns into a hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.DirectX;

namespace Microsoft.DirectX.Direct3D
{
    internal class XFile
    {
        /// <summary>A data object: its template, its name, its plain values in order and the objects inside it.</summary>
        private class Node
        {
            public string Type, Name;
            public readonly List<string> Values = new List<string>();
            public readonly List<Node> Children = new List<Node>();
        }

        private readonly List<string> tokens;
        private readonly MeshFlags options;
        private readonly Device device;
        private readonly AllocateHierarchy allocator;
        private int next;

        private XFile(string text, MeshFlags options, Device device, AllocateHierarchy allocator)
        {
            tokens = Regex.Matches(Regex.Replace(text, "(//|#)[^\n]*", " "), "\"[^\"]*\"|[{}]|[^\\s;,{}\"]+")
                .Cast<Match>().Select(m => m.Value).ToList();
            this.options = options;
            this.device = device;
            this.allocator = allocator;
        }

        public static AnimationRootFrame Load(string filename, MeshFlags options, Device device, AllocateHierarchy allocator)
        {
            var text = File.ReadAllText(filename);
            // Binary and compressed .x files, which D3DX also reads, fail here with
            // InvalidDataException.
            if (!Regex.IsMatch(text, "^xof \\d{4}txt "))
                throw new InvalidDataException(filename + " is not a text .x file");
            var file = new XFile(text.Substring(16), options, device, allocator);
            var frames = new List<Frame>();
            while (file.next < file.tokens.Count)
            {
                var node = file.Parse();
                if (node.Type == "Frame") frames.Add(file.BuildFrame(node));
            }

            for (var i = 1; i < frames.Count; i++) frames[i - 1].FrameSibling = frames[i];
            return new AnimationRootFrame(frames.FirstOrDefault());
        }

        private Node Parse()
        {
            var node = new Node { Type = tokens[next++] };
            if (tokens[next] != "{") node.Name = tokens[next++];
            next++;
            while (tokens[next] != "}")
            {
                if (tokens[next] == "{") // a reference to a named object, "{ name }"
                {
                    node.Children.Add(new Node { Type = "reference", Name = tokens[next + 1] });
                    next += 3;
                }
                else if (node.Type != "template" && (char.IsLetter(tokens[next][0]) || tokens[next][0] == '_'))
                    node.Children.Add(Parse());
                else node.Values.Add(tokens[next++]);
            }

            next++;
            return node;
        }

        private Frame BuildFrame(Node node)
        {
            var frame = allocator.CreateFrame(node.Name);
            MeshContainer lastMesh = null;
            Frame lastChild = null;
            foreach (var child in node.Children)
            {
                if (child.Type == "FrameTransformMatrix") frame.TransformationMatrix = ReadMatrix(child.Values, 0);
                else if (child.Type == "Mesh")
                {
                    var mesh = BuildMesh(child);
                    if (lastMesh == null) frame.MeshContainer = mesh;
                    else lastMesh.NextContainer = mesh;
                    lastMesh = mesh;
                }
                else if (child.Type == "Frame")
                {
                    var childFrame = BuildFrame(child);
                    if (lastChild == null) frame.FrameFirstChild = childFrame;
                    else lastChild.FrameSibling = childFrame;
                    lastChild = childFrame;
                }
            }

            return frame;
        }

        private MeshContainer BuildMesh(Node node)
        {
            var v = node.Values;
            var positions = ReadVectors(v, 0, out var k);
            var faces = ReadFaces(v, k);
            Vector3[] normals = null;
            var faceMaterials = new int[faces.Count];
            var materials = new List<ExtendedMaterial>();
            var boneNames = new List<string>();
            var boneVertices = new List<int[]>();
            var boneOffsets = new List<Matrix>();

            foreach (var child in node.Children)
            {
                var c = child.Values;
                switch (child.Type)
                {
                    case "MeshNormals": // normals, then for each face the normal of each of its corners
                        var given = ReadVectors(c, 0, out var n);
                        var normalFaces = ReadFaces(c, n);
                        normals = new Vector3[positions.Length];
                        for (var f = 0; f < normalFaces.Count; f++)
                            for (var corner = 0; corner < normalFaces[f].Length; corner++)
                                normals[faces[f][corner]] = given[normalFaces[f][corner]];
                        break;
                    case "MeshMaterialList": // material count, face count, a material index for each face
                        var indexCount = int.Parse(c[1]);
                        for (var f = 0; f < faces.Count; f++) faceMaterials[f] = int.Parse(c[2 + Math.Min(f, indexCount - 1)]);
                        materials.AddRange(child.Children.Where(m => m.Type == "Material").Select(m => ReadMaterial(m.Values)));
                        break;
                    case "SkinWeights": // bone name, weight count, vertex indices, weights, offset matrix
                        var count = int.Parse(c[1]);
                        boneNames.Add(c[0].Trim('"'));
                        boneVertices.Add(c.Skip(2).Take(count).Select(int.Parse).ToArray());
                        boneOffsets.Add(ReadMatrix(c, 2 + 2 * count));
                        break;
                }
            }

            // Faces with more than three corners become fans of triangles, each keeping its face's material.
            var indices = new List<int>();
            var attributes = new List<int>();
            for (var f = 0; f < faces.Count; f++)
            {
                for (var corner = 2; corner < faces[f].Length; corner++)
                {
                    indices.AddRange(new[] { faces[f][0], faces[f][corner - 1], faces[f][corner] });
                    attributes.Add(faceMaterials[f]);
                }
            }

            if (materials.Count == 0)
                materials.Add(new ExtendedMaterial { Material3D = new Material { Diffuse = Color.FromArgb(255, 128, 128, 128) } });
            // The format never gets texture coordinates or vertex colours, whereas D3DX adds them
            // to the mesh when the file has MeshTextureCoords or MeshVertexColors.
            var format = VertexFormats.Position | (normals != null ? VertexFormats.Normal : 0);
            var data = new MeshData
            {
                Mesh = new Mesh(device, options, format, positions, normals, indices.ToArray(), attributes.ToArray())
            };
            var skin = boneNames.Count == 0 ? null
                : new SkinInformation(boneNames.ToArray(), boneVertices.ToArray(), boneOffsets.ToArray());
            // Null is passed for the effect instances, where D3DX hands CreateMeshContainer one
            // effect instance per material.
            return allocator.CreateMeshContainer(node.Name, data, materials.ToArray(), null, Adjacency(indices), skin);
        }

        /// <summary>For each edge of each triangle, the other triangle that shares it, or -1.</summary>
        private static GraphicsStream Adjacency(List<int> indices)
        {
            var adjacency = new int[indices.Count];
            for (var i = 0; i < indices.Count; i++)
            {
                int a = indices[i], b = indices[i - i % 3 + (i + 1) % 3];
                adjacency[i] = -1;
                for (var j = 0; j < indices.Count; j++)
                {
                    if (j / 3 != i / 3 && indices[j] == b && indices[j - j % 3 + (j + 1) % 3] == a) adjacency[i] = j / 3;
                }
            }

            var bytes = new byte[adjacency.Length * sizeof(int)];
            Buffer.BlockCopy(adjacency, 0, bytes, 0, bytes.Length);
            return new GraphicsStream(bytes);
        }

        private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

        private static Vector3[] ReadVectors(List<string> values, int start, out int end)
        {
            var count = int.Parse(values[start]);
            end = start + 1 + 3 * count;
            return Enumerable.Range(0, count).Select(i => new Vector3(F(values[start + 1 + 3 * i]),
                F(values[start + 2 + 3 * i]), F(values[start + 3 + 3 * i]))).ToArray();
        }

        private static List<int[]> ReadFaces(List<string> values, int start)
        {
            var faces = new List<int[]>();
            var at = start + 1;
            for (var f = 0; f < int.Parse(values[start]); f++)
            {
                var corners = int.Parse(values[at]);
                faces.Add(values.Skip(at + 1).Take(corners).Select(int.Parse).ToArray());
                at += corners + 1;
            }

            return faces;
        }

        private static Matrix ReadMatrix(List<string> values, int start)
        {
            var m = values.Skip(start).Take(16).Select(F).ToArray();
            return new Matrix
            {
                M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3], M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
                M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11], M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15]
            };
        }

        // faceColor (r, g, b, a), power, specularColor (r, g, b), emissiveColor (r, g, b)
        private static ExtendedMaterial ReadMaterial(List<string> v)
        {
            Func<int, int, Color> color = (start, alpha) => Color.FromArgb(alpha,
                (int)(F(v[start]) * 255), (int)(F(v[start + 1]) * 255), (int)(F(v[start + 2]) * 255));
            // TextureFilename is left unset, whereas D3DX fills it from a TextureFilename object
            // inside the Material.
            return new ExtendedMaterial
            {
                Material3D = new Material
                {
                    Diffuse = color(0, (int)(F(v[3]) * 255)),
                    SpecularSharpness = F(v[4]),
                    Specular = color(5, 255),
                    Emissive = color(8, 255)
                }
            };
        }
    }
}

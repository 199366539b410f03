/*
 * Supplies the frame and mesh-container types that Direct3DX fills while loading a mesh hierarchy,
 * together with the allocator that creates them. Each frame carries a combined matrix next to its
 * local transformation, and both start as identity. When a mesh container is created, missing
 * normals are added, and the materials, the adjacency and one empty texture slot per material are
 * stored. Skinned meshes also get their bone offset matrices collected and are converted to a
 * blended mesh, whose bone combinations, maximum influence count and attribute count the container
 * keeps for drawing.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Echtzeitgrafik
{
    public class FrameDerived : Frame
    {
        /// <summary>
        /// Identity by default, so a frame whose combined matrix is never assigned adds no
        /// transform.
        /// </summary>
        private Matrix combined = Matrix.Identity;

        public Matrix CombinedTransformationMatrix
        {
            get => combined;
            set => combined = value;
        }
    }

    public class MeshContainerDerived : MeshContainer
    {
        private BoneCombination[] bones;
        private FrameDerived[] frameMatrices;
        private Matrix[] offsetMatrices;

        public Texture[] GetTextures()
        {
            return meshTextures;
        }

        /// <summary>
        /// Stores the array reference itself; CreateMeshContainer passes one slot per material, and
        /// all of them are null there.
        /// </summary>
        public void SetTextures(Texture[] textures)
        {
            meshTextures = textures;
        }

        public BoneCombination[] GetBones()
        {
            return bones;
        }

        public void SetBones(BoneCombination[] b)
        {
            bones = b;
        }

        public FrameDerived[] GetFrames()
        {
            return frameMatrices;
        }

        public void SetFrames(FrameDerived[] frames)
        {
            frameMatrices = frames;
        }

        public Matrix[] GetOffsetMatrices()
        {
            return offsetMatrices;
        }

        public void SetOffsetMatrices(Matrix[] matrices)
        {
            offsetMatrices = matrices;
        }

        /// <summary>
        /// After conversion this is set to the number of bone combinations, one attribute group per
        /// combination.
        /// </summary>
        public int NumberAttributes
        {
            get => numAttr;
            set => numAttr = value;
        }

        /// <summary>
        /// Holds the maximum number of bone influences per vertex that ConvertToBlendedMesh
        /// reports.
        /// </summary>
        public int NumberInfluences
        {
            get => numInfl;
            set => numInfl = value;
        }

        // Private fields
        private Texture[] meshTextures = null;
        private int numAttr = 0;
        private int numInfl = 0;
    }

    public class AllocateHierarchyDerived : AllocateHierarchy
    {
        public override Frame CreateFrame(string name)
        {
            var f = new FrameDerived();
            f.Name = name;
            f.TransformationMatrix = Matrix.Identity;
            f.CombinedTransformationMatrix = Matrix.Identity;
            return f;
        }

        public override MeshContainer CreateMeshContainer(string name, MeshData meshData,
            ExtendedMaterial[] materials,
            EffectInstance[] effectInstances, GraphicsStream adjacency, SkinInformation skinInfo)
        {
            // A mesh and a non-zero vertex format are both required; anything else aborts creation
            // of this container with ArgumentException.
            if (meshData.Mesh == null)
            {
                throw new ArgumentException();
            }

            if (meshData.Mesh.VertexFormat == 0)
            {
                throw new ArgumentException();
            }

            var mesh = new MeshContainerDerived();
            mesh.Name = name;

            // A clone is made on the same device that owns the loaded mesh.
            var meshOwner = meshData.Mesh.Device;

            // if no normals are in the mesh, add them
            if ((meshData.Mesh.VertexFormat & VertexFormats.Normal) == 0)
            {
                // Cloning with the Normal flag added makes room for normals, which ComputeNormals
                // then fills; the clone replaces the loaded mesh in meshData, which is released.
                var m = meshData.Mesh.Clone(meshData.Mesh.Options.Value,
                    meshData.Mesh.VertexFormat | VertexFormats.Normal,
                    meshOwner);
                meshData.Mesh.Dispose();
                meshData.Mesh = m;

                // update meshData.Mesh
                meshData.Mesh.ComputeNormals();
            }

            // allocate memory
            mesh.SetMaterials(materials);
            mesh.SetAdjacency(adjacency);
            // One texture slot per material, left null by this allocator.
            var textures = new Texture[materials.Length];
            mesh.SetTextures(textures);
            mesh.MeshData = meshData;

            // Only skinned meshes get offset matrices and a blended mesh; a static mesh keeps the
            // mesh as loaded, with normals added if needed.
            if (skinInfo != null)
            {
                // set skin information
                mesh.SkinInformation = skinInfo;

                // set up offset matrices
                var bones = skinInfo.NumberBones;
                var matrices = new Matrix[bones];

                // Index i of the offset array matches bone index i in the skin information, so a
                // mesh with 3 bones gets offsets 0 to 2 in bone order.
                for (var i = 0; i < bones; i++)
                {
                    matrices[i] = skinInfo.GetBoneOffsetMatrix(i);
                }

                mesh.SetOffsetMatrices(matrices);
                // Runs after SkinInformation is assigned, because GenerateSkinnedMesh throws
                // without it.
                GenerateSkinnedMesh(mesh);
            }

            return mesh;
        }

        public void GenerateSkinnedMesh(MeshContainerDerived mesh)
        {
            if (mesh.SkinInformation == null)
            {
                throw new ArgumentException();
            }

            var maxInfluencesResult = 0;
            BoneCombination[] bones;

            var md = mesh.MeshData;
            var unblended = md.Mesh;
            // update meshData.Mesh
            md.Mesh = mesh.SkinInformation.ConvertToBlendedMesh(md.Mesh,
                MeshFlags.Managed | MeshFlags.OptimizeVertexCache,
                mesh.GetAdjacencyStream(),
                out maxInfluencesResult, out bones);
            unblended.Dispose();
            mesh.NumberInfluences = maxInfluencesResult;
            mesh.SetBones(bones);
            mesh.NumberAttributes = bones.Length;
            // MeshData is written back so the container holds the converted mesh rather than the
            // one it was given.
            mesh.MeshData = md;
        }
    }
}

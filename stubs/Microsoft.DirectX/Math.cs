/*
 * Stand-in for Managed DirectX 9 (Microsoft.DirectX), which runs only on Windows: the math types
 * that the program calls. Row vectors as in Direct3D (v * M; child * parent); the operations are
 * handed on to System.Numerics where it does the same.
 */
using System.IO;
using Num = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity => From(Num.Matrix4x4.Identity);

        public static Matrix Translation(Vector3 v) => From(Num.Matrix4x4.CreateTranslation(v.X, v.Y, v.Z));

        public static Matrix LookAtRH(Vector3 eye, Vector3 at, Vector3 up) =>
            From(Num.Matrix4x4.CreateLookAt(eye.ToNumerics(), at.ToNumerics(), up.ToNumerics()));

        // Left-handed looks along +z: the same as right-handed looking at the point mirrored through the eye.
        public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up) =>
            From(Num.Matrix4x4.CreateLookAt(eye.ToNumerics(), 2 * eye.ToNumerics() - at.ToNumerics(), up.ToNumerics()));

        public static Matrix PerspectiveFovRH(float fov, float aspect, float near, float far) =>
            From(Num.Matrix4x4.CreatePerspectiveFieldOfView(fov, aspect, near, far));

        public static Matrix PerspectiveFovLH(float fov, float aspect, float near, float far)
        {
            var m = PerspectiveFovRH(fov, aspect, near, far);
            m.M33 = -m.M33;
            m.M34 = -m.M34;
            return m;
        }

        public static Matrix operator *(Matrix a, Matrix b) => From(a.ToNumerics() * b.ToNumerics());

        public void Invert()
        {
            Num.Matrix4x4.Invert(ToNumerics(), out var inverse);
            this = From(inverse);
        }

        public void Transpose(Matrix source)
        {
            this = From(Num.Matrix4x4.Transpose(source.ToNumerics()));
        }

        internal Num.Matrix4x4 ToNumerics() => new Num.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24,
            M31, M32, M33, M34, M41, M42, M43, M44);

        internal static Matrix From(Num.Matrix4x4 m) => new Matrix
        {
            M11 = m.M11, M12 = m.M12, M13 = m.M13, M14 = m.M14, M21 = m.M21, M22 = m.M22, M23 = m.M23, M24 = m.M24,
            M31 = m.M31, M32 = m.M32, M33 = m.M33, M34 = m.M34, M41 = m.M41, M42 = m.M42, M43 = m.M43, M44 = m.M44
        };
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Transforms this point by m as (x, y, z, 1) and divides by the resulting w.</summary>
        public void TransformCoordinate(Matrix m)
        {
            var v = Num.Vector4.Transform(new Num.Vector4(ToNumerics(), 1), m.ToNumerics());
            this = new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
        }

        public static Vector3 Normalize(Vector3 v) => From(Num.Vector3.Normalize(v.ToNumerics()));

        internal Num.Vector3 ToNumerics() => new Num.Vector3(X, Y, Z);

        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Vector4 operator *(Vector4 v, float s) => new Vector4(v.X * s, v.Y * s, v.Z * s, v.W * s);

        public static Vector4 operator *(float s, Vector4 v) => v * s;
    }

    /// <summary>A block of native data, here in memory: the adjacency (three face indices per face, -1 for none).</summary>
    public class GraphicsStream : MemoryStream
    {
        public GraphicsStream(byte[] data) : base(data)
        {
        }
    }
}

// Stand-in for Managed DirectX 1.1 (Microsoft.DirectX), which is Windows only and served by no
// package registry. It holds only the members that SR1-ModelEx calls; the math is computed for real.
using System;
using System.IO;

namespace Microsoft.DirectX
{
    public class DirectXException : Exception
    {
        public DirectXException(string message) : base(message) { }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 operator -(Vector3 v) { return new Vector3(-v.X, -v.Y, -v.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }

        public void Normalize()
        {
            float length = Length();
            if (length > 0) { X /= length; Y /= length; Z /= length; }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;

        public static Quaternion RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            double cy = Math.Cos(yaw / 2), sy = Math.Sin(yaw / 2), cp = Math.Cos(pitch / 2), sp = Math.Sin(pitch / 2);
            double cr = Math.Cos(roll / 2), sr = Math.Sin(roll / 2);
            Quaternion q;
            q.X = (float)(cy * sp * cr + sy * cp * sr);
            q.Y = (float)(sy * cp * cr - cy * sp * sr);
            q.Z = (float)(cy * cp * sr - sy * sp * cr);
            q.W = (float)(cy * cp * cr + sy * sp * sr);
            return q;
        }
    }

    // Row-vector matrices, as Direct3D uses them: a point is transformed by p * M.
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { Matrix m = new Matrix(); m.M11 = m.M22 = m.M33 = m.M44 = 1; return m; }
        }

        private float[] Rows()
        {
            return new float[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }

        private static Matrix FromRows(float[] v)
        {
            return new Matrix { M11 = v[0], M12 = v[1], M13 = v[2], M14 = v[3], M21 = v[4], M22 = v[5], M23 = v[6], M24 = v[7],
                M31 = v[8], M32 = v[9], M33 = v[10], M34 = v[11], M41 = v[12], M42 = v[13], M43 = v[14], M44 = v[15] };
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] x = a.Rows(), y = b.Rows(), v = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        v[r * 4 + c] += x[r * 4 + k] * y[k * 4 + c];
            return FromRows(v);
        }

        public static Matrix Translation(Vector3 v)
        {
            Matrix m = Identity;
            m.M41 = v.X; m.M42 = v.Y; m.M43 = v.Z;
            return m;
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M11 = x; m.M22 = y; m.M33 = z;
            return m;
        }

        // Roll about Z, then pitch about X, then yaw about Y.
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw), cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            float cr = (float)Math.Cos(roll), sr = (float)Math.Sin(roll);
            Matrix z = FromRows(new float[] { cr, sr, 0, 0, -sr, cr, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            Matrix x = FromRows(new float[] { 1, 0, 0, 0, 0, cp, sp, 0, 0, -sp, cp, 0, 0, 0, 0, 1 });
            Matrix y = FromRows(new float[] { cy, 0, -sy, 0, 0, 1, 0, 0, sy, 0, cy, 0, 0, 0, 0, 1 });
            return z * x * y;
        }

        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znear, float zfar)
        {
            float yScale = (float)(1.0 / Math.Tan(fieldOfViewY / 2));
            Matrix m = new Matrix();
            m.M11 = yScale / aspectRatio;
            m.M22 = yScale;
            m.M33 = zfar / (zfar - znear);
            m.M34 = 1;
            m.M43 = -znear * zfar / (zfar - znear);
            return m;
        }

        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 zAxis = cameraTarget - cameraPosition;
            zAxis.Normalize();
            Vector3 xAxis = Vector3.Cross(cameraUpVector, zAxis);
            xAxis.Normalize();
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            return FromRows(new float[] { xAxis.X, yAxis.X, zAxis.X, 0, xAxis.Y, yAxis.Y, zAxis.Y, 0, xAxis.Z, yAxis.Z, zAxis.Z, 0,
                -Vector3.Dot(xAxis, cameraPosition), -Vector3.Dot(yAxis, cameraPosition), -Vector3.Dot(zAxis, cameraPosition), 1 });
        }
    }

    // The bytes of a locked buffer or texture.
    public class GraphicsStream : MemoryStream
    {
        public GraphicsStream(byte[] data) : base(data) { }

        public object Read(Type returnType)
        {
            BinaryReader reader = new BinaryReader(this);
            if (returnType == typeof(float)) return reader.ReadSingle();
            if (returnType == typeof(int)) return reader.ReadInt32();
            // Only float and int are read in this stub; other types throw NotSupportedException,
            // unlike Managed DirectX, which reads any value type.
            throw new NotSupportedException(returnType.Name);
        }
    }
}

// Stand-in for the Unity engine's Matrix4x4.
using System;

namespace UnityEngine
{
    /// <summary>A 4x4 transformation matrix; mRC is row R, column C, and points are column vectors
    /// (the translation is in m03, m13, m23).</summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 zero => default;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        /// <summary>Element by column-major index (0..15).</summary>
        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30,
                4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32,
                12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        /// <summary>Translation, rotation and scale: a point is scaled, then rotated, then moved.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var right = q * new Vector3(s.x, 0f, 0f);
            var up = q * new Vector3(0f, s.y, 0f);
            var forward = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = right.x, m10 = right.y, m20 = right.z,
                m01 = up.x, m11 = up.y, m21 = up.z,
                m02 = forward.x, m12 = forward.y, m22 = forward.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        public static Matrix4x4 Scale(Vector3 vector) => TRS(Vector3.zero, Quaternion.identity, vector);

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

        public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
            m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var result = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
            return result;
        }

        /// <summary>The inverse matrix, or zero when the matrix is singular.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting on [a | b], both row-major, b = I.
                var a = new float[16];
                var b = new float[16];
                for (int i = 0; i < 16; i++)
                {
                    a[i] = this[i / 4, i % 4];
                    b[i] = i / 4 == i % 4 ? 1f : 0f;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                        if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                            pivot = r;
                    if (Math.Abs(a[pivot * 4 + col]) < 1e-12f)
                        return zero;
                    for (int c = 0; c < 4; c++)
                    {
                        (a[col * 4 + c], a[pivot * 4 + c]) = (a[pivot * 4 + c], a[col * 4 + c]);
                        (b[col * 4 + c], b[pivot * 4 + c]) = (b[pivot * 4 + c], b[col * 4 + c]);
                    }
                    float d = a[col * 4 + col];
                    for (int c = 0; c < 4; c++)
                    {
                        a[col * 4 + c] /= d;
                        b[col * 4 + c] /= d;
                    }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col)
                            continue;
                        float f = a[r * 4 + col];
                        for (int c = 0; c < 4; c++)
                        {
                            a[r * 4 + c] -= f * a[col * 4 + c];
                            b[r * 4 + c] -= f * b[col * 4 + c];
                        }
                    }
                }
                var result = new Matrix4x4();
                for (int i = 0; i < 16; i++)
                    result[i / 4, i % 4] = b[i];
                return result;
            }
        }

        public override string ToString() => FormattableString.Invariant(
            $"{m00:F5}\t{m01:F5}\t{m02:F5}\t{m03:F5}\n{m10:F5}\t{m11:F5}\t{m12:F5}\t{m13:F5}\n{m20:F5}\t{m21:F5}\t{m22:F5}\t{m23:F5}\n{m30:F5}\t{m31:F5}\t{m32:F5}\t{m33:F5}\n");
    }
}

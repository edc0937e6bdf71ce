// Stand-in for the Unity engine's math types: vectors, a matrix, colours, rects, Mathf and Random.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0, 0, 0); }
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static implicit operator Vector3(Vector4 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }

    /// <summary>
    /// Its default value has no array behind it, so multiplying a default Matrix4x4 throws here,
    /// where Unity's default all-zero matrix gives a zero vector.
    /// </summary>
    public struct Matrix4x4
    {
        // Row-major.
        float[] m_values;

        internal static Matrix4x4 TranslateScale(Vector3 t, Vector3 s)
        {
            Matrix4x4 m;
            m.m_values = new float[] { s.x, 0, 0, t.x, 0, s.y, 0, t.y, 0, 0, s.z, t.z, 0, 0, 0, 1 };
            return m;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            float[] r = new float[4];
            for (int row = 0; row < 4; row++)
            {
                float[] a = m.m_values;
                r[row] = a[row * 4] * v.x + a[row * 4 + 1] * v.y + a[row * 4 + 2] * v.z + a[row * 4 + 3] * v.w;
            }
            Vector4 result;
            result.x = r[0];
            result.y = r[1];
            result.z = r[2];
            result.w = r[3];
            return result;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f); }
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Abs(float f)
        {
            return System.Math.Abs(f);
        }
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so this stub doesn't return max, unlike Unity's float Range,
        /// which includes it.
        /// </summary>
        public static float Range(float min, float max)
        {
            return min + (float)s_random.NextDouble() * (max - min);
        }
    }
}

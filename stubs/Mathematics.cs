// Stands in for the host's Unity.Mathematics (not the real library): only the types, operators and math
// functions the plugin calls, each doing the real math. The vectors are plain structs with their components
// laid out in order (x, y, z, w), as the host's are, since components are read and written as raw bytes.
#pragma warning disable CS8981 // the host's lower-case type names
using System;
using System.Runtime.InteropServices;

namespace Unity.Mathematics
{
	[StructLayout(LayoutKind.Sequential)]
	public struct bool2
	{
		public bool x, y;
		public bool2(bool x, bool y) { this.x = x; this.y = y; }
		public static bool2 operator &(bool2 a, bool2 b) => new(a.x & b.x, a.y & b.y);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct int2 : IEquatable<int2>
	{
		public int x, y;
		public int2(int x, int y) { this.x = x; this.y = y; }
		public bool Equals(int2 o) => x == o.x && y == o.y;
		public override bool Equals(object o) => o is int2 v && Equals(v);
		public override int GetHashCode() => HashCode.Combine(x, y);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct float2
	{
		public float x, y;
		public float2(float x, float y) { this.x = x; this.y = y; }
		public static float2 zero => default;
		public float this[int i] => i == 0 ? x : i == 1 ? y : throw new ArgumentOutOfRangeException(nameof(i));
		public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
		public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
		public static float2 operator +(float2 a, float b) => new(a.x + b, a.y + b);
		public static float2 operator -(float2 a, float b) => new(a.x - b, a.y - b);
		public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
		public static float2 operator /(float2 a, float b) => new(a.x / b, a.y / b);
		public static bool2 operator <(float2 a, float2 b) => new(a.x < b.x, a.y < b.y);
		public static bool2 operator >(float2 a, float2 b) => new(a.x > b.x, a.y > b.y);
		public static bool2 operator <=(float2 a, float2 b) => new(a.x <= b.x, a.y <= b.y);
		public static bool2 operator >=(float2 a, float2 b) => new(a.x >= b.x, a.y >= b.y);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct float3 : IEquatable<float3>
	{
		public float x, y, z;
		public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static float3 zero => default;
		public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
		public static float3 operator /(float3 a, float b) => new(a.x / b, a.y / b, a.z / b);
		public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
		public override bool Equals(object o) => o is float3 v && Equals(v);
		public override int GetHashCode() => HashCode.Combine(x, y, z);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct quaternion
	{
		public float x, y, z, w;
		public quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		static readonly quaternion identity = new(0f, 0f, 0f, 1f);
		// The rotation that turns +z to forward and +y towards up; identity when they are zero or parallel.
		public static quaternion LookRotationSafe(float3 forward, float3 up)
		{
			float3 f = math.normalize(forward), t = math.cross(up, f);
			if (!(math.lengthsq(t) > 1e-12f)) return identity;
			t = math.normalize(t);
			float3 u = math.cross(f, t); // the matrix's columns are t, u, f
			float tr = t.x + u.y + f.z, s;
			if (tr > 0f) { s = MathF.Sqrt(tr + 1f) * 2f; return new((u.z - f.y) / s, (f.x - t.z) / s, (t.y - u.x) / s, 0.25f * s); }
			if (t.x > u.y && t.x > f.z) { s = MathF.Sqrt(1f + t.x - u.y - f.z) * 2f; return new(0.25f * s, (u.x + t.y) / s, (f.x + t.z) / s, (u.z - f.y) / s); }
			if (u.y > f.z) { s = MathF.Sqrt(1f + u.y - t.x - f.z) * 2f; return new((u.x + t.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - t.z) / s); }
			s = MathF.Sqrt(1f + f.z - t.x - u.y) * 2f; return new((f.x + t.z) / s, (f.y + u.z) / s, 0.25f * s, (t.y - u.x) / s);
		}
	}

	public static class math
	{
		public const float PI = 3.14159265358979323846f;
		public static float2 float2(float x, float y) => new(x, y);
		public static float3 up() => new(0f, 1f, 0f);
		/// <summary>
		/// Math.Abs throws OverflowException for int.MinValue, while Unity's math.abs returns
		/// int.MinValue unchanged.
		/// </summary>
		public static int abs(int x) => Math.Abs(x);
		public static float abs(float x) => MathF.Abs(x);
		public static float2 abs(float2 v) => new(MathF.Abs(v.x), MathF.Abs(v.y));
		public static float floor(float x) => MathF.Floor(x);
		public static float ceil(float x) => MathF.Ceiling(x);
		public static float round(float x) => MathF.Round(x);
		public static float sin(float x) => MathF.Sin(x);
		public static float cos(float x) => MathF.Cos(x);
		public static float saturate(float x) => Math.Clamp(x, 0f, 1f);
		public static int max(int a, int b) => Math.Max(a, b);
		/// <summary>
		/// MathF.Min and MathF.Max give NaN when either argument is NaN, and so do the float2
		/// overloads below, component by component. Unity's math.min and math.max return the other
		/// argument when only one of them is NaN.
		/// </summary>
		public static float min(float a, float b) => MathF.Min(a, b);
		public static float max(float a, float b) => MathF.Max(a, b);
		public static float2 min(float2 a, float2 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y));
		public static float2 max(float2 a, float2 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y));
		public static float cmin(float2 v) => MathF.Min(v.x, v.y);
		public static bool all(bool2 v) => v.x && v.y;
		public static bool any(bool2 v) => v.x || v.y;
		public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
		public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		internal static float3 cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static float lengthsq(float2 v) => dot(v, v);
		public static float lengthsq(float3 v) => dot(v, v);
		public static float length(float2 v) => MathF.Sqrt(dot(v, v));
		public static float length(float3 v) => MathF.Sqrt(dot(v, v));
		public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
		public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
		public static float distance(float2 a, float2 b) => length(b - a);
		public static float distance(float3 a, float3 b) => length(b - a);
		public static float2 normalize(float2 v) => v * (1f / length(v));
		public static float3 normalize(float3 v) => v * (1f / length(v));
		// Rotates v by q.
		public static float3 mul(quaternion q, float3 v)
		{
			var a = new float3(q.x, q.y, q.z);
			var t = cross(a, v) * 2f;
			return v + t * q.w + cross(a, t);
		}
	}
}

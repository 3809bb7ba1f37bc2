#nullable enable
using System;
using System.Runtime.CompilerServices;
using Welremex.Collections.Native;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using UnityPlane = UnityEngine.Plane;

namespace Welremex {
	/// <summary>
	/// Static helpers for float, double and int, plus frustum plane extraction and culling. The
	/// frustum helpers keep one cached camera and one plane array shared by all callers.
	/// </summary>
	public static class Math {
		public const float Phi = 1.618034f;
		
		/// <summary>
		/// Six planes in the order left, right, bottom, top, near, far, overwritten in place at
		/// most once per frame.
		/// </summary>
		private static UnityEngine.Plane[] FrustrumPlanes = new UnityEngine.Plane[6];
		private static Camera CameraMain;
		/// <summary>
		/// Starts at -1 so the first borrow always computes, since Time.frameCount is never
		/// negative.
		/// </summary>
		private static int FrustrumPlaneFrame = -1;

		#region Frustrum Planes
		/// <summary>
		/// Checks whether the box lies at least partially on the positive side of every plane.
		/// </summary>
		/// <param name="planes">Planes to test against</param>
		/// <param name="aabb">Box to test</param>
		/// <returns>False if the box lies completely behind any of the planes</returns>
		public static bool TestPlanesAABB(UnityEngine.Plane[] planes, UnityEngine.Bounds aabb) {
			// An empty plane array returns true. The test only rejects a box lying wholly behind
			// one plane, so a box outside the frustum near an edge or corner can still pass.
			int count = planes.Length;
			Vector3 posVertex;
			Vector3 negVertex;

			Vector3 minBounds = aabb.min;
			Vector3 maxBounds = aabb.max;
			for (int i = 0; i < count; i++) {
				// On each axis the corner furthest along the normal takes max when the component
				// is non-negative and min when it is negative. A zero component picks max, which
				// adds nothing to the dot product.
				Vector3 normal = planes[i].normal;

				// Iterate over each component of the normal vectors and find
				// the diagonal corresponding to the plane normal
				if (normal.x < 0.0f) {
					posVertex.x = minBounds.x;
					negVertex.x = maxBounds.x;
				}
				else {
					posVertex.x = maxBounds.x;
					negVertex.x = minBounds.x;
				}

				if (normal.y < 0.0f) {
					posVertex.y = minBounds.y;
					negVertex.y = maxBounds.y;
				}
				else {
					posVertex.y = maxBounds.y;
					negVertex.y = minBounds.y;
				}

				if (normal.z < 0.0f) {
					posVertex.z = minBounds.z;
					negVertex.z = maxBounds.z;
				}
				else {
					posVertex.z = maxBounds.z;
					negVertex.z = minBounds.z;
				}

				// If the corner furthest along the plane normal lies behind
				// the plane, there can be no intersection between the
				// frustum and the AABB
				if ((normal.x * posVertex.x) + (normal.y * posVertex.y) + (normal.z * posVertex.z) + planes[i].distance < 0.0f) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks whether the box lies at least partially on the positive side of each of the six planes.
		/// </summary>
		/// <param name="planes">Planes to test against</param>
		/// <param name="min">Minimum corner of the box</param>
		/// <param name="max">Maximum corner of the box</param>
		/// <returns>False if the box lies completely behind any of the planes</returns>
		public static unsafe bool TestPlanesAABB<TAlloc>(UnsafeNativeArray<Plane, TAlloc> planes, float3 min, float3 max) where TAlloc : struct, IUnsafeAllocator {
			// Reads exactly six planes whatever the array's length, so it must hold at least six.
			// math.select picks max per component where the normal is non-negative, the same
			// corner as the array overload.
			for (int i = 0; i < 6; i++) {
				// If the corner furthest along the plane normal lies behind
				// the plane, there can be no intersection between the
				// frustum and the AABB
				float3 planeNormal = planes[i].normal;
				if (math.dot(planeNormal, math.select(min, max, planeNormal >= 0)) + planes[i].distance < 0.0f) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks whether the box lies at least partially on the positive side of each of the six planes.
		/// </summary>
		/// <param name="planes">Planes to test against</param>
		/// <param name="min">Minimum corner of the box</param>
		/// <param name="max">Maximum corner of the box</param>
		/// <returns>False if the box lies completely behind any of the planes</returns>
		public static bool TestPlanesAABB(NativeArray<UnityPlane> planes, float3 min, float3 max) {
			// Reads exactly six planes, so the array must hold at least six.
			for (int i = 0; i < 6; i++) {
				float3 planeNormal = planes[i].normal;
				if (math.dot(planeNormal, math.select(min, max, planeNormal >= 0)) + planes[i].distance < 0.0f) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns an array of planes to test containment of volumes against the camera frustum. 
		/// </summary>
		public static UnityEngine.Plane[] BorrowMainCameraFrameFrustrumPlanes() {
			// Planes are computed at most once per frame; later calls in the same frame return the
			// cached result.
			if (UnityEngine.Time.frameCount != FrustrumPlaneFrame) {
				// Unity's overloaded == also treats a destroyed camera as null, so a destroyed
				// camera is looked up again.
				if (CameraMain == null) {
					CameraMain = Camera.main;
					if (CameraMain == null) {
						// With no main camera callers receive null and must handle it.
						return null;
					}
				}
				CalculateFrustumPlanes(FrustrumPlanes, CameraMain);
				FrustrumPlaneFrame = UnityEngine.Time.frameCount;
			}
			// The same array instance is returned each time. The first borrow of the next frame
			// replaces its contents, so copy it if it must outlive the frame.
			return FrustrumPlanes;
		}

		/// <summary>
		/// Uses the cached main camera. Returns false and leaves OutPlanes untouched when there is
		/// none.
		/// </summary>
		public static bool CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> OutPlanes) {
			if (CameraMain == null) {
				CameraMain = Camera.main;
				if (CameraMain == null) {
					return false;
				}
			}
			CalculateFrustumPlanes(OutPlanes, CameraMain);
			return true;
		}
		
		/// <summary>
		/// Fills the given array with six planes to test containment of volumes against the camera frustum. A point lies within the frustum if it is on the positive side of all planes.
		/// </summary>
		/// <param name="OutPlanes">Array of at least six planes that receives the result, in order left, right, bottom, top, near and far.</param>
		/// <param name="camera">Camera to get frustrum planes of</param>
		public static void CalculateFrustumPlanes(Plane[] OutPlanes, Camera camera) {

			// The order of planes is: Left, Right, Bottom, Top, Near, Far
			// Normals point inwards
			Matrix4x4 mat = camera.projectionMatrix * camera.worldToCameraMatrix;

			// Left clipping plane
			float a,b,c,d;
			// Each plane is the bottom row (m30..m33) plus or minus one other row of the
			// world-to-clip matrix. Row 0 gives left and right, row 1 gives bottom and top, row 2
			// gives near and far. The resulting normals point inwards.
			float m30 = mat.m30;
			float m31 = mat.m31;
			float m32 = mat.m32;
			float m33 = mat.m33;

			a = mat.m00;
			b = mat.m01;
			c = mat.m02;
			d = mat.m03;

			CalcPlane(ref OutPlanes[0], a + m30, b + m31, c + m32, d + m33);
			CalcPlane(ref OutPlanes[1], -a + m30, -b + m31, -c + m32, -d + m33);

			a = mat.m10;
			b = mat.m11;
			c = mat.m12;
			d = mat.m13;

			CalcPlane(ref OutPlanes[2], a + m30, b + m31, c + m32, d + m33);
			CalcPlane(ref OutPlanes[3], -a + m30, -b + m31, -c + m32, -d + m33);

			a = mat.m20;
			b = mat.m21;
			c = mat.m22;
			d = mat.m23;

			CalcPlane(ref OutPlanes[4], a + m30, b + m31, c + m32, d + m33);
			CalcPlane(ref OutPlanes[5], -a + m30, -b + m31, -c + m32, -d + m33);
		}

		public static void CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> OutPlanes, Camera camera) {
			var projectionMatrix = camera.projectionMatrix * camera.worldToCameraMatrix;
			// The combined matrix is converted to float4x4 so the Burst-compiled path can take it.
			float4x4 frustrumPlanes = projectionMatrix;
			Bursted.CalculateFrustumPlanes(ref OutPlanes, frustrumPlanes);
		}

		public static void CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> OutPlanes, float4x4 worldToProjectionMatrix) {
			Bursted.CalculateFrustumPlanes(ref OutPlanes, worldToProjectionMatrix);
		}

		[BurstCompile]
		public static class Bursted {
			[BurstCompile]
			public static void CalculateFrustumPlanes(ref UnsafeNativeArray<Plane, UnsafePersistentAllocator> OutPlanes, in float4x4 worldToProjectionMatrix) {
				float a, b, c, d;
				// The w components of the columns form the matrix's bottom row, so e, f, g and i
				// equal m30..m33 in the Matrix4x4 overload. The .x, .y and .z fields across
				// columns read rows 0, 1 and 2.
				float e = worldToProjectionMatrix.c0.w;
				float f = worldToProjectionMatrix.c1.w;
				float g = worldToProjectionMatrix.c2.w;
				float i = worldToProjectionMatrix.c3.w;

				a = worldToProjectionMatrix.c0.x;
				b = worldToProjectionMatrix.c1.x;
				c = worldToProjectionMatrix.c2.x;
				d = worldToProjectionMatrix.c3.x;

				CalcPlane(ref OutPlanes.GetRef(0), a + e, b + f, c + g, d + i);
				CalcPlane(ref OutPlanes.GetRef(1), -a + e, -b + f, -c + g, -d + i);

				a = worldToProjectionMatrix.c0.y;
				b = worldToProjectionMatrix.c1.y;
				c = worldToProjectionMatrix.c2.y;
				d = worldToProjectionMatrix.c3.y;

				CalcPlane(ref OutPlanes.GetRef(2), a + e, b + f, c + g, d + i);
				CalcPlane(ref OutPlanes.GetRef(3), -a + e, -b + f, -c + g, -d + i);

				a = worldToProjectionMatrix.c0.z;
				b = worldToProjectionMatrix.c1.z;
				c = worldToProjectionMatrix.c2.z;
				d = worldToProjectionMatrix.c3.z;

				CalcPlane(ref OutPlanes.GetRef(4), a + e, b + f, c + g, d + i);
				CalcPlane(ref OutPlanes.GetRef(5), -a + e, -b + f, -c + g, -d + i);
			}

			internal static void CalcPlane(ref Plane InPlane, float InA, float InB, float InC, float InDistance) {
				float3 Normal = new float3(InA, InB, InC);
				// Despite the name this is the reciprocal length. Scaling the whole equation by it
				// keeps the same plane with a unit normal.
				float RSqrt = rcp(length(Normal));

				InPlane.normal = Normal * RSqrt;
				InPlane.distance = InDistance * RSqrt;
			}
		}

		private static void CalcPlane(ref Plane InPlane, float InA, float InB, float InC, float InDistance) {
			Vector3 Normal = new Vector3(InA, InB, InC);
			// For (0, 3, 4, 10) the length is 5, so the normal becomes (0, 0.6, 0.8) and the
			// distance 2. The distance is then the signed distance of the origin from the plane.
			float RSqrt = 1f / Normal.magnitude;
			Normal.x *= RSqrt;
			Normal.y *= RSqrt;
			Normal.z *= RSqrt;

			InPlane.normal = Normal;
			InPlane.distance = InDistance * RSqrt;
		}
		#endregion
		#region Utility Methods

		/// <summary>
		/// Raises f to the power p.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Pow(float f, float p) {
			return Mathf.Pow(f, p);
		}

		/// <summary>
		/// Calculates the contained proportion of test between [a, b]. Returns an invalid result if test is not within [a, b]!
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double InverseLerp(double a, double b, double test) {
			// Not clamped: a test outside [a, b] gives a result below 0 or above 1, and a == b
			// divides by zero. For a = 2, b = 6, test = 3 the result is 0.25.
			return (test - a) / (b - a);
		}

		/// <summary>
		/// Calculates the contained proportion of test between [a, b]. Returns an invalid result if test is not within [a, b]!
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float InverseLerp(float a, float b, float test) {
			return (test - a) / (b - a);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int ManhattanDistance(Vector3Int a, Vector3Int b) {
			// For (1, 2, 3) and (4, 0, 3) the result is 3 + 2 + 0 = 5.
			return Abs(a.x - b.x) + Abs(a.y - b.y) + Abs(a.z - b.z);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int FloorToInt(double a) {
			// Flooring before the cast rounds toward negative infinity: -1.5 gives -2, where a
			// bare cast gives -1.
			return (int)System.Math.Floor(a);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int FloorToInt(float a) {
			return (int)System.Math.Floor(a);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Abs(float a) {
			return a >= 0 ? a : -a;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Abs(double a) {
			return a >= 0 ? a : -a;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Abs(int a) {
			// int.MinValue has no positive counterpart, so in an unchecked context negating it
			// overflows and it comes back unchanged.
			return a >= 0 ? a : -a;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long Abs(long a) {
			return a >= 0 ? a : -a;
		}

		public static void BlockCopy<T>(T[] source, int sourceIndex, T[] goal, int goalIndex, int count) {
			// Copies front to back one element at a time. If source and goal are the same array
			// and goalIndex lies above sourceIndex inside the range, elements written earlier are
			// read again. A count of zero or less copies nothing.
			int end = sourceIndex + count;
			while (sourceIndex < end) {
				goal[goalIndex++] = source[sourceIndex++];
			}
		}

		/// <summary>
		/// Rounds the float up to an integer.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int CeilToInt(float a) {
			return (int)System.Math.Ceiling(a);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Clamp(float a, float min, float max) {
			// If min is greater than max, min wins. A NaN float fails both comparisons and is
			// returned as is.
			if (a < min) {
				return min;
			}
			else if (a > max) {
				return max;
			}
			else {
				return a;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Clamp(int a, int min, int max) {
			if (a < min) {
				return min;
			}
			else if (a > max) {
				return max;
			}
			else {
				return a;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Clamp(double a, double min, double max) {
			if (a < min) {
				return min;
			}
			else if (a > max) {
				return max;
			}
			else {
				return a;
			}
		}


		/// <summary>
		/// Checks if an integer is a certain power of two.
		/// Numbers like 0 and 3 are not powers of two, because they're not defined as 2^x for any x.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsPowerOfTwo(int i) {
			// i & (i - 1) clears the lowest set bit, so it is zero only when a single bit is set:
			// 8 & 7 = 0, 6 & 5 = 4. The i > 0 check excludes 0 and int.MinValue, whose single bit
			// is the sign.
			return i > 0 && (i & (i - 1)) == 0;
		}

		/// <summary>
		/// Linearly interpolates between two values. t is not clamped.
		/// </summary>
		/// <param name="a">The start value to interpolate from.</param>
		/// <param name="b">The end value to interpolate to.</param>
		/// <param name="t">The interpolation parameter, usually in the range [0, 1]</param>
		/// <returns>a + t * (b - a); equal to a if t is 0 and b if t is 1.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Lerp(double a, double b, float t) {
			return t * (b - a) + a;
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float SCurvePow3(float t) {
			// Computes 3t² - 2t³, whose slope is zero at both ends. For t = 0.25 the result is
			// 0.15625.
			return t * t * (3 - 2 * t);
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double SCurvePow3(double t) {
			return t * t * (3 - 2 * t);
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float SCurvePow5(float t) {
			// Computes 6t⁵ - 15t⁴ + 10t³ in Horner form. The first and second derivatives are zero
			// at both ends, and t is not clamped.
			return t * t * t * (t * (t * 6 - 15) + 10);
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double SCurvePow5(double t) {
			return t * t * t * (t * (t * 6 - 15) + 10);
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float SCurvePow7(float t) {
			// Computes -20t⁷ + 70t⁶ - 84t⁵ + 35t⁴. The coefficients sum to 1 at t = 1, and
			// derivatives up to the third vanish at both ends.
			return t * t * (t * t) * (t * (t * (70 - 20 * t) - 84) + 35);
		}

		/// <summary>
		/// Improves visual curves for interpolation from 0 to 1 and vice versa.
		/// </summary>
		/// <param name="t">Value which will return 0 if t == 0 and 1 if t == 1.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double SCurvePow7(double t) {
			return t * t * (t * t) * (t * (t * (70 - 20 * t) - 84) + 35);
		}

		/// <summary>
		/// Linearly interpolates between two values. t is not clamped.
		/// </summary>
		/// <param name="a">The start value to interpolate from.</param>
		/// <param name="b">The end value to interpolate to.</param>
		/// <param name="t">The interpolation parameter, usually in the range [0, 1]</param>
		/// <returns>a + t * (b - a); equal to a if t is 0 and b if t is 1.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Lerp(double a, double b, double t) {
			return t * (b - a) + a;
		}

		/// <summary>
		/// Linearly interpolates between two values. t is not clamped.
		/// </summary>
		/// <param name="a">The start value to interpolate from.</param>
		/// <param name="b">The end value to interpolate to.</param>
		/// <param name="t">The interpolation parameter, usually in the range [0, 1]</param>
		/// <returns>a + t * (b - a); equal to a if t is 0 and b if t is 1.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Lerp(float a, float b, float t) {
			return t * (b - a) + a;
		}

		/// <summary>
		/// Linearly interpolates between two vectors. t is not clamped.
		/// </summary>
		/// <param name="a">The start vector to interpolate from.</param>
		/// <param name="b">The end vector to interpolate to.</param>
		/// <param name="t">The interpolation parameter, usually in the range [0, 1]</param>
		/// <returns>a + t * (b - a); equal to a if t is 0 and b if t is 1.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) {
			return t * (b - a) + a;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Quaternion Lerp(Quaternion a, Quaternion b, float t) {
			return Quaternion.Lerp(a, b, t);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Max(double a, double b) {
			return a >= b ? a : b;
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Max(float a, float b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long Max(long a, long b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static uint Max(uint a, uint b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Max(int a, int b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ushort Max(ushort a, ushort b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte Max(byte a, byte b) {
			return a >= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Max(float a, float b, float c) {
			a = a >= b ? a : b;
			return a >= c ? a : c;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Max(int a, int b, int c) {
			a = a >= b ? a : b;
			return a >= c ? a : c;
		}

		/// <summary>
		/// Gets the component of a vector with the largest magnitude, keeping its sign.
		/// </summary>
		/// <remarks>
		/// For (1, 2, -3) the result is -3.
		/// </remarks>
		/// <param name="v1"></param>
		/// <returns>The component with the largest magnitude.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float MaxMagnitude(Vector3 v1) {
			float max = Abs(v1.x);
			float y = Abs(v1.y);
			// Max returns one of its inputs unchanged, so the exact comparisons below are
			// reliable. Ties go to x, then y: (2, -2, 1) returns 2.
			float maxn = Max(max, y, Abs(v1.z));
			if (maxn == max) {
				return v1.x;
			}
			else if (maxn == y) {
				return v1.y;
			}
			return v1.z;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Min(double a, double b) {
			return a <= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte Min(byte a, byte b) {
			return a <= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Min(int a, int b) {
			return a <= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static uint Min(uint a, uint b) {
			return a <= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Min(int a, int b, int c) {
			a = a <= b ? a : b;
			return a <= c ? a : c;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Min(float a, float b) {
			return a <= b ? a : b;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static long Min(long a, long b) {
			return a <= b ? a : b;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Min(float a, float b, float c) {
			a = a <= b ? a : b;
			return a <= c ? a : c;
		}

		/// <summary>
		/// Fast way to calculate powers of two.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Pow2(float f) {
			// Squares its argument; it does not raise 2 to the power f.
			return f * f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Pow2(int i) {
			// Overflows int for magnitudes above 46340.
			return i * i;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double Sqrt(double q) {
			return System.Math.Sqrt(q);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static float Sqrt(float q) {
			return Mathf.Sqrt(q);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Sqrt(int v) {
			// Truncates toward zero: Sqrt(10) gives 3.
			return (int)System.Math.Sqrt(v);
		}

		/// <summary>
		/// Rounds the given value to the nearest integer.
		/// </summary>
		/// <param name="a">The value to round.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int RoundToInt(float a) {
			// Rounds halves away from zero: 2.5 gives 3 and -2.5 gives -3, where Mathf.RoundToInt
			// rounds halves to even.
			return a >= 0.0 ? (int)(a + 0.5f) : (int)(a - 0.5f);
		}

		/// <summary>
		/// Rounds the given value to the nearest integer.
		/// </summary>
		/// <param name="a">The value to round.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int RoundToInt(double a) {
			return a >= 0.0 ? (int)(a + 0.5) : (int)(a - 0.5);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static double SignD(double a) {
			// Returns 0 for zero and for NaN, since NaN fails both comparisons.
			if (a > 0) {
				return 1;
			}
			else if (a < 0) {
				return -1;
			}
			return 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Sign(int a) {
			if (a > 0) {
				return 1;
			}
			else if (a < 0) {
				return -1;
			}
			return 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int Sign(float a) {
			if (a > 0) {
				return 1;
			}
			else if (a < 0) {
				return -1;
			}
			return 0;
		}

		#endregion

		public static UnityEngine.Color32 ParseColor(string valStr) {
			// Accepts "#RRGGBB" or "#RRGGBBAA" in either case. Anything else gives magenta (255,
			// 0, 255, 255), and a null string throws.
			if (valStr.StartsWith("#")) {
				int pos = 1;
				long rem = -1;
				// Reads hex digits until the first other character, so any text after the digits
				// is ignored.
				while (pos < valStr.Length) {
					char c = char.ToLowerInvariant(valStr[pos]);
					bool isDigit = c >= '0' && c <= '9';
					bool isHexLetter = c >= 'a' && c <= 'f';
					if (!(isDigit || isHexLetter)) {
						break;
					}

					int val;
					if (isHexLetter) {
						val = c + 10 - 'a';
					}
					else {
						val = c - '0';
					}

					if (rem == -1) {
						rem = val;
					}
					else {
						rem = rem * 16 + val;
					}
					pos++;
				}

				// pos started one past the '#', so after the decrement it equals the number of hex
				// digits read.
				pos--;
				if (pos == 6) {
					// Six digits get a full alpha byte appended: #FF8000 becomes 0xFF8000FF,
					// giving r 255, g 128, b 0, a 255.
					rem = rem * 256 + 255;
				}
				else if (pos != 8) {
					return new UnityEngine.Color32(255, 0, 255, 255);
				}

				UnityEngine.Color32 color = new UnityEngine.Color32();
				// rem holds RRGGBBAA from the most to the least significant byte.
				color.a = (byte)(rem & 0xff);
				color.b = (byte)((rem >> 8) & 0xff);
				color.g = (byte)((rem >> 16) & 0xff);
				color.r = (byte)((rem >> 24) & 0xff);

				return color;
			}
			else {
				return new UnityEngine.Color32(255, 0, 255, 255);
			}
		}

		public static bool TryParseColor(string valStr, out Color32 color) {
			if (valStr.StartsWith("#")) {
				int pos = 1;
				long rem = -1;
				while (pos < valStr.Length) {
					char c = char.ToLowerInvariant(valStr[pos]);
					bool isDigit = c >= '0' && c <= '9';
					bool isHexLetter = c >= 'a' && c <= 'f';
					if (!(isDigit || isHexLetter)) {
						break;
					}

					int val;
					if (isHexLetter) {
						val = c + 10 - 'a';
					}
					else {
						val = c - '0';
					}

					if (rem == -1) {
						rem = val;
					}
					else {
						rem = rem * 16 + val;
					}
					pos++;
				}

				pos--;
				if (pos == 6) {
					rem = rem * 256 + 255;
				}
				else if (pos != 8) {
					color = default;
					return false;
				}

				color = new UnityEngine.Color32();
				color.a = (byte)(rem & 0xff);
				color.b = (byte)((rem >> 8) & 0xff);
				color.g = (byte)((rem >> 16) & 0xff);
				color.r = (byte)((rem >> 24) & 0xff);
				return true;
			}
			else if (valStr.StartsWith("(")) {
				// Handles a decimal tuple such as "(255, 128, 0)" with up to four values in r, g,
				// b, a order. Values not given stay 255.
				int pos = 1;
				int tupleIndex = 0;
				color = new UnityEngine.Color32(255, 255, 255, 255);
				while (pos < valStr.Length && tupleIndex < 4) {
					int current = -1;

					while (pos < valStr.Length && valStr[pos] >= '0' && valStr[pos] <= '9') {
						int val = valStr[pos++] - '0';

						if (current == -1) 
							current = val;
						else 
							current = current * 10 + val;
					}

					// A run without digits, such as a separator, does not advance tupleIndex.
					if (current >= 0) {
						switch (tupleIndex) {
							case 0:
								// The byte cast keeps only the low eight bits, so 300 becomes 44.
								color.r = (byte)current;
								break;
							case 1:
								color.g = (byte)current;
								break;
							case 2:
								color.b = (byte)current;
								break;
							case 3:
								color.a = (byte)current;
								break;
						}
						tupleIndex++;
					}
					// Skips the one character after each number or non-digit.
					pos++;
				}
				// Returns true for any string starting with '(', even one with no numbers, which
				// yields white.
				return true;
			}
			color = default;
			return false;
		}
	}
}

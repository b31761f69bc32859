/*
 * Vector3 formatting and comparison helpers. String outputs use invariant culture and up to six
 * decimals, which fits the comma-separated input that the StringExtensions parsers read.
 */
using System.Globalization;
using UnityEngine;

namespace XR.Utility
{
	public static class VectorExtensions
	{
		public static string ToMatrix(this Vector3 euler)
		{
			Matrix4x4 matrix4x = Matrix4x4.Rotate(Quaternion.Euler(euler));
			// Writes the rotation matrix as nine values, row by row (m00, m01, m02, ...), the
			// layout that ToEuler reads.
			return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}", matrix4x.m00.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m01.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m02.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m10.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m11.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m12.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m20.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m21.ToString("0.######", CultureInfo.InvariantCulture), matrix4x.m22.ToString("0.######", CultureInfo.InvariantCulture));
		}

		public static string ToFullString(this Vector3 vector)
		{
			// (1.5, 0, -2) gives "1.5,0,-2".
			return vector.x.ToString("0.######", CultureInfo.InvariantCulture) + "," + vector.y.ToString("0.######", CultureInfo.InvariantCulture) + "," + vector.z.ToString("0.######", CultureInfo.InvariantCulture);
		}

		public static string ToDisplayString(this Vector3 vector, int decimalPlaces)
		{
			// The F format takes its digits from NumberDecimalDigits. With 2, x = 1.5 prints "X:
			// 1.50".
			return string.Format(new NumberFormatInfo
			{
				NumberDecimalDigits = decimalPlaces
			}, "X: {0:F}, Y: {1:F}, Z: {2:F}", vector.x, vector.y, vector.z);
		}

		public static Vector3 Abs(this Vector3 vector)
		{
			return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
		}

		public static bool IsCloseTo(this Vector3 vectorA, Vector3 vectorB)
		{
			// Compares the summed absolute differences against 0.01. (0,0,0) and
			// (0.004,0.004,0.004) give 0.012, so the result is false.
			return Mathf.Abs(vectorA.x - vectorB.x) + Mathf.Abs(vectorA.y - vectorB.y) + Mathf.Abs(vectorA.z - vectorB.z) < 0.01f;
		}
	}
}

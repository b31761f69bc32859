/*
 * String extension methods for e-mail splitting, file name checks, and number, vector, matrix,
 * colour and quaternion parsing with fallback defaults, plus whitespace and XOR helpers. Parsers
 * return zero, identity or white instead of throwing when the input is empty or has the wrong
 * count. The array results are fresh on each call, but intermediate values pass through static
 * fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace XR.Utility
{
	public static class StringExtensions
	{
		private static float _resultF;
		private static int _resultI;
		private static string[] _values;
		private static int[] _ints;
		private static float[] _floats;

		public static string EmailName(this string email)
		{
			// "a@b" gives "a", and a string without '@' is returned whole.
			int atIndex = email.IndexOf('@');
			if (atIndex == -1)
			{
				return email;
			}
			return email.Substring(0, atIndex);
		}

		public static string EmailLocation(this string email)
		{
			// Splits at the first '@' only, so "a@b@c" gives "b@c".
			int atIndex = email.IndexOf('@');
			if (atIndex == -1)
			{
				return string.Empty;
			}
			return email.Substring(atIndex + 1);
		}

		public static bool IsValidFileName(this string fileName)
		{
			return fileName.Length > 0 && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1 && fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
		}

		public static bool IsValidFilePathName(this string filePathName)
		{
			// A bare name such as "file.txt" has an empty directory part, so it fails this check.
			string directoryName = Path.GetDirectoryName(filePathName);
			string fileName = Path.GetFileName(filePathName);
			return directoryName.Length > 0 && directoryName.IndexOfAny(Path.GetInvalidPathChars()) == -1 && fileName.Length > 0 && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
		}

		public static float ToFloat01(this string data)
		{
			// Uses invariant culture, and exponents are not allowed. Out-of-range values are not
			// clamped: "1.5" and "1e-3" both give 0.
			if (float.TryParse(data, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _resultF) && _resultF >= 0f && _resultF <= 1f)
			{
				return _resultF;
			}
			return 0f;
		}

		public static float ToFloat(this string data)
		{
			if (float.TryParse(data, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _resultF))
			{
				return _resultF;
			}
			return 0f;
		}

		public static int ToInt(this string data)
		{
			// Uses the current culture. Text that does not parse gives 0.
			if (int.TryParse(data, out _resultI))
			{
				return _resultI;
			}
			return 0;
		}

		public static int[] ToInts(this string data)
		{
			// Empty pieces become 0, so "1,,2" gives [1,0,2].
			_values = data.Split(',');
			_ints = new int[_values.Length];
			for (int i = 0; i < _values.Length; i++)
			{
				_ints[i] = _values[i].ToInt();
			}
			return _ints;
		}

		public static float[] ToFloats(this string data)
		{
			// Splits on commas and spaces without dropping empty pieces. "1, 2" gives "1", "", "2"
			// and therefore [1,0,2].
			_values = data.Split(',', ' ');
			_floats = new float[_values.Length];
			for (int i = 0; i < _values.Length; i++)
			{
				_floats[i] = _values[i].ToFloat();
			}
			return _floats;
		}

		public static Vector3 ToVector3(this string data)
		{
			if (!string.IsNullOrEmpty(data))
			{
				// "(1,2,3)" gives (1,2,3). "1, 2, 3" yields five pieces because of the spaces, so
				// it falls through to Vector3.zero.
				data = data.TrimStart('(').TrimEnd(')');
				float[] array = data.ToFloats();
				if (array.Length == 3)
				{
					return new Vector3(array[0], array[1], array[2]);
				}
			}
			return Vector3.zero;
		}

		public static Vector3 ToLHVector3(this string data)
		{
			_values = data.Split(',');
			if (_values.Length == 3)
			{
				// Splits on commas only and negates z, so "1,2,3" gives (1,2,-3).
				return new Vector3(_values[0].ToFloat(), _values[1].ToFloat(), -_values[2].ToFloat());
			}
			return Vector3.zero;
		}

		public static Vector3 ToEuler(this string matrix)
		{
			if (!string.IsNullOrEmpty(matrix))
			{
				_values = matrix.Split(',');
				if (_values.Length == 9)
				{
					// The nine values are read row by row, and each Vector4 gathers one column.
					// Values 0 to 2 therefore form the first row.
					Vector4 column = new Vector4(_values[0].ToFloat(), _values[3].ToFloat(), _values[6].ToFloat(), 0f);
					Vector4 column2 = new Vector4(_values[1].ToFloat(), _values[4].ToFloat(), _values[7].ToFloat(), 0f);
					Vector4 column3 = new Vector4(_values[2].ToFloat(), _values[5].ToFloat(), _values[8].ToFloat(), 0f);
					Vector4 column4 = new Vector4(0f, 0f, 0f, 1f);
					Matrix4x4 matrix4x = new Matrix4x4(column, column2, column3, column4);
					return matrix4x.rotation.eulerAngles;
				}
			}
			return Vector3.zero;
		}

		public static Matrix4x4 ToMatrix(this string matrix, bool isTransposed = false)
		{
			if (!string.IsNullOrEmpty(matrix))
			{
				float[] array = matrix.ToFloats();
				// Needs exactly 12 values: nine for rotation, then three for the translation
				// placed in the fourth column.
				if (array.Length == 12)
				{
					Vector4 column;
					Vector4 column2;
					Vector4 column3;
					if (isTransposed)
					{
						// When transposed, the first three values fill the first column instead of
						// the first row.
						column = new Vector4(array[0], array[1], array[2], 0f);
						column2 = new Vector4(array[3], array[4], array[5], 0f);
						column3 = new Vector4(array[6], array[7], array[8], 0f);
					}
					else
					{
						column = new Vector4(array[0], array[3], array[6], 0f);
						column2 = new Vector4(array[1], array[4], array[7], 0f);
						column3 = new Vector4(array[2], array[5], array[8], 0f);
					}
					Vector4 column4 = new Vector4(array[9], array[10], array[11], 1f);
					return new Matrix4x4(column, column2, column3, column4);
				}
			}
			return Matrix4x4.identity;
		}

		/// <summary>
		/// Missing values are padded to 16 with zeros; empty pieces are skipped and pieces beyond
		/// 16 are ignored.
		/// </summary>
		public static float[] To4x4Matrix(this string data)
		{
			_values = data.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			_floats = new float[16];
			int i;
			for (i = 0; i < _values.Length && i < 16; i++)
			{
				_floats[i] = _values[i].ToFloat();
			}
			while (i < 16)
			{
				_floats[i++] = 0f;
			}
			return _floats;
		}

		public static Color ToColor(this string colourString)
		{
			if (!string.IsNullOrEmpty(colourString))
			{
				_values = colourString.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (_values.Length >= 3)
				{
					// Needs at least three pieces, and alpha defaults to 1. "1 0 0" gives opaque
					// red, while empty or short input gives white.
					return new Color(_values[0].ToFloat(), _values[1].ToFloat(), _values[2].ToFloat(), (_values.Length > 3) ? _values[3].ToFloat() : 1f);
				}
			}
			return Color.white;
		}

		public static Quaternion ToQuaternion(this string qString)
		{
			if (!string.IsNullOrEmpty(qString))
			{
				float[] array = qString.ToFloats();
				// Values are in x, y, z, w order. Spaces after commas add empty pieces, which
				// break the count of 4.
				if (array.Length == 4)
				{
					return new Quaternion(array[0], array[1], array[2], array[3]);
				}
			}
			return Quaternion.identity;
		}

		public static Quaternion MatrixToQuaternion(this string csvMatrix)
		{
			float[] array = csvMatrix.To4x4Matrix();
			float[,] rotation = new float[3, 3];
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// Takes the top-left 3x3 of the row-major 16 values, so row i starts at index
					// i*4.
					rotation[i, j] = array[i * 4 + j];
				}
			}
			Quaternion result = default(Quaternion);
			result.w = Mathf.Sqrt(Mathf.Max(0f, 1f + rotation[0, 0] + rotation[1, 1] + rotation[2, 2])) / 2f;
			result.x = Mathf.Sqrt(Mathf.Max(0f, 1f + rotation[0, 0] - rotation[1, 1] - rotation[2, 2])) / 2f;
			result.y = Mathf.Sqrt(Mathf.Max(0f, 1f - rotation[0, 0] + rotation[1, 1] - rotation[2, 2])) / 2f;
			result.z = Mathf.Sqrt(Mathf.Max(0f, 1f - rotation[0, 0] - rotation[1, 1] + rotation[2, 2])) / 2f;
			result.x *= Mathf.Sign(result.x * (rotation[2, 1] - rotation[1, 2]));
			result.y *= Mathf.Sign(result.y * (rotation[0, 2] - rotation[2, 0]));
			result.z *= Mathf.Sign(result.z * (rotation[1, 0] - rotation[0, 1]));
			Vector3 upwards = new Vector3(rotation[1, 0], rotation[1, 1], 0f - rotation[1, 2]);
			// The returned rotation looks along row 2 with x and y negated, with row 1 (z negated)
			// as up. The identity matrix gives forward (0,0,1), up (0,1,0) and the identity
			// rotation.
			return Quaternion.LookRotation(new Vector3(0f - rotation[2, 0], 0f - rotation[2, 1], rotation[2, 2]), upwards);
		}

		public static string RemoveWhitespace(this string str)
		{
			// Splitting with a null separator splits on every whitespace character. Zero-width
			// spaces are not whitespace, so they are removed separately. "a b\tc" gives "abc".
			return string.Join("", str.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Replace("\u200B", "");
		}

		public static string RemoveNewLine(this string original)
		{
			// Only CRLF pairs are removed; a lone '\n' stays.
			return original.Replace("\r\n", string.Empty);
		}

		public static string FirstCharToUpper(this string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}
			return input[0].ToString().ToUpper() + input.Substring(1);
		}

		public static string ReplaceFirst(this string text, string search, string replace)
		{
			int index = text.IndexOf(search);
			if (index < 0)
			{
				return text;
			}
			return text.Substring(0, index) + replace + text.Substring(index + search.Length);
		}

		public static string Encrypt(this string plainText)
		{
			if (string.IsNullOrEmpty(plainText))
			{
				return plainText;
			}
			byte[] array = new byte[plainText.Length];
			for (int i = 0; i < plainText.Length; i++)
			{
				// Each char is cut to its low byte and XORed with 0x55, then the bytes are read
				// back as UTF-8. Decrypt applies the identical operation.
				array[i] = (byte)(plainText[i] ^ 0x55);
			}
			return Encoding.UTF8.GetString(array);
		}

		public static string Decrypt(this string encryptedText)
		{
			if (string.IsNullOrEmpty(encryptedText))
			{
				return encryptedText;
			}
			byte[] array = new byte[encryptedText.Length];
			for (int i = 0; i < encryptedText.Length; i++)
			{
				array[i] = (byte)(encryptedText[i] ^ 0x55);
			}
			return Encoding.UTF8.GetString(array);
		}

		public static List<string> ChunksUpto(this string str, int maxChunkSize)
		{
			List<string> list = new List<string>();
			for (int i = 0; i < str.Length; i += maxChunkSize)
			{
				// "abcde" with size 2 gives ["ab","cd","e"], and an empty string gives an empty
				// list. maxChunkSize must be positive: with 0 the index never advances.
				list.Add(str.Substring(i, Math.Min(maxChunkSize, str.Length - i)));
			}
			return list;
		}
	}
}

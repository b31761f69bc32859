/*
 * Turns vectors and quaternions into space-separated strings, and parses strings back into
 * vectors, quaternions, bools, ints and floats. Each parser falls back to a default value instead
 * of throwing. GetV3 and GetQuaternion strip one outer pair of parentheses, as in Unity's own
 * vector text, and hand the rest to the ToVector3 and ToQuaternion extensions from XR.Utility. The
 * scalar parsers log a warning when they fail.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides
{
    public static class GuidesHelpers
    {

        #region Position Extensions

        /// <summary>
        /// Components are formatted with the current culture, so (1, 2.5, 0) gives "1 2.5 0" where
        /// the decimal separator is a point.
        /// </summary>
        public static string GetString(Vector3 v)
        {
            return string.Format("{0} {1} {2}", v.x.ToString(), v.y.ToString(), v.z.ToString());
        }
        public static string GetString(Quaternion q)
        {
            return string.Format("{0} {1} {2} {3}", q.x.ToString(), q.y.ToString(), q.z.ToString(), q.w.ToString());
        }

        public static Vector3 GetV3(string sVector)
        {
            // Null or empty input gives Vector3.zero without reaching ToVector3.
            if (string.IsNullOrEmpty(sVector) || sVector == "")
            {
                return Vector3.zero;
            }

            // Remove the parentheses
            if (sVector.StartsWith("(") && sVector.EndsWith(")"))
            {
                // Stripping only happens when both ends are present, so "(1 2 3" is passed on
                // unchanged. TrimStart and TrimEnd remove every repeat, so "((1 2 3))" loses both
                // pairs.
                sVector = sVector.TrimStart('(');
                sVector = sVector.TrimEnd(')');
            }

            return sVector.ToVector3();
        }

        public static Quaternion GetQuaternion(string q)
        {
            if (string.IsNullOrEmpty(q) || q == "")
            {
                // Null or empty input gives Quaternion.identity rather than an all-zero
                // quaternion.
                return Quaternion.identity;
            }

            // Remove the parentheses
            if (q.StartsWith("(") && q.EndsWith(")"))
            {
                q = q.TrimStart('(');
                q = q.TrimEnd(')');
            }

            return q.ToQuaternion();
        }

        public static bool GetBool(string boolString)
        {
            bool boolValue;
            // bool.TryParse accepts "true" or "false" in any letter case, with surrounding spaces.
            // Input such as "1" or "yes" fails, and the method returns false with a warning.
            if (bool.TryParse(boolString, out boolValue))
            {
                return boolValue;
            }
            else
            {
                Debug.LogWarningFormat("Error parsing bool. Boolstring was: '{0}'. Returning false.", boolString);
                return false;
            }
        }

        public static int GetInt(string intString)
        {
            int intValue;
            // Text like "3.0" or a value past int range such as "3000000000" fails and yields 0,
            // which callers cannot tell apart from a real 0.
            if (int.TryParse(intString, out intValue))
            {
                return intValue;
            }
            else
            {
                Debug.LogWarningFormat("Error parsing int. Intstring was: '{0}'. Returning 0.", intString);
                return 0;
            }
        }

        public static float GetFloat(string floatString)
        {
            float floatValue;
            // Parsing uses the current culture, so how a string like "1.5" is read depends on that
            // culture's separators. A failure yields 0.
            if (float.TryParse(floatString, out floatValue))
            {
                return floatValue;
            }
            else
            {
                Debug.LogWarningFormat("Error parsing float. Floatstring was: '{0}'. Returning 0.", floatString);
                return 0.0f;
            }
        }
        #endregion Position Extensions
    }
}

/*
 * Parses a dotted version string into an integer year, release and revision plus an optional
 * suffix after a dash, then compares or formats those numbers to a chosen detail level. Create
 * wraps the throwing constructor and returns null on any failure, so callers must check for null.
 */
using System;
using UnityEngine;

namespace XR.VersionCompatibility
{
    //This class contains data and methods for version numbers in the form
    //Year.Release.Revision-Extra string like 2021.04.0-Beta
    public class VersionNumberData
    {
        public string FullString;
        public int Year;
        public int Release;
        public int Revision;

        //attempt to parse the string into structured data
        public static VersionNumberData Create(string versionNumberString)
        {
            // Exceptions from the constructor, such as an empty string or fewer than three
            // dot-separated parts, are logged here rather than thrown.
            try
            {
                return new VersionNumberData(versionNumberString);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to create VersionNumberData, exception = " + ex);
            }
            return null;
        }
        //sometimes extra data like -beta is added after the revision, this is not relevant for comparison but does change the display string
        public string ExtraStringData = "";

        public enum DetailLevel
        {
            Revision,
            Release,
            Year
        }

        /// <summary>
        /// For "2021.04.0-Beta" the split gives "2021", "04" and "0-Beta": Year is 2021, Release is
        /// 4, and the revision parse fails, so the dash splits it into Revision 0 and
        /// ExtraStringData "Beta". Parts past the third are ignored, and a non-numeric year or
        /// release becomes 0.
        /// </summary>
        public VersionNumberData(string versionNumberString)
        {
            if (string.IsNullOrEmpty(versionNumberString))
            {
                throw new Exception("Null or empty version number string");
            }
            FullString = versionNumberString;
            string[] splitData = versionNumberString.Split('.');
            //should have some number of digits, and no alphanumeric chars
            if(splitData.Length >= 3)
            {
                int.TryParse(splitData[0], out Year);
                int.TryParse(splitData[1], out Release);

                string revisionString = splitData[2];
                //no dash exists, no extra string data
                if (int.TryParse(splitData[2], out Revision))
                {
                    return;
                }

                // If the third part is neither an integer nor contains a dash, IndexOf gives -1,
                // Substring throws and Create returns null.
                int indexOfDash = revisionString.IndexOf('-');
                string numericString = revisionString.Substring(0, indexOfDash);
                string remainder = revisionString.Substring(indexOfDash + 1);
                int.TryParse(numericString, out Revision);
                ExtraStringData = remainder;
            }
            else
            {
                throw new Exception("Version number string does not have three parts: " + versionNumberString);
            }
        }

        private int ParseStringToInt(string input)
        {
            if (int.TryParse(input, out int result))
            {
                return result;
            }
            Debug.LogError("Failed to parse string " + input + ", returning value of 0");
            return 0;
        }

        public string GetDisplayString()
        {
            string suffix = string.IsNullOrEmpty(ExtraStringData)? "" : "-" + ExtraStringData;
            return $"{Year}.{Release}.{Revision}{suffix}";
        }
        /// <summary>
        /// Checks year, then release, then revision, and returns the first difference the detail
        /// level allows, signed like CompareTo. Example: 2021.4.0 against 2021.5.1 gives -1 at
        /// Release and 0 at Year. ExtraStringData is never compared.
        /// </summary>
        public int Compare(VersionNumberData other, DetailLevel detailLevel)
        {
            bool compareRelease = detailLevel == DetailLevel.Release || detailLevel == DetailLevel.Revision;
            bool compareRevision = detailLevel == DetailLevel.Revision;
            if(Year != other.Year)
            {
                return Year.CompareTo(other.Year);
            }
            
            if (compareRelease && Release != other.Release)
            {
                return Release.CompareTo(other.Release);
            }

            if (compareRevision)
            {
                return Revision.CompareTo(other.Revision);
            }
            //equal
            return 0;
        }

        /// <summary>
        /// Unlike the parameterless overload, this never appends ExtraStringData and drops leading
        /// zeros: 2021.04.0-Beta at Release becomes "2021.4".
        /// </summary>
        public string GetDisplayString(DetailLevel detailLevel)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder("" + Year);
            if (detailLevel == DetailLevel.Release || detailLevel == DetailLevel.Revision)
            {
                stringBuilder.Append($".{Release}");
            }
            if (detailLevel == DetailLevel.Revision)
            {
                stringBuilder.Append($".{Revision}");
            }
            return stringBuilder.ToString();
        }
    }
}

/*
 * Treats CADFiles as equal when their Ids match. Two nulls are equal and a null never matches a
 * non-null; null hashes to 0, while other files hash their Id string.
 */
using System.Collections.Generic;
using XR.External;

namespace XR.ModelSelect
{
    public class CADFileGuidComparer : IEqualityComparer<CADFile>
    {
        public bool Equals(CADFile x, CADFile y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            return x.Id.Equals(y.Id);
        }

        public int GetHashCode(CADFile obj)
        {
            if (obj == null)
            {
                return 0;
            }

            return obj.Id.ToString().GetHashCode();
        }
    }
}

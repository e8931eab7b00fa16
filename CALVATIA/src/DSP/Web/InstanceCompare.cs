/*
 * Compares Instance objects by SOPInstanceUID alone, using ordinal, case-sensitive string
 * equality. Two nulls are equal and one null is not. GetHashCode returns 0 for a null Instance,
 * consistent with Equals.
 */
namespace CALVATIA.DSP.Web
{
    using System.Collections.Generic;
    using CALVATIA.DSP.Entities;

    internal class InstanceCompare: IEqualityComparer<Instance>
    {
        public bool Equals(Instance x, Instance y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            return x.SOPInstanceUID == y.SOPInstanceUID;
        }

        public int GetHashCode(Instance obj)
        {
            if (obj == null)
            {
                return 0;
            }
            return obj.SOPInstanceUID.GetHashCode();
        }
    }
}

namespace CALVATIA.DSP.Web
{
    using System.Collections.Generic;

    internal class InstanceCompare: System.Collections.Generic.IEqualityComparer<CALVATIA.DSP.Entities.Instance>
    {
        public bool Equals(CALVATIA.DSP.Entities.Instance x, CALVATIA.DSP.Entities.Instance y)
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

        public int GetHashCode(CALVATIA.DSP.Entities.Instance obj)
        {
            if (obj == null)
            {
                return 0;
            }
            return obj.SOPInstanceUID.GetHashCode();
        }
    }
}

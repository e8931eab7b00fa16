/*
 * Carries license state: registration, period text, study and account limits, and whether report
 * and 3D functions are enabled.
 */
namespace CALVATIA.DSP.Entities
{
    public class LicenseStatus
    {
        #region 생성자
        public LicenseStatus()
        {

        }
        #endregion
        #region 속성
        public bool Registered { get; set; }
        public string Period { get; set; }
        public uint LimitNumberOfStudies { get; set; }
        public ushort LimitNumberOfAccounts { get; set; }
        public bool EnableReportFunction { get; set; }
        public bool Enable3DFunction { get; set; }
        #endregion
    }
}

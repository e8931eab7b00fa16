namespace CALVATIA.DICOM3
{
    /// <summary>
    /// A PATIENT directory record. The specific character sets pass unchanged to DIRItem.
    /// </summary>
    public class DIRPatient : DIRItem
    {
        public DIRPatient(params string[] specificCharacterSets) : base(specificCharacterSets) { }

        protected override CodeString DirectoryRecordType => CALVATIA.DICOM3.DirectoryRecordType.PATIENT;

        public string PatientAge { get; set; }

        /// <summary>
        /// "yyyy/MM/dd".
        /// </summary>
        public string PatientBirthDate { get; set; }

        public string PatientComments { get; set; }

        public string PatientID { get; set; }

        public string PatientName { get; set; }

        public string PatientSex { get; set; }
    }
}

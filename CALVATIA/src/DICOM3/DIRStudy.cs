namespace CALVATIA.DICOM3
{
    public class DIRStudy : DIRItem
    {
        /// <summary>
        /// A STUDY record bound at construction to its patient. DIRPatient has no setter, so the
        /// study cannot be moved to another patient later.
        /// </summary>
        public DIRStudy(DIRPatient patient, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            DIRPatient = patient;
        }

        protected override CodeString DirectoryRecordType => CALVATIA.DICOM3.DirectoryRecordType.STUDY;

        public DIRPatient DIRPatient { get; }

        public string AccessionNumber { get; set; }

        /// <summary>
        /// Space separated, e.g. "CT MR".
        /// </summary>
        public string ModalitiesInStudy { get; set; }

        public string StudyDate { get; set; }

        public string StudyDescription { get; set; }

        public string StudyID { get; set; }

        public string StudyInstanceUID { get; set; }

        public string StudyTime { get; set; }

        public uint NumberOfStudyRelatedSeries { get; set; }

        public uint NumberOfStudyRelatedInstances { get; set; }
    }
}

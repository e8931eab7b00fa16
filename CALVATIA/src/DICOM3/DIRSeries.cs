namespace CALVATIA.DICOM3
{
    /// <summary>
    /// A SERIES record. The study UID is fixed at construction and has no setter, so the series
    /// always names the study it was created for.
    /// </summary>
    public class DIRSeries : DIRItem
    {
        public DIRSeries(string studyInstanceUID, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            StudyInstanceUID = studyInstanceUID;
        }

        protected override CodeString DirectoryRecordType => CALVATIA.DICOM3.DirectoryRecordType.SERIES;

        public string StudyInstanceUID { get; }

        public string Modality { get; set; }

        public string SeriesDate { get; set; }

        public string SeriesDescription { get; set; }

        public string SeriesInstanceUID { get; set; }

        public string SeriesNumber { get; set; }

        public string SeriesTime { get; set; }

        public string BodypartExamined { get; set; }

        public uint NumberOfSeriesRelatedInstances { get; set; }
    }
}

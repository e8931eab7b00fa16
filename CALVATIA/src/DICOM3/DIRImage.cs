namespace CALVATIA.DICOM3
{
    public class DIRImage : DIRItem
    {
        public DIRImage(string seriesInstanceUID, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            SeriesInstanceUID = seriesInstanceUID;
        }

        protected override CodeString DirectoryRecordType => CALVATIA.DICOM3.DirectoryRecordType.IMAGE;

        public string SeriesInstanceUID { get; }

        public string StudyInstanceUID { get; set; }

        public string ImageType { get; set; }

        public string InstanceNumber { get; set; }

        public string ReferencedFileID { get; set; }

        public string ReferencedSOPClassUIDInFile { get; set; }

        public string ReferencedSOPInstanceUIDInFile { get; set; }

        public string ReferencedTransferSyntaxUIDInFile { get; set; }

        /// <summary>
        /// Null unless the record holds one; DIR then keys the image by the referenced UID.
        /// </summary>
        public string SOPInstanceUID { get; set; }

        public long FileSize { get; set; }

        /// <summary>
        /// One unless the record says otherwise.
        /// </summary>
        public int NumberOfFrames { get; set; } = 1;
    }
}

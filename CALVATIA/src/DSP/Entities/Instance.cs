/*
 * Holds the recorded attribute values of one stored image as plain properties, keyed by
 * SOPInstanceUID. KeyFieldName names that property, GetKey returns it and ToKey passes a string
 * key through unchanged. Every property apart from the key carries both Addable and Editable.
 */
namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// One stored image, with the patient, study and series values it was filed under.
    /// </summary>
    public class Instance : ServiceModel.IUniqueEntity<string>
    {
        /// <summary>
        /// NotMapped and IgnoreDataMember keep this helper out of the database mapping and out of
        /// serialized output. nameof keeps the returned name in step if the property is renamed.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(SOPInstanceUID); } }

        /// <summary>
        /// Returns the same value InstanceCompare uses for equality, so two Instance objects with
        /// equal keys are also treated as duplicates there.
        /// </summary>
        public string GetKey()
        {
            return SOPInstanceUID;
        }

        /// <summary>
        /// The key is already a string, so a raw key from a request needs no conversion, unlike
        /// SendSetting and Setting, whose int keys go through int.Parse.
        /// </summary>
        public string ToKey(string value)
        {
            return value;
        }

        public Instance() { }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string TransferSyntaxUID { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SOPClassUID { get; set; }
        /// <summary>
        /// Unlike every other property here it lacks Editable, in line with its role as the key.
        /// </summary>
        [ServiceModel.Addable]
        public string SOPInstanceUID { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesInstanceUID { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyInstanceUID { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SpecificCharacterSet { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientID { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientName { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientComments { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientBirthDate { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientSex { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientAge { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyDescription { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyID { get; set; }
        /// <summary>
        /// Dates and times are kept as the text they were recorded with, not parsed into DateTime,
        /// so no format is enforced here.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyDate { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyTime { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string AccessionNumber { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string InstitutionName { get; set; }
        /// <summary>
        /// SeriesNumber is nullable, so a missing number can be told apart from 0. The same holds
        /// for the other int? and double? properties.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? SeriesNumber { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesDate { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesTime { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesDescription { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Modality { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string BodypartExamined { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string ImageType { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? InstanceNumber { get; set; }
        /// <summary>
        /// Spacing, thickness, position and orientation values are strings too, so any multi-part
        /// value stays as one unparsed text.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PixelSpacing { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PixelAspectRatio { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SliceThickness { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SpacingBetweenSlices { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SliceLocation { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientOrientation { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string ImagePositionPatient { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string ImageOrientationPatient { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PhotoMatricInterpretation { get; set; }
        /// <summary>
        /// Width and Height are nullable ints, so an unknown size reads as null rather than 0.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? Width { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? Height { get; set; }
        /// <summary>
        /// RescaleIntercept holds whole numbers only, while RescaleSlope can carry fractions.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? RescaleIntercept { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public double? RescaleSlope { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string RescaleType { get; set; }
        /// <summary>
        /// Window width and center are strings, not numbers, so callers must parse them before
        /// doing any arithmetic.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string WindowWidth { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string WindowCenter { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? SamplesPerPixel { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? PlanarConfiguration { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? BitsAllocated { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? BitsStored { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? HighBit { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? PixelRepresentation { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? PixelData { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string LossyImageCompression { get; set; }
        /// <summary>
        /// FileSize is a long, so sizes beyond the int range still fit. It reads as 0 when never
        /// set.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public long FileSize { get; set; }
        /// <summary>
        /// Created, NumberOfFrames and Method are non-nullable, so an unset value reads as
        /// default(DateTime) or 0 rather than null.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public System.DateTime Created { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int NumberOfFrames { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Sender { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int Method { get; set; }
    }
}

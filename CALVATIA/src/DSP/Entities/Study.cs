/*
 * Holds one study's record, keyed by the StudyInstanceUID text. The Instance constructor copies
 * the study's patient, study, accession and institution fields across. ModalitiesInStudy, the two
 * counts, Edited and ReportStatus are left at their defaults. Every property except
 * StudyInstanceUID carries both Addable and Editable.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The key type is string, so unlike the int and Guid keyed entities, no parsing is needed to
    /// get a key from text.
    /// </summary>
    public class Study : ServiceModel.IUniqueEntity<string>
    {
        /// <summary>
        /// A literal string rather than nameof, so renaming StudyInstanceUID will not update it.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return "StudyInstanceUID"; } }

        /// <summary>
        /// Returns null for a Study made with the parameterless constructor until StudyInstanceUID
        /// is assigned.
        /// </summary>
        public string GetKey()
        {
            return StudyInstanceUID;
        }
        /// <summary>
        /// Returns the text unchanged, so it cannot throw: null or empty text simply becomes a null
        /// or empty key.
        /// </summary>
        public string ToKey(string value)
        {
            return value;
        }

        /// <summary>
        /// Leaves every string null, both counts 0, Edited at default(DateTime), which is
        /// DateTime.MinValue, and ReportStatus at its enum default.
        /// </summary>
        public Study() { }
        /// <summary>
        /// Patient and study fields are copied onto the study itself. Because strings are
        /// immutable, later changes to the instance are not seen here.
        /// </summary>
        public Study(Instance instance)
        {
            // A null instance throws NullReferenceException on this first read, before any field
            // is set.
            StudyInstanceUID        = instance.StudyInstanceUID;

            PatientID               = instance.PatientID;
            PatientName             = instance.PatientName;
            PatientComments         = instance.PatientComments;
            PatientBirthDate        = instance.PatientBirthDate;
            PatientSex              = instance.PatientSex;
            PatientAge              = instance.PatientAge;

            StudyDescription        = instance.StudyDescription;
            StudyID                 = instance.StudyID;
            StudyDate               = instance.StudyDate;
            StudyTime               = instance.StudyTime;

            AccessionNumber         = instance.AccessionNumber;
            SpecificCharacterSet    = instance.SpecificCharacterSet;

            // After this line ModalitiesInStudy, NumberOfStudyRelatedSeries,
            // NumberOfStudyRelatedInstances, Edited and ReportStatus still hold their defaults,
            // because Instance is not read for them.
            InstitutionName         = instance.InstitutionName;
        }

        /// <summary>
        /// StudyInstanceUID is the key and the only field without Editable.
        /// </summary>
        [ServiceModel.Addable]
        public string StudyInstanceUID        {   get; set;   }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SpecificCharacterSet   {   get; set;   }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientID              {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientName            {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientComments        {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientBirthDate       {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientSex             {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string PatientAge             {  get;  set;  }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyDescription      {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyID               {  get;  set;  }
        /// <summary>
        /// StudyDate and StudyTime stay as strings and are never parsed here.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyDate             {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyTime             {  get;  set;  }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string AccessionNumber       {  get;  set;  }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string InstitutionName           {  get;  set;  }
        /// <summary>
        /// All modalities are held in this one string, not in a list.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string ModalitiesInStudy     {  get;  set;  }
        /// <summary>
        /// Nothing in this class counts series or instances, so these stay 0 unless assigned.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int NumberOfStudyRelatedSeries     { get;   set;   }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int NumberOfStudyRelatedInstances  { get;   set;   }

        /// <summary>
        /// Unlike StudyDate and StudyTime, this is a real DateTime value.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public DateTime Edited            {  get;  set;  }

        /// <summary>
        /// The property has the same name as its type ReportStatus, which C# allows.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public ReportStatus ReportStatus    {  get;  set;  }
    }
}

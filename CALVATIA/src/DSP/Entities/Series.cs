/*
 * Holds series-level attributes keyed by SeriesInstanceUID and linked to a study by
 * StudyInstanceUID. They are filled field by field or copied from an Instance. Every data property
 * is Addable, all except SeriesInstanceUID are Editable, and none is Searchable.
 */
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Series : ServiceModel.IUniqueEntity<string>
    {
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(SeriesInstanceUID); } }

        public string GetKey()
        {
            return SeriesInstanceUID;
        }
        public string ToKey(string value)
        {
            // Keys are plain UID strings, so ToKey returns its input unchanged.
            return value;
        }

        public Series() { }
        /// <summary>
        /// Copies identity, descriptive and character-set fields from the instance.
        /// NumberOfSeriesRelatedInstances keeps zero and Edited keeps DateTime.MinValue.
        /// </summary>
        public Series(Instance instance)
        {
            StudyInstanceUID    = instance.StudyInstanceUID;
            SeriesInstanceUID   = instance.SeriesInstanceUID;
            SeriesNumber        = instance.SeriesNumber;
            SeriesDate          = instance.SeriesDate;
            SeriesTime          = instance.SeriesTime;
            SeriesDescription   = instance.SeriesDescription;
            Modality            = instance.Modality;
            BodypartExamined    = instance.BodypartExamined;
            SpecificCharacterSet= instance.SpecificCharacterSet;
        }

        [ServiceModel.Addable]
        public string SeriesInstanceUID     {   get; set;   }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string StudyInstanceUID      {   get; set;   }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SpecificCharacterSet  {   get; set;   }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int? SeriesNumber       {  get;  set;  }

        /// <summary>
        /// Date and time stay as raw strings, and nothing here parses or validates them.
        /// </summary>
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesDate            {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesTime            {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string SeriesDescription     {  get;  set;  }

        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Modality              {  get;  set;  }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string BodypartExamined      { get;   set;   }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int NumberOfSeriesRelatedInstances { get;  set;    }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public System.DateTime Edited       {  get;  set;  }
    }
}

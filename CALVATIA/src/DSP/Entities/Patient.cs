/*
 * Holds patient-level attributes keyed by PatientID, set one by one or copied from an Instance,
 * along with counts of related studies, series and instances.
 */
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Patient : ServiceModel.IUniqueEntity<string>
    {
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(PatientID); } }

        public string GetKey()
        {
            return PatientID;
        }
        /// <summary>
        /// Keys are plain strings, so ToKey returns the text as given.
        /// </summary>
        public string ToKey(string value)
        {
            return value;
        }

        public Patient() { }
        /// <summary>
        /// Copies only the six patient fields. SpecificCharacterSet and the three counts are not
        /// taken from the instance and keep their defaults.
        /// </summary>
        public Patient(Instance instance)
        {
            PatientID           = instance.PatientID;
            PatientName         = instance.PatientName;
            PatientComments     = instance.PatientComments;
            PatientBirthDate    = instance.PatientBirthDate;
            PatientSex          = instance.PatientSex;
            PatientAge          = instance.PatientAge;
        }

        public string SpecificCharacterSet      { get;  set; }

        public string PatientID                 {  get;  set;  }
        public string PatientName               {  get;  set;  }
        public string PatientComments           {  get;  set;  }
        public string PatientBirthDate          {  get;  set;  }
        public string PatientSex                {  get;  set;  }
        public string PatientAge                {  get;  set;  }
        
        /// <summary>
        /// These counts default to zero and are only set by callers; nothing in this class derives
        /// them.
        /// </summary>
        public int NumberOfPatientRelatedSeries     {  get;  set;  }
        public int NumberOfPatientRelatedInstances  {  get;  set;  }
        public int NumberOfPatientRelatedStudies    {  get;  set;  }
    }
}

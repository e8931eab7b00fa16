/*
 * Represents a report linked to a study by StudyInstanceUID and keyed by an integer No, with a
 * name, a status and a document count.
 */
namespace CALVATIA.DSP.Entities
{
    public class Report : ServiceModel.IUniqueEntity<int>
    {
        public Report() { }
        public Report(int no)
        {
            No = no;
        }

        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(No); } }

        public int GetKey()
        {
            return No;
        }
        public int ToKey(string value)
        {
            // int.Parse throws on non-numeric text, so keys must be decimal integers.
            return int.Parse(value);
        }

        [ServiceModel.Searchable]
        public int No { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public string StudyInstanceUID { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Name { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        [ServiceModel.Searchable]
        public ReportStatus Status { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int DocumentCount { get; set; }
    }
}

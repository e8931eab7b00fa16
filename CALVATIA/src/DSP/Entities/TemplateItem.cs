/*
 * Describes a template entry keyed by integer No, with an integer Parent and an OrderNo. Its
 * Findings, Impression and Comments text fields match those of Document.
 */
namespace CALVATIA.DSP.Entities
{
    public class TemplateItem : ServiceModel.IUniqueEntity<int>
    {
        public TemplateItem() { }
        public TemplateItem(int no)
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
            // int.Parse throws on text that is not a valid integer, so keys must be decimal
            // digits.
            return int.Parse(value);
        }

        [ServiceModel.Searchable]
        public int No { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Name { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int Parent { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Findings { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Impression { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Comments { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public string Account { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int OrderNo { get; set; }
    }
}

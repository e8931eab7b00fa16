/*
 * Describes a template folder keyed by integer No, with a name, an integer Parent, an owning
 * Account and stored ordering and count values. Its key handling matches TemplateItem's.
 */
namespace CALVATIA.DSP.Entities
{
    public class TemplateFolder : ServiceModel.IUniqueEntity<int>
    {
        public TemplateFolder() { }
        public TemplateFolder(int no)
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
            // int.Parse throws on non-numeric key text.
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
        public string Account { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int OrderNo { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int FolderCount { get; set; }
        [ServiceModel.Editable]
        [ServiceModel.Addable]
        public int ItemCount { get; set; }
    }
}

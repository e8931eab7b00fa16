/*
 * Pairs a string Id with a password Value as a unique entity keyed by Id. ToKey returns the text
 * unchanged.
 */
namespace CALVATIA.DSP.Entities
{
    public class Password : ServiceModel.IUniqueEntity<string>
    {
        public Password() { }
        public Password(string id)
        {
            Id = id;
        }

        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(Id); } }

        public string GetKey()
        {
            return Id;
        }
        public string ToKey(string value)
        {
            return value;
        }

        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public string Id { get; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Value { get; set; }
    }
}

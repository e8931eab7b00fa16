/*
 * Describes a user account keyed by its string Id, with a display name, a numeric authority rank
 * and free-form settings. The key members let generic storage code read the key field's name and
 * turn a raw string into a key.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Account : IUniqueEntity<string>
    {
        public Account()
        {
        }

        public Account(string id)
        {
            Id = id;
        }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFieldName
        {
            get { return "Id"; }
        }

        public string GetKey()
        {
            return Id;
        }

        public string ToKey(string value)
        {
            return value;
        }

        /// <summary>
        /// Id has no setter, so only the string constructor can set it; the parameterless one
        /// leaves it null.
        /// </summary>
        [Addable]
        [Searchable]
        public string Id { get; }

        [Addable]
        [Editable]
        [Searchable]
        public string Name { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public int Authority { get; set; }

        [NotMapped]
        public string Settings { get; set; }
    }
}

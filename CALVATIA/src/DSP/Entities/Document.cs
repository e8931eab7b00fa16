/*
 * Describes a stored document keyed by a Guid and exposes that key and its property name through
 * the unique-entity interface. The Searchable, Addable and Editable attributes mark which
 * properties each operation may use.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class Document : ServiceModel.IUniqueEntity<Guid>
    {
        public Document() { }
        public Document(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Returns the key property's name, "Id", and is kept out of data-contract serialization
        /// and database mapping.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(Id); } }

        public Guid GetKey()
        {
            return Id;
        }
        /// <summary>
        /// Turns a key's text form back into a Guid; Guid.Parse throws on null or malformed text.
        /// </summary>
        public Guid ToKey(string value)
        {
            return Guid.Parse(value);
        }

        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public Guid Id { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public int Report { get; set; }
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
        /// <summary>
        /// Edited can be searched and edited but is not Addable.
        /// </summary>
        [ServiceModel.Searchable]
        [ServiceModel.Editable]
        public DateTime Edited { get; set; }
    }
}

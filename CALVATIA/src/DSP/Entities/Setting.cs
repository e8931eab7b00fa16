/*
 * A setting value keyed by an int No and tied to an account. No and Account are read-only after
 * construction.
 */
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Setting : IUniqueEntity<int>
    {
        public Setting() { }

        /// <summary>
        /// Sets only Account, so No stays 0.
        /// </summary>
        public Setting(string account)
        {
            Account = account;
        }

        public Setting(int no, string account) : this()
        {
            No = no;
            Account = account;
        }

        [IgnoreDataMember]
        [NotMapped]
        public string KeyFieldName
        {
            get { return "No"; }
        }

        public int GetKey()
        {
            return No;
        }

        /// <summary>
        /// Throws on any text that is not a valid int, as int.Parse does.
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        [Searchable]
        public int No { get; }

        [Addable]
        [Searchable]
        public string Account { get; }

        [Addable]
        [Editable]
        public string Value { get; set; }
    }
}

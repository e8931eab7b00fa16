/*
 * Describes a destination for sending images, keyed by an int No. It holds the calling and called
 * AE titles, IP address, port, name and owning account.
 */
using CALVATIA.DSP;
using CALVATIA.ServiceModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class SendSetting : IUniqueEntity<int>
    {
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
        /// int.Parse throws FormatException on non-numeric text such as "12a" and OverflowException
        /// outside the int range, such as "3000000000".
        /// </summary>
        public int ToKey(string value)
        {
            return int.Parse(value);
        }

        public SendSetting()
        {
        }

        public SendSetting(int no) : this()
        {
            No = no;
        }

        /// <summary>
        /// No has no setter, so only the int constructor sets it. DICOMStorage.Request uses the
        /// parameterless constructor, which leaves No at 0.
        /// </summary>
        [Searchable]
        public int No { get; }

        [Addable]
        [Editable]
        [Searchable]
        public int Port { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string CallingAETitle { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string CalledAETitle { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string IPAddress { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string Name { get; set; }

        [Addable]
        [Editable]
        [Searchable]
        public string Account { get; set; }
    }
}

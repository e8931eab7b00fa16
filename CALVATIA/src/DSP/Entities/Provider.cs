/*
 * Models a provider with an integer key, a name, an AE title, a port and anonymity flags. It
 * implements both IMember and the unique-entity key interface.
 */
using System.Net;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// Provider(여기선 서버 컴퓨터)에 대한 구조를 정의합니다.
    /// </summary>
    public class Provider : IMember, ServiceModel.IUniqueEntity<int>
    {
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string KeyFieldName { get { return nameof(No); } }

        public int GetKey()
        {
            return No;
        }
        public int ToKey(string value)
        {
            // int.Parse throws on text that is not a valid integer.
            return int.Parse(value);
        }

        public Provider() { }
        public Provider(int no)
        {
            No = no;
        }

        [ServiceModel.Searchable]
        public int No { get; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        [ServiceModel.Searchable]
        public string Name { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        [ServiceModel.Searchable]
        public string AETitle { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [System.Runtime.Serialization.IgnoreDataMember]
        public string IPAddress { get { return System.Net.IPAddress.Any.ToString(); } }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        [ServiceModel.Searchable]
        public int Port { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [System.Runtime.Serialization.IgnoreDataMember]
        public string SpoofingAETitle { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public bool IsAnonymous { get; set; }
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public bool AllowAnonymousUsers { get; set; }

    }
}

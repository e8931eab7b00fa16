/*
 * Records a client entry tied to a provider number. For the unique-entity interface it is keyed by
 * No alone, even though the constructor also fixes Provider. Name, IP address, AE title and port
 * are searchable, addable and editable.
 */
using System.Net;

namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// Tcp Client 시스템에 대한 보안 정책을 정의합니다.<para />
    /// No와 Provider는 식별자입니다.
    /// </summary>
	public class User : IMember, ServiceModel.IUniqueEntity<int>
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
            return int.Parse(value);
        }

        public User() { }
        public User(int no, int provider)
        {
            No = no;
            Provider = provider;
        }

        [ServiceModel.Searchable]
        public int No { get; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        public int Provider { get; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string Name { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string IPAddress { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public string AETitle { get; set; }
        [ServiceModel.Searchable]
        [ServiceModel.Addable]
        [ServiceModel.Editable]
        public int Port { get; set; }
        /// <summary>
        /// IsAnonymous is excluded from mapping and serialization, so it holds only in-memory
        /// state.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsAnonymous { get; set; }

    }
}

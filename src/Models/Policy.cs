/*
 * Carries a client GUID, a policy GUID and a policy status; as a data contract, all three members
 * serialize.
 */
using System.Web;

using System.Runtime.Serialization;

namespace epswebapp.Models
{
    [DataContract]
    public class Policy    
    {
        [DataMember]
        public string ClientGUID { get; set; }

        [DataMember]
        public string PolicyGUID { get; set; }

        [DataMember]
        public int PolicyStatus { get; set; }
    }
}

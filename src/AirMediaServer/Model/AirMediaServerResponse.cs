/*
 * Base data contract holding a status code and message; ItemResponse extends it with item data.
 */
using System.Runtime.Serialization;
using AirMediaServer.Model;

namespace AirMediaServer.Model
{
    [DataContract]
    public partial class AirMediaServerResponse {
        [DataMember]
        public ResponseStatus StatusCode { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}

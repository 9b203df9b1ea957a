/*
 * Serialized with XmlSerializer as an endpoint element whose host, port, message and error code
 * are child elements.
 */
using System;
using AirMediaServer.Model;
using System.Xml.Serialization;

namespace AirMediaServer.Model
{
    [Serializable]
    [XmlRoot(ElementName = "endpoint")]
    public class TestConnectionData
    {
        [XmlElement("host")]
        public string Host { get; set; }

        [XmlElement("port")]
        public int Port { get; set; }

        [XmlElement("message")]
        public string Message { get; set; }

        [XmlElement("errorCode")]
        public int ErrorCode { get; set; }
    }
}

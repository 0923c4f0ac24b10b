/*
 * Serializable fault detail whose Message member is sent to WCF clients with declared faults.
 */
using System.Runtime.Serialization;

namespace KeyMaze2Service
{
    [DataContract]
    public class ExceptionFault
    {
        public ExceptionFault(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}

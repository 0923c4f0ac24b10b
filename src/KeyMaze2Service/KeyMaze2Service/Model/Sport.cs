/*
 * Serialized data contract for one sport; only members marked DataMember appear on the wire.
 */
using System.Runtime.Serialization;

namespace KeyMaze2Service.Model
{
    /// <summary>
    /// Sport (table SPORT)
    /// </summary>
    [DataContract]
    public class Sport
    {
        [DataMember]
        public int P_primaire { get; set; }

        [DataMember]
        public string P_sport { get; set; }
    }
}

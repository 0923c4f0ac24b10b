/*
 * Carries one place record to service clients; both properties are serialized as data members.
 */
using System.Runtime.Serialization;

namespace KeyMaze2Service.Model
{
    /// <summary>
    /// Lieu (table LIEU)
    /// </summary>
    [DataContract]
    public class Lieu
    {
        [DataMember]
        public int L_primaire { get; set; }

        [DataMember]
        public string L_lieu { get; set; }
    }
}

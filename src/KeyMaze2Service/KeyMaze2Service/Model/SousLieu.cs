/*
 * Carries one sub-place record to service clients; S_key_lieu ties it to its place.
 */
using System.Runtime.Serialization;

namespace KeyMaze2Service.Model
{
    /// <summary>
    /// Sous-lieu d'un lieu (table SOUS_LIEU)
    /// </summary>
    [DataContract]
    public class SousLieu
    {
        [DataMember]
        public int S_primaire { get; set; }

        [DataMember]
        public int S_key_lieu { get; set; }

        [DataMember]
        public string S_lieu { get; set; }
    }
}

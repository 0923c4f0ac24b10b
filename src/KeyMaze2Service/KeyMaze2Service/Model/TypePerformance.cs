using System.Runtime.Serialization;

namespace KeyMaze2Service.Model
{
    /// <summary>
    /// Type de performance et sa couleur (table TYPE)
    /// </summary>
    [DataContract]
    public class TypePerformance
    {
        [DataMember]
        public int T_primaire { get; set; }

        [DataMember]
        public string T_type { get; set; }

        [DataMember]
        public int T_couleur { get; set; }
    }
}

/*
 * Carries one recorded performance with its sport, place, sub-place and type labels as a data
 * contract, so clients get them without extra lookups.
 */
using System;
using System.Runtime.Serialization;

namespace KeyMaze2Service.Model
{
    /// <summary>
    /// Performance enregistrée (table KEYMAZE et libellés joints)
    /// </summary>
    [DataContract]
    public class Performance
    {
        [DataMember]
        public int K_primaire { get; set; }

        /// <summary>
        /// These four keys are nullable, so a performance can exist without a sport, place,
        /// sub-place or type.
        /// </summary>
        [DataMember]
        public int? K_Key_Sport { get; set; }

        [DataMember]
        public int? K_Key_Lieu { get; set; }

        [DataMember]
        public int? K_Key_Souslieu { get; set; }

        [DataMember]
        public int? K_Key_Type { get; set; }

        [DataMember]
        public string P_sport { get; set; }

        [DataMember]
        public string L_lieu { get; set; }

        [DataMember]
        public string S_lieu { get; set; }

        [DataMember]
        public string T_type { get; set; }

        /// <summary>
        /// Unlike the fields around it, T_couleur is not nullable, so an absent value arrives as 0.
        /// </summary>
        [DataMember]
        public double T_couleur { get; set; }

        [DataMember]
        public DateTime? K_date_perf { get; set; }

        /// <summary>
        /// Measures are nullable, so a missing value stays null rather than reading as zero.
        /// </summary>
        [DataMember]
        public int? K_temps { get; set; }

        [DataMember]
        public int? K_distance { get; set; }

        [DataMember]
        public decimal? K_vitmoy { get; set; }

        [DataMember]
        public double? K_vitmax { get; set; }

        [DataMember]
        public string K_comment { get; set; }

        [DataMember]
        public string K_gps { get; set; }

        [DataMember]
        public string K_wp { get; set; }
    }
}

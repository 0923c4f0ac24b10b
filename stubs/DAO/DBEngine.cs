// Remplaçant (stand-in) du moteur DAO de Jet/ACE, qui est un composant COM de Windows.
// Seuls les membres appelés par DataBase.cs existent ; le fichier .mdb est une base SQLite
// (Microsoft.Data.Sqlite), et les valeurs lues sont rendues avec les types que donne Jet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DAO
{
    public interface _DAO
    {
    }

    public interface _Collection
    {
    }

    public interface _DynaCollection
    {
    }

    public interface Field
    {
        object Value { get; }
    }

    /// <summary>
    /// Moteur : ouvre le fichier de base.
    /// </summary>
    public class DBEngine : _DBEngine
    {
        public Database OpenDatabase(string Name, object Options, object ReadOnly, object Connect)
        {
            // Comme Jet : pas de création implicite d'une base absente
            if (!File.Exists(Name))
                throw new FileNotFoundException("Fichier de base introuvable : " + Name, Name);

            SqliteConnection objConnection = new SqliteConnection("Data Source=" + Name);
            objConnection.Open();
            return new SqliteDatabase(objConnection);
        }
    }

    internal class SqliteDatabase : Database
    {
        private readonly SqliteConnection m_objConnection;

        public SqliteDatabase(SqliteConnection p_objConnection)
        {
            m_objConnection = p_objConnection;
        }

        public void Close()
        {
            m_objConnection.Close();
        }

        public void Execute(string Query, object Options)
        {
            using (SqliteCommand objCommand = new SqliteCommand(Query, m_objConnection))
                objCommand.ExecuteNonQuery();
        }

        public Recordset OpenRecordset(string Name, object Type, object Options, object LockEdit)
        {
            // Snapshot : toutes les lignes sont lues à l'ouverture
            List<object[]> lstLignes = new List<object[]>();
            using (SqliteCommand objCommand = new SqliteCommand(Name, m_objConnection))
            using (SqliteDataReader objReader = objCommand.ExecuteReader())
            {
                while (objReader.Read())
                {
                    object[] tabValeurs = new object[objReader.FieldCount];
                    for (int i = 0; i < objReader.FieldCount; i++)
                        tabValeurs[i] = ToJet(objReader.GetValue(i), objReader.GetDataTypeName(i));
                    lstLignes.Add(tabValeurs);
                }
            }
            return new SqliteRecordset(lstLignes);
        }

        /// <summary>
        /// Convertit la valeur SQLite dans le type que donne la colonne Jet déclarée ;
        /// le texte écrit par le service ('12,50', '25/12/2026 12:00:00') est lu avec la culture courante.
        /// </summary>
        private static object ToJet(object p_objValeur, string p_strType)
        {
            string strType = (p_strType ?? "").ToUpperInvariant();
            CultureInfo objCulture = CultureInfo.CurrentCulture;

            if (p_objValeur == DBNull.Value || strType.Contains("TEXT") || strType.Contains("CHAR") || strType.Contains("MEMO"))
                return p_objValeur;
            if (strType.Contains("CURRENCY") || strType.Contains("MONEY"))
                return Convert.ToDecimal(p_objValeur, objCulture);
            if (strType.Contains("DATE") || strType.Contains("TIME"))
                return Convert.ToDateTime(p_objValeur, objCulture);
            if (strType.Contains("DOUBLE") || strType.Contains("FLOAT") || strType.Contains("REAL"))
                return Convert.ToDouble(p_objValeur, objCulture);
            if (strType.Contains("INT") || strType.Contains("COUNTER") || strType.Contains("LONG"))
                return Convert.ToInt32(p_objValeur, objCulture);
            return p_objValeur;
        }
    }

    internal class SqliteRecordset : Recordset, Fields
    {
        private readonly List<object[]> m_lstLignes;
        private int m_intPosition;

        public SqliteRecordset(List<object[]> p_lstLignes)
        {
            m_lstLignes = p_lstLignes;
        }

        public bool EOF
        {
            get { return m_intPosition >= m_lstLignes.Count; }
        }

        public Fields Fields
        {
            get { return this; }
        }

        public Field this[object Item]
        {
            get { return new SqliteField(m_lstLignes[m_intPosition][Convert.ToInt32(Item)]); }
        }

        public void Close()
        {
            m_lstLignes.Clear();
        }

        public void MoveNext()
        {
            m_intPosition++;
        }

        public IEnumerator GetEnumerator()
        {
            return Array.ConvertAll(m_lstLignes[m_intPosition], v => (Field)new SqliteField(v)).GetEnumerator();
        }
    }

    internal class SqliteField : Field
    {
        public SqliteField(object p_objValue)
        {
            Value = p_objValue;
        }

        public object Value { get; private set; }
    }
}

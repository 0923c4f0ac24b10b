using System;

namespace KeyMaze2Service
{
    /// <summary>
    /// Fournit l'accès à la base Access en DAO
    /// </summary>
    public abstract class DataBase
    {
        //
        // Attributs
        //

        /// <summary>
        /// Moteur DAO en cours.
        /// </summary>
        private DAO.DBEngine m_objDBEngine;

        /// <summary>
        /// Base de données en cours.
        /// </summary>
        private DAO.Database m_objDB;

        /// <summary>
        /// Record set en cours.
        /// </summary>
        private DAO.Recordset m_objRs;

        /// <summary>
        /// Connexion ouverte.
        /// </summary>
        private bool m_blnIsConnected;

        /// <summary>
        /// Initialisation ok.
        /// </summary>
        public bool IsInit;

        /// <summary>
        /// Chemin de la Database DAO.
        /// </summary>
        private string m_strPath;

        /// <summary>
        /// Pass DB.
        /// </summary>
        private string m_strPassDB;

        /// <summary>
        /// Premier tour.
        /// </summary>
        private bool m_blnPremierTour;

        /// <summary>
        /// Constructeur par défaut.
        /// </summary>
        public DataBase()
        {
            m_objDBEngine = new DAO.DBEngine();
            m_blnIsConnected = false;
        }

        /// <summary>
        /// Initialisation des paramètres.
        /// </summary>
        /// <param name="p_strPath">chemin base.</param>
        /// <param name="p_strPassDB">pass base.</param>
        public void Init(string p_strPath, string p_strPassDB)
        {
            try
            {
                m_strPath = p_strPath;
                m_strPassDB = p_strPassDB;
                IsInit = true;
                // Clearing the flag makes the next Connect open the database at the new path.
                m_blnIsConnected = false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Fermer la connexion à la base de données.
        /// </summary>
        public void Close()
        {
            if (m_objDB != null)
                m_objDB.Close();
        }

        /// <summary>
        /// Connexion à la base de données.
        /// </summary>
        public void Connect()
        {
            try
            {
                // Init must run before Connect.
                if (m_strPath == null)
                    throw new Exception("DataBase : Chaine de connexion non initialisée.");

                // Opens only once. The flag is set only after OpenDatabase succeeds, so a failed
                // open can be retried by calling Connect again.
                if (m_blnIsConnected == false)
                {
                    // Connexion
                    m_objDB = m_objDBEngine.OpenDatabase(m_strPath, false, false, ";pwd=" + m_strPassDB + ";");
                    m_blnIsConnected = true;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Execute la requête.
        /// </summary>
        /// <param name="p_strSQLQuery">Requête SQL.</param>
        public void ExecuteReader(string p_strSQLQuery)
        {
            try
            {
                // Reset before opening so the next Read returns the first row instead of skipping
                // it.
                m_blnPremierTour = true;
                m_objRs = m_objDB.OpenRecordset(p_strSQLQuery, DAO.RecordsetTypeEnum.dbOpenSnapshot, DAO.RecordsetOptionEnum.dbReadOnly, DAO.RecordsetOptionEnum.dbReadOnly);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lit l'enregistrement suivant.
        /// </summary>
        /// <returns>false s'il n'y a plus d'enregistrement.</returns>
        public bool Read()
        {
            // OpenRecordset already sits on the first row, so the first call only clears the flag
            // and later calls advance with MoveNext.
            try
            {
                // Pour éviter d'ignorer la première ligne
                if(m_blnPremierTour == false)
                    m_objRs.MoveNext();
                else
                    m_blnPremierTour = false;

                // At the end the recordset is closed and set to null, so the get methods must only
                // be called while Read last returned true.
                if (m_objRs.EOF)
                {
                    m_objRs.Close();
                    m_objRs = null;
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool ExecuteNonQuery(String query)
        {
            try
            {
                m_objDB.Execute(query);
                // Errors propagate to the caller, so this never returns false.
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int getInt(int numField)
        {
            // A null field reads as 0. The unboxing cast needs a boxed int exactly; other numeric
            // types throw.
            if (m_objRs.Fields[numField].Value == DBNull.Value)
                return 0;
            else
                return (int) m_objRs.Fields[numField].Value;
        }

        public double getDouble(int numField)
        {
            // A null field reads as 0, and the value must be a boxed double.
            if (m_objRs.Fields[numField].Value == DBNull.Value)
                return 0;
            else
                return (double) m_objRs.Fields[numField].Value;
        }

        public decimal getDecimal(int numField)
        {
            // No null mapping here or in getDate and getTime: a null field makes the cast throw.
            return (decimal) m_objRs.Fields[numField].Value;
        }

        public string getString(int numField)
        {
            // A null field reads as an empty string.
            if (m_objRs.Fields[numField].Value == DBNull.Value)
                return "";
            else
                return (string) m_objRs.Fields[numField].Value;
        }

        public DateTime getDate(int numField)
        {
            return (DateTime) m_objRs.Fields[numField].Value;
        }

        public DateTime getTime(int numField)
        {
            return (DateTime)m_objRs.Fields[numField].Value;
        }

    }
}

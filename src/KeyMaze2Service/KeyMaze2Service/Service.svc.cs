/*
 * Serves one shared WCF service object that reads and edits a performance database through the
 * inherited DataBase methods (ExecuteReader, Read, the typed getters and ExecuteNonQuery). The
 * database holds performances, sports, places, sub-places and performance types. It also downloads
 * raw performance text from a watch over a serial port. Data methods build SQL text, run it, and
 * on an unexpected error send the SQL to SendReportError before throwing a bare FaultException.
 * Rule failures instead reach the client as FaultException<ExceptionFault> with an error code.
 * getMontrePerformances starts a yield-based workflow on a SerialAdapter and polls the shared
 * m_strDataOut and m_blnFinished fields, which that workflow fills and sets.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Text.RegularExpressions;
using KeyMaze2Service.Model;
using System.Threading;
using SerialPort;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Workflow;

namespace KeyMaze2Service
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF route every client call to this one object, so
    /// m_strDataOut, m_blnFinished, comPort and the inherited database state are shared by all
    /// callers and kept between calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Service : DataBase, IService, IClientAccessPolicy
    {
        #region Constructeurs

        public Service()
        {
        }

        ~Service()
        {
            // Calls the inherited Close when the single instance is finalized, the same Close that
            // selectDataBase runs before opening another database file.
            Close();
        }


        #endregion

        #region Methods

        /// <summary>
        /// Fonction qui retourne le nombre d'enregistrements pour une requete donnée
        /// </summary>
        /// <param name="query">SELECT COUNT(*) FROM TABLE [WHERE [TABLE.]CHAMP = entier], seule forme exécutée</param>
        /// <returns></returns>
        public double getQueryCount(string query)
        {
            // Only a row count on one of the five named tables runs, with at most one equality
            // against a whole number. The backreference \1 forces any table prefix in the WHERE to
            // match the FROM table. "SELECT COUNT(*) FROM LIEU WHERE LIEU.L_PRIMAIRE = 3" passes,
            // but "SELECT COUNT(*) FROM LIEU WHERE SPORT.P_PRIMAIRE = 3" fails, and so does any
            // clause with text after the number. A null query is tested as an empty string, which
            // also fails.
            if (!Regex.IsMatch(query ?? "", @"^\s*SELECT\s+COUNT\(\*\)\s+FROM\s+(KEYMAZE|SPORT|LIEU|SOUS_LIEU|TYPE)(\s+WHERE\s+(\1\.)?\w+\s*=\s*[0-9]+)?\s*$", RegexOptions.IgnoreCase))
                throw new FaultException();

            // The count is read from the first column of the single result row, and the int from
            // getInt is widened to the double return type.
            ExecuteReader(query);
            Read();
            return getInt(0);
        }

        /// <summary>
        /// Fonction qui retourne la liste des entrées de la classe performance
        /// </summary>
        /// <returns></returns>
        public List<Performance> getPerformances()
        {
            // An empty filter leaves the shared SELECT without a WHERE clause, so every
            // performance row the joins produce is returned.
            return getPerformances("");
        }

        /// <summary>
        /// Fonction qui retourne l'entrée de la classe performance de clé donnée
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public Performance getPerformance(int key)
        {
            // FirstOrDefault gives null when no row has that key, and the first mapped row
            // otherwise.
            return getPerformances(" WHERE KEYMAZE.K_PRIMAIRE = " + key).FirstOrDefault();
        }

        /// <summary>
        /// Liste des performances, filtrée par la clause WHERE donnée
        /// </summary>
        /// <param name="sWhere"></param>
        /// <returns></returns>
        private List<Performance> getPerformances(string sWhere)
        {
            // sQuery is declared before the try so that the catch block can attach whatever SQL
            // text was built to the error report, even when the failure happens partway through.
            string sQuery = "";
            try
            {
                List<Performance> lstPerformance = new List<Performance>();

                // The order of the SELECT list fixes the ordinals read by the getters below, so
                // adding or moving a column means renumbering the mapping.
                sQuery = "SELECT KEYMAZE.K_PRIMAIRE, SPORT.P_SPORT, LIEU.L_LIEU, SOUS_LIEU.S_LIEU,TYPE.T_TYPE, TYPE.T_COULEUR ";
                sQuery += ", KEYMAZE.K_DATE_PERF, KEYMAZE.K_TEMPS, KEYMAZE.K_DISTANCE, KEYMAZE.K_VITMOY, KEYMAZE.K_VITMAX, KEYMAZE.K_COMMENT, KEYMAZE.K_GPS, KEYMAZE.K_WAYPOINT ";
                sQuery += ",KEYMAZE.K_CADMOY, KEYMAZE.K_CADMAX, KEYMAZE.K_FCMOY, KEYMAZE.K_FCMAX, KEYMAZE.K_KCAL ";
                // The inner joins on SPORT and LIEU drop any performance whose sport or place key
                // has no matching row. The left joins keep performances without a sub-place or
                // type, and their S_lieu, T_type and T_couleur then come from NULL columns.
                sQuery += "FROM (SPORT INNER JOIN (LIEU INNER JOIN (KEYMAZE LEFT JOIN SOUS_LIEU ON KEYMAZE.K_KEY_SOUSLIEU = SOUS_LIEU.S_PRIMAIRE) ON LIEU.L_PRIMAIRE = KEYMAZE.K_KEY_LIEU) ON SPORT.P_PRIMAIRE = KEYMAZE.K_KEY_SPORT) LEFT JOIN TYPE ON KEYMAZE.K_KEY_TYPE = TYPE.T_PRIMAIRE";
                // The filter is appended as raw text, so it must be empty or start with a space,
                // as the " WHERE ..." clause from getPerformance does.
                sQuery += sWhere;

                ExecuteReader(sQuery);

                // Each row becomes one Performance read by ordinal from 0 to 13. The K_date_perf,
                // speed and text values come straight from the matching SELECT positions.
                while (Read())
                    lstPerformance.Add(new Performance
                    {
                        K_primaire = getInt(0),
                        P_sport = getString(1),
                        L_lieu = getString(2),
                        S_lieu = getString(3),
                        T_type = getString(4),
                        T_couleur = getInt(5),
                        K_date_perf = getDate(6),
                        K_temps = getInt(7),
                        K_distance = getInt(8),
                        K_vitmoy = getDecimal(9),
                        K_vitmax = getDouble(10),
                        K_comment = getString(11),
                        K_gps = getString(12),
                        K_wp = getString(13)
                    });

                return lstPerformance;
            }
            catch (Exception ex)
            {
                // The report carries the method name, the exception details and the failing SQL.
                // The client then only receives a FaultException without detail.
                SendReportError("Service.getPerformances", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction d'insertion d'une entrée de la classe performance
        /// </summary>
        /// <param name="performance"></param>
        public bool InsertPerformance(Performance performance)
        {
            string sQuery = "";
            try
            {
                string sDate;
                // A performance at exactly midnight is written with a literal hour of 12. For
                // example, a time of 00:00:00 is sent as "dd/MM/yyyy 12:00:00", and any other time
                // keeps its own 24-hour value. Reading .Value throws when K_date_perf is null, and
                // the catch below turns that into a report and a fault.
                if (performance.K_date_perf.Value.ToString("HH:mm:ss") == "00:00:00")
                    sDate = performance.K_date_perf.Value.ToString("dd/MM/yyyy 12:mm:ss");
                else
                    sDate = performance.K_date_perf.Value.ToString("dd/MM/yyyy HH:mm:ss");

                // The column list and the VALUES built below must stay in the same order, twelve
                // entries each, ending with K_GPS and K_WAYPOINT.
                sQuery = "INSERT INTO KEYMAZE(K_KEY_SPORT,K_KEY_LIEU,K_KEY_SOUSLIEU,K_KEY_TYPE,K_TEMPS,K_DISTANCE,K_VITMOY,K_VITMAX,K_COMMENT,K_DATE_PERF,K_GPS,K_WAYPOINT)";
                sQuery += "VALUES(";
                sQuery += performance.K_Key_Sport + ",";
                sQuery += performance.K_Key_Lieu + ",";
                // An absent sub-place or type key is written as SQL Null. The sport and place keys
                // are always written unquoted.
                sQuery += (performance.K_Key_Souslieu.HasValue ? performance.K_Key_Souslieu.ToString() : "Null") + ",";
                sQuery += (performance.K_Key_Type.HasValue ? performance.K_Key_Type.ToString() : "Null") + ",";
                // A missing time, average speed or maximum speed becomes '0'. The average speed is
                // formatted with two decimals, so 12.5 is sent as '12.50'.
                sQuery += "'" + (performance.K_temps.HasValue ? performance.K_temps.ToString() : "0") + "',";
                sQuery += "'" + performance.K_distance + "',";
                sQuery += "'" + (performance.K_vitmoy.HasValue ? performance.K_vitmoy.Value.ToString("0.00") : "0") + "',";
                sQuery += "'" + (performance.K_vitmax.HasValue ? performance.K_vitmax.ToString() : "0") + "',";
                // Single quotes are doubled so the text stays inside its quoted literal. A null
                // comment or GPS string is stored as empty text, whereas a null waypoint is stored
                // as Null.
                sQuery += "'" + (performance.K_comment != null ? performance.K_comment.Replace("'", "''") : "") + "',";
                sQuery += "'" + sDate + "',";
                sQuery += "'" + (performance.K_gps != null ? performance.K_gps.Replace("'", "''") : "") + "',";
                sQuery += (performance.K_wp != null ? "'" + performance.K_wp.Replace("'", "''") + "'" : "Null") + ")";

                // The method returns true after the statement runs, and any failure ends in the
                // catch, so it never returns false.
                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.InsertPerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }

        }

        /// <summary>
        /// Fonction de mise à jour d'une entrée de la classe performance
        /// </summary>
        /// <param name="performance"></param>
        public bool UpdatePerformance(Performance performance)
        {
            string sQuery = "";

            try
            {
                // A key of 0 cannot target a row, so the method returns false without touching the
                // database. Negative keys are not rejected here.
                if (performance.K_primaire == 0)
                    return false;

                // Each field that is not null adds a "COLUMN = value," pair. Empty comment, GPS
                // and waypoint strings are skipped like nulls, so those three columns cannot be
                // emptied through this method.
                sQuery += performance.K_Key_Sport != null ? "K_KEY_SPORT = " + performance.K_Key_Sport + "," : "";
                sQuery += performance.K_Key_Lieu != null ? "K_KEY_LIEU = " + performance.K_Key_Lieu + "," : "";
                sQuery += performance.K_Key_Souslieu != null ? "K_KEY_SOUSLIEU = " + performance.K_Key_Souslieu + "," : "";
                sQuery += performance.K_Key_Type != null ? "K_KEY_TYPE = " + performance.K_Key_Type + "," : "";
                sQuery += performance.K_temps != null ? "K_TEMPS = '" + performance.K_temps + "'," : "";
                sQuery += performance.K_distance != null ? "K_DISTANCE = '" + performance.K_distance + "'," : "";
                sQuery += performance.K_vitmoy != null ? "K_VITMOY = '" + performance.K_vitmoy.Value.ToString("0.00") + "'," : "";
                sQuery += performance.K_vitmax != null ? "K_VITMAX = '" + performance.K_vitmax + "'," : "";
                sQuery += performance.K_comment != null && performance.K_comment != "" ? "K_COMMENT = '" + performance.K_comment.Replace("'", "''") + "'," : "";
                // The date is formatted by the default DateTime string conversion for the current
                // culture, not by the fixed dd/MM/yyyy pattern that InsertPerformance uses.
                sQuery += performance.K_date_perf != null ? "K_DATE_PERF = '" + performance.K_date_perf + "'," : "";
                sQuery += performance.K_gps != null && performance.K_gps != "" ? "K_GPS = '" + performance.K_gps.Replace("'", "''") + "'," : "";
                sQuery += performance.K_wp != null && performance.K_wp != "" ? "K_WAYPOINT = '" + performance.K_wp.Replace("'", "''") + "'," : "";

                // When no field carries a value, there is nothing to set and the method returns
                // false rather than sending an empty SET.
                if (sQuery == "")
                    return false;

                // The trailing comma is removed before the key is appended. With only K_temps =
                // 120 and key 7, the text becomes "UPDATE KEYMAZE SET K_TEMPS = '120' WHERE
                // K_PRIMAIRE =7".
                sQuery = "UPDATE KEYMAZE SET " + sQuery.Remove(sQuery.Length - 1, 1);
                sQuery += " WHERE K_PRIMAIRE =" + performance.K_primaire;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.UpdatePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de suppression d'une entrée de la classe performance
        /// </summary>
        /// <param name="key"></param>
        public bool DeletePerformance(int key)
        {
            string sQuery = "";
            try
            {
                // Keys of zero or below return false. The affected-row count is not checked, so a
                // positive key with no matching row still returns true.
                if (key <= 0)
                    return false;

                sQuery = "DELETE FROM KEYMAZE WHERE K_PRIMAIRE = " + key;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.DeletePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }





        /// <summary>
        /// Fonction qui retourne la liste des entrées de la classe Sports
        /// </summary>
        /// <returns></returns>
        public List<Sport> getSports()
        {
            // Builds one Sport per row from ordinals 0 and 1, in the order the database returns
            // them, with the same report-and-fault handling as the other readers.
            string sQuery = "";
            try
            {
                List<Sport> lstSport = new List<Sport>();

                sQuery = "SELECT P_PRIMAIRE, P_SPORT FROM SPORT";

                ExecuteReader(sQuery);

                while (Read())
                    lstSport.Add(new Sport { P_primaire = getInt(0), P_sport = getString(1) });

                return lstSport;
            }
            catch (Exception ex)
            {
                SendReportError("Service.getSports", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction d'insertion d'une entrée dans la classe Sport
        /// </summary>
        /// <param name="sport"></param>
        public bool InsertSport(Sport sport)
        {
            string sQuery = "";

            try
            {
                // A null or empty name returns false instead of raising a fault, so callers must
                // check the boolean.
                if (string.IsNullOrEmpty(sport.P_sport))
                    return false;

                sQuery = "INSERT INTO SPORT(P_SPORT) ";
                sQuery += "VALUES('" + sport.P_sport.Replace("'", "''") + "')";

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.InsertSport", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de mise à jour d'une entrée dans la classe Sport
        /// </summary>
        /// <param name="sport"></param>
        public bool UpdateSport(Sport sport)
        {
            string sQuery = "";

            try
            {
                // Both a key of 0 and an empty name return false before any SQL is built. The name
                // has its quotes doubled like in InsertSport.
                if (sport.P_primaire == 0)
                    return false;

                if (string.IsNullOrEmpty(sport.P_sport))
                    return false;

                sQuery = "UPDATE SPORT SET P_SPORT ='" + sport.P_sport.Replace("'", "''") + "' WHERE P_PRIMAIRE =" + sport.P_primaire;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.UpdateSport", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de suppression d'une entrée dans la classe Sport
        /// </summary>
        /// <param name="key"></param>
        public bool DeleteSport(int key)
        {
            string sQuery = "";
            try
            {
                if (key <= 0)
                    return false;

                // The count of performances that still point at this sport is read first. If three
                // performances use sport 5, the count is 3, a fault with ERR-004.001 is raised,
                // and the SPORT row is kept.
                sQuery = "SELECT COUNT(*) FROM KEYMAZE WHERE KEYMAZE.K_KEY_SPORT =" + key;
                ExecuteReader(sQuery);
                Read();
                if (getInt(0) > 0)
                {
                    // The fault carries the error code, and its Message becomes the fault reason
                    // seen by the client.
                    ExceptionFault ex = new ExceptionFault("ERR-004.001");
                    throw new FaultException<ExceptionFault>(ex, ex.Message);
                }

                sQuery = "DELETE FROM SPORT WHERE P_PRIMAIRE = " + key;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (FaultException)
            {
                // FaultException<ExceptionFault> derives from FaultException, so this catch passes
                // the typed fault on unchanged. Without it, the general catch below would report
                // it and replace it with a bare fault.
                throw;
            }
            catch (Exception ex)
            {
                SendReportError("Service.DeleteSport", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }



        /// <summary>
        /// Fonction qui retourne la liste des entrées de la classe Lieu
        /// </summary>
        /// <returns></returns>
        public List<Lieu> getLieux()
        {
            string sQuery = "";
            try
            {
                List<Lieu> lstLieu = new List<Lieu>();

                // Reads every place as a Lieu from ordinals 0 and 1, in database order.
                sQuery = "SELECT L_PRIMAIRE, L_LIEU FROM LIEU";

                ExecuteReader(sQuery);

                while (Read())
                    lstLieu.Add(new Lieu { L_primaire = getInt(0), L_lieu = getString(1) });

                return lstLieu;
            }
            catch (Exception ex)
            {
                SendReportError("Service.getLieux", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction d'insertion d'une entrée dans la classe Lieu
        /// </summary>
        /// <param name="lieu"></param>
        public bool InsertLieu(Lieu lieu)
        {
            string sQuery = "";

            try
            {
                // A null or empty place name returns false, and any quotes in the name are doubled
                // before insertion.
                if (string.IsNullOrEmpty(lieu.L_lieu))
                    return false;

                sQuery = "INSERT INTO LIEU(L_LIEU) ";
                sQuery += "VALUES('" + lieu.L_lieu.Replace("'", "''") + "')";

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.InsertLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de mise à jour d'une entrée dans la classe Lieu
        /// </summary>
        /// <param name="lieu"></param>
        public bool UpdateLieu(Lieu lieu)
        {
            string sQuery = "";

            try
            {
                // A key of 0 or an empty name returns false. Otherwise the name of the single
                // place with that key is rewritten.
                if (lieu.L_primaire == 0)
                    return false;

                if (string.IsNullOrEmpty(lieu.L_lieu))
                    return false;

                sQuery = "UPDATE LIEU SET L_LIEU ='" + lieu.L_lieu.Replace("'", "''") + "' WHERE L_PRIMAIRE =" + lieu.L_primaire;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.UpdateLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de suppression d'une entrée dans la classe Lieu
        /// </summary>
        /// <param name="key"></param>
        public bool DeleteLieu(int key)
        {
            string sQuery = "";

            try
            {
                if (key <= 0)
                    return false;

                // Unlike DeleteSport, no count of KEYMAZE references is made first, so whether a
                // place in use can be removed depends on the database itself.
                sQuery = "DELETE FROM LIEU WHERE L_PRIMAIRE = " + key;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.DeleteLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }







        /// <summary>
        /// Fonction qui retourne la liste des entrées de la classe Sous-Lieu
        /// </summary>
        /// <returns></returns>
        public List<SousLieu> getSousLieux()
        {
            string sQuery = "";
            try
            {
                List<SousLieu> lstSousLieu = new List<SousLieu>();

                // Each sub-place keeps its parent place key at ordinal 1, read into S_key_lieu.
                sQuery = "SELECT S_PRIMAIRE, S_KEY_LIEU, S_LIEU FROM SOUS_LIEU";

                ExecuteReader(sQuery);

                while (Read())
                    lstSousLieu.Add(new SousLieu { S_primaire = getInt(0), S_key_lieu = getInt(1), S_lieu = getString(2) });

                return lstSousLieu;

            }
            catch (Exception ex)
            {
                SendReportError("Service.getSousLieux", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction d'insertion d'une entrée dans la classe Sous-Lieu
        /// </summary>
        /// <param name="sousLieu"></param>
        public bool InsertSousLieu(SousLieu sousLieu)
        {
            string sQuery = "";

            try
            {
                // A sub-place must name a parent place key above zero. Whether that place exists
                // is not checked here.
                if (sousLieu.S_key_lieu <= 0)
                    return false;

                if (string.IsNullOrEmpty(sousLieu.S_lieu))
                    return false;

                sQuery = "INSERT INTO SOUS_LIEU(S_KEY_LIEU, S_LIEU) ";
                sQuery += "VALUES(" + sousLieu.S_key_lieu + ",'" + sousLieu.S_lieu.Replace("'", "''") + "')";

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.InsertSousLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de mise à jour d'une entrée dans la classe Sous-Lieu
        /// </summary>
        /// <param name="sousLieu"></param>
        public bool UpdateSousLieu(SousLieu sousLieu)
        {
            string sQuery = "";

            try
            {
                if (sousLieu.S_primaire <= 0)
                    return false;

                if (sousLieu.S_key_lieu <= 0)
                    return false;

                if (string.IsNullOrEmpty(sousLieu.S_lieu))
                    return false;

                // The name and the parent place key are both rewritten, so moving a sub-place to
                // another place goes through this method. Any key that is zero or below returns
                // false first.
                sQuery = "UPDATE SOUS_LIEU SET S_LIEU ='" + sousLieu.S_lieu.Replace("'", "''") + "', S_KEY_LIEU =" + sousLieu.S_key_lieu;
                sQuery += " WHERE S_PRIMAIRE =" + sousLieu.S_primaire;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.UpdateSousLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de suppression d'une entrée dans la classe Sous-Lieu
        /// </summary>
        /// <param name="key"></param>
        public bool DeleteSousLieu(int key)
        {
            string sQuery = "";

            try
            {
                if (key <= 0)
                    return false;

                // Keys of zero or below return false. The delete runs without checking
                // performances that reference this sub-place.
                sQuery = "DELETE FROM SOUS_LIEU WHERE S_PRIMAIRE = " + key;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.DeleteSousLieu", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }





        /// <summary>
        /// Fonction qui retourne la liste des entrées de la classe Type Performance
        /// </summary>
        /// <returns></returns>
        public List<TypePerformance> getTypePerformance()
        {
            string sQuery = "";
            try
            {
                List<TypePerformance> lstTypePerformance = new List<TypePerformance>();

                // The colour is read as an int from ordinal 2, matching the unquoted integer
                // written by the insert and update below.
                sQuery = "SELECT T_PRIMAIRE, T_TYPE, T_COULEUR FROM TYPE";

                ExecuteReader(sQuery);

                while (Read())
                    lstTypePerformance.Add(new TypePerformance { T_primaire = getInt(0), T_type = getString(1), T_couleur = getInt(2) });

                return lstTypePerformance;
            }
            catch (Exception ex)
            {
                SendReportError("Service.getTypePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction d'insertion d'une entrée dans la classe Type Performance
        /// </summary>
        /// <param name="typePerformance"></param>

        public bool InsertTypePerformance(TypePerformance typePerformance)
        {
            string sQuery = "";

            try
            {
                if (string.IsNullOrEmpty(typePerformance.T_type))
                    return false;

                sQuery = "INSERT INTO TYPE(T_TYPE, T_COULEUR) ";
                // The type name is quoted with doubled quotes, and the colour integer is appended
                // without quotes.
                sQuery += "VALUES('" + typePerformance.T_type.Replace("'", "''") + "'," + typePerformance.T_couleur + ")";

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.InsertTypePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de mise à jour d'une entrée dans la classe Type Performance
        /// </summary>
        /// <param name="typePerformance"></param>
        public bool UpdateTypePerformance(TypePerformance typePerformance)
        {
            string sQuery = "";

            try
            {
                if (typePerformance.T_primaire <= 0)
                    return false;

                if (string.IsNullOrEmpty(typePerformance.T_type))
                    return false;

                // A key of zero or below, or an empty type name, returns false. Otherwise the name
                // and the colour are rewritten together.
                sQuery = "UPDATE TYPE SET T_TYPE ='" + typePerformance.T_type.Replace("'", "''") + "', T_COULEUR = " + typePerformance.T_couleur + " WHERE T_PRIMAIRE =" + typePerformance.T_primaire;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.UpdateTypePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }

        /// <summary>
        /// Fonction de suppression d'une entrée dans la classe Type Performance
        /// </summary>
        /// <param name="key"></param>
        public bool DeleteTypePerformance(int key)
        {
            string sQuery = "";

            try
            {
                if (key <= 0)
                    return false;

                // Keys of zero or below return false. The delete runs without counting
                // performances that use this type.
                sQuery = "DELETE FROM TYPE WHERE T_PRIMAIRE = " + key;

                ExecuteNonQuery(sQuery);
                return true;
            }
            catch (Exception ex)
            {
                SendReportError("Service.DeleteTypePerformance", ex.Message, ex.StackTrace, sQuery);
                throw new FaultException();
            }
        }




        /// <summary>
        /// Fonction qui recherche le port COM de la montre KeyMaze
        /// </summary>
        public string getPortCOMName()
        {
            try
            {
                // The lookup goes through the shared comPort field and sets it back to null
                // afterwards, so a caller that needs the port open must create its own adapter, as
                // getMontrePerformances does.
                comPort = new SerialAdapter();

                string portName;
                comPort.GetKeymazePort(out portName);
                comPort = null;
                return portName;
            }
            catch (Exception)
            {
                // The exception is rethrown with its stack intact and no report is sent here.
                // Callers such as getMontrePerformances handle it.
                throw;
            }
        }

        /// <summary>
        /// Fonction de récupération des performances en fonction du type de montre
        /// </summary>
        /// <example>
        /// 
        /// 
        /// getMontrePerformances("KeyMaze 300");
        /// getMontrePerformances("KeyMaze 500");
        /// 
        /// 
        /// </example>
        public string getMontrePerformances(string typeMontre, bool getWP, bool debugMode)
        {
            try
            {
                // An empty port name means no watch was found. The method then fails with
                // ERR-001.001 before resetting any shared field.
                if (getPortCOMName() == "")
                {
                    ExceptionFault exFault = new ExceptionFault("ERR-001.001");
                    throw new FaultException<ExceptionFault>(exFault, exFault.Message);
                }

                // The shared output and finish flag are reset because the single service instance
                // keeps them from the previous download.
                m_strDataOut = "";
                m_blnFinished = false;

                int limitTry = 0;

                comPort = new SerialAdapter();


                // The model string must be exactly "KeyMaze300" or "KeyMaze500". Any other value,
                // including "KeyMaze 300" with a space, skips both branches and returns the
                // freshly emptied text.
                if (typeMontre == "KeyMaze300")
                {
                    // This model is opened at 4800 baud. When Connect fails, the adapter's error
                    // number ERR-001.001 or ERR-001.002 is turned into a typed fault.
                    if (!comPort.Connect(4800, debugMode))
                    {
                        //TimeOut
                        if (comPort.ErrorNumber == "ERR-001.001")
                        {
                            ExceptionFault exFault = new ExceptionFault("ERR-001.001");
                            throw new FaultException<ExceptionFault>(exFault, exFault.Message);
                        }
                        else if (comPort.ErrorNumber == "ERR-001.002")
                        {
                            // The ERR-001.002 fault appends the adapter's own error description to
                            // the code.
                            ExceptionFault exFault = new ExceptionFault("ERR-001.002 : " + comPort.ErrorDescription);
                            throw new FaultException<ExceptionFault>(exFault, exFault.Message);
                        }
                    }

                    // getWP chooses the waypoint workflow instead of the performance workflow. The
                    // iterator is handed to WorkflowController.Begin, and the loop below waits for
                    // the m_blnFinished flag that the workflow's last step sets.
                    if (getWP)
                        WorkflowController.Begin(WorkflowWP());
                    else
                        WorkflowController.Begin(WorkflowKeyMaze300());

                    while (!m_blnFinished)
                    {
                        Thread.Sleep(500);

                        // The loop gives up only while no data has arrived. limitTry reaches 5
                        // after six sleeps, about three seconds, and the port is then closed. Once
                        // limitTry passes 5 this test can no longer match, so from then on only
                        // m_blnFinished ends the loop.
                        if (m_strDataOut == "" && limitTry == 5)
                        {
                            comPort.Close();
                            break;
                        }
                        else
                        {
                            limitTry++;
                        }
                    }
                }
                else if (typeMontre == "KeyMaze500")
                {
                    // This model is opened at 57600 baud, with the same mapping of error numbers
                    // to faults as above.
                    if (!comPort.Connect(57600, debugMode))
                    {
                        //TimeOut
                        if (comPort.ErrorNumber == "ERR-001.001")
                        {
                            ExceptionFault exFault = new ExceptionFault("ERR-001.001");
                            throw new FaultException<ExceptionFault>(exFault, exFault.Message);
                        }
                        else if (comPort.ErrorNumber == "ERR-001.002")
                        {
                            ExceptionFault exFault = new ExceptionFault("ERR-001.002 : " + comPort.ErrorDescription);
                            throw new FaultException<ExceptionFault>(exFault, exFault.Message);
                        }
                    }

                    if (getWP)
                        WorkflowController.Begin(WorkflowWP());
                    else
                        WorkflowController.Begin(WorkflowKeyMaze500());

                    while (!m_blnFinished)
                    {
                        Thread.Sleep(500);

                        // The empty-output limit here is 10, so the wait lasts eleven half-second
                        // sleeps, about 5.5 seconds, before the port is closed.
                        if (m_strDataOut == "" && limitTry == 10)
                        {
                            comPort.Close();
                            break;
                        }
                        else
                        {
                            limitTry++;
                        }
                    }
                }
                // Returns the text the workflow gathered. After a timeout with no data, or for an
                // unknown model, this is the empty string set above.
                return m_strDataOut;

            }
            catch (FaultException)
            {
                // Typed and bare faults raised above pass through unchanged instead of being
                // reported a second time.
                throw;
            }
            catch (Exception ex)
            {
                // The partial download text is attached to the report, so the report shows how far
                // the exchange got.
                SendReportError("Service.getMontrePerformances", ex.Message, ex.StackTrace, m_strDataOut);
                throw new FaultException();
            }
        }

        public int getProgressMontrePerformances()
        {
            // Progress is the length of the gathered text. It grows as each workflow step appends
            // a reply and drops back to zero whenever a download resets m_strDataOut.
            return m_strDataOut.Length;
        }

        /// <summary>
        /// Lecture des perfomances d'une KeMaze 300
        /// </summary>
        private IEnumerable<IWorkflow> WorkflowKeyMaze300()
        {
            // Each step writes a fixed command and then yields a WorkflowEvent. That event is
            // given an empty action, delegates that attach and detach a handler on
            // comPort.EventReceiveComplete, and a handler that stores e.Reponse. The code after
            // each yield reads what that handler stored. The first reply goes into m_strDataOut,
            // and the second is kept in the local dataOut.
            string dataOut = "";
            comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x85, 0x84 });
            yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                () =>
                {
                    return;
                },
                h => comPort.EventReceiveComplete += h,
                h => comPort.EventReceiveComplete -= h,
                e =>
                {
                    m_strDataOut += e.Reponse;
                }
            );

            comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x80, 0x81 });
            yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                () =>
                {
                    return;
                },
                h => comPort.EventReceiveComplete += h,
                h => comPort.EventReceiveComplete -= h,
                e =>
                {
                    dataOut += e.Reponse;
                }
            );
            // The first reply is overwritten here, so the result starts with the second reply.
            m_strDataOut = dataOut;
            while (true)
            {
                comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x81, 0x80 });
                yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                    () =>
                    {
                        return;
                    },
                    h => comPort.EventReceiveComplete += h,
                    h => comPort.EventReceiveComplete -= h,
                    e =>
                    {
                        // The reply is assigned rather than appended, so each loop pass tests only
                        // the latest reply. The appending to the result happens in the next
                        // statement.
                        dataOut = e.Reponse;
                    }
                );

                m_strDataOut += dataOut;

                // Polling stops on an empty reply, or when the trimmed reply equals one of the two
                // fixed strings. The port is then closed and m_blnFinished is set, which ends the
                // wait loop in getMontrePerformances.
                if (dataOut == "" || dataOut.Trim() == "80 00 14 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 14" ||
                    dataOut.Trim() == "80 00 12 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 12")
                {
                    comPort.Close();
                    m_blnFinished = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Lecture des perfomances d'une KeyMaze 500
        /// </summary>
        private IEnumerable<IWorkflow> WorkflowKeyMaze500()
        {
            // The first exchange's reply is kept whole in m_strDataOut, because the next steps
            // parse it to build the second command.
            m_strDataOut = "";

            comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x78, 0x79 });
            yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                        () => { },
                        h => comPort.EventReceiveComplete += h,
                        h => comPort.EventReceiveComplete -= h,
                        e =>
                        {
                            m_strDataOut = e.Reponse;

                        }
                    );

            // The reply is split into space-separated tokens. Four of them are set aside and each
            // session is counted as 31. A reply of 66 tokens gives (66 - 4) / 31 = 2 sessions, and
            // 65 tokens give 1, because the division truncates.
            int nbSession = (m_strDataOut.Trim().Split(' ').Count() - 4) / 31;
            var sb = new StringBuilder();
            // The frame starts 0x02, 0x00, then a length of 3 + 2 × sessions, then 0x80, 0x00 and
            // the session count. Two values per session and a checksum follow. With 2 sessions the
            // length byte is 7.
            sb.Append('\u0002').Append((char)0).Append((char)(3 + nbSession * 2)).Append('\u0080').Append((char)0).Append((char)(nbSession));

            // ^ binds more loosely than + and *, so this evaluates (3 + 2n) ^ 0x80 ^ n. With n = 2
            // that gives 7 ^ 0x80 = 0x87, then 0x87 ^ 2 = 0x85.
            int cs = 3 + nbSession * 2 ^ 0x80 ^ nbSession; //Checksum
            for (int i = 1; i <= nbSession; i++)
            {
                // Session i takes the hexadecimal tokens at positions 31i - 1 and 31i. Session 1
                // reads tokens 30 and 31, and session 2 reads tokens 61 and 62. This split runs on
                // the untrimmed reply, while the count above used the trimmed one.
                var nbTimer = int.Parse(m_strDataOut.Split(' ')[i * 31 - 1], System.Globalization.NumberStyles.HexNumber);
                var nbMarkers = int.Parse(m_strDataOut.Split(' ')[i * 31], System.Globalization.NumberStyles.HexNumber);
                sb.Append((char)nbTimer).Append((char)nbMarkers);
                // The checksum XORs in each pair. Continuing with n = 2 and pairs (1, 0) and (2,
                // 0): 0x85 ^ 1 = 0x84, then 0x84 ^ 2 = 0x86, which is appended as the last
                // character.
                cs = cs ^ nbTimer ^ nbMarkers;                
            }
            sb.Append((char)cs);

            // The built string goes through the ToByteArray extension before being written. The
            // yielded event has no handler, so this step only waits for the reply and keeps none
            // of it.
            comPort.Write(sb.ToString().ToByteArray());
            yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                        () => { },
                        h => comPort.EventReceiveComplete += h,
                        h => comPort.EventReceiveComplete -= h,
                        null
                    );

            string dataOut = "";
            // The output is cleared again, so neither the session header reply nor the second
            // exchange becomes part of the returned text.
            m_strDataOut = "";
            while (true)
            {
                comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x81, 0x80 });
                yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                    () => { },
                    h => comPort.EventReceiveComplete += h,
                    h => comPort.EventReceiveComplete -= h,
                    e =>
                    {
                        dataOut = e.Reponse;
                    }
                );

                m_strDataOut += dataOut;

                // Each pass appends the latest reply. An empty reply or the fixed reply "8A 00 00
                // 00" closes the port and sets m_blnFinished.
                if (dataOut == "" || dataOut.Trim() == "8A 00 00 00")
                {
                    comPort.Close();
                    m_blnFinished = true;
                    break;
                }
            }
        }

        /// <summary>
        /// A single fixed command is written, and each reply delivered to the handler is appended
        /// to m_strDataOut. When the workflow resumes after that one event, it closes the port and
        /// sets the finish flag for the wait loop.
        /// </summary>
        private IEnumerable<IWorkflow> WorkflowWP()
        {
            m_strDataOut = "";

            comPort.Write(new byte[] { 0x02, 0x00, 0x01, 0x77, 0x76 });
            yield return new WorkflowEvent<EventReceiveCompleteEventArgs>(
                        () => { },
                        h => comPort.EventReceiveComplete += h,
                        h => comPort.EventReceiveComplete -= h,
                        e => m_strDataOut += e.Reponse
                    );

            comPort.Close();
            m_blnFinished = true;
        }
        /// <summary>
        /// Fonction qui retourne le numéro de la version du programme
        /// </summary>
        /// <returns></returns>
        public string getVersion()
        {
            // The version is read from the file metadata of the assembly that contains this
            // service, through its on-disk location.
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return fileVersionInfo.FileVersion;
        }
        #endregion

        #region SendReportError
        /// <summary>
        /// Permet d'envoyer le rapport d'erreur
        /// </summary>
        /// <param name="function"></param>
        /// <param name="message"></param>
        /// <param name="stackTrace"></param>
        /// <param name="attachment"></param>
        public void SendReportError(string function, string message, string stackTrace, string attachment)
        {
            try
            {
                // The message, stack trace and function name are each encoded with the
                // EncodeToBase64 extension. Angle brackets in the stack trace become '|' first.
                // The attachment, such as the failing SQL from a data method, is added through
                // CompressString only when it is not empty.
                string sPostdata = "MESSAGE=" + message.EncodeToBase64() + "&STACKTRACE=" + stackTrace.Replace("<", "|").Replace(">", "|").EncodeToBase64() + "&FUNCTION=" + function.EncodeToBase64();

                if (attachment != "")
                    sPostdata += "&ATTACHMENT=" + attachment.CompressString();

                // The body is sent as ASCII bytes, and ContentLength must be set from that byte
                // count before the request stream is opened and written.
                byte[] PostData = Encoding.ASCII.GetBytes(sPostdata);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://www.reports.example/keymaze/reportkeymaze.php");

                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = PostData.Length;

                Stream newStream = req.GetRequestStream();
                newStream.Write(PostData, 0, PostData.Length);
                newStream.Close();

                // Waiting on GetResponse makes the POST complete before the method returns. The
                // response body is opened and disposed without being read.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();

                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                }
            }
            catch (Exception ex)
            {
                // Any failure is only written to the console and swallowed, so a failed report
                // never replaces the FaultException its caller throws next.
                Console.WriteLine(ex.Message);
            }
        }
        #endregion

        #region get/set Base
        public string getDataBase()
        {
            // Reads HKLM\SOFTWARE\KeyMaze without write access. A missing key gives "Base", while
            // a key without a strBDD value makes GetValue return null, and that null is returned.
            Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\KeyMaze", false);
            if (regkey == null)
                return "Base";
            else
                return (string)regkey.GetValue("strBDD");
        }

        public void selectDataBase(string bddName)
        {
            string sPath = "";
            string sDirectory = "";
            try
            {
                sDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // "Base" maps to Keymaze.mdb next to the assembly, and any other name is placed
                // between "Keymaze" and ".mdb". For example, "2" gives Keymaze2.mdb.
                if (bddName == "Base")
                    sPath = Path.Combine(sDirectory, "Keymaze.mdb");
                else
                    sPath = Path.Combine(sDirectory, "Keymaze" + bddName + ".mdb");

                // A name whose file does not exist falls back to Keymaze.mdb without any error, so
                // callers cannot tell that the fallback happened.
                if (!File.Exists(sPath))
                    sPath = Path.Combine(sDirectory, "Keymaze.mdb");

                // The current connection is closed before the inherited state is reinitialised
                // with the new path and connected again. Otherwise the previous database would
                // stay open under the shared instance.
                Close();
                Init(sPath, "DATABASE_PASSWORD_PLACEHOLDER");
                Connect();
            }
            catch (Exception ex)
            {
                // The attachment records the chosen path and the directory, to show which file
                // failed to open.
                SendReportError("Service.selectDataBase", ex.Message, ex.StackTrace, sPath + " " + sDirectory);
                throw new FaultException();
            }
        }
        #endregion

        #region Silverlight Cross Domain
        public Stream GetSilverlightPolicy()
        {
            // The policy lets any domain send requests with any headers and grants TCP sockets on
            // ports 4502 to 4534.
            string result = @"<?xml version=""1.0"" encoding=""utf-8""?>
            <access-policy>
                <cross-domain-access>
                    <policy>
                        <allow-from http-request-headers=""*"">
                            <domain uri=""*""/>
                        </allow-from>
                        <grant-to>
                            <socket-resource port=""4502-4534"" protocol=""tcp"" />
                        </grant-to>
                    </policy>
                </cross-domain-access>
            </access-policy>";
            // WebOperationContext.Current is only set while a web-bound operation is being served.
            // The XML content type lets the client accept the policy document.
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";

            return new MemoryStream(Encoding.UTF8.GetBytes(result));
        }

        #endregion

        #region Members

        /// <summary>
        /// The finish flag is set true by the final step of each workflow and polled every half
        /// second by getMontrePerformances. It is reset to false before each download.
        /// </summary>
        private bool m_blnFinished;
        /// <summary>
        /// Holds the text gathered from the watch. It is reset at the start of each download,
        /// appended to by the workflows, returned as the result, and its length is used as
        /// progress.
        /// </summary>
        private string m_strDataOut = "";
        /// <summary>
        /// The adapter that the workflows write to and whose EventReceiveComplete the yielded
        /// events attach to. getPortCOMName and getMontrePerformances replace it with a new
        /// instance.
        /// </summary>
        SerialAdapter comPort;

        #endregion
    }
}

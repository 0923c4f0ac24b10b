/*
 * End-to-end tests that drive the running service over SOAP through the channel shared by
 * ServiceFixture. They cover the choice of database, create/list/update/delete on each table,
 * reading performances with their joined names, the guarded count query, error reports sent
 * through the fixture's local proxy, and the access-policy file. The tests share one service
 * process and one database copy through the "Service" collection, so xUnit runs them one after
 * another. Rows that a test inserts and does not delete stay visible to later tests, which is why
 * several lookups use Last instead of Single.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using KeyMaze2Service.Model;
using Microsoft.Win32;
using Xunit;

namespace KeyMaze2Service.Tests
{
    /// <summary>
    /// Travaux sur la base, appelés en SOAP sur le service démarré
    /// </summary>
    [Collection("Service")]
    public class DataJobsTests
    {
        /// <summary>
        /// Kept for the Rapports queue, which the error-report test reads.
        /// </summary>
        private readonly ServiceFixture m_objFixture;
        private readonly IService m_objService;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the base named
        /// "Test" selected, even when an earlier test switched to another base.
        /// </summary>
        public DataJobsTests(ServiceFixture fixture)
        {
            m_objFixture = fixture;
            m_objService = fixture.Service;
            m_objService.selectDataBase("Test");
        }

        [Fact]
        public void GetDataBase_and_selectDataBase_open_the_named_base_else_Keymaze_mdb()
        {
            // With no registry value present, getDataBase reports "Base", whatever selectDataBase
            // chose.
            Assert.Equal("Base", m_objService.getDataBase());
            // Writing strBDD under HKLM\SOFTWARE\KeyMaze changes what getDataBase returns, so the
            // key is removed in the finally block to keep other tests and later runs on the
            // default.
            using (RegistryKey objKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\KeyMaze"))
                objKey.SetValue("strBDD", "Test");
            try
            {
                Assert.Equal("Test", m_objService.getDataBase());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\KeyMaze");
            }

            // This row goes into the "Test" base. The next steps show that it is invisible from
            // "Base" and from an unknown name ("Absente"), and visible again once "Test" is
            // reselected.
            Assert.True(m_objService.InsertSport(new Sport { P_sport = "Dans la base Test" }));
            m_objService.selectDataBase("Base");
            Assert.DoesNotContain(m_objService.getSports(), s => s.P_sport == "Dans la base Test");
            m_objService.selectDataBase("Absente");
            Assert.DoesNotContain(m_objService.getSports(), s => s.P_sport == "Dans la base Test");
            m_objService.selectDataBase("Test");
            Assert.Contains(m_objService.getSports(), s => s.P_sport == "Dans la base Test");
        }

        [Fact]
        public void Sports_insert_list_update_delete()
        {
            // An empty name is refused with false, not with a fault.
            Assert.False(m_objService.InsertSport(new Sport { P_sport = "" }));
            Assert.True(m_objService.InsertSport(new Sport { P_sport = "Vélo d'hiver" }));
            // Single fails if the name is missing or present twice, so this checks that exactly
            // one row was added.
            Sport objSport = m_objService.getSports().Single(s => s.P_sport == "Vélo d'hiver");

            // Key 0 matches no row, so the update reports false; an empty name with a valid key is
            // refused as well.
            Assert.False(m_objService.UpdateSport(new Sport { P_primaire = 0, P_sport = "X" }));
            Assert.False(m_objService.UpdateSport(new Sport { P_primaire = objSport.P_primaire, P_sport = "" }));
            Assert.True(m_objService.UpdateSport(new Sport { P_primaire = objSport.P_primaire, P_sport = "VTT" }));
            Assert.Equal("VTT", m_objService.getSports().Single(s => s.P_primaire == objSport.P_primaire).P_sport);

            Assert.False(m_objService.DeleteSport(0));
            Assert.True(m_objService.DeleteSport(objSport.P_primaire));
            Assert.DoesNotContain(m_objService.getSports(), s => s.P_primaire == objSport.P_primaire);
        }

        [Fact]
        public void Lieux_insert_list_update_delete()
        {
            // Same contract as for sports: an empty name gives false, and key 0 gives false on
            // update and delete.
            Assert.False(m_objService.InsertLieu(new Lieu { L_lieu = "" }));
            Assert.True(m_objService.InsertLieu(new Lieu { L_lieu = "Forêt" }));
            Lieu objLieu = m_objService.getLieux().Single(l => l.L_lieu == "Forêt");

            Assert.False(m_objService.UpdateLieu(new Lieu { L_primaire = 0, L_lieu = "X" }));
            Assert.True(m_objService.UpdateLieu(new Lieu { L_primaire = objLieu.L_primaire, L_lieu = "Stade" }));
            Assert.Equal("Stade", m_objService.getLieux().Single(l => l.L_primaire == objLieu.L_primaire).L_lieu);

            Assert.False(m_objService.DeleteLieu(0));
            Assert.True(m_objService.DeleteLieu(objLieu.L_primaire));
            Assert.DoesNotContain(m_objService.getLieux(), l => l.L_primaire == objLieu.L_primaire);
        }

        [Fact]
        public void SousLieux_insert_list_update_delete()
        {
            m_objService.InsertLieu(new Lieu { L_lieu = "Parc" });
            // Last picks one "Parc" row even if another test has already added a place with that
            // name.
            int intLieu = m_objService.getLieux().Last(l => l.L_lieu == "Parc").L_primaire;

            // A sub-place needs both a parent key other than 0 and a non-empty name; either one
            // missing gives false.
            Assert.False(m_objService.InsertSousLieu(new SousLieu { S_key_lieu = 0, S_lieu = "Boucle" }));
            Assert.False(m_objService.InsertSousLieu(new SousLieu { S_key_lieu = intLieu, S_lieu = "" }));
            Assert.True(m_objService.InsertSousLieu(new SousLieu { S_key_lieu = intLieu, S_lieu = "Boucle" }));
            SousLieu objSousLieu = m_objService.getSousLieux().Single(s => s.S_lieu == "Boucle");
            // The stored parent key must come back unchanged, as the key of the place created
            // above.
            Assert.Equal(intLieu, objSousLieu.S_key_lieu);

            Assert.False(m_objService.UpdateSousLieu(new SousLieu { S_primaire = 0, S_key_lieu = intLieu, S_lieu = "X" }));
            Assert.True(m_objService.UpdateSousLieu(new SousLieu { S_primaire = objSousLieu.S_primaire, S_key_lieu = intLieu, S_lieu = "Grande boucle" }));
            Assert.Equal("Grande boucle", m_objService.getSousLieux().Single(s => s.S_primaire == objSousLieu.S_primaire).S_lieu);

            Assert.False(m_objService.DeleteSousLieu(0));
            Assert.True(m_objService.DeleteSousLieu(objSousLieu.S_primaire));
            Assert.DoesNotContain(m_objService.getSousLieux(), s => s.S_primaire == objSousLieu.S_primaire);
        }

        [Fact]
        public void Types_insert_list_update_delete()
        {
            Assert.False(m_objService.InsertTypePerformance(new TypePerformance { T_type = "" }));
            // The colour is a plain int stored as given; 255 must come back as 255.
            Assert.True(m_objService.InsertTypePerformance(new TypePerformance { T_type = "Fractionné", T_couleur = 255 }));
            TypePerformance objType = m_objService.getTypePerformance().Single(t => t.T_type == "Fractionné");
            Assert.Equal(255, objType.T_couleur);

            Assert.False(m_objService.UpdateTypePerformance(new TypePerformance { T_primaire = 0, T_type = "X" }));
            // An update changes name and colour together; both are read back to check the two
            // columns.
            Assert.True(m_objService.UpdateTypePerformance(new TypePerformance { T_primaire = objType.T_primaire, T_type = "Endurance", T_couleur = 65280 }));
            TypePerformance objLu = m_objService.getTypePerformance().Single(t => t.T_primaire == objType.T_primaire);
            Assert.Equal("Endurance", objLu.T_type);
            Assert.Equal(65280, objLu.T_couleur);

            Assert.False(m_objService.DeleteTypePerformance(0));
            Assert.True(m_objService.DeleteTypePerformance(objType.T_primaire));
            Assert.DoesNotContain(m_objService.getTypePerformance(), t => t.T_primaire == objType.T_primaire);
        }

        [Fact]
        public void Performances_insert_list_get_update_delete_and_a_used_sport_is_kept()
        {
            // The sport, place, sub-place and type are created first so the performance has real
            // keys to join on; their names are checked on the joined result.
            m_objService.InsertSport(new Sport { P_sport = "Course" });
            m_objService.InsertLieu(new Lieu { L_lieu = "Lac" });
            int intSport = m_objService.getSports().Last(s => s.P_sport == "Course").P_primaire;
            int intLieu = m_objService.getLieux().Last(l => l.L_lieu == "Lac").L_primaire;
            m_objService.InsertSousLieu(new SousLieu { S_key_lieu = intLieu, S_lieu = "Tour du lac" });
            m_objService.InsertTypePerformance(new TypePerformance { T_type = "Sortie longue", T_couleur = 16711680 });
            int intSousLieu = m_objService.getSousLieux().Last(s => s.S_lieu == "Tour du lac").S_primaire;
            int intType = m_objService.getTypePerformance().Last(t => t.T_type == "Sortie longue").T_primaire;

            Assert.True(m_objService.InsertPerformance(new Performance
            {
                K_Key_Sport = intSport, K_Key_Lieu = intLieu, K_Key_Souslieu = intSousLieu, K_Key_Type = intType,
                K_date_perf = new DateTime(2026, 12, 25), K_temps = 3600, K_distance = 12000,
                K_vitmoy = 12.5m, K_vitmax = 15.5, K_comment = "Sortie d'essai", K_gps = "45.1;5.7", K_wp = "WP1"
            }));
            Performance objPerf = m_objService.getPerformances().Single(p => p.K_comment == "Sortie d'essai");
            // getPerformances fills the names of sport, place, sub-place and type from the linked
            // rows, compared here in one array.
            Assert.Equal(new[] { "Course", "Lac", "Tour du lac", "Sortie longue" }, new[] { objPerf.P_sport, objPerf.L_lieu, objPerf.S_lieu, objPerf.T_type });
            // The type's colour is joined too: 16711680 set on the type comes back on the
            // performance.
            Assert.Equal(16711680, objPerf.T_couleur);
            // The date was sent at midnight and is read back at 12:00, so the stored date is moved
            // to midday.
            Assert.Equal(new DateTime(2026, 12, 25, 12, 0, 0), objPerf.K_date_perf);
            Assert.Equal(3600, objPerf.K_temps);
            Assert.Equal(12000, objPerf.K_distance);
            // The decimal 12.5 must survive the round trip; the service runs with the French
            // culture (LANG=fr_FR.UTF-8 in ServiceFixture), so writing and reading have to use the
            // same culture.
            Assert.Equal(12.5m, objPerf.K_vitmoy);
            Assert.Equal(15.5, objPerf.K_vitmax);
            Assert.Equal("45.1;5.7", objPerf.K_gps);
            Assert.Equal("WP1", objPerf.K_wp);

            // getPerformance by key must agree with the list entry, including the decimal speed.
            Performance objUne = m_objService.getPerformance(objPerf.K_primaire);
            Assert.Equal(objPerf.K_comment, objUne.K_comment);
            Assert.Equal(objPerf.K_vitmoy, objUne.K_vitmoy);

            // Sans sous-lieu ni type
            Assert.True(m_objService.InsertPerformance(new Performance { K_Key_Sport = intSport, K_Key_Lieu = intLieu, K_date_perf = new DateTime(2026, 12, 27), K_distance = 5000, K_comment = "Sans sous-lieu" }));
            Performance objSans = m_objService.getPerformances().Single(p => p.K_comment == "Sans sous-lieu");
            // With no sub-place or type key, the joined names come back as empty strings, not
            // null.
            Assert.Equal(new[] { "Course", "Lac", "", "" }, new[] { objSans.P_sport, objSans.L_lieu, objSans.S_lieu, objSans.T_type });
            Assert.True(m_objService.DeletePerformance(objSans.K_primaire));

            // Deleting a sport that a performance still uses raises a FaultException with message
            // ERR-004.001 instead of returning false.
            FaultException objFault = Assert.ThrowsAny<FaultException>(() => m_objService.DeleteSport(intSport));
            Assert.Equal("ERR-004.001", objFault.Message);

            Assert.False(m_objService.UpdatePerformance(new Performance { K_primaire = 0, K_distance = 1 }));
            // The update carries only the distance and a date with a time of day. The checks that
            // follow show that both are stored as sent and that the comment keeps its earlier
            // value.
            Assert.True(m_objService.UpdatePerformance(new Performance { K_primaire = objPerf.K_primaire, K_distance = 21100, K_date_perf = new DateTime(2026, 12, 26, 8, 30, 0) }));
            Performance objModifiee = m_objService.getPerformance(objPerf.K_primaire);
            Assert.Equal(21100, objModifiee.K_distance);
            Assert.Equal(new DateTime(2026, 12, 26, 8, 30, 0), objModifiee.K_date_perf);
            Assert.Equal("Sortie d'essai", objModifiee.K_comment);

            Assert.False(m_objService.DeletePerformance(0));
            Assert.True(m_objService.DeletePerformance(objPerf.K_primaire));
            // Once deleted, getPerformance returns null for that key.
            Assert.Null(m_objService.getPerformance(objPerf.K_primaire));
        }

        [Fact]
        public void GetQueryCount_counts_the_rows()
        {
            m_objService.InsertSport(new Sport { P_sport = "Natation" });
            // The count query must agree with the number of rows getSports returns, including the
            // one just added.
            Assert.Equal(m_objService.getSports().Count, m_objService.getQueryCount("SELECT COUNT(*) FROM SPORT"));
            // Performances are created with a sport key, so a count filtered on sport key 0 is
            // expected to give 0.
            Assert.Equal(0, m_objService.getQueryCount("SELECT COUNT(*) FROM KEYMAZE WHERE KEYMAZE.K_KEY_SPORT = 0"));
            // Une requête d'une autre forme n'est pas exécutée
            Assert.ThrowsAny<FaultException>(() => m_objService.getQueryCount("SELECT P_PRIMAIRE FROM SPORT"));
        }

        [Fact]
        public void GetVersion_gives_the_file_version()
        {
            // Compares with the file version of the service assembly.
            Assert.Equal("1.0.0.0", m_objService.getVersion());
        }

        [Fact]
        public void SendReportError_posts_the_report_and_fault_paths_send_one()
        {
            string[] tabRapport;
            // Earlier fault paths may have queued reports, so the queue is emptied first;
            // otherwise TryTake could return an older report.
            while (m_objFixture.Rapports.TryTake(out tabRapport)) { }

            // The report is posted to an outside address, which the fixture's http_proxy sends to
            // its local listener instead.
            m_objService.SendReportError("Essai", "Message d'erreur", "à <Main>", "SELECT 1");
            // Waits up to 10 seconds for the proxy to receive the post.
            Assert.True(m_objFixture.Rapports.TryTake(out tabRapport, 10000));
            Uri objUrl = new Uri(tabRapport[0]);
            // The proxy receives the absolute request URL, so the target host and path of the
            // report can be checked.
            Assert.Equal("www.reports.example/keymaze/reportkeymaze.php", objUrl.Host + objUrl.AbsolutePath);
            // The body is key=value pairs joined by '&'. Each pair is split at its first '=' only,
            // because Base64 values can end in '=' padding.
            var champs = tabRapport[1].Split('&').Select(c => c.Split(new[] { '=' }, 2)).ToDictionary(c => c[0], c => c[1]);
            Assert.Equal("Message d'erreur", Base64(champs["MESSAGE"]));
            // MESSAGE, STACKTRACE and FUNCTION are UTF-8 Base64, decoded by Base64 below; the
            // angle brackets in "<Main>" come back as pipes.
            Assert.Equal("à |Main|", Base64(champs["STACKTRACE"]));
            Assert.Equal("Essai", Base64(champs["FUNCTION"]));
            // ATTACHMENT is GZip then Base64, as produced by CompressString, so it is decoded and
            // then decompressed to recover the query text.
            using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(champs["ATTACHMENT"])), CompressionMode.Decompress))
                Assert.Equal("SELECT 1", new StreamReader(zip).ReadToEnd());

            // An empty performance makes the insert fail with a fault, and this path must also
            // post a report naming the failing operation.
            Assert.ThrowsAny<FaultException>(() => m_objService.InsertPerformance(new Performance()));
            Assert.True(m_objFixture.Rapports.TryTake(out tabRapport, 10000));
            // Uses the same UTF-8 Base64 encoding (EncodeToBase64) to match the FUNCTION field
            // inside the raw body.
            Assert.Contains("FUNCTION=" + "Service.InsertPerformance".EncodeToBase64(), tabRapport[1]);
        }

        [Fact]
        public void Clientaccesspolicy_xml_is_served_at_the_root()
        {
            using (WebClient objClient = new WebClient())
            {
                // The policy is served at the root of the service host, not under Service.svc.
                string strPolicy = objClient.DownloadString("http://localhost:8733/clientaccesspolicy.xml");
                // Checks that the policy allows any domain and is served with an XML content type.
                Assert.Contains("<domain uri=\"*\"/>", strPolicy);
                Assert.Equal("application/xml", objClient.ResponseHeaders[HttpResponseHeader.ContentType]);
            }
        }

        /// <summary>
        /// Undoes EncodeToBase64: Base64 back to bytes, then UTF-8 back to text.
        /// </summary>
        private static string Base64(string p_strTexte)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(p_strTexte));
        }
    }
}

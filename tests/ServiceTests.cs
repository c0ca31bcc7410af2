/*
 * Integration tests that run Superviseur through Banc.AvecLeService against the stub site and
 * registry, then read the state file it writes. They cover starting and stopping the site's tasks,
 * including the two octobot servers, and a scheduler that writes a lot to stderr. They also cover
 * the delayed restart of a killed permanent task, the versions published from the registry, checks
 * on demand, the mode with no site, and an unreachable registry. A theory test checks the version
 * comparison in PlusRecente.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Octopus.Services.Tests
{
    public class ServiceTests : Banc
    {
        private static Dictionary<string, object> Tache(string nom)
        {
            // Returns null when no state is written yet or no task has that name; the casts assume
            // "tasks" holds an array of objects.
            Dictionary<string, object> etat = Etat();
            if (etat == null) return null;
            foreach (object t in (object[])etat["tasks"])
                if (Fenetre.Champ((Dictionary<string, object>)t, "name") == nom) return (Dictionary<string, object>)t;
            return null;
        }

        private static bool Tourne(string nom)
        {
            return Fenetre.Vrai(Tache(nom), "running");
        }

        [Fact]
        public void Le_service_tient_les_taches_du_site_et_les_arrete()
        {
            Site("2026.7.3");
            Reglages(Registre());
            // Stub llama and whisper servers, plus empty model and voice files under Base/octobot,
            // let the test expect the octobot-modele and octobot-voix tasks to run.
            string octobot = Path.Combine(Chemins.Base(), "octobot");
            Directory.CreateDirectory(Path.Combine(octobot, "llama"));
            Directory.CreateDirectory(Path.Combine(octobot, "whisper"));
            File.Copy(Path.Combine(Depot(), "stubs", "octobot", "llama-server.exe"), Path.Combine(octobot, "llama", "llama-server.exe"));
            File.Copy(Path.Combine(Depot(), "stubs", "octobot", "whisper-server.exe"), Path.Combine(octobot, "whisper", "whisper-server.exe"));
            File.WriteAllText(Path.Combine(octobot, "modele.gguf"), "");
            File.WriteAllText(Path.Combine(octobot, "voix.bin"), "");

            List<int> pids = new List<int>();
            AvecLeService(() =>
            {
                Assert.True(Attendre(() => Tourne("queue") && Tourne("reverb") && Tourne("octobot-modele") && Tourne("octobot-voix"), 20));
                Assert.Equal("ok", Fenetre.Champ(Tache("scheduler"), "last_result"));
                Assert.Contains("No scheduled commands", File.ReadAllText(Chemins.JournalDe("scheduler")));
                // Expects a 64-character API key file written into the octobot folder.
                Assert.Equal(64, File.ReadAllText(Path.Combine(octobot, "cle-api.txt")).Length);
                Assert.Contains("File des travaux demarre", File.ReadAllText(Chemins.Journal()));
                // The process ids are captured while the service is still running.
                foreach (string nom in new[] { "queue", "reverb", "octobot-modele", "octobot-voix" })
                    pids.Add(Convert.ToInt32(Tache(nom)["pid"]));
            });

            // Once the service has stopped, GetProcessById throws ArgumentException for each id,
            // because none of those processes remain.
            foreach (int pid in pids)
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }

        [Fact]
        public void Un_ordonnanceur_bavard_sur_sa_sortie_d_erreur_n_arrete_pas_la_surveillance()
        {
            SiteBavard("2026.7.3");
            Reglages("http://127.0.0.1:1");
            // The registry is unreachable, so only the tasks matter; the scheduler must still
            // finish with "ok" despite 240000 bytes of stderr.
            AvecLeService(() => Assert.True(Attendre(() => Tourne("queue") && Fenetre.Champ(Tache("scheduler"), "last_result") == "ok", 20)));
            Assert.Contains("PHP Deprecated", File.ReadAllText(Chemins.JournalDe("scheduler")));
        }

        [Fact]
        public void Une_tache_permanente_morte_est_relancee_apres_le_delai()
        {
            Site("2026.7.3");
            Reglages("http://127.0.0.1:1");
            AvecLeService(() =>
            {
                Assert.True(Attendre(() => Tourne("queue"), 20));
                DateTime mort = DateTime.Now;
                // Kills the queue worker directly, outside the service.
                Process.GetProcessById(Convert.ToInt32(Tache("queue")["pid"])).Kill();
                // Waits up to 40 seconds for the queue to be running again with a restart count of
                // "2".
                Assert.True(Attendre(() => Tourne("queue") && Fenetre.Champ(Tache("queue"), "restarts") == "2", 40));
                // The restart must come at least 10 seconds after the kill.
                Assert.True((DateTime.Now - mort).TotalSeconds >= 10);
            });
        }

        [Fact]
        public void Le_controle_publie_ce_que_le_registre_annonce()
        {
            Site("2026.7.3");
            Reglages(Registre());
            AvecLeService(() => Assert.True(Controle()));
            Dictionary<string, object> etat = Etat();
            Assert.Equal("2026.8.1", Fenetre.Champ(etat, "published_core"));
            Assert.True(Fenetre.Vrai(etat, "core_update"));
            // The stub registry announces manager 1.5.0, and manager_update stays false.
            Assert.Equal("1.5.0", Fenetre.Champ(etat, "manager_published"));
            Assert.False(Fenetre.Vrai(etat, "manager_update"));
            // A successful check leaves check_error empty.
            Assert.Equal("", Fenetre.Champ(etat, "check_error"));
        }

        [Fact]
        public void Un_controle_demande_est_pris_par_le_service()
        {
            Site("2026.7.3");
            Reglages(Registre());
            AvecLeService(() =>
            {
                Assert.True(Controle());
                string avant = Fenetre.Champ(Etat(), "checked_at");
                // The request makes the service run a new check, changing checked_at and removing
                // the request file.
                Superviseur.Demander();
                Assert.True(Attendre(() => Fenetre.Champ(Etat(), "checked_at") != avant, 20));
                Assert.False(File.Exists(Chemins.Demande()));
            });
        }

        [Fact]
        public void Sans_site_le_service_surveille_seulement()
        {
            Reglages(Registre());
            AvecLeService(() => Assert.True(Controle()));
            // With no site, tasks stay empty and core_update stays false even though 2026.8.1 is
            // published.
            Assert.False(Fenetre.Vrai(SiteDeLEtat(), "present"));
            Assert.Empty((object[])Etat()["tasks"]);
            Assert.Equal("2026.8.1", Fenetre.Champ(Etat(), "published_core"));
            Assert.False(Fenetre.Vrai(Etat(), "core_update"));
            Assert.Contains("on surveille seulement", File.ReadAllText(Chemins.Journal()));
        }

        [Fact]
        public void Un_registre_injoignable_laisse_son_erreur_dans_l_etat()
        {
            Site("2026.7.3");
            Reglages("http://127.0.0.1:1");
            AvecLeService(() => Assert.True(Controle()));
            // A failed check stores its error and leaves published_core empty.
            Assert.NotEqual("", Fenetre.Champ(Etat(), "check_error"));
            Assert.Equal("", Fenetre.Champ(Etat(), "published_core"));
            Assert.False(Fenetre.Vrai(Etat(), "core_update"));
        }

        /// <summary>
        /// The cases show that 1.10.0 beats 1.9.0 because the parts compare as numbers, 10 against
        /// 9. "1.5" is not newer than "1.5.0", and an empty published version is never newer. Any
        /// published version beats an empty installed one.
        /// </summary>
        [Theory]
        [InlineData("2026.8.1", "2026.7.3", true)]
        [InlineData("1.10.0", "1.9.0", true)]
        [InlineData("1.5", "1.5.0", false)]
        [InlineData("1.4.9", "1.5.0", false)]
        [InlineData("", "1.5.0", false)]
        [InlineData("2026.8.1", "", true)]
        public void PlusRecente_compare_les_morceaux_numeriques(string publiee, string installee, bool attendu)
        {
            Assert.Equal(attendu, Superviseur.PlusRecente(publiee, installee));
        }
    }
}

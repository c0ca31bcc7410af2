/*
 * Tests the two install paths of Programme. AppliquerSite installs the published core on the stub
 * site, and AppliquerManager replaces a program file with the one the registry serves. Success
 * cases check the returned message, the reussi flag and the files; for the site, they also check
 * that the running service's next check sees the new core. Failure cases check that nothing
 * changed. The manager tests work on a copy of the test binary in a temporary folder, which the
 * finally blocks delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Octopus.Services.Tests
{
    public class InstallationTests : Banc
    {
        private static string Coeur()
        {
            // Reads the core version back from the site state file that Site wrote and the install
            // updates.
            return Fenetre.Champ(Fichiers.LireJson(Chemins.EtatDuSite()), "core");
        }

        [Fact]
        public void Installer_met_le_noyau_publie_et_le_controle_suivant_le_voit()
        {
            Site("2026.7.3");
            Reglages(Registre());
            AvecLeService(() =>
            {
                // Waits until the service has flagged a core update, so a published version is
                // known before installing.
                Assert.True(Attendre(() => Fenetre.Vrai(Etat(), "core_update"), 20));
                bool reussi;
                Assert.Equal("OCTOPUS 2026.8.1 est installe.", Programme.AppliquerSite(out reussi));
                Assert.True(reussi);
                Assert.Equal("2026.8.1", Coeur());
                // The service's next check records 2026.8.1 in the state, after which core_update
                // is false.
                Assert.True(Attendre(() => Fenetre.Champ(SiteDeLEtat(), "core") == "2026.8.1", 20));
                Assert.False(Fenetre.Vrai(Etat(), "core_update"));
            });
            // The journal is read after the service has stopped.
            Assert.Contains("OCTOPUS 2026.8.1 installe.", File.ReadAllText(Chemins.Journal()));
        }

        [Fact]
        public void Sans_noyau_publie_l_installation_echoue_sans_rien_changer()
        {
            Site("2026.7.3");
            // With an empty published_core, AppliquerSite has no version to install.
            Fichiers.EcrireJson(Chemins.Etat(), new Dictionary<string, object> { { "published_core", "" } });
            bool reussi;
            string message = Programme.AppliquerSite(out reussi);
            Assert.False(reussi);
            Assert.Contains("No version to install.", message);
            // The failure leaves the installed core at 2026.7.3.
            Assert.Equal("2026.7.3", Coeur());
            // After the failure, a request file exists at Chemins.Demande().
            Assert.True(File.Exists(Chemins.Demande()));
        }

        private static string CopieDuProgramme(out string dossier)
        {
            // The "N" format gives 32 hex digits with no dashes, so each test gets its own folder.
            dossier = Path.Combine(Path.GetTempPath(), "octopus-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            string exe = Path.Combine(dossier, "OctopusServices.exe");
            // The test replaces a copy of the program, never the file Chemins.MoiMeme() points at.
            File.Copy(Chemins.MoiMeme(), exe);
            return exe;
        }

        [Fact]
        public void Mettre_a_jour_remplace_le_programme_et_garde_l_ancien()
        {
            string dossier;
            string exe = CopieDuProgramme(out dossier);
            try
            {
                Directory.CreateDirectory(Path.Combine(dossier, "registre", "tools"));
                // The registry serves tools/services-manager.exe; plain text content makes the
                // replacement easy to compare.
                File.WriteAllText(Path.Combine(dossier, "registre", "tools", "services-manager.exe"), "nouveau programme");
                Reglages(Registre(Path.Combine(dossier, "registre")));
                // The manager version AppliquerManager names in its message comes from
                // manager_published.
                Fichiers.EcrireJson(Chemins.Etat(), new Dictionary<string, object> { { "manager_published", "1.6.0" } });
                byte[] ancien = File.ReadAllBytes(exe);

                bool reussi;
                Assert.Equal("Le Services Manager 1.6.0 est installe.", Programme.AppliquerManager(exe, out reussi));
                Assert.True(reussi);
                Assert.Equal("nouveau programme", File.ReadAllText(exe));
                // The previous bytes are kept beside the program under the ".ancien" suffix.
                Assert.Equal(ancien, File.ReadAllBytes(exe + ".ancien"));
            }
            finally { Directory.Delete(dossier, true); }
        }

        [Fact]
        public void Un_telechargement_en_echec_ne_remplace_rien()
        {
            string dossier;
            string exe = CopieDuProgramme(out dossier);
            try
            {
                // Nothing listens on loopback port 1, so the download fails.
                Reglages("http://127.0.0.1:1");
                byte[] ancien = File.ReadAllBytes(exe);
                bool reussi;
                Assert.StartsWith("Le telechargement du Services Manager a echoue", Programme.AppliquerManager(exe, out reussi));
                Assert.False(reussi);
                Assert.Equal(ancien, File.ReadAllBytes(exe));
                // The folder still holds only the program: no ".ancien" copy and no partial
                // download.
                Assert.Equal(new[] { exe }, Directory.GetFiles(dossier));
            }
            finally { Directory.Delete(dossier, true); }
        }
    }
}

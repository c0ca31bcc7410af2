/*
 * UI tests for the main Fenetre window and the modules dialog, plus two tests of how
 * SiteCommande.Artisan handles a large stderr and a command that never returns. The window tests
 * write a hand-made state file, open the window and read its private controls through reflection.
 * They therefore depend on the private field names and on the Relire method. The modules tests run
 * against the stub site set up by Banc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Octopus.Services.Tests
{
    /// <summary>
    /// Les fenetres ont besoin d'un affichage : sous Linux, Xvfb.
    /// </summary>
    public class FenetreTests : Banc
    {
        private static T Membre<T>(Fenetre fenetre, string nom)
        {
            // Reads a private instance field by name; if the field is renamed, GetField returns
            // null and the call throws.
            return (T)typeof(Fenetre).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fenetre);
        }

        private static Dictionary<string, object> Tache(string nom, string libelle, string genre, bool vivante, int relances)
        {
            // A running task reports "en service" and a finished one "ok", with the current time
            // as last run.
            return new Dictionary<string, object>
            {
                { "name", nom }, { "label", libelle }, { "kind", genre }, { "running", vivante }, { "restarts", relances },
                { "last_result", vivante ? "en service" : "ok" }, { "last_run", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }
            };
        }

        private static void EcrireEtat(bool present, bool coeur, bool manager, string echec)
        {
            // The site is at 2026.7.3 with 2026.8.1 and manager 1.6.0 published; coeur and manager
            // set the update flags directly, and tasks are listed only when a site is present.
            Fichiers.EcrireJson(Chemins.Etat(), new Dictionary<string, object>
            {
                { "site", new Dictionary<string, object> { { "path", "/srv/octopus" }, { "core", "2026.7.3" }, { "channel", "stable" }, { "present", present } } },
                { "published_core", "2026.8.1" }, { "core_update", coeur },
                { "manager_published", "1.6.0" }, { "manager_update", manager },
                { "checked_at", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }, { "check_error", echec },
                { "tasks", present ? new object[] { Tache("scheduler", "Ordonnanceur", "periodic", false, 0), Tache("queue", "File des travaux", "permanent", true, 2) } : new object[0] }
            });
        }

        [Fact]
        public void La_fenetre_montre_l_etat_du_service_et_offre_le_noyau_publie()
        {
            EcrireEtat(true, true, true, "");
            using (Fenetre fenetre = new Fenetre())
            {
                fenetre.Show();
                Assert.Equal("OCTOPUS 2026.7.3   —   /srv/octopus", Membre<Label>(fenetre, "_versionSite").Text);
                Assert.Equal("OCTOPUS 2026.8.1   (canal stable)", Membre<Label>(fenetre, "_versionPubliee").Text);
                // checked_at is written just before, so the label ends with "(a l'instant)".
                Assert.EndsWith("(a l'instant)", Membre<Label>(fenetre, "_controle").Text);
                ListView taches = Membre<ListView>(fenetre, "_taches");
                Assert.Equal(2, taches.Items.Count);
                Assert.Equal("File des travaux", taches.Items[1].Text);
                Assert.Equal("en service", taches.Items[1].SubItems[1].Text);
                // Columns are read by position: SubItems[1] holds the last result and SubItems[3]
                // holds the restart count of the queue task.
                Assert.Equal("2", taches.Items[1].SubItems[3].Text);
                Assert.True(Membre<Panel>(fenetre, "_bandeau").Visible);
                // With both core and manager updates flagged, the banner announces the core, and
                // the button reads Installer.
                Assert.StartsWith("OCTOPUS 2026.8.1 est disponible.", Membre<Label>(fenetre, "_annonce").Text);
                Assert.Equal("Installer", Membre<Button>(fenetre, "_mettreAJour").Text);
                fenetre.Hide();
            }
        }

        [Fact]
        public void La_fenetre_montre_l_echec_du_controle_l_absence_de_site_et_la_mise_a_jour_du_manager()
        {
            EcrireEtat(false, false, true, "Connection refused");
            using (Fenetre fenetre = new Fenetre())
            {
                fenetre.Show();
                Assert.Equal("echec : Connection refused", Membre<Label>(fenetre, "_controle").Text);
                Assert.Equal("aucun site sur cette machine", Membre<Label>(fenetre, "_versionSite").Text);
                // With no site, the task list shows a single placeholder row instead of tasks.
                Assert.Equal("Aucun site sur cette machine", Membre<ListView>(fenetre, "_taches").Items[0].Text);
                // With only a manager update flagged, the banner speaks of the manager and the
                // button changes to "Mettre a jour".
                Assert.StartsWith("Une version 1.6.0 du Services Manager", Membre<Label>(fenetre, "_annonce").Text);
                Assert.Equal("Mettre a jour", Membre<Button>(fenetre, "_mettreAJour").Text);

                EcrireEtat(false, false, false, "");
                // Relire is called through reflection so the new state is picked up at once; with
                // neither flag set the banner hides.
                typeof(Fenetre).GetMethod("Relire", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fenetre, null);
                Assert.False(Membre<Panel>(fenetre, "_bandeau").Visible);
                fenetre.Hide();
            }
        }

        [Fact]
        public void Les_modules_du_site_sont_listes_avec_leur_version_et_leur_etat()
        {
            Site("2026.7.3");
            using (FenetreModules fenetre = new FenetreModules())
            {
                // Single also checks that the dialog holds exactly one list.
                ListView liste = fenetre.Controls.OfType<ListView>().Single();
                string[] lignes = liste.Items.Cast<ListViewItem>()
                    .Select(l => string.Join(" ", l.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
                // Each row joins its columns with spaces, and the expected values are those of the
                // stub site.
                Assert.Equal(new[] { "Agenda 3.2.0 actif", "Facturation 2.8.1 actif", "Messagerie 1.4.0 inactif" }, lignes);
            }
        }

        private static string Artisan(int secondes, params string[] arguments)
        {
            string sortie = null;
            int code;
            // Running on a task with a 30-second wait means a hung call fails the test instead of
            // blocking it; the exit code is discarded.
            Assert.True(Task.Run(() => sortie = SiteCommande.Artisan(arguments, out code, secondes)).Wait(30000));
            return sortie;
        }

        [Fact]
        public void Artisan_lit_une_longue_sortie_d_erreur_et_arrete_une_commande_sans_fin()
        {
            SiteBavard("2026.7.3");
            // Even with 240000 bytes written to stderr first, the JSON on stdout still parses and
            // lists three modules.
            Assert.Equal(3, ((object[])SiteCommande.Json(Artisan(60, "octopus:modules", "--json"))["modules"]).Length);
            // With a two-second limit, a command that never returns yields this message as its
            // output.
            Assert.Equal("La commande n'a pas rendu la main.", Artisan(2, "queue:work"));
        }

        [Fact]
        public void Sans_site_les_modules_remontent_le_message_de_la_commande()
        {
            // Banc leaves the folder empty, so no site state exists and the constructor throws.
            InvalidOperationException erreur = Assert.Throws<InvalidOperationException>(() => new FenetreModules());
            Assert.Equal("Aucun site OCTOPUS sur cette machine.", erreur.Message);
        }
    }
}

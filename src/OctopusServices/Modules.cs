/*
 * Asks the site's artisan command for its modules as JSON and shows them in a fixed-size dialog,
 * one row per module with name, version and state. All the work happens in the constructor, before
 * the form is shown. A failed command or an unreadable reply therefore comes out of new as an
 * exception carrying the command's trimmed output, and no window is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Octopus.Services
{
    /// <summary>
    /// Les modules du site, tels qu'artisan les decrit. Un echec remonte en exception :
    /// c'est l'appelant qui l'affiche.
    /// </summary>
    internal sealed class FenetreModules : Form
    {
        public FenetreModules()
        {
            int code;
            // The 60 is the time limit in seconds passed to SiteCommande.Artisan, and code
            // receives the command's exit status.
            string sortie = SiteCommande.Artisan(new string[] { "octopus:modules", "--json" }, out code, 60);
            Dictionary<string, object> reponse = SiteCommande.Json(sortie);
            // Either a nonzero exit or a reply that Json cannot turn into a dictionary aborts the
            // constructor. With no site, the test expects the message "Aucun site OCTOPUS sur
            // cette machine.".
            if (code != 0 || reponse == null) throw new InvalidOperationException(sortie.Trim());

            Text = "OCTOPUS  ·  Modules";
            BackColor = Fenetre.Fond; ForeColor = Fenetre.Texte;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 330);

            ListView liste = new ListView();
            liste.View = View.Details;
            liste.FullRowSelect = true;
            liste.BackColor = Fenetre.Surface; liste.ForeColor = Fenetre.Texte;
            liste.BorderStyle = BorderStyle.FixedSingle;
            liste.SetBounds(20, 20, 400, 250);
            liste.Columns.Add("Module", 200);
            liste.Columns.Add("Version", 100);
            liste.Columns.Add("Etat", 80);
            // A missing "modules" key and a value that is not an array both fall back to an empty
            // list, so the dialog opens with no rows.
            object[] modules = reponse.ContainsKey("modules") ? reponse["modules"] as object[] : null;
            foreach (object entree in modules ?? new object[0])
            {
                Dictionary<string, object> module = entree as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped without error.
                if (module == null) continue;
                bool actif = Fenetre.Vrai(module, "enabled");
                ListViewItem ligne = new ListViewItem(Fenetre.Champ(module, "name"));
                ligne.SubItems.Add(Fenetre.Champ(module, "version"));
                ligne.SubItems.Add(actif ? "actif" : "inactif");
                // Disabled modules keep their row but are drawn in the dimmed colour.
                ligne.ForeColor = actif ? Fenetre.Texte : Fenetre.Attenue;
                liste.Items.Add(ligne);
            }
            Controls.Add(liste);

            Button fermer = new Button();
            fermer.Text = "Fermer";
            fermer.FlatStyle = FlatStyle.Flat;
            fermer.ForeColor = Fenetre.Attenue;
            fermer.SetBounds(320, 284, 100, 30);
            fermer.Click += (s, e) => Close();
            Controls.Add(fermer);
            // Registering the button as CancelButton lets Escape close the dialog as well.
            CancelButton = fermer;
        }
    }
}

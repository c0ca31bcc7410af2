/*
 * Builds the OCTOPUS Services Manager program, whose Main picks one of three modes from its first
 * argument: hosting the Windows service, running an elevated one-shot installation, or showing the
 * supervision window with its tray icon. In the window, a timer rereads the state file every three
 * seconds. Relire renders the service status, versions, last check, task list and update banner
 * from that file. Verifier calls Superviseur.Demander and then polls the file until checked_at
 * changes. Installer relaunches this same executable elevated with an --appliquer argument, which
 * Main routes to AppliquerSite, running artisan octopus:update, or to AppliquerManager,
 * downloading and swapping in a new executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Octopus.Services
{
    /// <summary>
    /// Fenêtre de supervision des services OCTOPUS, avec son icône dans la zone de notification.
    /// Elle relit le fichier d'état écrit par le service et propose les mises à jour publiées.
    /// </summary>
    internal sealed class Fenetre : Form
    {
        // ------------------------------------------------------------------ identité visuelle

        internal static readonly Color Fond = ColorTranslator.FromHtml("#0b0f14");
        internal static readonly Color Surface = ColorTranslator.FromHtml("#121a23");
        internal static readonly Color Texte = ColorTranslator.FromHtml("#e6edf3");
        internal static readonly Color Attenue = ColorTranslator.FromHtml("#8fa0b3");
        private static readonly Color Accent = ColorTranslator.FromHtml("#03CAF9");
        private static readonly Color Nominal = ColorTranslator.FromHtml("#4ade80");
        private static readonly Color Alerte = ColorTranslator.FromHtml("#ff6b6b");
        private static readonly Color Attente = ColorTranslator.FromHtml("#fbbf24");

        /// <summary>
        /// Keeps the program reachable while the form is hidden. It is made invisible before the
        /// program exits, so no stale icon remains in the notification area.
        /// </summary>
        private readonly NotifyIcon _icone = new NotifyIcon();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Relire can write to controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _rafraichir;

        // ------------------------------------------------------------------ champs de la fenêtre

        private Label _service, _versionSite, _versionPubliee, _controle;
        private ListView _taches;
        private Button _mettreAJour, _verifier;
        private Panel _bandeau;
        private Label _annonce;

        /// <summary>
        /// Last parsed state file, or null when it could not be read. Verifier and Installer read
        /// their fields from this copy, which can be up to one tick old.
        /// </summary>
        private Dictionary<string, object> _etat;

        public Fenetre()
        {
            Text = "OCTOPUS Services Manager";
            BackColor = Fond; ForeColor = Texte;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 492);

            try
            {
                // A missing resource keeps the default icon, and any error while loading it is
                // ignored.
                Stream bloc = Assembly.GetExecutingAssembly().GetManifestResourceStream("octopus.ico");
                if (bloc != null) Icon = new Icon(bloc);
            }
            catch (Exception) { }

            // Controls must exist before the first Relire, which writes straight into the labels
            // and the list.
            Construire();

            // The tray icon reuses the form icon, so it is assigned after the resource has been
            // loaded.
            _icone.Icon = Icon;
            _icone.Text = "OCTOPUS Services Manager";
            _icone.Visible = true;
            _icone.DoubleClick += (s, e) => Montrer();

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Ouvrir", null, (s, e) => Montrer());
            menu.Items.Add("Verifier les mises a jour", null, (s, e) => Verifier());
            menu.Items.Add(new ToolStripSeparator());
            // Application.Exit closes the form with a reason other than UserClosing, which
            // OnFormClosing lets through instead of hiding the window.
            menu.Items.Add("Quitter", null, (s, e) => { _icone.Visible = false; Application.Exit(); });
            _icone.ContextMenuStrip = menu;

            // Rafraîchissement discret depuis le fichier d'état : sans coût, sans réseau.
            _rafraichir = new System.Windows.Forms.Timer();
            _rafraichir.Interval = 3000;
            _rafraichir.Tick += (s, e) => Relire();
            _rafraichir.Start();

            // A first read right away fills the window without waiting for the first tick.
            Relire();
        }

        private void Construire()
        {
            // y is the running top coordinate. Each block adds its height plus a gap, so inserting
            // a control means shifting y by its height.
            int y = 16;
            Label titre = new Label();
            titre.Text = "OCTOPUS  ·  Services Manager";
            titre.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            titre.ForeColor = Accent;
            titre.SetBounds(20, y, 520, 24);
            Controls.Add(titre);
            y += 28;

            Label version = new Label();
            version.Text = "Version 1.5.0";
            version.ForeColor = Attenue;
            version.SetBounds(20, y, 520, 16);
            Controls.Add(version);
            y += 26;

            _bandeau = new Panel();
            _bandeau.SetBounds(20, y, 520, 78);
            _bandeau.BackColor = Surface;
            _bandeau.Visible = false;
            Controls.Add(_bandeau);

            _annonce = new Label();
            _annonce.SetBounds(12, 10, 370, 58);
            _annonce.ForeColor = Texte;
            _bandeau.Controls.Add(_annonce);

            _mettreAJour = new Button();
            _mettreAJour.Text = "Installer";
            _mettreAJour.FlatStyle = FlatStyle.Flat;
            _mettreAJour.ForeColor = Fond; _mettreAJour.BackColor = Accent;
            _mettreAJour.SetBounds(394, 25, 114, 28);
            _mettreAJour.Click += (s, e) => Installer();
            _bandeau.Controls.Add(_mettreAJour);

            // The banner's 78 pixels plus a 12 pixel gap are reserved even while it is hidden, so
            // the rows below never move when it appears.
            y += 90;
            _service = Ligne("Service", ref y);
            _versionSite = Ligne("Site installe", ref y);
            _versionPubliee = Ligne("Publie sur le canal", ref y);
            _controle = Ligne("Dernier controle", ref y);
            y += 10;

            Label etiquette = new Label();
            etiquette.Text = "CE QUE LE SERVICE PORTE";
            etiquette.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            etiquette.ForeColor = Accent;
            etiquette.SetBounds(20, y, 520, 16);
            Controls.Add(etiquette);
            y += 20;

            _taches = new ListView();
            _taches.View = View.Details;
            _taches.FullRowSelect = true;
            _taches.BackColor = Surface; _taches.ForeColor = Texte;
            _taches.BorderStyle = BorderStyle.FixedSingle;
            _taches.SetBounds(20, y, 520, 130);
            _taches.Columns.Add("Tache", 190);
            _taches.Columns.Add("Etat", 110);
            _taches.Columns.Add("Derniere execution", 150);
            _taches.Columns.Add("Relances", 60);
            Controls.Add(_taches);
            y += 142;

            _verifier = new Button();
            _verifier.Text = "Verifier maintenant";
            _verifier.FlatStyle = FlatStyle.Flat;
            _verifier.ForeColor = Accent;
            _verifier.SetBounds(20, y, 150, 30);
            _verifier.Click += (s, e) => Verifier();
            Controls.Add(_verifier);

            Button modules = new Button();
            modules.Text = "Modules";
            modules.FlatStyle = FlatStyle.Flat;
            modules.ForeColor = Accent;
            modules.SetBounds(180, y, 110, 30);
            modules.Click += delegate
            {
                // The modules dialog is modal and disposed once closed. An error while opening it
                // is shown as a warning rather than escaping the click handler.
                try { using (FenetreModules fenetre = new FenetreModules()) fenetre.ShowDialog(this); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "OCTOPUS  ·  Modules",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(modules);

            Button journal = new Button();
            journal.Text = "Journal";
            journal.FlatStyle = FlatStyle.Flat;
            journal.ForeColor = Attenue;
            journal.SetBounds(300, y, 110, 30);
            journal.Click += (s, e) =>
            {
                // Opens the log in Notepad. A failure to start Notepad is ignored.
                try { Process.Start("notepad.exe", Chemins.Journal()); } catch (Exception) { }
            };
            Controls.Add(journal);

            Button fermer = new Button();
            fermer.Text = "Fermer";
            fermer.FlatStyle = FlatStyle.Flat;
            fermer.ForeColor = Attenue;
            fermer.SetBounds(440, y, 100, 30);
            // Fermer only hides the window, so the timer and tray icon keep running.
            fermer.Click += (s, e) => Hide();
            Controls.Add(fermer);
        }

        /// <summary>
        /// Places a grey caption at x 20 and an empty value label at x 190 on the same row, then
        /// moves y down 24. It returns the value label for Relire to fill.
        /// </summary>
        private Label Ligne(string etiquette, ref int y)
        {
            Label nom = new Label();
            nom.Text = etiquette;
            nom.ForeColor = Attenue;
            nom.SetBounds(20, y, 160, 18);
            Controls.Add(nom);

            Label valeur = new Label();
            valeur.ForeColor = Texte;
            valeur.SetBounds(190, y, 350, 18);
            Controls.Add(valeur);

            y += 24;
            return valeur;
        }

        // ------------------------------------------------------------------ affichage et état

        private void Montrer()
        {
            // When the window was hidden, Show also raises OnVisibleChanged, which calls
            // Superviseur.Demander as well.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            Superviseur.Demander();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Superviseur.Demander();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // La croix cache la fenêtre sans quitter le Services Manager.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            // Reached for any close reason other than the user's, such as Application.Exit or
            // system shutdown.
            _icone.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all give "". Callers therefore test
        /// Length rather than null.
        /// </summary>
        internal static string Champ(Dictionary<string, object> source, string cle)
        {
            object valeur;
            if (source == null || !source.TryGetValue(cle, out valeur) || valeur == null) return "";
            return Convert.ToString(valeur, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false for a null dictionary, a missing key, a null value, or a value
        /// Convert.ToBoolean rejects, such as "yes". Both true and "True" give true.
        /// </summary>
        internal static bool Vrai(Dictionary<string, object> source, string cle)
        {
            object valeur;
            if (source == null || !source.TryGetValue(cle, out valeur) || valeur == null) return false;
            try { return Convert.ToBoolean(valeur, CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
        }

        private void Relire()
        {
            _etat = Fichiers.LireJson(Chemins.Etat());

            // Service status comes from the service controller, independently of the state file.
            // Null, returned whenever that query fails, is shown as not installed.
            ServiceControllerStatus? statut = Programme.EtatDuService();
            if (statut == null) { _service.Text = "non installe"; _service.ForeColor = Alerte; }
            else if (statut == ServiceControllerStatus.Running) { _service.Text = "en service"; _service.ForeColor = Nominal; }
            else { _service.Text = statut.ToString().ToLowerInvariant(); _service.ForeColor = Alerte; }

            // Without a state file the banner is hidden, while the task list keeps whatever it
            // last showed.
            if (_etat == null)
            {
                _versionSite.Text = "en attente du service…";
                _versionPubliee.Text = "—"; _controle.Text = "—";
                _bandeau.Visible = false;
                return;
            }

            Dictionary<string, object> site = null;
            // When "site" is not an object, as leaves site null, and Champ and Vrai then yield ""
            // and false.
            if (_etat.ContainsKey("site")) site = _etat["site"] as Dictionary<string, object>;
            string coeur = Champ(site, "core");
            string chemin = Champ(site, "path");

            // For example, present true with core "2.1" and path "C:\site" shows "OCTOPUS 2.1 —
            // C:\site". With no core, only the path is shown.
            _versionSite.Text = Vrai(site, "present")
                ? (coeur.Length > 0 ? "OCTOPUS " + coeur + "   —   " + chemin : chemin)
                : "aucun site sur cette machine";

            string publiee = Champ(_etat, "published_core");
            _versionPubliee.Text = publiee.Length > 0
                ? "OCTOPUS " + publiee + "   (canal " + Champ(site, "channel") + ")"
                : "—";

            // An error recorded by the last check takes precedence over its timestamp.
            string echec = Champ(_etat, "check_error");
            string controle = Champ(_etat, "checked_at");
            DateTime dernier;
            if (echec.Length > 0) { _controle.Text = "echec : " + echec; _controle.ForeColor = Alerte; }
            else if (DateTime.TryParse(controle, null, DateTimeStyles.RoundtripKind, out dernier))
            {
                // Minutes since the check are truncated and clamped at 0 for a time in the future.
                // For example, 90.7 minutes shows "(il y a 90 min)", and anything under one minute
                // shows "(a l'instant)".
                int depuis = (int)Math.Max(0, (DateTime.Now - dernier).TotalMinutes);
                _controle.Text = dernier.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) +
                                 (depuis < 1 ? "   (a l'instant)" : "   (il y a " + depuis + " min)");
                // The time turns amber once more minutes have passed than the configured interval
                // between checks, for example 45 minutes against an interval of 30.
                _controle.ForeColor = depuis > Reglages.Lire().MinutesEntreControles ? Attente : Attenue;
            }
            else { _controle.Text = "jamais"; _controle.ForeColor = Attenue; }

            RemplirLesTaches();
            Annoncer();
        }

        /// <summary>
        /// Rebuilds the list from the "tasks" array. When that key is missing or is not an array,
        /// the list is left as it was.
        /// </summary>
        private void RemplirLesTaches()
        {
            object bloc;
            if (!_etat.TryGetValue("tasks", out bloc)) return;
            object[] taches = bloc as object[];
            if (taches == null) return;

            // BeginUpdate and EndUpdate bracket the clear and refill, so the rebuild every three
            // seconds repaints only once.
            _taches.BeginUpdate();
            _taches.Items.Clear();
            foreach (object entree in taches)
            {
                Dictionary<string, object> t = entree as Dictionary<string, object>;
                if (t == null) continue;

                // A permanent task shows running or stopped from "running". Any other task shows
                // its last result and is drawn in the alert colour unless that result is exactly
                // "ok".
                bool permanent = Champ(t, "kind") == "permanent";
                bool vivante = Vrai(t, "running");
                ListViewItem ligne = new ListViewItem(Champ(t, "label"));
                ligne.SubItems.Add(permanent ? (vivante ? "en service" : "arretee") : Champ(t, "last_result"));
                DateTime quand;
                // Only the time of day of the last run is shown, or a dash when it cannot be
                // parsed.
                ligne.SubItems.Add(DateTime.TryParse(Champ(t, "last_run"), null, DateTimeStyles.RoundtripKind, out quand)
                    ? quand.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "—");
                ligne.SubItems.Add(Champ(t, "restarts"));
                ligne.ForeColor = permanent
                    ? (vivante ? Nominal : Alerte)
                    : (Champ(t, "last_result") == "ok" ? Texte : Alerte);
                _taches.Items.Add(ligne);
            }
            // An empty list gets one grey placeholder row. It reads "service starting" when a site
            // is present; otherwise it reads "no site", with "rien a porter" in the last-run
            // column.
            if (_taches.Items.Count == 0)
            {
                Dictionary<string, object> site = null;
                if (_etat.ContainsKey("site")) site = _etat["site"] as Dictionary<string, object>;
                ListViewItem attente = new ListViewItem(
                    Vrai(site, "present") ? "Le service demarre…" : "Aucun site sur cette machine");
                attente.SubItems.Add(""); attente.SubItems.Add(Vrai(site, "present") ? "" : "rien a porter");
                attente.SubItems.Add(""); attente.ForeColor = Attenue;
                _taches.Items.Add(attente);
            }
            _taches.EndUpdate();
        }

        private void Annoncer()
        {
            // A site update wins when both updates are flagged. Installer makes the same choice
            // from core_update.
            bool site = Vrai(_etat, "core_update");
            bool superviseur = Vrai(_etat, "manager_update");
            if (!site && !superviseur) { _bandeau.Visible = false; return; }
            _bandeau.Visible = true;
            if (site)
            {
                _annonce.Text = "OCTOPUS " + Champ(_etat, "published_core") + " est disponible." + Environment.NewLine
                    + "La base est sauvegardee avant, et remise en place si un controle echoue.";
                _mettreAJour.Text = "Installer";
            }
            else
            {
                _annonce.Text = "Une version " + Champ(_etat, "manager_published") + " du Services Manager est disponible." + Environment.NewLine
                    + "Elle remplacera celle-ci et le service redemarrera.";
                _mettreAJour.Text = "Mettre a jour";
            }
        }

        // ------------------------------------------------------------------ actions

        private void Verifier()
        {
            // The button stays disabled until the worker thread reports back.
            _verifier.Enabled = false; _verifier.Text = "Verification…";
            // The current checked_at is kept, so that a fresh check can be detected by its change.
            string avant = Champ(_etat, "checked_at");
            new System.Threading.Thread(delegate()
            {
                Superviseur.Demander();
                // Le service répond à son rythme : on attend qu'il ait publié un résultat neuf.
                string apres = avant;
                // Polls every 500 ms up to 40 times, about 20 seconds, and stops as soon as
                // checked_at differs from the saved value.
                for (int essai = 0; essai < 40 && apres == avant; essai++)
                {
                    System.Threading.Thread.Sleep(500);
                    apres = Champ(Fichiers.LireJson(Chemins.Etat()), "checked_at");
                }
                bool repondu = apres != avant;
                // Controls belong to the UI thread, so the result is marshalled back with
                // BeginInvoke before the window is refreshed.
                BeginInvoke((MethodInvoker)delegate
                {
                    _verifier.Enabled = true; _verifier.Text = "Verifier maintenant";
                    Relire();
                    if (!repondu)
                        MessageBox.Show(this, "Le service n'a pas repondu. C'est lui qui interroge le canal : verifiez qu'il est en marche.",
                            "OCTOPUS Services Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            })
            { IsBackground = true }.Start();
        }

        private void Installer()
        {
            bool site = Vrai(_etat, "core_update");
            string question = site
                ? "Installer OCTOPUS " + Champ(_etat, "published_core") + " ?" + Environment.NewLine + Environment.NewLine
                  + "Le site sera indisponible quelques minutes. La base est sauvegardee avant, et remise en place si un controle echoue."
                : "Mettre a jour le Services Manager ?" + Environment.NewLine + Environment.NewLine
                  + "Le service s'arretera le temps du remplacement : l'ordonnanceur et le flux temps reel reprendront juste apres.";
            // The default button is No, so pressing Enter cancels.
            if (MessageBox.Show(this, question, "OCTOPUS Services Manager",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // L'installation tourne en administrateur, dans une autre instance du programme.
            try
            {
                ProcessStartInfo demande = new ProcessStartInfo();
                demande.FileName = Chemins.MoiMeme();
                demande.Arguments = site ? "--appliquer-site" : "--appliquer-manager";
                demande.UseShellExecute = true;
                // runas asks Windows to elevate. Declining the prompt makes Process.Start throw,
                // which ends in the catch below as an information message.
                demande.Verb = "runas";
                Process.Start(demande);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "L'installation n'a pas ete lancee." + Environment.NewLine + e.Message,
                    "OCTOPUS Services Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Le point d'entree : le service, la fenetre, ou une installation demandee par la fenetre.
    /// </summary>
    internal static class Programme
    {
        [STAThread]
        private static int Main(string[] arguments)
        {
            // Only the first argument is examined. Anything else, including no argument at all,
            // opens the window.
            string mode = arguments.Length > 0 ? arguments[0] : "";
            // ServiceBase.Run blocks until the hosted service stops.
            if (mode == "--service") { ServiceBase.Run(new ServiceOctopus()); return 0; }
            if (mode == "--appliquer-site" || mode == "--appliquer-manager")
            {
                bool reussi;
                // The elevated instance started by Fenetre.Installer arrives here. It shows a
                // single message box and exits with 0 on success or 1 otherwise.
                string message = mode == "--appliquer-site" ? AppliquerSite(out reussi) : AppliquerManager(Chemins.MoiMeme(), out reussi);
                MessageBox.Show(message, "OCTOPUS Services Manager", MessageBoxButtons.OK,
                    reussi ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                return reussi ? 0 : 1;
            }
            Application.EnableVisualStyles();
            Application.Run(new Fenetre());
            return 0;
        }

        /// <summary>
        /// L'etat du service selon le gestionnaire de services, null s'il n'en sait rien.
        /// </summary>
        public static ServiceControllerStatus? EtatDuService()
        {
            // Any error, including a service that is not installed, gives null.
            try { using (ServiceController service = new ServiceController(ServiceOctopus.Nom)) return service.Status; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Installe le noyau publie : c'est le site qui sauvegarde sa base, installe, controle
        /// et remet la base en place en cas d'echec.
        /// </summary>
        public static string AppliquerSite(out bool reussi)
        {
            // The version is taken from published_core at run time. An absent key passes "" to
            // artisan.
            string version = Fenetre.Champ(Fichiers.LireJson(Chemins.Etat()), "published_core");
            int code;
            // Allows up to 3600 seconds. Only exit code 0 counts as success, so Artisan's negative
            // codes for no site, timeout or start failure all count as failure.
            string sortie = SiteCommande.Artisan(new string[] { "octopus:update", version }, out code, 3600).Trim();
            reussi = code == 0;
            Journal.Ecrire(reussi ? "OCTOPUS " + version + " installe."
                : "Installation d'OCTOPUS " + version + " en echec (code " + code + ") : " + sortie);
            // Called whether or not the installation succeeded.
            Superviseur.Demander();
            return reussi ? "OCTOPUS " + version + " est installe."
                : "L'installation d'OCTOPUS " + version + " n'a pas abouti." + Environment.NewLine + Environment.NewLine + sortie;
        }

        /// <summary>
        /// Remplace le Services Manager par celui du registre, service arrete le temps de l'echange.
        /// </summary>
        public static string AppliquerManager(string exe, out bool reussi)
        {
            reussi = false;
            string version = Fenetre.Champ(Fichiers.LireJson(Chemins.Etat()), "manager_published");
            // The download goes to a side file, exe plus ".nouveau", so the current executable is
            // untouched until the swap.
            string nouveau = exe + ".nouveau";
            try
            {
                using (WebClient client = Reseau.Client())
                    client.DownloadFile(Reglages.Lire().Registre.TrimEnd('/') + "/tools/services-manager.exe", nouveau);
            }
            catch (Exception ex)
            {
                // A partial download is deleted, and neither the executable nor the service is
                // touched.
                try { File.Delete(nouveau); } catch (Exception) { }
                Journal.Ecrire("Services Manager " + version + " : telechargement en echec : " + ex.Message);
                return "Le telechargement du Services Manager a echoue, rien n'a ete remplace." + Environment.NewLine + ex.Message;
            }

            // Sans gestionnaire de services (service non installe), on remplace sans arreter.
            ServiceController service = null;
            try
            {
                service = new ServiceController(ServiceOctopus.Nom);
                // Waits up to 60 seconds for the stopped state. Any failure here, including a
                // timeout, sets service to null, so the service is not restarted afterwards.
                if (service.Status != ServiceControllerStatus.Stopped) service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            }
            catch (Exception) { service = null; }

            string message;
            try
            {
                // The previous .ancien backup is deleted, the current executable is renamed to
                // .ancien, and the downloaded file then takes its name.
                string ancien = exe + ".ancien";
                if (File.Exists(ancien)) File.Delete(ancien);
                File.Move(exe, ancien);
                File.Move(nouveau, exe);
                reussi = true;
                message = "Le Services Manager " + version + " est installe.";
            }
            catch (Exception ex) { message = "Le Services Manager n'a pas ete remplace." + Environment.NewLine + ex.Message; }

            // Restarts only a service that was stopped above, whether or not the swap succeeded. A
            // failed start is ignored.
            if (service != null) { try { service.Start(); } catch (Exception) { } }
            // Newlines are flattened so the log entry stays on a single line.
            Journal.Ecrire(message.Replace(Environment.NewLine, " "));
            return message;
        }
    }
}

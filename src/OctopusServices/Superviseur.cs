/*
 * Keeps the site's background processes running and reports on them. Demarrer loads settings and
 * site state, builds the task list once and starts a timer. On every tick, Battre launches
 * periodic tasks whose interval is up, restarts dead permanent ones after a growing delay, queries
 * the registry when asked or when due, and rewrites the state file. Ticks never overlap, so a slow
 * periodic run holds up everything else. Arreter stops the timer and kills the live permanent
 * processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Services
{
    /// <summary>
    /// Un seul service qui lance un processus par tache quand elle doit tourner.
    /// L'ordonnanceur devient periodique (toutes les minutes) au lieu d'un
    /// processus qui boucle a vide en permanence. Tres allege pour la machine.
    /// </summary>
    internal sealed class Superviseur : IDisposable
    {
        /// <summary>
        /// Built once in Demarrer and not changed afterwards.
        /// </summary>
        private readonly List<Tache> _taches = new List<Tache>();
        /// <summary>
        /// The first tick comes after one second, then one every five seconds.
        /// </summary>
        private System.Threading.Timer _horloge;
        private Reglages _reglages;
        private EtatSite _site;
        private DateTime _dernierControle = DateTime.MinValue;
        /// <summary>
        /// Last values read from the registry, kept across failed checks.
        /// </summary>
        private string _coeurPublie = "";
        private string _managerPublie = "";
        private string _dernierEchecControle = "";
        /// <summary>
        /// Taken with TryEnter, so a tick that finds the previous one still running is dropped
        /// rather than queued.
        /// </summary>
        private readonly object _verrou = new object();

        /// <summary>
        /// Tasks come only from the site state read here; later rereads do not add or remove any.
        /// The timer starts even without a site, so checks and state publishing still go on.
        /// </summary>
        public void Demarrer()
        {
            _reglages = Reglages.Lire();
            _site = EtatSite.Lire();
            Journal.Ecrire("Services Manager 1.5.0 demarre.");
            if (!_site.Existe())
            {
                // Pas de site, rien a tenir en vie, mais on reste pret : un poste peut
                // recevoir OCTOPUS plus tard.
                Journal.Ecrire("Aucun site OCTOPUS sur cette machine : rien a porter, on surveille seulement.");
            }
            else
            {
                Journal.Ecrire("Site " + _site.Chemin + " (OCTOPUS " + _site.Coeur + ", canal " + _site.Canal + ")");
                ConstruireLesTaches();
            }
            _horloge = new System.Threading.Timer(Battre, null, 1000, 5000);
        }

        /// <summary>
        /// The php tasks leave Executable and Dossier empty, so Preparer falls back to php and to
        /// the site root.
        /// </summary>
        private void ConstruireLesTaches()
        {
            string artisan = Path.Combine(_site.Chemin, "artisan");
            // L'ordonnanceur : un appel periodique, pas un processus permanent.
            _taches.Add(new Tache
            {
                Nom = "scheduler",
                Libelle = "Ordonnanceur",
                Genre = Genre.Periodique,
                Secondes = 60,
                Arguments = new string[] { artisan, "schedule:run" }
            });
            // File des travaux : un ouvrier permanent.
            _taches.Add(new Tache
            {
                Nom = "queue",
                Libelle = "File des travaux",
                Genre = Genre.Permanente,
                Arguments = new string[] { artisan, "queue:work", "--sleep=3", "--tries=3", "--max-time=3600" }
            });
            // Le flux temps reel : le serveur Reverb.
            _taches.Add(new Tache
            {
                Nom = "reverb",
                Libelle = "Flux temps reel",
                Genre = Genre.Permanente,
                Arguments = new string[] { artisan, "reverb:start", "--host=0.0.0.0", "--port=8085" }
            });
            AjouterLesMoteursOctobot();
        }

        /// <summary>
        /// Les moteurs d'OCTOBOT. Ils ne demarrent que sur une machine equipee :
        /// le poste standard ne paie rien pour eux.
        /// </summary>
        private void AjouterLesMoteursOctobot()
        {
            string octobot = Path.Combine(Chemins.Base(), "octobot");
            // Half the processors, at least one: 8 processors give 4, and 1 gives 1 rather than 0.
            string taille = Math.Max(1, Environment.ProcessorCount / 2).ToString(CultureInfo.InvariantCulture);
            string llama = Path.Combine(octobot, "llama", "llama-server.exe");
            string modele = Path.Combine(octobot, "modele.gguf");
            // Each engine is added only when its executable and its model file both exist.
            if (File.Exists(llama) && File.Exists(modele))
            {
                Tache tache = new Tache();
                tache.Nom = "octobot-modele";
                tache.Libelle = "OCTOBOT, modele d'IA";
                tache.Genre = Genre.Permanente;
                tache.Executable = llama;
                tache.Dossier = Path.GetDirectoryName(llama);
                List<string> arguments = new List<string>(new string[] { "-m", modele, "--host", "127.0.0.1", "--port", "8081", "-t", taille, "-c", "4096", "-np", "2", "--jinja", "--no-webui", "--no-slots" });
                // Le modele refuse toute requete qui n'apporte pas la cle. La cle vit
                // a cote du modele, generee une fois.
                string cle = CleDuModele(octobot);
                // Null means the key file could not be written; the engine then starts without the
                // key option.
                if (cle != null) { arguments.Add("--api-key-file"); arguments.Add(cle); }
                tache.Arguments = arguments.ToArray();
                _taches.Add(tache);
            }
            string whisperExe = Path.Combine(octobot, "whisper", "whisper-server.exe");
            string whisperModele = Path.Combine(octobot, "voix.bin");
            if (File.Exists(whisperExe) && File.Exists(whisperModele))
            {
                Tache tache = new Tache();
                tache.Nom = "octobot-voix";
                tache.Libelle = "OCTOBOT, reconnaissance vocale";
                tache.Genre = Genre.Permanente;
                tache.Executable = whisperExe;
                tache.Dossier = Path.GetDirectoryName(whisperExe);
                tache.Arguments = new string[] { "-m", whisperModele, "--host", "127.0.0.1", "--port", "8082", "-t", taille };
                _taches.Add(tache);
            }
        }

        /// <summary>
        /// La cle du modele : une chaine tiree au sort la premiere fois, gardee
        /// dans le dossier d'OCTOBOT.
        /// </summary>
        private static string CleDuModele(string dossier)
        {
            string fichier = Path.Combine(dossier, "cle-api.txt");
            try
            {
                // A file whose trimmed text has 32 characters or more is reused. A shorter one, an
                // empty file included, is overwritten. The method returns the file path, not the
                // key.
                if (File.Exists(fichier) && File.ReadAllText(fichier).Trim().Length >= 32) return fichier;
                // Trente-deux octets : soixante-quatre caracteres hexadecimaux.
                byte[] octets = new byte[32];
                // Cryptographic random bytes; the dashes BitConverter inserts are stripped before
                // writing.
                using (RandomNumberGenerator generateur = RandomNumberGenerator.Create()) generateur.GetBytes(octets);
                File.WriteAllText(fichier, BitConverter.ToString(octets).Replace("-", "").ToLowerInvariant());
                Journal.Ecrire("OCTOBOT : cle du modele tiree.");
                return fichier;
            }
            catch (Exception ex)
            {
                Journal.Ecrire("OCTOBOT : cle du modele non ecrite, le modele demarre sans (" + ex.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// A periodic task runs once Secondes have passed since its last start. With 60 s and 5 s
        /// ticks, starts therefore fall 60 to 65 s apart, plus any time spent blocked.
        /// ControleDemande is evaluated first, so a pending request is consumed even when the
        /// interval alone would trigger the check. The lock is released whatever fails.
        /// </summary>
        private void Battre(object ignore)
        {
            if (!Monitor.TryEnter(_verrou)) return;
            try
            {
                foreach (Tache tache in _taches)
                {
                    if (tache.Genre == Genre.Permanente) TenirEnVie(tache);
                    else if ((DateTime.Now - tache.DerniereExecution).TotalSeconds >= tache.Secondes) Lancer(tache);
                }
                if (ControleDemande() || (DateTime.Now - _dernierControle).TotalMinutes >= _reglages.MinutesEntreControles) Controler();
                PublierEtat();
            }
            catch (Exception ex) { Journal.Ecrire("Battement en erreur : " + ex.Message); }
            finally { Monitor.Exit(_verrou); }
        }

        /// <summary>
        /// php.exe : le chemin complet s'il est connu, sinon le nom seul sur le PATH.
        /// </summary>
        private string Php()
        {
            // Reread on each call, so a php path recorded after startup takes effect at the next
            // launch. A recorded path that no longer exists falls back to the bare name.
            Dictionary<string, object> etat = Fichiers.LireJson(Chemins.EtatDuSite());
            if (etat != null && etat.ContainsKey("php"))
            {
                string php = Convert.ToString(etat["php"], CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(php) && File.Exists(php)) return php;
            }
            return "php";
        }

        private ProcessStartInfo Preparer(Tache t)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = string.IsNullOrEmpty(t.Executable) ? Php() : t.Executable;
            info.WorkingDirectory = string.IsNullOrEmpty(t.Dossier) ? _site.Chemin : t.Dossier;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            StringBuilder arguments = new StringBuilder();
            // Each argument is quoted and separated by a space, so a path with spaces stays one
            // argument: C:\My Site\artisan and schedule:run give "C:\My Site\artisan"
            // "schedule:run".
            foreach (string a in t.Arguments)
            {
                if (arguments.Length > 0) arguments.Append(' ');
                arguments.Append('"').Append(a).Append('"');
            }
            info.Arguments = arguments.ToString();
            return info;
        }

        /// <summary>
        /// Une tache periodique : on l'attend, on garde ce qu'elle a ecrit.
        /// </summary>
        private void Lancer(Tache t)
        {
            // Stamped before starting, so a failed start also waits a full interval before the
            // next try.
            t.DerniereExecution = DateTime.Now;
            try
            {
                Process p = Process.Start(Preparer(t));
                // Both streams are drained while waiting; reading them only after exit could block
                // once the child fills a pipe buffer.
                Task<string> sortie = p.StandardOutput.ReadToEndAsync();
                Task<string> erreurs = p.StandardError.ReadToEndAsync();
                // Waits at most 120 s. A run still going is reported as code expire and killed,
                // after which Result waits for the streams to close.
                p.WaitForExit(120000);
                t.DernierResultat = p.HasExited && p.ExitCode == 0 ? "ok" : "code " + (p.HasExited ? p.ExitCode.ToString(CultureInfo.InvariantCulture) : "expire");
                if (!p.HasExited) { try { p.Kill(); } catch (Exception) { } }
                string trace = (sortie.Result + erreurs.Result).Trim();
                // Only output or a result other than ok is written, so silent successful runs
                // leave the task log untouched.
                if (trace.Length > 0 || t.DernierResultat != "ok")
                    File.AppendAllText(Chemins.JournalDe(t.Nom), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + t.DernierResultat + Environment.NewLine + (trace.Length > 0 ? trace + Environment.NewLine : ""), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                t.DernierResultat = "echec : " + ex.Message;
                Journal.Ecrire(t.Libelle + " n'a pas pu etre lance : " + ex.Message);
            }
        }

        /// <summary>
        /// Une tache permanente : si elle n'est plus la on la relance, mais avec un
        /// delai qui double a chaque echec (15 s, 30 s, 60 s, ... 15 min), pour ne
        /// pas hammerer une tache qui plante au demarrage.
        /// </summary>
        private void TenirEnVie(Tache t)
        {
            bool vivante;
            try { vivante = t.Processus != null && !t.Processus.HasExited; }
            catch (Exception) { vivante = false; }
            if (vivante)
            {
                // La relance a tenu : apres 5 minutes, on revient au delai court.
                TimeSpan stable = DateTime.Now - t.DerniereExecution;
                // Still alive five minutes after its last start: the delay returns to 15 s.
                if (stable.TotalMinutes >= 5) t.Attente = 15;
                return;
            }
            if (t.Processus != null)
            {
                double depuis = (DateTime.Now - t.DerniereExecution).TotalSeconds;
                // Si le processus est mort vite (moins d'une minute apres le delai
                // d'attente), c'est un echec de demarrage : on double le delai.
                // depuis < t.Attente : il n'est pas encore temps de retenter.
                if (depuis < t.Attente) return;
                // Take Attente 15 and a crash 10 s after a start: the tick at 15 s doubles the
                // delay to 30 and restarts. Quick crashes thus space starts 15, 30, 60, 120, 240
                // and 480 s apart, then 900 s. When the restart tick comes 60 s plus the delay or
                // more after the last start, the delay is kept.
                if (depuis < 60 + t.Attente) t.Attente = Math.Min(900, t.Attente * 2);
            }
            // If the very first start throws, Processus stays null and the next tick retries at
            // once. A failed restart keeps the old process object and so still waits out the
            // delay.
            t.DerniereExecution = DateTime.Now;
            try
            {
                ProcessStartInfo info = Preparer(t);
                Process p = Process.Start(info);
                string journal = Chemins.JournalDe(t.Nom);
                // Lines arrive on other threads and go to the task's own log; the null Data that
                // marks end of stream is skipped.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Ajouter(journal, e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) Ajouter(journal, e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                t.Processus = p;
                // Only start 1 and every tenth start (10, 20, ...) reach the main log, so a crash
                // loop does not flood it.
                t.Relances++;
                t.DernierResultat = "en service";
                // Un premier demarrage et les relances espacees : on les consigne.
                if (t.Relances == 1 || t.Relances % 10 == 0)
                    Journal.Ecrire(t.Libelle + " demarre (relance n " + t.Relances + ").");
            }
            catch (Exception ex)
            {
                t.DernierResultat = "echec : " + ex.Message;
                Journal.Ecrire(t.Libelle + " n'a pas pu demarrer : " + ex.Message);
            }
        }

        private static readonly object VerrouJournal = new object();

        /// <summary>
        /// Same rotation as Journal but at 2 MiB, under one lock shared by all task logs, since
        /// handlers of several processes may write at once. Errors are swallowed.
        /// </summary>
        private static void Ajouter(string fichier, string ligne)
        {
            lock (VerrouJournal)
            {
                try
                {
                    FileInfo info = new FileInfo(fichier);
                    if (info.Exists && info.Length > 2 * 1024 * 1024)
                    {
                        string ancien = fichier + ".1";
                        if (File.Exists(ancien)) File.Delete(ancien);
                        File.Move(fichier, ancien);
                    }
                    File.AppendAllText(fichier, ligne + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Demande de controle posee par l'interface : on l'accepte au prochain
        /// battement au lieu d'attendre l'intervalle.
        /// </summary>
        public static void Demander()
        {
            // Creates or truncates the empty marker. A failure is ignored, so the caller is not
            // told the request was lost.
            try { File.WriteAllText(Chemins.Demande(), ""); } catch (Exception) { }
        }

        /// <summary>
        /// Deleting the marker before returning true makes one request trigger one check. If the
        /// delete fails, false is returned and the file stays for the next tick.
        /// </summary>
        private static bool ControleDemande()
        {
            try
            {
                if (!File.Exists(Chemins.Demande())) return false;
                File.Delete(Chemins.Demande());
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Interroge le registre : le noyau publie sur le canal du site et la
        /// derniere version du gestionnaire de services.
        /// </summary>
        public void Controler()
        {
            // Reloaded first, so a changed registry address or channel is used by this same check.
            Relire();
            _dernierControle = DateTime.Now;
            // Holds only this check's channel error. A failed manager lookup is ignored, and on
            // either failure the previously published value stays.
            _dernierEchecControle = "";
            string registre = _reglages.Registre.TrimEnd('/');
            try
            {
                Dictionary<string, object> canal = Reseau.LireJson(registre + "/channels/" + _site.Canal + ".json");
                if (canal != null && canal.ContainsKey("core"))
                    _coeurPublie = Convert.ToString(canal["core"], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                _dernierEchecControle = ex.Message;
                Journal.Ecrire("Canal " + _site.Canal + " injoignable : " + ex.Message);
            }
            try
            {
                Dictionary<string, object> outil = Reseau.LireJson(registre + "/tools/services-manager.json");
                if (outil != null && outil.ContainsKey("version"))
                    _managerPublie = Convert.ToString(outil["version"], CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ce qui est publie vaut-il mieux que ce qui est installe ?
        /// Comparaison de morceaux numeriques : "2026.8.1" &gt; "2026.7.3",
        /// "18.12.0" &gt; "18.11.7".
        /// </summary>
        public static bool PlusRecente(string publiee, string installee)
        {
            // An unknown published version is never newer, and an unknown installed one loses to
            // any published value.
            if (string.IsNullOrEmpty(publiee)) return false;
            if (string.IsNullOrEmpty(installee)) return true;
            string[] a = publiee.Split('.');
            string[] b = installee.Split('.');
            // Missing segments count as 0, so 1.2 against 1.2.0 gives false.
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? Nombre(a[i]) : 0;
                int y = i < b.Length ? Nombre(b[i]) : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static int Nombre(string morceau)
        {
            StringBuilder chiffres = new StringBuilder();
            // Leading digits only: 3-beta gives 3 and rc1 gives 0. A run of digits too large for
            // int also gives 0.
            foreach (char c in morceau) { if (c >= '0' && c <= '9') chiffres.Append(c); else break; }
            int n;
            return int.TryParse(chiffres.ToString(), out n) ? n : 0;
        }

        /// <summary>
        /// Rewritten every tick. core_update stays false without a site, whatever the registry
        /// says.
        /// </summary>
        private void PublierEtat()
        {
            Dictionary<string, object> etat = new Dictionary<string, object>();
            etat["updated_at"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            etat["manager_version"] = "1.5.0";
            etat["manager_published"] = _managerPublie;
            etat["manager_update"] = PlusRecente(_managerPublie, "1.5.0");
            Dictionary<string, object> site = new Dictionary<string, object>();
            site["path"] = _site.Chemin;
            site["core"] = _site.Coeur;
            site["channel"] = _site.Canal;
            site["client_id"] = _site.ClientId;
            site["present"] = _site.Existe();
            etat["site"] = site;
            etat["published_core"] = _coeurPublie;
            etat["core_update"] = _site.Existe() && PlusRecente(_coeurPublie, _site.Coeur);
            etat["checked_at"] = _dernierControle == DateTime.MinValue ? (object)null : _dernierControle.ToString("o", CultureInfo.InvariantCulture);
            etat["check_error"] = _dernierEchecControle;
            etat["auto_update"] = _reglages.MiseAJourAutomatique;
            List<object> liste = new List<object>();
            foreach (Tache tache in _taches) liste.Add(tache.Decrire());
            etat["tasks"] = liste;
            Fichiers.EcrireJson(Chemins.Etat(), etat);
        }

        /// <summary>
        /// On relit l'etat du site et les reglages.
        /// </summary>
        public void Relire()
        {
            _site = EtatSite.Lire();
            _reglages = Reglages.Lire();
        }

        /// <summary>
        /// Only permanent tasks keep a process, so only they are killed, each given up to 5 s to
        /// exit. An error on one task does not stop the others.
        /// </summary>
        public void Arreter()
        {
            Journal.Ecrire("Arret demande.");
            if (_horloge != null) { _horloge.Dispose(); _horloge = null; }
            foreach (Tache t in _taches)
            {
                try
                {
                    if (t.Processus != null && !t.Processus.HasExited)
                    {
                        t.Processus.Kill();
                        t.Processus.WaitForExit(5000);
                        Journal.Ecrire(t.Libelle + " arrete.");
                    }
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { Arreter(); }
    }
}

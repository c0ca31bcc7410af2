/*
 * Gathers what the supervisor shares: paths under the machine-wide application data folder, a
 * size-rotated log, settings and site state loaded from JSON, a small JSON file helper, and the
 * task record updated on each tick. The readers fall back to defaults or null instead of throwing,
 * so callers need no error handling of their own around these files. Both locks are static and
 * only order callers within this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace Octopus.Services
{
    internal static class Chemins
    {
        public static string Base()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OCTOPUS");
        }

        /// <summary>
        /// Read by EtatSite.Lire and by the supervisor's php lookup; nothing here writes it.
        /// </summary>
        public static string EtatDuSite()
        {
            return Path.Combine(Base(), "site.json");
        }

        /// <summary>
        /// Creates the services folder on demand, so every path built from it can be written
        /// without a prior check. An access error from CreateDirectory reaches the caller.
        /// </summary>
        public static string Dossier()
        {
            string chemin = Path.Combine(Base(), "services");
            if (!Directory.Exists(chemin)) Directory.CreateDirectory(chemin);
            return chemin;
        }

        public static string Etat()
        {
            return Path.Combine(Dossier(), "state.json");
        }

        public static string Demande()
        {
            return Path.Combine(Dossier(), "controle-demande");
        }

        public static string Reglages()
        {
            return Path.Combine(Dossier(), "settings.json");
        }

        public static string Journal()
        {
            return Path.Combine(Dossier(), "services-manager.log");
        }

        public static string JournalDe(string tache)
        {
            return Path.Combine(Dossier(), tache + ".log");
        }

        /// <summary>
        /// Null rather than a path when the script is absent.
        /// </summary>
        public static string Agent()
        {
            string agent = Path.Combine(Base(), "bin", "octopus-agent.ps1");
            return File.Exists(agent) ? agent : null;
        }

        public static string MoiMeme()
        {
            return Assembly.GetExecutingAssembly().Location;
        }
    }

    internal static class Journal
    {
        private static readonly object Verrou = new object();

        /// <summary>
        /// A log over TailleMax is first renamed to a .1 copy, replacing the older one, so at most
        /// two generations exist. Each line starts with local time in a fixed invariant format and
        /// is written as UTF-8 without a byte order mark. Every exception is swallowed, so logging
        /// never breaks a caller, including the catch blocks that call it.
        /// </summary>
        public static void Ecrire(string ligne)
        {
            lock (Verrou)
            {
                try
                {
                    string fichier = Chemins.Journal();
                    FileInfo info = new FileInfo(fichier);
                    if (info.Exists && info.Length > TailleMax)
                    {
                        string ancien = fichier + ".1";
                        if (File.Exists(ancien)) File.Delete(ancien);
                        File.Move(fichier, ancien);
                    }
                    File.AppendAllText(fichier,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + ligne + Environment.NewLine,
                        new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The test is strictly greater, so a file of exactly 1,048,576 bytes still takes one more
        /// line.
        /// </summary>
        private const long TailleMax = 1024 * 1024;
    }

    internal sealed class Reglages
    {
        public string Registre = "https://registry.vendor.example";
        public int MinutesEntreControles = 15;
        public bool MiseAJourAutomatique = false;

        /// <summary>
        /// A missing file or null JSON returns the defaults. A root that is not an object fails the
        /// cast and is logged, leaving the defaults. A bad value further on leaves the keys already
        /// applied in place. check_minutes is floored at five: 2 becomes 5, and 30 stays 30. An
        /// empty registry keeps the default.
        /// </summary>
        public static Reglages Lire()
        {
            Reglages donnees = new Reglages();
            try
            {
                string fichier = Chemins.Reglages();
                if (!File.Exists(fichier)) return donnees;
                Dictionary<string, object> valeurs = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(fichier, Encoding.UTF8));
                if (valeurs == null) return donnees;
                if (valeurs.ContainsKey("registry"))
                {
                    string r = Convert.ToString(valeurs["registry"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(r)) donnees.Registre = r;
                }
                if (valeurs.ContainsKey("check_minutes"))
                    donnees.MinutesEntreControles = Math.Max(5, Convert.ToInt32(valeurs["check_minutes"], CultureInfo.InvariantCulture));
                if (valeurs.ContainsKey("auto_update"))
                    donnees.MiseAJourAutomatique = Convert.ToBoolean(valeurs["auto_update"], CultureInfo.InvariantCulture);
            }
            catch (Exception ex) { Journal.Ecrire("Reglages illisibles, valeurs par defaut : " + ex.Message); }
            return donnees;
        }

        /// <summary>
        /// Writes the same three keys that Lire reads, so the object round-trips through the file.
        /// </summary>
        public void Ecrire()
        {
            Dictionary<string, object> valeurs = new Dictionary<string, object>();
            valeurs["registry"] = Registre;
            valeurs["check_minutes"] = MinutesEntreControles;
            valeurs["auto_update"] = MiseAJourAutomatique;
            Fichiers.EcrireJson(Chemins.Reglages(), valeurs);
        }
    }

    /// <summary>
    /// Ce que le serveur nous a ecrit dans le fichier commun.
    /// </summary>
    internal sealed class EtatSite
    {
        public string Chemin = "";
        public string Coeur = "";
        public string Canal = "stable";
        public string ClientId = "";

        /// <summary>
        /// Tested on each call, so a site folder deleted at runtime turns this false. A state read
        /// from a missing file is also false, because Chemin starts empty.
        /// </summary>
        public bool Existe()
        {
            return !string.IsNullOrEmpty(Chemin) && Directory.Exists(Chemin);
        }

        /// <summary>
        /// Absent keys keep their defaults. An empty channel keeps stable, while path, core and
        /// client_id accept any value, even an empty one. On error the partly filled object is
        /// returned after logging.
        /// </summary>
        public static EtatSite Lire()
        {
            EtatSite etat = new EtatSite();
            try
            {
                string fichier = Chemins.EtatDuSite();
                if (!File.Exists(fichier)) return etat;
                Dictionary<string, object> valeurs = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(fichier, Encoding.UTF8));
                if (valeurs == null) return etat;
                if (valeurs.ContainsKey("path")) etat.Chemin = Convert.ToString(valeurs["path"], CultureInfo.InvariantCulture);
                if (valeurs.ContainsKey("core")) etat.Coeur = Convert.ToString(valeurs["core"], CultureInfo.InvariantCulture);
                if (valeurs.ContainsKey("client_id")) etat.ClientId = Convert.ToString(valeurs["client_id"], CultureInfo.InvariantCulture);
                if (valeurs.ContainsKey("channel"))
                {
                    string c = Convert.ToString(valeurs["channel"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(c)) etat.Canal = c;
                }
            }
            catch (Exception ex) { Journal.Ecrire("Etat du site illisible : " + ex.Message); }
            return etat;
        }
    }

    internal static class Fichiers
    {
        private static readonly object Verrou = new object();

        /// <summary>
        /// The body goes to a .tmp file first, then replaces the target by delete and move. A
        /// reader therefore finds the old body, no file, or the whole new body, never a partial
        /// one. Failures are logged with the file name and not rethrown.
        /// </summary>
        public static void EcrireJson(string chemin, object valeur)
        {
            lock (Verrou)
            {
                try
                {
                    string json = new JavaScriptSerializer().Serialize(valeur);
                    string temporaire = chemin + ".tmp";
                    File.WriteAllText(temporaire, json, new UTF8Encoding(false));
                    if (File.Exists(chemin)) File.Delete(chemin);
                    File.Move(temporaire, chemin);
                }
                catch (Exception ex) { Journal.Ecrire("Ecriture de " + Path.GetFileName(chemin) + " impossible : " + ex.Message); }
            }
        }

        /// <summary>
        /// Null for a missing file, unreadable text, or a root that is not an object, since the
        /// failed cast is caught too.
        /// </summary>
        public static Dictionary<string, object> LireJson(string chemin)
        {
            try
            {
                if (!File.Exists(chemin)) return null;
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(chemin, Encoding.UTF8));
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Une tache periodique est lancee a intervalle, une permanente tenue en vie.
    /// </summary>
    internal enum Genre { Periodique, Permanente }

    /// <summary>
    /// Une tache a tenir en vie.
    /// </summary>
    internal sealed class Tache
    {
        public string Nom;
        public string Libelle;
        public Genre Genre;
        public string[] Arguments;      // arguments passes a php
        public string Executable;       // a defaut, php
        public string Dossier;          // a defaut, la racine du site
        public int Secondes;
        /// <summary>
        /// Time of the last start, not of its end. MinValue means never, so a periodic task runs on
        /// the first tick.
        /// </summary>
        public DateTime DerniereExecution = DateTime.MinValue;
        /// <summary>
        /// Restart delay in seconds. It is doubled on quick failures up to 900 and reset to 15
        /// after five stable minutes.
        /// </summary>
        public int Attente = 15;        // secondes avant une nouvelle tentative
        /// <summary>
        /// Set only for permanent tasks; periodic runs are waited on instead.
        /// </summary>
        public Process Processus;
        /// <summary>
        /// Counts every start, the first one included.
        /// </summary>
        public int Relances;
        public string DernierResultat = "jamais lancee";

        /// <summary>
        /// Builds this task's entry in the state file. HasExited can throw, so any exception counts
        /// as not running. pid appears only when running, and last_run stays null until the first
        /// start.
        /// </summary>
        public Dictionary<string, object> Decrire()
        {
            Dictionary<string, object> trace = new Dictionary<string, object>();
            trace["name"] = Nom;
            trace["label"] = Libelle;
            trace["kind"] = Genre == Genre.Permanente ? "permanent" : "periodic";
            trace["last_run"] = DerniereExecution == DateTime.MinValue ? (object)null : DerniereExecution.ToString("o", CultureInfo.InvariantCulture);
            trace["last_result"] = DernierResultat;
            trace["restarts"] = Relances;
            bool vivant = false;
            try { vivant = Processus != null && !Processus.HasExited; } catch (Exception) { }
            trace["running"] = vivant;
            trace["pid"] = vivant ? (object)Processus.Id : null;
            return trace;
        }
    }
}

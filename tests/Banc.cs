/*
 * Base class for the tests, giving each test an empty Chemins.Base() folder and helpers to stage a
 * site, settings and a local registry. The constructor moves any existing folder aside and creates
 * a fresh one. Dispose kills the registry processes this test started, deletes the folder and
 * moves the old one back. Because every test uses the same folder, parallel test runs are disabled
 * for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Octopus.Services.Tests
{
    /// <summary>
    /// Les tests partagent Chemins.Base() : chacun part d'un dossier vide et rend celui qu'il a trouve.
    /// </summary>
    public abstract class Banc : IDisposable
    {
        private static readonly string Base = Chemins.Base();
        /// <summary>
        /// The sibling folder where real data waits while a test runs.
        /// </summary>
        private static readonly string Avant = Base + ".avant-tests";
        /// <summary>
        /// Registry servers started by this instance, killed in Dispose.
        /// </summary>
        private readonly List<Process> _registres = new List<Process>();

        protected Banc()
        {
            // Moving rather than deleting keeps whatever was there, and Dispose restores it.
            if (Directory.Exists(Base)) Directory.Move(Base, Avant);
            Directory.CreateDirectory(Base);
        }

        public void Dispose()
        {
            // Failures are ignored, for instance when a server has already exited.
            foreach (Process registre in _registres) { try { registre.Kill(); registre.WaitForExit(); } catch (Exception) { } }
            // The test folder must be gone before the move back, because Directory.Move fails when
            // the target exists.
            Directory.Delete(Base, true);
            if (Directory.Exists(Avant)) Directory.Move(Avant, Base);
        }

        protected static string Depot()
        {
            // Walks up from the test binary's folder until one contains stubs, which is taken as
            // the repository root.
            string dossier = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dossier, "stubs"))) dossier = Path.GetDirectoryName(dossier);
            return dossier;
        }

        protected static void Site(string coeur, string chemin = null)
        {
            // By default the site points at stubs/site; the core argument sets the installed
            // version the service compares against.
            Fichiers.EcrireJson(Chemins.EtatDuSite(), new Dictionary<string, object>
            {
                { "path", chemin ?? Path.Combine(Depot(), "stubs", "site") }, { "core", coeur }, { "channel", "stable" }, { "client_id", "test" }
            });
        }

        /// <summary>
        /// Le site de stubs/, dont chaque commande qui rend la main ecrit d'abord 240 Ko d'avertissements sur sa sortie
        /// d'erreur ; les taches permanentes, que le service tue en partant, n'ecrivent plus apres la fin du test.
        /// </summary>
        protected static void SiteBavard(string coeur)
        {
            // Builds a wrapper artisan in Base/site that runs the real stub after its noise. Each
            // warning line is 60 bytes, so 4000 of them make 240000 bytes on stderr.
            string dossier = Path.Combine(Chemins.Base(), "site");
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "artisan"), "<?php if (!in_array($argv[1], ['queue:work', 'reverb:start'])) fwrite(STDERR, str_repeat(\"PHP Deprecated:  Creation of dynamic property is deprecated\\n\", 4000));\n"
                + "require '" + Path.Combine(Depot(), "stubs", "site", "artisan") + "';\n");
            Site(coeur, dossier);
        }

        protected static void Reglages(string registre)
        {
            // The registry URL the service checks, with a five-minute check interval.
            Fichiers.EcrireJson(Chemins.Reglages(), new Dictionary<string, object> { { "registry", registre }, { "check_minutes", 5 } });
        }

        /// <summary>
        /// Sert un dossier sur la boucle locale, comme le registre de l'editeur.
        /// </summary>
        protected string Registre(string dossier)
        {
            // Binding port 0 lets the system pick a free port, and stopping the listener frees it
            // for python to bind.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            ProcessStartInfo infos = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + dossier + "\"");
            infos.UseShellExecute = false;
            infos.RedirectStandardError = true;
            infos.RedirectStandardOutput = true;
            _registres.Add(Process.Start(infos));
            string url = "http://127.0.0.1:" + port;
            // Polls up to 10 seconds until the server answers, so a server that never starts fails
            // the test here.
            Assert.True(Attendre(() => { try { Reseau.Client().DownloadString(url); return true; } catch (WebException) { return false; } }, 10));
            return url;
        }

        protected string Registre()
        {
            return Registre(Path.Combine(Depot(), "stubs", "registry"));
        }

        protected static bool Attendre(Func<bool> condition, int secondes)
        {
            // The condition is evaluated at least once, even with zero seconds, and then every 200
            // ms until it holds or the deadline passes.
            DateTime fin = DateTime.Now.AddSeconds(secondes);
            while (!condition())
            {
                if (DateTime.Now > fin) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Le service le temps d'une action, arrete quoi qu'il arrive.
        /// </summary>
        protected static void AvecLeService(Action action)
        {
            Superviseur superviseur = new Superviseur();
            // Arreter runs in the finally block, so it is called even when Demarrer or the action
            // throws.
            try { superviseur.Demarrer(); action(); }
            finally { superviseur.Arreter(); }
        }

        protected static bool Controle()
        {
            // Returns true once checked_at is no longer empty, that is once the service has
            // completed a check, within 20 seconds.
            return Attendre(() => Fenetre.Champ(Etat(), "checked_at") != "", 20);
        }

        protected static Dictionary<string, object> Etat()
        {
            return Fichiers.LireJson(Chemins.Etat());
        }

        protected static Dictionary<string, object> SiteDeLEtat()
        {
            // The cast throws if the state has no "site" entry.
            return (Dictionary<string, object>)Etat()["site"];
        }
    }
}

/*
 * Runs the site's artisan command through PHP and recovers a JSON result from what it prints. Php
 * picks the interpreter from the site state file. Artisan starts that interpreter in the site
 * folder, quoting each argument through Echapper, and returns the combined output together with an
 * exit code. Json then extracts the last complete JSON object line from that output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Octopus.Services
{
    /// <summary>
    /// Lancement d'artisan : php du site lu dans son état, sinon php du PATH.
    /// </summary>
    internal static class SiteCommande
    {
        /// <summary>
        /// Uses the "php" entry of the site state only when it is non-empty and names an existing
        /// file. Otherwise the bare name "php" is returned, to be found on the PATH when the
        /// process starts.
        /// </summary>
        public static string Php()
        {
            Dictionary<string, object> etat = Fichiers.LireJson(Chemins.EtatDuSite());
            if (etat != null && etat.ContainsKey("php"))
            {
                string php = Convert.ToString(etat["php"], CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(php) && File.Exists(php)) return php;
            }
            return "php";
        }

        /// <summary>
        /// Sets code to the process exit code. It is -1 when no site exists, -2 when the run
        /// outlasts secondes seconds and is killed, and -3 when starting or reading fails, in which
        /// case the exception message is returned.
        /// </summary>
        public static string Artisan(string[] arguments, out int code, int secondes)
        {
            EtatSite site = EtatSite.Lire();
            if (!site.Existe()) { code = -1; return "Aucun site OCTOPUS sur cette machine."; }

            ProcessStartInfo infos = new ProcessStartInfo();
            infos.FileName = Php();
            infos.WorkingDirectory = site.Chemin;
            infos.UseShellExecute = false;
            infos.CreateNoWindow = true;
            infos.RedirectStandardOutput = true;
            infos.RedirectStandardError = true;
            infos.StandardOutputEncoding = Encoding.UTF8;
            infos.StandardErrorEncoding = Encoding.UTF8;
            StringBuilder ligne = new StringBuilder("artisan");
            foreach (string argument in arguments) ligne.Append(" \"").Append(Echapper(argument)).Append('"');
            infos.Arguments = ligne.ToString();

            try
            {
                using (Process processus = Process.Start(infos))
                {
                    // Both streams are drained asynchronously before waiting, so a child that
                    // fills one redirected pipe cannot stall while this side waits for it to exit.
                    Task<string> sortie = processus.StandardOutput.ReadToEndAsync();
                    Task<string> erreurs = processus.StandardError.ReadToEndAsync();
                    if (!processus.WaitForExit(secondes * 1000))
                    {
                        try { processus.Kill(); } catch (Exception) { }
                        code = -2;
                        return "La commande n'a pas rendu la main.";
                    }
                    code = processus.ExitCode;
                    return string.IsNullOrEmpty(erreurs.Result) ? sortie.Result : sortie.Result + Environment.NewLine + erreurs.Result;
                }
            }
            catch (Exception e)
            {
                code = -3;
                return e.Message;
            }
        }

        /// <summary>
        /// Échappe un argument pour qu'il reste un seul argument entre guillemets.
        /// </summary>
        private static string Echapper(string argument)
        {
            // Backslashes only matter just before a quote. For example, the input a\"b has one
            // backslash before the quote, which gives 1*2+1 = 3 backslashes and then the quote:
            // a\\\"b.
            StringBuilder sortie = new StringBuilder();
            int barres = 0;
            foreach (char c in argument ?? "")
            {
                if (c == '\\') { barres++; continue; }
                if (c == '"') sortie.Append('\\', barres * 2 + 1).Append('"');
                else sortie.Append('\\', barres).Append(c);
                barres = 0;
            }
            // Trailing backslashes are doubled because Artisan adds a closing quote right after
            // them. For example, C:\dir\ becomes C:\dir\\, so that quote still closes the
            // argument.
            sortie.Append('\\', barres * 2);
            return sortie.ToString();
        }

        /// <summary>
        /// On cherche la dernière ligne JSON entière de la sortie.
        /// </summary>
        public static Dictionary<string, object> Json(string sortie)
        {
            if (string.IsNullOrEmpty(sortie)) return null;
            string[] lignes = sortie.Split(new char[] { '\n' });
            // Scans from the last line back. For the output "Migrating\n{\"ok\":true}\n", the
            // empty final piece is skipped and the brace line is returned. Lines that fail to
            // parse are passed over, and null comes back when none succeeds.
            for (int i = lignes.Length - 1; i >= 0; i--)
            {
                // Trim also strips the \r left by \r\n endings, since the split is on \n only.
                string ligne = lignes[i].Trim();
                if (!ligne.StartsWith("{") || !ligne.EndsWith("}")) continue;
                try { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(ligne); }
                catch (Exception) { }
            }
            return null;
        }
    }

}

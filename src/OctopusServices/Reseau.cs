/*
 * Builds WebClient instances with a fixed user agent and UTF-8 decoding, and downloads a URL to
 * parse its JSON object into a dictionary; network and parse errors reach the caller.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Octopus.Services
{
    internal static class Reseau
    {
        public static WebClient Client()
        {
            WebClient c = new WebClient();
            c.Headers["User-Agent"] = "OctopusServices/1.5.0";
            c.Encoding = Encoding.UTF8;
            return c;
        }

        public static Dictionary<string, object> LireJson(string url)
        {
            using (WebClient c = Client())
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(c.DownloadString(url));
        }
    }
}

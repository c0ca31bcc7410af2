/*
 * Hosts the supervisor as a Windows service: start creates and starts a fresh supervisor, and both
 * stop and system shutdown go through Arreter. The supervisor works from its own timer, so OnStart
 * returns at once.
 */
using System.ServiceProcess;

namespace Octopus.Services
{
    /// <summary>
    /// La vie sous SCM : rien a faire dans services.msc.
    /// </summary>
    internal sealed class ServiceOctopus : ServiceBase
    {
        public const string Nom = "OctopusServices";
        private Superviseur _superviseur;

        public ServiceOctopus()
        {
            ServiceName = Nom;
            CanShutdown = true;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            _superviseur = new Superviseur();
            _superviseur.Demarrer();
        }

        protected override void OnStop()
        {
            if (_superviseur != null) _superviseur.Arreter();
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}

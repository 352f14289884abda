/*
 * Supplies fixed host setup values: an empty handler factory path, UI files under "ui", script
 * modules under "js/modules", and no extra routes or container registrations.
 */
using Funq;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints.Support;

namespace RalmeNex.Web.Services.Common
{
    //------------------------------------------------------------------------
    public class BasicWebsiteSetupProvider : IAppHostSetupProvider
    {
        public string HandlerFactoryPath { get { return string.Empty; } }

        public string RootSubdirectory { get { return "ui"; } }
        public string ModulesSubdirectory { get { return "js/modules"; } }

        public void RegisterRoutes(HttpListenerBase host){}
        public void InjectDependencies(Container container) { }
    }
}

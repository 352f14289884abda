/*
 * Host setup contract: the directory names the UI and website services resolve files against, plus
 * hooks for registering routes and wiring dependencies into the Funq container.
 */
namespace RalmeNex.Web.Services.Common
{
   using System.Collections.Generic;
   using System.Reflection;
   using Funq;
   using ServiceStack.WebHost.Endpoints.Support;

   public delegate IEnumerable<MethodInfo> FindStartupMethods(System.Type t);

   public interface IAppHostSetupProvider
   {
      string HandlerFactoryPath { get; }
      string RootSubdirectory { get; }
      string ModulesSubdirectory { get; }
      void RegisterRoutes(HttpListenerBase host);
      void InjectDependencies(Container container);
   }
}

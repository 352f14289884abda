/*
 * Builds the start-up payload for the UI: a list of tabs plus service paths and a signaling port.
 * Any first gathers tabs from *.tab files under the modules directory, then appends the JSON list
 * in uiconfig.tabs, keeping that order. It then overlays the paths and port from uiconfig.json.
 * Every file lookup starts at the application base directory plus SetupProvider.RootSubdirectory,
 * so SetupProvider must be set before Any runs.
 */
namespace RalmeNex.Web.Services.Common.Dto
{
   using System.Collections.Generic;

   public class UIInitResponse : Response
   {
      public UIInitResponse(string requestId) : base(requestId)
      {
         Tabs = new List<Tab>();
      }

      public List<Tab> Tabs { get; set; }
      public string AdminServicePath { get; set; }
      public string WebServicePath { get; set; }
      public string MgmtServicePath { get; set; }
      public int SignalingPort { get; set; }
   }
}

namespace RalmeNex.Web.Services.Common.Dto
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using ServiceStack.ServiceHost;
   using ServiceStack.ServiceInterface;
   using ServiceStack.Text;

   public class UIInitService : Service
   {
      public object Any(UIInit request)
      {
         UIInitResponse response = new UIInitResponse(request.Id);


         List<Tab> tabs = new List<Tab>();
         tabs.AddRange(getTabModules());
         tabs.AddRange(getTabModules("uiconfig.tabs"));
         response.Tabs = tabs;

         Properties props = getPropertiesObject("uiconfig.json");
         if (props != null)
         {
            response.AdminServicePath = props.AdminServicePath;
            response.MgmtServicePath = props.MgmtServicePath;
            response.WebServicePath = props.WebServicePath;
            response.SignalingPort = props.SignalingPort;
         }

         // Zero means uiconfig.json was absent or gave no port, so 8181 is used.
         if (response.SignalingPort == 0)
            response.SignalingPort = 8181;

         return response;
      }

      public IAppHostSetupProvider SetupProvider { get; set; }

      /// <summary>
      /// Returns null when the file does not exist, which leaves the response paths unset.
      /// </summary>
      private Properties getPropertiesObject(string uiconfigfile)
      {
         string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            SetupProvider.RootSubdirectory, uiconfigfile);

         Properties props = null;
         FileInfo info = new FileInfo(fullPath);
         if (info.Exists)
         {
            using (StreamReader reader = info.OpenText())
            {
               props = JsonSerializer.DeserializeFromReader<Properties>(reader);
            }
         }
         return props;
      }

      /// <summary>
      /// A missing file gives an empty list, and null entries in the JSON array are dropped.
      /// </summary>
      private List<Tab> getTabModules(string uiconfigFile)
      {
         List<Tab> tabs = new List<Tab>();
         string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory
            , SetupProvider.RootSubdirectory, uiconfigFile);

         FileInfo info = new FileInfo(fullPath);
         List<Tab> arr = new List<Tab>();
         if (info.Exists)
         {
            using (StreamReader reader = info.OpenText())
            {
               arr = JsonSerializer.DeserializeFromReader<List<Tab>>(reader);
            }
         }
         foreach (Tab tab in arr)
         {
            if (tab != null)
               tabs.Add(tab);
         }
         return tabs;
      }

      /// <summary>
      /// Scans only the modules directory itself and its direct subdirectories, not deeper levels;
      /// a missing directory gives no tabs.
      /// </summary>
      private List<Tab> getTabModules()
      {
         List<Tab> tabs = new List<Tab>();
         string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
         DirectoryInfo info = new DirectoryInfo(Path.Combine(baseDirectory, SetupProvider.RootSubdirectory,
            SetupProvider.ModulesSubdirectory));

         if (info.Exists)
         {
            FileInfo[] files = info.GetFiles("*.tab");
            getTabModules(files, tabs, baseDirectory);

            DirectoryInfo[] dirs = info.GetDirectories();
            foreach (DirectoryInfo dir in dirs)
            {
               files = dir.GetFiles("*.tab");
               getTabModules(files, tabs, baseDirectory);
            }
         }
         return tabs;
      }

      private void getTabModules(FileInfo[] files, List<Tab> tabs, string rootPath)
      {
         foreach (FileInfo fi in files)
         {
            Tab tab = new Tab();
            // Replace removes every ".tab" in the name, not just the one in the extension.
            tab.Name = fi.Name.Replace(".tab", string.Empty);

            // The path is made relative to the base directory, with forward slashes and a leading
            // slash. With base C:\app\ and file C:\app\www\mods\a.tab it becomes /www/mods/a.tab.
            tab.Path = fi.FullName.Replace(rootPath, string.Empty).Replace('\\', '/');
            if (!tab.Path.StartsWith("/"))
               tab.Path = tab.Path.Insert(0, "/");
            tabs.Add(tab);
         }
      }
   }
}

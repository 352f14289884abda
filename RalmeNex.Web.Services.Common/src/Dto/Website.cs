/*
 * Serves static files from the application's root subdirectory for any request carrying a relative
 * FilePath. Any resolves the path, checks that it stays inside the root and exists, then writes
 * the file with a content type chosen from its extension. Every other case answers 404. Errors are
 * logged and rethrown.
 */
namespace RalmeNex.Web.Services.Common.Dto
{
   using System;
   using System.IO;
   using log4net;
   using ServiceStack.ServiceHost;
   using ServiceStack.ServiceInterface;
   using ServiceStack.WebHost.Endpoints.Extensions;

   public class Website
   {
      public string FilePath { get; set; }
   }

   public class WebSiteService : Service
   {
      private static ILog _log = LogManager.GetLogger(typeof(WebSiteService));

      public void Any(Website request)
      {
         try
         {
            if (string.IsNullOrEmpty(request.FilePath))
            {
               Response.StatusCode = 404;
            }
            else
            {
               string rootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory
                  ,SetupProvider.RootSubdirectory));
               if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                  rootPath += Path.DirectorySeparatorChar;

               string fullPath = Path.GetFullPath(Path.Combine(rootPath
                  ,request.FilePath));

               if (fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath))
               {
                  Response.AddHeader("Content-Type", getContentType(request.FilePath));
                  Response.WriteFile(fullPath);
               }
               else
                  Response.StatusCode = 404;
            }
            Response.End();
         }
         catch(Exception ex)
         {
            _log.Error(ex);
            throw;
         }
      }

      public IAppHostSetupProvider SetupProvider { get; set; }

      /// <summary>
      /// The lowercased extension decides the type; .tab files go out as HTML and unknown
      /// extensions as text/plain.
      /// </summary>
      private string getContentType(string fileName)
      {
         FileInfo info = new FileInfo(fileName);

         string ext = info.Extension.ToLower();
         switch (ext)
         {
            case ".htm":
            case ".html":
            case ".tab":
               return "text/html";
            case ".js":
            case ".json":
               return "application/javascript";
            case ".css":
               return "text/css";
            case ".png":
               return "image/png";
            case ".svg":
               return "image/svg+xml";
            case ".gif":
               return "image/gif";
            case ".jpg":
            case ".jpeg":
               return "image/jpeg";
            case ".xml":
               return "text/xml";
            default:
               return "text/plain";
         }
      }
   }
}

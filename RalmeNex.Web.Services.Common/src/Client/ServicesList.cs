/*
 * Fetches the JSON operations metadata from a ServiceStack host and turns each entry into a
 * ServiceListing. The constructor fixes the base URI. Retrieve issues the GET, reads the whole
 * body, parses it as a JSON array and copies the fields across. It caches the list in _services so
 * later calls skip the network.
 */
namespace RalmeNex.Web.Services.Common.Client
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Net;
   using log4net;
   using ServiceStack.ServiceClient.Web;
   using ServiceStack.Text;

   public class ServicesList
   {
      private JsonServiceClient _client;
      private List<ServiceListing> _services;

      public ServicesList(string baseUri)
      {
         _client = new JsonServiceClient(baseUri);
      }

      public List<ServiceListing> Retrieve()
      {
         // A non-null cache means an earlier call already ran, so that list is returned as is.
         if (_services == null)
            _services = new List<ServiceListing>();
         else
            return _services;

         HttpWebResponse response = null;
         try
         {
            response = _client.Get<HttpWebResponse>("/operations/metadata?format=json");
            string content;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), true))
            {
               content = reader.ReadToEnd();
               var services = JsonObject.ParseArray(content);
               foreach (JsonObject jsonService in services)
               {
                  ServiceListing service = new ServiceListing()
                  {
                     Name = jsonService["Name"],
                     ResponseName = jsonService["ResponseName"],
                     ServiceHandler = jsonService["ServiceName"],
                     Actions = jsonService["Actions"]
                  };
                  // Route takes the text between the first character and the first colon. For
                  // "a/b:c" idx is 3 and Route becomes "/b". With no colon, or a colon at position
                  // 0, Route stays null.
                  int idx = jsonService["Routes"].IndexOf(":");
                  if (idx > 0)
                     service.Route = jsonService["Routes"].Substring(1, idx - 1);
                  _services.Add(service);
               }
               return _services;
            }
         }
         finally
         {
            // Closing in finally releases the response even when reading or parsing throws.
            if (response != null)
               response.Close();
         }
      }
   }
}

namespace RalmeNex.Web.Services.Common.Dto
{
   using ServiceStack.ServiceHost;

   /// <summary>
   /// Asks for the browser interface's start-up payload (answered by <see cref="UIInitService"/>).
   /// </summary>
   public class UIInit : Request, IReturn<UIInitResponse>
   {
   }

   /// <summary>
   /// One tab of the browser interface: its name and the web path of its .tab file.
   /// </summary>
   public class Tab
   {
      public string Name { get; set; }
      public string Path { get; set; }
   }

   /// <summary>
   /// The service paths and signalling port of the browser interface, read from uiconfig.json.
   /// </summary>
   public class Properties
   {
      public string AdminServicePath { get; set; }
      public string MgmtServicePath { get; set; }
      public string WebServicePath { get; set; }
      public int SignalingPort { get; set; }
   }
}

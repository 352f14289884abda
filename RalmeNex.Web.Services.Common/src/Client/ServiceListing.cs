/*
 * Plain data holder for one service entry built from operations metadata; ToString renders it as
 * the name followed by the route in parentheses.
 */
namespace RalmeNex.Web.Services.Common.Client
{
   public class ServiceListing
   {
      public ServiceListing() { }

      public string Name { get; set; }
      public string Route { get; set; }
      public string ResponseName { get; set; }
      public string ServiceHandler { get; set; }
      public string Actions { get; set; }

      public override string ToString()
      {
         return string.Format("{0} ({1})", Name, Route);
      }
   }
}

/*
 * Answers GET /holidays with a table of every member of the RalmeNex.Holidays enum, keyed by
 * numeric value with the member name as text. The handler times its own work and reports the
 * elapsed TimeSpan as a string in the response's process status.
 */
namespace RalmeNex.Web.Services.Common.Dto
{
   using System.Collections.Generic;

   public class HolidaysResponse : Response
   {
      public HolidaysResponse(string requestId)
         : base(requestId)
      {
      }

      public Dictionary<int, string> Holidays { get; set; }
   }
}

namespace RalmeNex.Web.Services.Common.Dto
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using log4net;
   using ServiceStack.ServiceHost;
   using ServiceStack.ServiceInterface;

   [Route("/holidays", "GET")]
   public class Holidays : Request, IReturn<HolidaysResponse>
   {
   }

   public class HolidaysService : Service
   {
      private static ILog _log = LogManager.GetLogger(typeof(HolidaysService));

      public object Get(Holidays request)
      {
         var stopWatch = new Stopwatch();
         stopWatch.Start();
         HolidaysResponse ret = new HolidaysResponse(request.Id);
         ret.Holidays = new Dictionary<int, string>();
         // A member named X with value 3 becomes the entry 3 -> "X" in the returned dictionary.
         foreach (int tz in Enum.GetValues(typeof(RalmeNex.Holidays)))
         {
            ret.Holidays.Add(tz, Enum.GetName(typeof(RalmeNex.Holidays), tz));
         }
         stopWatch.Stop();
         ret.ProcessStatus.Duration = stopWatch.Elapsed.ToString();
         return ret;
      }
   }
}

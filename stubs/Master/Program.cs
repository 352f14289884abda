// Stand-in for the administration master, the server that the admin agents report to and that
// commands them; it is not part of this repository. It answers an agent's Heartbeat and the NCR
// NotifyAptraEvent, each with a successful response, and prints what it received.
using System;
using System.Threading;
using RalmeNex.Administration.Dto;
using RalmeNex.Administration.NcrAtm.Dto;
using ServiceStack.ServiceInterface;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints;

namespace Master
{
    public class MasterService : Service
    {
        public object Post(Heartbeat request)
        {
            Print("Heartbeat", request);
            var response = RalmeNex.Rpc.Response.Start<HeartbeatResponse>(request, HeartbeatResponse.Create);
            response.End();
            return response;
        }

        public object Post(NotifyAptraEvent request)
        {
            Print("NotifyAptraEvent", request);
            var response = RalmeNex.Rpc.Response.Start<NotifyAptraEventResponse>(request, NotifyAptraEventResponse.Create);
            response.End();
            return response;
        }

        private static void Print(string name, object request)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, name, JsonSerializer.SerializeToString(request, request.GetType()));
        }
    }

    public class MasterHost : AppHostHttpListenerBase
    {
        public MasterHost() : base("master", typeof(MasterService).Assembly) { }

        public override void Configure(Funq.Container container) { }
    }

    public static class Program
    {
        /// <summary>Listens on the URL given (default http://127.0.0.1:8080/) until the process is ended.</summary>
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            var host = new MasterHost();
            host.Init();
            host.Start(url);
            Console.WriteLine("Master stand-in listening on {0}", url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

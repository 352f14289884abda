using System;
using System.Diagnostics;
using RalmeNex.Rpc;
using log4net;
using log4net.Appender;
using ServiceStack.Common;
using ServiceStack.ServiceInterface;
using ServiceStack.WebHost.Endpoints;
using ServiceStack.WebHost.Endpoints.Extensions;
using RalmeNex.Security;

namespace RalmeNex.Web.Services.Common
{
    public static class ServiceExtensions
    {
        #region Public Methods and Operators

        public static T Resolve<T>(this Service service)
        {
            IAppHost appHost = service.GetAppHost();
            var listener = appHost as AppHostHttpListenerBase;
            if ( listener != null )
            {
                return listener.Container.Resolve<T>();
            }
            var host = appHost as AppHostBase ?? AppHostBase.Instance;
            return host.Container.Resolve<T>();
        }

        public static void Register<T>(this Service service, T obj)
        {
            IAppHost appHost = service.GetAppHost();
            var host = appHost as AppHostBase;
            if ( host == null )
            {
                var listener = appHost as AppHostHttpListenerBase;
                if ( listener != null )
                {
                    listener.Container.Register<T>(obj);
                }
            }
            else
            {
                host.Container.Register<T>(obj);
            }
        }
        #endregion


        #region Public Delegates

        // Delegates (1) 

        /// <summary>
        /// A delegate for performing service operations that need to respond with modified request/response
        /// data values.  (e.g. Service responses provide descriptive info via an embedded ProcessStatus
        /// instance.)
        ///
        /// </summary>
        /// <typeparam name="T"> Expected type of data in the service request instance.</typeparam>
        /// <typeparam name="U">Return type of the data to the originator of the request.</typeparam>
        /// <param name="request">Data related to a request operation (e.g. query to  perform, data to update).</param>
        /// <param name="response">A response instance with data related to the request operation's success or failure.</param>
        public delegate void HandleRequest<T, U>(T request, ref U response)
            where T : Common.Request
            where U : Common.Response;
        #endregion


        #region Methods

        /// <summary>
        /// Generic service operation handling method for those services that require injection of service
        /// response operations AND service request/response data.
        ///
        /// This method will make no changes to the request instance.
        /// </summary>
        /// <typeparam name="T">Request instance data type that may be updated by the operation.</typeparam>
        /// <typeparam name="U">Response instance data type that will ultimately be returned to the originator of the request.</typeparam>
        /// <param name="svc">Instance of the service response method encapsulation object that is managing the request (reference to 'this' in a service class).</param>
        /// <param name="request">Specific request type/operation (i.e. value to pass into the actual service).</param>
        /// <param name="handler">Service operation to call. (lambda expression 'e => handler(req, ref resp)' style calls supported).</param>
        /// <returns>The converted response type as an 'object' instance.</returns>
        public static object Any<T, U>(
            this Service svc,
            T request,
            HandleRequest<T, U> handler,
            ILog log
            )
            where T : Common.Request
            where U : Common.Response, new()
        {
          Stopwatch stopwatch = new Stopwatch();
          stopwatch.Start();

          U response = new U();
          try
          {
            handler(request, ref response);
          }
          catch (Exception ex)
          {
            log.Error(ex);
            response.ProcessStatus = new ProcessStatus(ex);
          }

          stopwatch.Stop();

          response.RequestId = request.Id;
          response.ProcessStatus.Duration = stopwatch.Elapsed.ToString();

          return response;
        }
        #endregion
    }
}

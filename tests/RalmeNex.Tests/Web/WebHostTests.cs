using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RalmeNex.Web.Services.Common;
using RalmeNex.Web.Services.Common.Dto;
using ServiceStack.ServiceClient.Web;
using Xunit;

namespace RalmeNex.Tests.Web
{
    /// <summary>
    /// 016's host as the admin agent makes it (Create with the service assemblies and a setup
    /// provider, then Start), on a loopback port, serving the site folder "ui" of
    /// <see cref="BasicWebsiteSetupProvider"/> under the application folder.
    /// </summary>
    public class WebHostFixture : IDisposable
    {
        public WebHostFixture()
        {
            UiFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
            Directory.CreateDirectory(Path.Combine(UiFolder, "js", "modules", "admin"));
            File.WriteAllText(Path.Combine(UiFolder, "js", "modules", "status.tab"), "<div>status</div>");
            File.WriteAllText(Path.Combine(UiFolder, "js", "modules", "admin", "users.tab"), "<div>users</div>");
            File.WriteAllText(Path.Combine(UiFolder, "uiconfig.tabs"), "[{\"Name\":\"reports\",\"Path\":\"/ext/reports.tab\"}]");
            File.WriteAllText(Path.Combine(UiFolder, "uiconfig.json"),
                "{\"AdminServicePath\":\"/admin\",\"MgmtServicePath\":\"/mgmt\",\"WebServicePath\":\"/web\",\"SignalingPort\":9191}");
            File.WriteAllText(Path.Combine(UiFolder, "index.html"), "<html>home</html>");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outside-ui.txt"), "secret");

            BaseUrl = string.Format("http://127.0.0.1:{0}/", FreePort());
            Host = DynamicLongRunningAppHostHttpListener.Create("test", false,
                new[] { typeof(HolidaysService).Assembly }, new BasicWebsiteSetupProvider());
            Host.Start(BaseUrl);
        }

        public string UiFolder { get; private set; }

        public string BaseUrl { get; private set; }

        public DynamicLongRunningAppHostHttpListener Host { get; private set; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(UiFolder, true);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outside-ui.txt"));
        }
    }

    public class WebHostTests : IClassFixture<WebHostFixture>
    {
        private readonly WebHostFixture _fixture;

        public WebHostTests(WebHostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void HolidaysRouteListsTheHolidayEnum()
        {
            var response = new JsonServiceClient(_fixture.BaseUrl).Get<HolidaysResponse>("/holidays");

            Assert.True(response.IsSuccessful);
            Assert.Equal(Enum.GetNames(typeof(RalmeNex.Holidays)), response.Holidays.Values.ToArray());
            Assert.Equal("IndependenceDay", response.Holidays[(int)RalmeNex.Holidays.IndependenceDay]);
            Assert.NotNull(response.ProcessStatus.Duration);
        }

        [Fact]
        public void UIInitGivesTheModuleTabsThenTheListedTabsAndTheUiconfigProperties()
        {
            var request = new UIInit();
            UIInitResponse response = new JsonServiceClient(_fixture.BaseUrl).Post(request);

            Assert.Equal(request.Id, response.RequestId);
            Assert.Equal(new[] { "status:/ui/js/modules/status.tab", "users:/ui/js/modules/admin/users.tab", "reports:/ext/reports.tab" },
                response.Tabs.Select(t => t.Name + ":" + t.Path).ToArray());
            Assert.Equal("/admin", response.AdminServicePath);
            Assert.Equal("/mgmt", response.MgmtServicePath);
            Assert.Equal("/web", response.WebServicePath);
            Assert.Equal(9191, response.SignalingPort);
        }

        [Fact]
        public void WebsiteServesAFileOfItsRootAndRefusesAPathThatClimbsOut()
        {
            var client = new JsonServiceClient(_fixture.BaseUrl);
            using (HttpWebResponse page = client.Get<HttpWebResponse>("/json/syncreply/Website?FilePath=index.html"))
            using (var reader = new StreamReader(page.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.StartsWith("text/html", page.ContentType);
                Assert.Equal("<html>home</html>", reader.ReadToEnd());
            }

            foreach (string path in new[] { "../outside-ui.txt", "missing.html" })
            {
                var refused = Assert.Throws<WebException>(() => client.Get<HttpWebResponse>("/json/syncreply/Website?FilePath=" + System.Uri.EscapeDataString(path)));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)refused.Response).StatusCode);
            }
        }

        [Fact]
        public void ResponseKeepsTheErrorOfItsExceptionAcrossJson()
        {
            var response = new HolidaysResponse("r1");
            response.SetException(new InvalidOperationException("boom"));

            Assert.False(response.IsSuccessful);
            var back = ServiceStack.Text.JsonSerializer.DeserializeFromString<HolidaysResponse>(ServiceStack.Text.JsonSerializer.SerializeToString(response));
            Assert.Equal("-1", back.ResponseStatus.ErrorCode);
            Assert.Equal("boom", back.ResponseStatus.Message);
            Assert.False(back.IsSuccessful);
        }

        [Fact]
        public void ListenerPrefixesWithAWildcardHostGiveTheirPort()
        {
            Assert.Equal(8082, new RalmeNex.Web.Services.Common.Uri("http://+:8082/").Port);
            Assert.Equal("*", new RalmeNex.Web.Services.Common.Uri("http://*:8082/").Host);
            var master = new RalmeNex.Web.Services.Common.Uri("https://master.example/api");
            Assert.Equal("master.example", master.Host);
            Assert.Equal(443, master.Port);
            Assert.Throws<UriFormatException>(() => new RalmeNex.Web.Services.Common.Uri("master:8080"));
        }

        [Fact]
        public void ExtendedUserWithMobileEnabledKeepsItsLocation()
        {
            var user = new RalmeNex.SecurityManagement.MembershipUserExtended("Ann", "Lee", true, 7, "AspNetSqlMembershipProvider", "ann",
                Guid.NewGuid(), "ann@example.com", null, null, true, false, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now);

            Assert.Equal(7, user.MobileLocationId);
        }

        [Fact]
        public async Task AuditsOfOneContextAtOnceAreAllWritten()
        {
            var request = new AuditableRequest { Context = "audit-" + Guid.NewGuid().ToString("N"), ActionId = "act" };
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audits", request.Context);
            try
            {
                await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() => AuditableRequest.AuditActivityAsync(request, "entry " + i))));

                Assert.Equal(20, File.ReadAllLines(file).Length);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Security;
using RalmeNex.Transfer.FileServer.Dto;
using ServiceStack.Text;
using Xunit;

namespace RalmeNex.Tests.Transfer
{
    /// <summary>
    /// The HTTP download, list and upload service of the agent's listener, behind [PrincipalDemand]: the
    /// forms ticket is made as the web sign-in makes it (FormsAuthentication.Encrypt with the machine key of
    /// the shipped App.config), and its user is looked up in the shipped store file.
    /// </summary>
    public class SecuredTransferTests
    {
        /// <summary>
        /// The shipped config with the root folder under the test's folder and the shipped store file. Outside
        /// a process's first AppDomain, Mono's System.Web reads the system.web sections (machine key, forms,
        /// Groups) from System.Web.dll.config in the domain's base folder, not from the domain's config file:
        /// the config is written there too while the test runs.
        /// </summary>
        private static void RunInSecuredHost(CrossAppDomainDelegate step)
        {
            string webConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Web.dll.config");
            try
            {
                TransferTests.RunInHost(step, (config, dir) =>
                {
                    config = config.Replace("value=\"Files\"", "value=\"" + Path.Combine(dir, "files") + "\"")
                        .Replace("Data Source=FileServerAuthorization.xml", "Data Source=" + Path.Combine(TransferTests.Root, "RalmeNex.FileServerService", "FileServerAuthorization.xml"));
                    File.WriteAllText(webConfig, config);
                    return config;
                });
            }
            finally
            {
                File.Delete(webConfig);
            }
        }

        private static WebClient Client(string user, int minutes = 30)
        {
            var client = new WebClient();
            if (user != null)
                client.Headers[HttpRequestHeader.Cookie] = FormsAuthentication.FormsCookieName + "="
                    + FormsAuthentication.Encrypt(new FormsAuthenticationTicket(user, false, minutes));
            return client;
        }

        private static void AssertNotAuthenticated(Action call)
        {
            var response = (HttpWebResponse)Assert.Throws<WebException>(call).Response;
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("Not Authenticated", response.StatusDescription);
        }

        [Fact]
        public void SignedInUserUploadsListsAndDownloads()
        {
            RunInSecuredHost(() => TransferTests.WithHost((url, dir) =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "files"));
                string local = Path.Combine(dir, "report.csv");
                File.WriteAllText(local, "a,b\n1,2\n");

                Client("atmoperator").UploadFile(url + "uploadfile?FileName=report.csv&format=json", "POST", local);
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(dir, "files", "report.csv")));

                var list = JsonSerializer.DeserializeFromString<GetFileListResponse>(Client("atmoperator").DownloadString(url + "getfilelist?format=json"));
                Assert.True(list.IsSuccessful, list.ProcessStatus.Message);
                Assert.Equal(new[] { "report.csv" }, list.Files.Select(f => f.Name));

                Assert.Equal(File.ReadAllBytes(local), Client("atmoperator").DownloadData(url + "downloadfile?FileName=report.csv"));
            }));
        }

        [Fact]
        public void CallWithoutAValidTicketIsNotAuthenticated()
        {
            RunInSecuredHost(() => TransferTests.WithHost((url, dir) =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "files"));
                string local = Path.Combine(dir, "report.csv");
                File.WriteAllText(local, "a,b\n");

                AssertNotAuthenticated(() => Client(null).UploadFile(url + "uploadfile?FileName=report.csv&format=json", "POST", local));
                Assert.False(File.Exists(Path.Combine(dir, "files", "report.csv")));
                AssertNotAuthenticated(() => Client("atmoperator", -1).DownloadString(url + "getfilelist?format=json"));
            }));
        }

        [Fact]
        public void UserTheStoreDoesNotListIsNotAuthenticated()
        {
            RunInSecuredHost(() => TransferTests.WithHost((url, dir) =>
            {
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "files")).FullName, "a.txt"), "a");

                AssertNotAuthenticated(() => Client("stranger").DownloadData(url + "downloadfile?FileName=a.txt"));
            }));
        }
    }
}

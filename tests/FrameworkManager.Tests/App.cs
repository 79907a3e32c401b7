using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Dao;
using Xunit;

namespace FrameworkManager.Tests
{
    /// <summary>
    /// Starts the program with the README's start command on a free port and a fresh database
    /// of its own, once for all tests; stops it at the end.
    /// </summary>
    public class App : IDisposable
    {
        /// <summary>FM_TEST_DATABASE names another test database, for runs side by side.</summary>
        public static readonly string Database = Environment.GetEnvironmentVariable("FM_TEST_DATABASE") ?? "framework_manager_test";
        public static readonly string Root = FindRoot();
        public readonly int Port;

        public App()
        {
            Port = FreePort();
            Environment.SetEnvironmentVariable("FM_DATABASE", Database);
            Run("pg_ctlcluster", "15 main start");
            Run("su", "postgres -c \"dropdb --if-exists " + Database + "\"");
            Run(Path.Combine(Root, "start.sh"), "");
            using (var client = new Client(this))
            {
                for (var i = 0; i < 120 && client.Status("/Account/Login") != HttpStatusCode.OK; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        /// <summary>The first column of the first row of a query on the test database; the values
        /// bind @id, @p1, @p2 and so on.</summary>
        public object Scalar(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection("Host=127.0.0.1;Database=" + Database + ";Username=framework_manager;Password=framework_manager"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue(i == 0 ? "id" : "p" + i, values[i]);
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>Saves a test framework: version 1, available now, of Head Office unless organisation
        /// is given; SaveFrameworkTemplate also saves its root competency.</summary>
        public static FrameworkTemplate SaveFramework(string name, FrameworkTemplate.FrameworkStatus status = FrameworkTemplate.FrameworkStatus.Draft,
            Guid? organisation = null, bool master = false, DateTime? expiry = null, FrameworkTemplate.FrameworkType type = FrameworkTemplate.FrameworkType.Manual,
            int? minLevel = 0, int? maxLevel = 4, string description = null, Guid author = default(Guid))
        {
            return new FrameworkManagerDao().SaveFrameworkTemplate(new FrameworkTemplate
            {
                Name = name, Description = description ?? name + " description", Status = status, Type = type, Version = 1, Master = master,
                Organisation = organisation ?? new Guid("10000000-0000-0000-0000-000000000001"), Author = author, ExpiryDate = expiry,
                MinLevel = minLevel, MaxLevel = maxLevel, Created = DateTimeOffset.Now, Updated = DateTimeOffset.Now, Availability = DateTime.Now
            });
        }

        /// <summary>The Id of the framework's root competency (the first by name, if it has more).</summary>
        public static Guid RootId(Guid? framework)
        {
            return new FrameworkManagerDao().GetCompetenciesByParentIdAsList(framework.Value)[0].Id.Value;
        }

        public static Competency SaveCompetency(Guid? framework, Guid? parent, string name, Guid? category = null)
        {
            return new FrameworkManagerDao().SaveCompetency(new Competency { Name = name, Framework = framework.Value, ParentId = parent, Category = category });
        }

        public void Dispose()
        {
            Run(Path.Combine(Root, "start.sh"), "stop");
        }

        private void Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["FM_PORT"] = Port.ToString();
            info.EnvironmentVariables["FM_DATABASE"] = Database;
            using (var process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port % 20000 + 20000;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App>
    {
    }

    /// <summary>A browser: keeps the sign-in cookie, follows redirects, and posts forms with the
    /// antiforgery token of the page they came from.</summary>
    public class Client : IDisposable
    {
        private readonly App _app;
        private readonly HttpClient _http;

        public Client(App app, string userName = null)
        {
            _app = app;
            _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            if (userName != null)
            {
                Post("/Account/Login", new Dictionary<string, string> { { "userName", userName } }, false);
            }
        }

        /// <summary>The path and query of the last response, after redirects.</summary>
        public string LastUrl { get; private set; }

        public HttpStatusCode Status(string path)
        {
            try { return _http.GetAsync(_app.Url(path)).Result.StatusCode; }
            catch (AggregateException) { return 0; }
        }

        public string Get(string path)
        {
            return Read(_http.GetAsync(_app.Url(path)).Result);
        }

        /// <summary>Posts the fields to path; with token, the antiforgery token of the page at path
        /// (or at from, for a script's post) goes with them.</summary>
        public string Post(string path, Dictionary<string, string> fields, bool token = true, string from = null)
        {
            var all = new List<KeyValuePair<string, string>>(fields);
            if (token)
            {
                var page = Get(from ?? path);
                all.Add(new KeyValuePair<string, string>("__RequestVerificationToken",
                    Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value));
            }
            return Read(_http.PostAsync(_app.Url(path), new FormUrlEncodedContent(all)).Result);
        }

        public string Post(string path, params string[] nameValues)
        {
            var fields = new Dictionary<string, string>();
            for (var i = 0; i < nameValues.Length; i += 2) fields[nameValues[i]] = nameValues[i + 1];
            return Post(path, fields, false);
        }

        private string Read(HttpResponseMessage response)
        {
            LastUrl = response.RequestMessage.RequestUri.PathAndQuery;
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}

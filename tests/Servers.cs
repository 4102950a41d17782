// Starts the SQL stand-in and the example site (under stubs/AspNetHost) on free loopback ports.
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Dorvatix.PermanentLinkKeeper.Tests
{
	public class SqlStandIn : IDisposable
	{
		/// <summary>
		/// Found once per process by walking up parent directories from the test binaries' folder
		/// until one holds the solution file.
		/// </summary>
		public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		public readonly string ConnectionString;
		/// <summary>
		/// Field initializers run before the constructor body, so Port is already chosen when the
		/// server is started with it.
		/// </summary>
		public readonly int Port = FreePort();
		private readonly Process process;

		public SqlStandIn()
		{
			process = Start("dotnet", Path.Combine(Root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll") + " " + Port);
			ConnectionString = "Data Source=127.0.0.1," + Port + ";User ID=sa;Password=any;Initial Catalog=any";
			// Waits for the first line the server writes, so the constructor returns only after
			// the process has printed something.
			process.StandardOutput.ReadLine();
		}

		public int Rows(int pageId, string sql = "SELECT COUNT(*) FROM dbo.tblDorvatixPermanentLinkKeeper WHERE PageId = @id")
		{
			using (var connection = new SqlConnection(ConnectionString))
			{
				var command = new SqlCommand(sql, connection);
				command.Parameters.AddWithValue("@id", pageId);
				connection.Open();
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		/// <summary>
		/// Binding to port 0 makes the system pick a free port. The listener is stopped so the
		/// child process can bind that port.
		/// </summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static Process Start(string program, string arguments)
		{
			return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
		}

		private static string FindRoot(string directory)
		{
			// Trailing slashes are trimmed so that GetDirectoryName returns the parent rather than
			// the same directory; for example, "a/b/" becomes "a".
			return File.Exists(Path.Combine(directory, "Dorvatix.PermanentLinkKeeper.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/')));
		}

		public virtual void Dispose()
		{
			process.Kill();
		}
	}

	public class Site : SqlStandIn
	{
		private readonly Process host;
		/// <summary>
		/// This port is the web host's own; the inherited Port belongs to the SQL server.
		/// </summary>
		private readonly int port = FreePort();
		private readonly string site;

		public Site()
		{
			site = Path.Combine(Path.GetTempPath(), "example-" + port);
			Directory.CreateDirectory(Path.Combine(site, "Templates"));
			Directory.CreateDirectory(Path.Combine(site, "bin"));
			foreach (string file in new[] { "Global.asax", "Edit.ashx", "Templates/Page.aspx", "Web.config" })
			{
				// Each copied file has every "14330" replaced with this instance's SQL Port.
				File.WriteAllText(Path.Combine(site, file), File.ReadAllText(Path.Combine(Root, "example", file)).Replace("14330", Port.ToString()));
			}
			foreach (string file in new[] { "Dorvatix.PermanentLinkKeeper.dll", "EPiServer.dll", "log4net.dll" })
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(site, "bin", file), true);
			}
			host = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AspNetHost.exe") + " " + port + " " + site);
			host.StandardOutput.ReadLine();
			Get("/Edit.ashx");
		}

		/// <summary>Status and, for a 301, Location of a GET, else its body.</summary>
		public Tuple<int, string> Get(string path)
		{
			var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
			// A 301 is returned as a result rather than followed, so callers can read its
			// Location.
			request.AllowAutoRedirect = false;
			HttpWebResponse response;
			try { response = (HttpWebResponse)request.GetResponse(); }
			catch (WebException e) { response = (HttpWebResponse)e.Response; }
			using (response) return Tuple.Create((int)response.StatusCode, response.StatusCode == HttpStatusCode.MovedPermanently ? response.Headers["Location"] : new StreamReader(response.GetResponseStream()).ReadToEnd());
		}

		/// <summary>An action of Edit.ashx; returns the page's id.</summary>
		public int Edit(string query)
		{
			// Parses the text before the first space of the body; a body of "42 saved" gives 42.
			return int.Parse(Get("/Edit.ashx?action=" + query).Item2.Split(' ')[0]);
		}

		/// <summary>
		/// The web host is killed first, then the SQL server, and only then is the temporary site
		/// folder deleted.
		/// </summary>
		public override void Dispose()
		{
			host.Kill();
			base.Dispose();
			Directory.Delete(site, true);
		}
	}
}

/*
 * Stand-in for xsp4, which fails to load on Mono 6.8: an HTTP listener on loopback that hands each
 * request to ASP.NET itself, Mono's System.Web, for the site folder given.
 * Usage: mono AspNetHost.exe PORT SITE_FOLDER
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

public class AspNetHost : MarshalByRefObject
{
	public static void Main(string[] args)
	{
		string site = Path.GetFullPath(args[1]);
		// ASP.NET loads this type in the site's own application domain, from the site's bin.
		File.Copy(typeof(AspNetHost).Assembly.Location, Path.Combine(site, "bin", "AspNetHost.exe"), true);
		var host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", site);
		host.Listen(int.Parse(args[0]));
	}

	public void Listen(int port)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
		while (true)
		{
			HttpRuntime.ProcessRequest(new WorkerRequest(listener.GetContext()));
		}
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}

	private class WorkerRequest : SimpleWorkerRequest
	{
		private readonly HttpListenerContext context;

		public WorkerRequest(HttpListenerContext context)
			: base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
		{
			this.context = context;
		}

		public override string GetHttpVerbName() { return context.Request.HttpMethod; }
		public override string GetUriPath() { return context.Request.Url.AbsolutePath; }
		public override string GetKnownRequestHeader(int index) { return context.Request.Headers[GetKnownRequestHeaderName(index)]; }
		public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
		public override void FlushResponse(bool finalFlush) { context.Response.OutputStream.Flush(); }
		public override void EndOfRequest() { context.Response.Close(); }

		/// <summary>
		/// statusDescription is ignored, so HttpListener sends its own reason phrase for the code
		/// instead of the description ASP.NET passes, which xsp4 sends.
		/// </summary>
		public override void SendStatus(int statusCode, string statusDescription)
		{
			context.Response.StatusCode = statusCode;
		}

		/// <summary>
		/// ASP.NET's Transfer-Encoding and Connection headers are dropped, which leaves chunking
		/// and keep-alive to HttpListener.
		/// </summary>
		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (name == "Content-Length") context.Response.ContentLength64 = long.Parse(value);
			else if (name == "Location") context.Response.RedirectLocation = value;
			else if (name != "Transfer-Encoding" && name != "Connection") context.Response.Headers[name] = value;
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			context.Response.OutputStream.Write(data, 0, length);
		}
	}
}

/*
 * Stand-in for the CMS's URL handling (not the real product): a URL builder and a rewrite
 * provider that maps "/{language}/{segment}/.../" friendly paths to and from the page store.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using EPiServer.Core;

namespace EPiServer
{
	public class UrlBuilder
	{
		public UrlBuilder(string url)
		{
			int query = url.IndexOf('?');
			Path = query < 0 ? url : url.Substring(0, query);
			QueryCollection = HttpUtility.ParseQueryString(query < 0 ? "" : url.Substring(query + 1));
		}

		public string Path { get; set; }
		public NameValueCollection QueryCollection { get; private set; }

		public Uri Uri
		{
			get { return new Uri(ToString(), UriKind.RelativeOrAbsolute); }
		}

		public override string ToString()
		{
			return QueryCollection.Count == 0 ? Path : Path + "?" + QueryCollection;
		}
	}

	public static class Global
	{
		public static UrlRewriteProvider UrlRewriteProvider { get; } = new UrlRewriteProvider();
	}

	public class UrlRewriteProvider
	{
		/// <summary>Sets the friendly path of the page in the query's epslanguage and drops the query.</summary>
		public bool ConvertToExternal(UrlBuilder url, PageReference pageLink, Encoding encoding)
		{
			string language = url.QueryCollection["epslanguage"];
			var segments = new List<string>();
			for (var page = pageLink; page != PageReference.RootPage; page = DataFactory.Instance.GetPage(page).ParentLink)
			{
				var branch = DataFactory.Instance.GetPage(page, new LanguageSelector(language)) ?? DataFactory.Instance.GetPage(page);
				segments.Insert(0, branch.URLSegment + "/");
			}
			url.Path = "/" + language + "/" + string.Concat(segments);
			url.QueryCollection.Clear();
			return true;
		}

		/// <summary>Turns a friendly path that names a stored page, ignoring case, into its internal URL.</summary>
		public bool ConvertToInternal(UrlBuilder url)
		{
			string[] segments = url.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length < 2) return false;
			var factory = DataFactory.Instance;
			PageData found = null;
			var parent = PageReference.RootPage;
			foreach (string segment in segments.Skip(1))
			{
				found = factory.GetDescendents(parent)
					.Select(r => factory.GetPage(r, new LanguageSelector(segments[0])))
					.FirstOrDefault(p => p != null && p.ParentLink == parent && string.Equals(p.URLSegment, segment, StringComparison.OrdinalIgnoreCase));
				if (found == null) return false;
				parent = found.PageLink;
			}
			url.Path = "/Templates/Page.aspx";
			url.QueryCollection["id"] = found.PageLink.ID.ToString();
			url.QueryCollection["epslanguage"] = found.LanguageBranch;
			return true;
		}
	}
}

/*
 * Intercepts incoming requests and, when a path no longer resolves to a page, looks it up among
 * recorded old addresses and answers with a 301 redirect to the page's present URL. The
 * begin-request handler skips the site root, file-like requests and paths the URL rewriter already
 * resolves, and makes sure the address table exists. It then hands the lowercased path and its
 * first segment to the lookup. The lookup returns a page only when a record is found, the page is
 * not deleted and a language can be chosen for it.
 */
using System.Configuration;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.Framework.Configuration;


namespace Dorvatix.PermanentLinkKeeper
{
	public class RedirectModule : IHttpModule
	{
		/// <summary>
		/// Lowercased absolute path of the current request, without host or query string, read
		/// afresh on each access.
		/// </summary>
		private static string IncomingUrl
		{
			get
			{
                return HttpContext.Current.Request.Url.AbsolutePath.ToLower();
			}
		}

		public void Init(HttpApplication context)
		{
			context.BeginRequest += OnBeginRequest;
		}

		private static void OnBeginRequest(object sender, EventArgs eventArgs)
		{
			// Non-empty segments of the path, e.g. "/en/about/" gives ["en", "about"]; an empty
			// array means the site root, which is never redirected.
			string[] path = IncomingUrl.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
		    if (path.Length == 0)
		    {
		        return;
		    }
		    // Matches a last segment with a letter-only extension such as "logo.png"; such
		    // requests are left alone unless they end with the configured URL rewrite extension.
		    Regex notFoundRegEx = new Regex(@"([^\s]+(?=\.([a-zA-Z]+))\.\2)");
            Match match = notFoundRegEx.Match(path[path.Length - 1]);
            if (match.Success && !path[path.Length - 1].EndsWith(Settings.Instance.UrlRewriteExtension))
            {
                return;
            }
		    
            // A true result means the rewriter maps the path to an existing page, so no redirect
            // is needed.
            bool existingPage = Global.UrlRewriteProvider.ConvertToInternal(new UrlBuilder(IncomingUrl));
		    if (existingPage)
		    {
		        return;
		    }

            string currentConnectionString = ConfigurationManager.ConnectionStrings[Settings.Instance.ConnectionStringName].ConnectionString;
            if (!RedirectDbHelper.RedirectTableExists(currentConnectionString))
            {
                RedirectDbHelper.CreateRedirectTable(currentConnectionString);
            }

			// The first segment is passed as a candidate language or host segment, which the
			// lookup may strip.
			PageData pageData = GetPageFromPath(IncomingUrl, currentConnectionString, path[0]);
		    if (pageData == null)
		    {
                return;
            }
            
		    // CompleteRequest skips the rest of the pipeline, so the page handler does not
		    // overwrite the 301 response.
		    HttpContext.Current.Response.StatusCode = 301;
		    HttpContext.Current.Response.StatusDescription = "301 Moved Permanently";
		    HttpContext.Current.Response.RedirectLocation = pageData.LinkURL;
		    HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private static PageData GetPageFromPath(string path, string connectionString, string languageCandidate)
		{
			// Ensure URL ends with a trailing "/" so we don't match "...finnishSomething" if we have a page called "finnish"
			if (!path.EndsWith("/")) path = path + "/";

            // When a configured host name ends with the first segment, that segment and its
            // leading slash are removed: "/fr-ca/about/" with segment "fr-ca" becomes "/about/",
            // the relative form that GetExternalUrl stores.
            var hostMapping = EPiServerFrameworkSection.Instance.SiteHostMapping.GetLanguageFromDomainSegment(languageCandidate);
		    if (hostMapping != null)
		    {
                path = path.Substring(1 + languageCandidate.Length);
            }
            
		    // The comparison is case-insensitive on both sides; only the first returned row is
		    // used.
		    SqlCommand sqlCommand = new SqlCommand("SELECT PageId, LanguageBranch FROM dbo.tblDorvatixPermanentLinkKeeper where lower(OldUrl) = lower(@path)");
			sqlCommand.Parameters.AddWithValue("@path", path);
			DataTable dataTable = new DataTable();
			using (sqlCommand.Connection = new SqlConnection(connectionString))
			{
				sqlCommand.Connection.Open();
				using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
				{
					sqlDataAdapter.Fill(dataTable);
				}
				sqlCommand.Connection.Close();
			}

            PageData page = null;

		    if (dataTable.Rows.Count == 0 || dataTable.Rows[0] == null)
		    {
		        return null;
		    }

			int pageId = (int)dataTable.Rows[0][0];
		    string language = (string) dataTable.Rows[0][1];
            // A matched host mapping decides the language, overriding the one stored with the old
            // address.
            if (hostMapping != null)
            {
                language = hostMapping.Language;
            }

            try
            {
                page = DataFactory.Instance.GetPage(new PageReference(pageId), LanguageSelector.Fallback(language, false));
            }
            catch (PageNotFoundException)
            {
                return null;
            }

		    if (page != null)
		    {
		        // Auto-detection must pick a language and the page must not be deleted; otherwise
		        // null is returned and the request goes on as if nothing were recorded.
		        var lsc = new LanguageSelectorContext(page);
                LanguageSelector.AutoDetect(false).SelectPageLanguage(lsc);

                //EPI returned some language to present our page in...
                if (!String.IsNullOrEmpty(lsc.SelectedLanguage) && !page.IsDeleted)
		        {
		            return page;
		        }
		    }
		    return null;
		}

		public void Dispose()
		{
		}
	}
}

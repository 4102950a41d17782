/*
 * Records and removes old page addresses in response to CMS page events. The move and publish
 * handlers decide whether a page's address is changing and pass each affected language version to
 * LogChange. LogChange stores one row per page and per descendant, using the relative external
 * URL. The delete handler removes every row for a page and its descendants. GetExternalUrl builds
 * the stored address and strips a language prefix that belongs to the host mapping.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.Framework.Configuration;
using log4net;

namespace Dorvatix.PermanentLinkKeeper
{
	public static class Constants
	{
		internal const string tableName = "dbo.tblDorvatixPermanentLinkKeeper";
	}


	public static class PermanentLinkKeeper
	{
	    private static readonly ILog log = LogManager.GetLogger("Dorvatix.PermanentLinkKeeper");

		public static void Page_Moving(object sender, PageEventArgs e)
		{
		    // Moves into the waste basket and moves of already deleted pages are not recorded.
		    // Because this runs from the moving event, before the move takes effect, the URLs
		    // logged are the addresses the page is leaving.
		    if (e.TargetLink == PageReference.WasteBasket || DataFactory.Instance.GetPage(e.PageLink).IsDeleted)
		    {
		        return;
		    }

            // Every language branch of the moved page is logged, since each one has its own
            // address.
            PageDataCollection allLanguages = DataFactory.Instance.GetLanguageBranches(e.PageLink);
		    foreach (PageData page in allLanguages)
		    {
                LogChange(page);
            }
        }

        public static void UrlSegment_Changed(object sender, PageEventArgs e)
        {
            if (PageReference.IsNullOrEmpty(e.PageLink))
            {
                return;
            }

            // The stored version in the same language is compared with the one being published;
            // only a changed URL segment triggers logging, so ordinary republishing adds no rows.
            var page = DataFactory.Instance.GetPage(e.PageLink, new LanguageSelector(e.Page.LanguageBranch));
            if (page != null && page.URLSegment != e.Page.URLSegment)
            {
                LogChange(e.Page);
            }
        }

        private static void LogChange(PageData changedPage)
        {
            // GetDescendents returns references at every depth, so the addresses of the whole
            // subtree are recorded in the changed page's language; descendants for which GetPage
            // returns null are skipped.
            var childPages = DataFactory.Instance.GetDescendents(changedPage.PageLink);

            var changedPages = new List<PageData> { changedPage };
            foreach (var pageReference in childPages)
            {
                var page = DataFactory.Instance.GetPage(pageReference, new LanguageSelector(changedPage.LanguageBranch));
                if (page == null)
                {
                    continue;
                }
                changedPages.Add(page);
            }

            string sql = string.Format("INSERT INTO {0}(OldUrl, PageId, LanguageBranch, Logged) values(@oldUrl, @pageId, @languageBranch, @logged);", Constants.tableName);

            SqlCommand sqlCommand = new SqlCommand(sql);
            sqlCommand.Connection = new SqlConnection(ConfigurationManager.ConnectionStrings[Settings.Instance.ConnectionStringName].ConnectionString);
            sqlCommand.Connection.Open();

            try
            {
                foreach (var page in changedPages)
                {
                    // The one command is reused, so parameters are cleared before each row;
                    // GetExternalUrl(false) yields the relative path that the redirect module
                    // queries.
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.AddWithValue("@oldUrl", page.GetExternalUrl(false));
                    sqlCommand.Parameters.AddWithValue("@pageId", page.PageLink.ID);
                    sqlCommand.Parameters.AddWithValue("@languageBranch", page.LanguageBranch);
                    sqlCommand.Parameters.AddWithValue("@logged", DateTime.Now);

                    // Each insert has its own try, so a failing row, such as a duplicate key, is
                    // logged at debug level and the remaining pages are still written.
                    try
                    {
                        sqlCommand.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        log.Debug(x.Message);
                    }
                }
            }
            finally
            {
                sqlCommand.Connection.Close();
            }
        }

	    public static void Page_Deleting(object sender, PageEventArgs e)
		{
			var childPages = DataFactory.Instance.GetDescendents(e.PageLink);

			// Builds one batch with a DELETE for the page and one for each descendant, removing
			// their rows in every language; the batch runs as a single command.
			string sql = "DELETE FROM dbo.tblDorvatixPermanentLinkKeeper WHERE PageId = '" + e.PageLink.ID + "';";
			foreach (var pageReference in childPages)
			{
				sql += "DELETE FROM dbo.tblDorvatixPermanentLinkKeeper WHERE PageId = '" + pageReference.ID + "';";
			}

			SqlCommand sqlCommand = new SqlCommand(sql);
			sqlCommand.Connection = new SqlConnection(ConfigurationManager.ConnectionStrings[Settings.Instance.ConnectionStringName].ConnectionString);
			sqlCommand.Connection.Open();

			try
			{
				sqlCommand.ExecuteNonQuery();
			}
			catch (Exception x)
			{
				log.Debug(x.Message);
			}
			finally
			{
				sqlCommand.Connection.Close();
			}
		}

		internal static string GetExternalUrl(this PageData pageData, bool absolute)
		{
	        // The rewrite provider converts the internal link, with the language forced through
	        // the epslanguage query value, into its external form.
	        var url = new UrlBuilder(pageData.LinkURL);
            url.QueryCollection["epslanguage"] = pageData.LanguageBranch;
            Global.UrlRewriteProvider.ConvertToExternal(url, pageData.PageLink, Encoding.UTF8);

            // The relative path is returned when absolute is false, the URL is already absolute or
            // there is no request. With site host "mydomain.ca/fr-CA", the prefix is "/fr-CA" and
            // "/fr-CA/about/" becomes "/about/". A host without "/" strips the prefix only when
            // the path starts with "/" plus the language and "/"; otherwise the prefix stays
            // empty and the path is unchanged.
            if (!absolute || url.Uri.IsAbsoluteUri || (HttpContext.Current == null))
            {
                string externalUrl = url.Path;
                var currentSiteHost = EPiServerFrameworkSection.Instance.SiteHostMapping.GetSiteHostFromLanguage(pageData.LanguageBranch);
                if (currentSiteHost != null && !String.IsNullOrEmpty(currentSiteHost.Name))
                {
                    string host = currentSiteHost.Name;
                    string hostWithoutLanguage = String.Empty;
                    if (host.Contains("/"))
                    {
                        // will match mydomain.ca/fr-CA and mydomain.ca/f2
                        hostWithoutLanguage = host.Substring(host.IndexOf("/"));
                    }
                    else if (externalUrl.StartsWith("/" + pageData.LanguageBranch + "/"))
                    {
                        hostWithoutLanguage = "/" + pageData.LanguageBranch;
                    }
                    if (externalUrl.StartsWith(hostWithoutLanguage))
                    {
                        externalUrl = externalUrl.Substring(hostWithoutLanguage.Length);
                    }
                }
                return externalUrl;
            }

            HttpRequest request = HttpContext.Current.Request;
            var fullUrl = request.Url.ToString();
            var currentDomain = fullUrl.Substring(0, fullUrl.IndexOf(request.Url.LocalPath));
            return Regex.Replace(currentDomain, ":443", string.Empty) + url.ToString();
        }
	}
}

/*
 * Exercises the link keeper through the example site and within this process. SiteTests share one
 * Site fixture that xUnit creates once for the class. Each test publishes, moves or deletes its
 * own pages through site.Edit, which gives back a page id, then requests old friendly paths with
 * site.Get and counts recorded rows with site.Rows. The tests use different top-level segments
 * from one another, so the pages that other tests leave on the shared site do not meet their
 * paths. HelperTests call the table helper against their own SqlStandIn, and the host-mapping
 * extensions against the in-process page store.
 */
using System.IO;
using System.Web;
using Dorvatix.PermanentLinkKeeper;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Configuration;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Dorvatix.PermanentLinkKeeper.Tests
{
	/// <summary>Start, move, publish, delete and redirect through the example site.</summary>
	public class SiteTests : IClassFixture<Site>
	{
		private readonly Site site;

		public SiteTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void StartCreatesTableAndAttachesHandlers()
		{
			Assert.True(RedirectDbHelper.RedirectTableExists(site.ConnectionString));
			// Renaming a page must add exactly one row for it, which needs the publish handler to
			// be attached. The table check alone would pass without that handler.
			int page = site.Edit("publish&parent=1&segment=start");
			site.Edit("publish&id=" + page + "&segment=started");
			Assert.Equal(1, site.Rows(page));
		}

		[Fact]
		public void RenameRedirectsOldUrlsOfPageAndDescendantsInEachLanguage()
		{
			int page = site.Edit("publish&parent=1&segment=old");
			int child = site.Edit("publish&parent=" + page + "&segment=child");
			// The Swedish branch gets its first segment before either rename, so both gammal and
			// old get recorded, and each must lead back to its own branch.
			site.Edit("publish&id=" + page + "&lang=sv&segment=gammal");
			site.Edit("publish&id=" + page + "&segment=new");
			site.Edit("publish&id=" + page + "&lang=sv&segment=ny");
			// Item2 must end in the internal URL with the right epslanguage. The child is never
			// renamed itself, yet its old path under old must still resolve.
			Assert.EndsWith("/Templates/Page.aspx?id=" + page + "&epslanguage=en", site.Get("/en/old/").Item2);
			Assert.EndsWith("/Templates/Page.aspx?id=" + child + "&epslanguage=en", site.Get("/en/old/child/").Item2);
			Assert.EndsWith("/Templates/Page.aspx?id=" + page + "&epslanguage=sv", site.Get("/sv/gammal/").Item2);
		}

		[Fact]
		public void MoveRedirectsOldUrlsOfPageAndChild()
		{
			int page = site.Edit("publish&parent=1&segment=moved");
			int child = site.Edit("publish&parent=" + page + "&segment=child");
			// Moving changes the friendly paths even though no segment changes, so both paths
			// under moved must still lead to their pages.
			site.Edit("move&id=" + page + "&parent=5");
			Assert.EndsWith("id=" + page + "&epslanguage=en", site.Get("/en/moved/").Item2);
			Assert.EndsWith("id=" + child + "&epslanguage=en", site.Get("/en/moved/child/").Item2);
		}

		[Fact]
		public void DeleteEndsRedirectsOfPageAndChild()
		{
			int page = site.Edit("publish&parent=1&segment=gone");
			int child = site.Edit("publish&parent=" + page + "&segment=child");
			site.Edit("publish&id=" + page + "&segment=going");
			// One rename of the parent gives one row for it and one for its child, because the
			// child's path changed too.
			Assert.Equal(2, site.Rows(page) + site.Rows(child));
			site.Get("/Edit.ashx?action=delete&id=" + page);
			Assert.Equal(0, site.Rows(page) + site.Rows(child));
			// Only a 301 counts as failure here, so any other status for the deleted path passes.
			Assert.NotEqual(301, site.Get("/en/gone/child/").Item1);
		}

		[Fact]
		public void ModuleRedirectsOnlyRecordedOldUrls()
		{
			Assert.Equal(404, site.Get("/").Item1);
			Assert.Equal(404, site.Get("/logo.png").Item1);
			Assert.Equal(200, site.Get("/en/about/team/").Item1);
			// The segment ends in .aspx, so the redirect must also work for old paths with that
			// extension.
			int page = site.Edit("publish&parent=1&segment=old.aspx");
			site.Edit("publish&id=" + page + "&segment=new.aspx");
			Assert.Equal(301, site.Get("/en/old.aspx").Item1);
			// Negating PageId points the row at an id no page has. The same old path must then
			// give 404 instead of a redirect.
			site.Rows(page, "UPDATE dbo.tblDorvatixPermanentLinkKeeper SET PageId = -PageId WHERE PageId = @id");
			Assert.Equal(404, site.Get("/en/old.aspx").Item1);
		}

		[Fact]
		public void NothingIsLoggedForNewUnchangedOrDeletedPages()
		{
			int page = site.Edit("publish&parent=1&segment=same");
			site.Edit("publish&id=" + page + "&lang=sv&segment=samma");
			site.Edit("publish&id=" + page + "&segment=same");
			// Adding a branch in another language, republishing with the same segment, the
			// wastebasket action and the move back to the root must each leave the page without
			// rows.
			site.Edit("wastebasket&id=" + page);
			site.Edit("move&id=" + page + "&parent=1");
			Assert.Equal(0, site.Rows(page));
		}
	}

	/// <summary>Table helper and host mapping in this process.</summary>
	public class HelperTests
	{
		[Fact]
		public void DbHelperCreatesTableAndLogsFailedCreate()
		{
			var appender = new MemoryAppender();
			// BasicConfigurator sends every log4net event to the memory appender, so the final
			// assertion sees each event logged during the test.
			BasicConfigurator.Configure(appender);
			using (var sql = new SqlStandIn())
			{
				Assert.False(RedirectDbHelper.RedirectTableExists(sql.ConnectionString));
				RedirectDbHelper.CreateRedirectTable(sql.ConnectionString);
				Assert.True(RedirectDbHelper.RedirectTableExists(sql.ConnectionString));
				// The table already exists, so this second create must not throw. Its failure is
				// expected as the single warning checked below.
				RedirectDbHelper.CreateRedirectTable(sql.ConnectionString);
			}
			Assert.Equal(Level.Warn, Assert.Single(appender.GetEvents()).Level);
		}

		[Fact]
		public void HostMappingFindsHostsAndExternalUrlDropsTheirPrefix()
		{
			var mapping = EPiServerFrameworkSection.Instance.SiteHostMapping;
			mapping.Add(new HostNameCollection
			{
				new HostNameElement { Name = "*", Language = "en" },
				new HostNameElement { Name = "localhost", Language = "en" },
				new HostNameElement { Name = "mydomain.ca/fr-CA", Language = "fr-CA" }
			});
			Assert.Equal("en", mapping.GetDefaultLanguageBranch());
			// The language lookup ignores case: FR-ca finds the host whose language is fr-CA. The
			// language de, which has no host of its own, gives a host without HasSpesificHost.
			Assert.True(mapping.GetSiteHostFromLanguage("FR-ca").HasSpesificHost);
			Assert.False(mapping.GetSiteHostFromLanguage("de").HasSpesificHost);
			Assert.Equal("fr-CA", mapping.GetLanguageFromDomainSegment("fr-ca").Language);
			// The faked request's host is localhost, so GetCurrentHost must choose that entry over
			// the * one. HttpContext.Current is cleared right after the check.
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/about/", ""), new HttpResponse(TextWriter.Null));
			Assert.Equal("localhost", mapping.GetCurrentHost().Name);
			HttpContext.Current = null;

			var page = DataFactory.Instance.Publish(new PageData { ParentLink = PageReference.RootPage, URLSegment = "about", LanguageBranch = "en" });
			DataFactory.Instance.Publish(new PageData { PageLink = page, URLSegment = "apropos", LanguageBranch = "fr-CA" });
			// The rewrite provider on its own would give /en/about/ and /fr-CA/apropos/. With
			// these hosts mapped, GetExternalUrl must drop that language prefix.
			Assert.Equal("/about/", DataFactory.Instance.GetPage(page, new LanguageSelector("en")).GetExternalUrl(false));
			Assert.Equal("/apropos/", DataFactory.Instance.GetPage(page, new LanguageSelector("fr-CA")).GetExternalUrl(false));
		}
	}
}

<%@ Application Language="C#" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Configuration" %>
<%@ Import Namespace="EPiServer.Core" %>
<%@ Import Namespace="EPiServer.Framework.Configuration" %>
<script runat="server">
	// The host's part at start: settings, host mapping, pages in two languages, then Initializer.
	void Application_Start(object sender, EventArgs e)
	{
		Settings.Instance.UrlRewriteExtension = ".aspx";
		var hosts = new HostNameCollection();
		hosts.Add(new HostNameElement { Name = "*", Language = "en" });
		hosts.Add(new HostNameElement { Name = "localhost/en", Language = "en" });
		hosts.Add(new HostNameElement { Name = "localhost/sv", Language = "sv" });
		EPiServerFrameworkSection.Instance.SiteHostMapping.Add(hosts);

		var about = Publish(PageReference.EmptyReference, "about", "om");
		Publish(about, "team", "laget");
		Publish(PageReference.EmptyReference, "news", "nyheter");

		new Dorvatix.PermanentLinkKeeper.Initializer().Initialize(null);
	}

	static PageReference Publish(PageReference parent, string english, string swedish)
	{
		var page = DataFactory.Instance.Publish(new PageData { ParentLink = PageReference.IsNullOrEmpty(parent) ? PageReference.RootPage : parent, URLSegment = english, LanguageBranch = "en" });
		DataFactory.Instance.Publish(new PageData { PageLink = page, URLSegment = swedish, LanguageBranch = "sv" });
		return page;
	}

	// The CMS's URL rewriting, after the plug-in's module.
	void Application_BeginRequest(object sender, EventArgs e)
	{
		var url = new UrlBuilder(Request.Path);
		if (Global.UrlRewriteProvider.ConvertToInternal(url))
		{
			Context.RewritePath(url.Path, "", url.QueryCollection.ToString());
		}
	}
</script>

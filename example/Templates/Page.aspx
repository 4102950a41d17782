<%@ Page Language="C#" %>
<%@ Import Namespace="EPiServer" %>
<%@ Import Namespace="EPiServer.Core" %>
<%
	// The plain page template: a page by id and epslanguage.
	var page = DataFactory.Instance.GetPage(new PageReference(int.Parse(Request["id"] ?? "0")), new LanguageSelector(Request["epslanguage"]));
	if (page == null) { Response.StatusCode = 404; return; }
	var url = new UrlBuilder(page.LinkURL);
	Global.UrlRewriteProvider.ConvertToExternal(url, page.PageLink, System.Text.Encoding.UTF8);
%>
<html><body><p>Page <%= page.PageLink.ID %>, language <%= page.LanguageBranch %>, URL segment <%= page.URLSegment %>, friendly URL <%= url %></p></body></html>

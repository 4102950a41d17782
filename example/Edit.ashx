<%@ WebHandler Language="C#" Class="Edit" %>
// Stands in for the CMS's edit mode, through DataFactory so that the page events fire; answers
// with the page's id and friendly URL in lang, or an error. Actions: publish (a new page under
// parent, or a new branch or segment of id), move (id under parent), wastebasket, delete.
using System;
using System.Text;
using System.Web;
using EPiServer;
using EPiServer.Core;

public class Edit : IHttpHandler
{
	public bool IsReusable { get { return true; } }

	public void ProcessRequest(HttpContext context)
	{
		var query = context.Request.QueryString;
		var factory = DataFactory.Instance;
		string language = query["lang"] ?? "en";
		context.Response.ContentType = "text/plain";
		try
		{
			var page = new PageReference(int.Parse(query["id"] ?? "0"));
			if (!PageReference.IsNullOrEmpty(page)) factory.GetPage(page); // throws for an unknown page
			switch (query["action"])
			{
				case "publish":
					if (string.IsNullOrEmpty(query["segment"])) throw new ArgumentException("segment missing");
					var data = PageReference.IsNullOrEmpty(page) ? new PageData { ParentLink = new PageReference(int.Parse(query["parent"])) } : factory.GetPage(page);
					data.LanguageBranch = language;
					data.URLSegment = query["segment"];
					page = factory.Publish(data);
					break;
				case "move":
					factory.Move(page, new PageReference(int.Parse(query["parent"])));
					break;
				case "wastebasket":
					factory.Move(page, PageReference.WasteBasket);
					break;
				case "delete":
					factory.Delete(page);
					context.Response.Write("deleted " + page.ID);
					return;
				default:
					throw new ArgumentException("unknown action");
			}
			var url = new UrlBuilder(factory.GetPage(page, new LanguageSelector(language)).LinkURL);
			Global.UrlRewriteProvider.ConvertToExternal(url, page, Encoding.UTF8);
			context.Response.Write(page.ID + " " + url);
		}
		catch (Exception e)
		{
			context.Response.StatusCode = 400;
			context.Response.Write("error: " + e.Message);
		}
	}
}

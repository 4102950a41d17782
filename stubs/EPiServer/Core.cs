/*
 * Stand-in for the CMS's page model (not the real product): page data, references, language
 * selection and the in-memory page store with its publish, move and delete events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.Core
{
	public class PageReference
	{
		public static readonly PageReference EmptyReference = new PageReference(0);
		public static readonly PageReference RootPage = new PageReference(1);
		public static readonly PageReference WasteBasket = new PageReference(2);

		public PageReference(int id)
		{
			ID = id;
		}

		public int ID { get; private set; }

		public static bool IsNullOrEmpty(PageReference pageLink)
		{
			return ReferenceEquals(pageLink, null) || pageLink.ID == 0;
		}

		public static bool operator ==(PageReference a, PageReference b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : !ReferenceEquals(b, null) && a.ID == b.ID;
		}

		public static bool operator !=(PageReference a, PageReference b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return this == obj as PageReference;
		}

		public override int GetHashCode()
		{
			return ID;
		}
	}

	public class PageData
	{
		public PageReference PageLink { get; set; } = PageReference.EmptyReference;
		public PageReference ParentLink { get; set; }
		public string URLSegment { get; set; }
		public string LanguageBranch { get; set; }
		public bool IsDeleted { get; internal set; }

		public string LinkURL
		{
			get { return "/Templates/Page.aspx?id=" + PageLink.ID + "&epslanguage=" + LanguageBranch; }
		}

		internal PageData Copy()
		{
			return (PageData)MemberwiseClone();
		}
	}

	public class PageDataCollection : List<PageData>
	{
	}

	public class PageNotFoundException : Exception
	{
	}

	public interface ILanguageSelector
	{
		string Language { get; }
	}

	public class LanguageSelector : ILanguageSelector
	{
		public LanguageSelector(string language)
		{
			Language = language;
		}

		public string Language { get; private set; }

		/// <summary>
		/// The useMasterLanguage flag is ignored, so only the named branch is looked up and a
		/// missing one gives null. The CMS's fallback selector would fall back to another branch
		/// instead.
		/// </summary>
		public static LanguageSelector Fallback(string language, bool useMasterLanguage)
		{
			return new LanguageSelector(language);
		}

		/// <summary>
		/// Gives no language, which SelectPageLanguage turns into the page's own branch. The CMS's
		/// auto-detect selector takes the language from the current request instead.
		/// </summary>
		public static LanguageSelector AutoDetect(bool enableMasterLanguageFallback)
		{
			return new LanguageSelector(null);
		}

		public void SelectPageLanguage(LanguageSelectorContext context)
		{
			string language = Language ?? context.Page.LanguageBranch;
			if (DataFactory.Instance.GetPage(context.Page.PageLink, new LanguageSelector(language)) != null)
			{
				context.SelectedLanguage = language;
			}
		}
	}

	public class LanguageSelectorContext
	{
		public LanguageSelectorContext(PageData page)
		{
			Page = page;
		}

		public PageData Page { get; private set; }
		public string SelectedLanguage { get; set; }
	}
}

namespace EPiServer
{
	public class PageEventArgs : EventArgs
	{
		public PageReference PageLink { get; set; }
		public PageReference TargetLink { get; set; }
		public PageData Page { get; set; }
	}

	public delegate void PageEventHandler(object sender, PageEventArgs e);

	/// <summary>
	/// One store of pages, each a list of language branches with the master first. Every change
	/// raises its event before the store changes, so handlers see the state being left.
	/// </summary>
	public class DataFactory
	{
		public static DataFactory Instance { get; } = new DataFactory();

		private readonly Dictionary<int, List<PageData>> pages = new Dictionary<int, List<PageData>>();
		private int nextId = 3;

		public event PageEventHandler PublishingPage;
		public event PageEventHandler MovingPage;
		public event PageEventHandler DeletingPage;

		private DataFactory()
		{
			pages[1] = new List<PageData> { new PageData { PageLink = PageReference.RootPage, ParentLink = PageReference.EmptyReference, URLSegment = "", LanguageBranch = "en" } };
			pages[2] = new List<PageData> { new PageData { PageLink = PageReference.WasteBasket, ParentLink = PageReference.RootPage, URLSegment = "wastebasket", LanguageBranch = "en" } };
		}

		/// <summary>
		/// Returns a writable copy of the first branch. The CMS hands out read-only page instances
		/// that must be cloned before they are changed.
		/// </summary>
		public PageData GetPage(PageReference pageLink)
		{
			List<PageData> branches;
			return pages.TryGetValue(pageLink.ID, out branches) ? Copy(branches[0]) : throw new PageNotFoundException();
		}

		public PageData GetPage(PageReference pageLink, ILanguageSelector selector)
		{
			List<PageData> branches;
			return pages.TryGetValue(pageLink.ID, out branches) ? Copy(branches.FirstOrDefault(p => p.LanguageBranch == selector.Language)) : throw new PageNotFoundException();
		}

		public PageDataCollection GetLanguageBranches(PageReference pageLink)
		{
			var collection = new PageDataCollection();
			collection.AddRange(pages[pageLink.ID].Select(Copy));
			return collection;
		}

		public IList<PageReference> GetDescendents(PageReference pageLink)
		{
			var descendents = new List<PageReference>();
			foreach (var child in pages.Values.Where(b => b[0].ParentLink == pageLink))
			{
				descendents.Add(child[0].PageLink);
				descendents.AddRange(GetDescendents(child[0].PageLink));
			}
			return descendents;
		}

		/// <summary>
		/// Publishes a page version: a new page when its PageLink is empty, else a new or
		/// replaced language branch.
		/// </summary>
		public PageReference Publish(PageData page)
		{
			if (PublishingPage != null) PublishingPage(this, new PageEventArgs { PageLink = page.PageLink, Page = page });
			page = page.Copy();
			if (PageReference.IsNullOrEmpty(page.PageLink))
			{
				page.PageLink = new PageReference(nextId++);
				pages[page.PageLink.ID] = new List<PageData>();
			}
			var branches = pages[page.PageLink.ID];
			page.ParentLink = branches.Count > 0 ? branches[0].ParentLink : page.ParentLink;
			int index = branches.FindIndex(p => p.LanguageBranch == page.LanguageBranch);
			if (index < 0) branches.Add(page); else branches[index] = page;
			return page.PageLink;
		}

		public void Move(PageReference pageLink, PageReference targetLink)
		{
			if (MovingPage != null) MovingPage(this, new PageEventArgs { PageLink = pageLink, TargetLink = targetLink });
			pages[pageLink.ID].ForEach(p => p.ParentLink = targetLink);
		}

		public void Delete(PageReference pageLink)
		{
			if (DeletingPage != null) DeletingPage(this, new PageEventArgs { PageLink = pageLink });
			foreach (var descendent in GetDescendents(pageLink))
			{
				pages.Remove(descendent.ID);
			}
			pages.Remove(pageLink.ID);
		}

		private PageData Copy(PageData page)
		{
			if (page == null) return null;
			var copy = page.Copy();
			for (var parent = page.ParentLink; !PageReference.IsNullOrEmpty(parent); parent = pages[parent.ID][0].ParentLink)
			{
				copy.IsDeleted |= parent == PageReference.WasteBasket;
			}
			return copy;
		}
	}
}

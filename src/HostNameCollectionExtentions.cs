/*
 * Extension methods that search the EPiServer site host mapping for host entries by language, by
 * request host name or by a trailing name segment, and wrap a found entry in
 * HostNameLanguageMapping. The language lookup falls back to hosts of the default language, which
 * is taken from the wildcard "*" entry.
 */
using System;
using EPiServer;
using System.Web;
using EPiServer.Framework.Configuration;

namespace Dorvatix.PermanentLinkKeeper
{
    public static class HostNameCollectionExtentions
    {
        /// <summary>
        /// Copies Language and Name from a configured host entry; HasSpesificHost is true when the
        /// entry matched the requested language itself and false for a default-language fallback.
        /// </summary>
        public class HostNameLanguageMapping : HostNameElement
        {
            public bool HasSpesificHost { get; set; }
            public string Host => Name;

            public HostNameLanguageMapping(HostNameElement hostNameElement, bool hasSpesificHost)
            {
                HasSpesificHost = hasSpesificHost;
                Language = hostNameElement.Language;
                Name = hostNameElement.Name;
            }
        }


        /// <summary>
        /// Cached language of the "*" host. Once found, it is reused for the life of the
        /// application domain; while none is found, each call scans the mapping again.
        /// </summary>
        private static string _defaultLanguageBranch;
        public static string GetDefaultLanguageBranch(this SiteHostsCollection hostNames)
        {
            if (string.IsNullOrEmpty(_defaultLanguageBranch))
            {
                foreach (HostNameCollection hosts in EPiServerFrameworkSection.Instance.SiteHostMapping)
                {
                    foreach (HostNameElement host in hosts)
                    {
                        if (host.Name == "*")
                        {
                            _defaultLanguageBranch = host.Language;
                            break;
                        }
                    }
                }
            }

            return _defaultLanguageBranch;
        }

        public static HostNameLanguageMapping GetSiteHostFromLanguage(this SiteHostsCollection hostNames, string languageBranch)
        {
            HostNameLanguageMapping siteHost = null;
            foreach (HostNameCollection hosts in EPiServerFrameworkSection.Instance.SiteHostMapping)
            {
                foreach (HostNameElement host in hosts)
                {
                    // The first non-wildcard host whose language matches, ignoring case, is
                    // returned at once. Otherwise the last host in the default language is kept as
                    // the fallback: with "*" mapped to en and "mydomain.ca/fr-CA" to fr-CA, asking
                    // for "de" returns the last en entry flagged false. Null comes back if neither
                    // kind exists.
                    if (host.Language.Equals(languageBranch, StringComparison.InvariantCultureIgnoreCase) && host.Name != "*")
                    {
                        return new HostNameLanguageMapping(host, true);
                    }

                    if (host.Language == GetDefaultLanguageBranch(hostNames))
                    {
                        siteHost = new HostNameLanguageMapping(host, false);
                    }
                }
            }

			return siteHost;
        }

		public static HostNameLanguageMapping GetCurrentHost(this SiteHostsCollection hostNames) 
		{
			foreach (HostNameCollection hosts in EPiServerFrameworkSection.Instance.SiteHostMapping)
			{
				foreach (HostNameElement host in hosts)
				{
					// Needs a current HttpContext. The host name must equal the request host
					// exactly, and the result is looked up again through that host's language, so
					// it may be a different entry of the same language.
					if (host.Name == HttpContext.Current.Request.Url.Host)
					{
						return GetSiteHostFromLanguage(EPiServerFrameworkSection.Instance.SiteHostMapping, host.Language);
					}
				}
			}

			return null;
		}

		public static HostNameLanguageMapping GetLanguageFromDomainSegment(this SiteHostsCollection hostNames, string domainSegment)
		{
            foreach (HostNameCollection hosts in EPiServerFrameworkSection.Instance.SiteHostMapping)
            {
                foreach (HostNameElement host in hosts)
                {
                    // Returns the first non-wildcard host whose name ends with the segment,
                    // ignoring case; "mydomain.ca/fr-CA" matches the lowercased segment "fr-ca"
                    // that the redirect module passes in.
                    if (host.Name.EndsWith(domainSegment, StringComparison.InvariantCultureIgnoreCase) && host.Name != "*")
                    {
                        return new HostNameLanguageMapping(host, true);
                    }
                }
            }

			return null;
		}
	}
}

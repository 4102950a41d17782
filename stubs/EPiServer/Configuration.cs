/*
 * Stand-in for the CMS's settings, host mapping and start-up types (not the real product): plain
 * objects that the host fills; the start-up types are empty, as the CMS's own start has no part here.
 */
using System;
using System.Collections.Generic;

namespace EPiServer.Configuration
{
	public class Settings
	{
		public static Settings Instance { get; } = new Settings();

		public string ConnectionStringName { get; set; } = "EPiServerDB";
		public string UrlRewriteExtension { get; set; } = "";
	}
}

namespace EPiServer.Framework.Configuration
{
	public class EPiServerFrameworkSection
	{
		public static EPiServerFrameworkSection Instance { get; } = new EPiServerFrameworkSection();

		public SiteHostsCollection SiteHostMapping { get; } = new SiteHostsCollection();
	}

	public class SiteHostsCollection : List<HostNameCollection>
	{
	}

	public class HostNameCollection : List<HostNameElement>
	{
	}

	public class HostNameElement
	{
		public string Name { get; set; }
		public string Language { get; set; }
	}
}

namespace EPiServer.Framework
{
	[AttributeUsage(AttributeTargets.Class)]
	public class InitializableModuleAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ModuleDependencyAttribute : Attribute
	{
		public ModuleDependencyAttribute(Type dependency)
		{
		}
	}
}

namespace EPiServer.Framework.Initialization
{
	public class InitializationEngine
	{
	}

	public interface IInitializableModule
	{
		void Preload(string[] parameters);
		void Initialize(InitializationEngine context);
		void Uninitialize(InitializationEngine context);
	}
}

namespace EPiServer.Web
{
	public class InitializationModule
	{
	}
}

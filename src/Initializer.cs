/*
 * Hooks the link keeper into page events at startup, after EPiServer's own initialization module
 * so DataFactory is available. If the table is missing, it is created; then the move, publish and
 * delete handlers are attached.
 */
using System.Configuration;
using EPiServer;
using EPiServer.Configuration;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;

namespace Dorvatix.PermanentLinkKeeper
{
	[ModuleDependency(typeof (InitializationModule))]
	[InitializableModule]
	public class Initializer : IInitializableModule
	{
		public void Preload(string[] parameters)
		{
		}

		public void Uninitialize(InitializationEngine context)
		{
		}

		public void Initialize(InitializationEngine context)
		{
			string connectionString = ConfigurationManager.ConnectionStrings[Settings.Instance.ConnectionStringName].ConnectionString;
			if (!RedirectDbHelper.RedirectTableExists(connectionString))
			{
				RedirectDbHelper.CreateRedirectTable(connectionString);
			}

			DataFactory.Instance.MovingPage += PermanentLinkKeeper.Page_Moving;
			DataFactory.Instance.PublishingPage += PermanentLinkKeeper.UrlSegment_Changed;
			DataFactory.Instance.DeletingPage += PermanentLinkKeeper.Page_Deleting;
		}
	}
}

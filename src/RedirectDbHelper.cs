/*
 * Checks for and creates the SQL Server table that holds old page addresses, each call opening its
 * own connection from the given connection string. The request module and the initializer both
 * call the existence check first and create the table only when it reports false.
 */
using System;
using System.Data.SqlClient;
using EPiServer.Configuration;
using log4net;

namespace Dorvatix.PermanentLinkKeeper
{
    public class RedirectDbHelper
    {
        private static readonly ILog log = LogManager.GetLogger("Dorvatix.PermanentLinkKeeper");

        public static bool RedirectTableExists(string connectionString)
		{
			// OBJECT_ID with type 'U' finds only a user table; the query returns the text 'true'
			// or 'false', which Boolean.Parse turns into the result.
			SqlCommand sqlCommand = new SqlCommand("IF OBJECT_ID('dbo.tblDorvatixPermanentLinkKeeper', 'U') IS NOT NULL SELECT 'true' ELSE SELECT 'false'");
			using (sqlCommand.Connection = new SqlConnection(connectionString))
			{
				sqlCommand.Connection.Open();
				object result = sqlCommand.ExecuteScalar();
				sqlCommand.Connection.Close();
				return Boolean.Parse((string)result);
			}
		}

        public static void CreateRedirectTable(string connectionString)
		{
			// The primary key spans OldUrl, LanguageBranch and PageId, so one old address for one
			// page in one language is stored once, and a repeated insert fails with a key
			// violation.
			SqlCommand sqlCommand = new SqlCommand("CREATE TABLE dbo.tblDorvatixPermanentLinkKeeper(\r\n\t                                                            [OldUrl] [nvarchar](400) NOT NULL,\r\n\t                                                            [LanguageBranch] [nvarchar](15) NOT NULL,\r\n\t                                                            [PageId] [int] NOT NULL,\r\n\t                                                            [Logged] [datetime] NOT NULL,\r\n                                                             CONSTRAINT [PK_dbo.tblDorvatixPermanentLinkKeeper] PRIMARY KEY CLUSTERED \r\n\t                                                            (\r\n\t\t                                                            [OldUrl] ASC,\r\n\t\t                                                            [LanguageBranch] ASC,\r\n\t\t                                                            [PageId] ASC\r\n\t                                                            )\r\n                                                            )");
			try
			{
				using (sqlCommand.Connection = new SqlConnection(connectionString))
				{
					sqlCommand.Connection.Open();
					sqlCommand.ExecuteScalar();
					sqlCommand.Connection.Close();
				}
			}
			catch (SqlException ex)
			{
			    // A failed create is logged as a warning and not rethrown, so callers carry on
			    // whether or not the table now exists.
			    log.Warn("Issue when trying to create table for PermanentLinkKeeper.", ex);
			}
		}
    }
}

/*
 * The read side of a sync: it forwards queries to the wrapped handler H and, in Init, loads the
 * source listing from one environment's structure zip metadata. Init returns an empty string on
 * success, or an error message when the metadata cannot be read. Callers must call Init before
 * reading the listing.
 */
namespace quamebex.Sync.Handler
{
	using Enums;
	using System.Collections.Generic;
	using System.IO;
	using Worker;

	public class GTSyncSourceHandler<H> : GTAbstractSyncHandler<H>, IGTSyncReadHandler where H : IGTSyncHandler
	{
		public GTSyncSourceHandler( IGTSyncWorker worker ) : base( worker ) { }

		public long CountFiles( string dirName )
		{
			return Handler.CountFiles( dirName );
		}

		public long CountFolders( string dirName )
		{
			return Handler.CountFolders( dirName );
		}

		public long DirSize( string dirName )
		{
			return Handler.DirSize( dirName );
		}

		public bool FileExists( string path )
		{
			return Handler.FileExists( path );
		}

		public string GenerateSourceFolderPath( string source, string environment )
		{
			return Handler.GenerateSourceFolderPath( source, environment );
		}

		public IEnumerable<string> GetEnvironmentNames( string source, string destination )
		{
			return Handler.GetEnvironmentNames( source, destination );
		}

		public string GetEnvVersion( string env )
		{
			return Handler.GetEnvVersion( env );
		}

		public Stream GetFileReader( string file )
		{
			return Handler.GetFileReader( file );
		}

		public string GetRelative( string fullName, string sourceRoot )
		{
			return Handler.GetRelative( fullName, sourceRoot );
		}

		public GTMetaData GetMetaData( string env )
		{
			// Reads FolderPath, so this only gives a result for the right folder after Init has
			// set it.
			return Handler.GetMetaData( FolderPath, env );
		}

		public string Init( string source, string environment )
		{
			// Set first, because GetMetaData below reads it.
			FolderPath = source;

			Logger.Debug( "Loading structure zip from server {0}", source );
			string errorMessage = GetAllFilesAndFolders( environment );
			Logger.Debug( "Information from {0} generated.", environment );

			return errorMessage;
		}

		private string GetAllFilesAndFolders( string environment )
		{
			GTMetaData sourceFolder = GetMetaData( environment );
			//
			// Depot is missing or not available, foo.
			//
			if ( sourceFolder == null )
			{
				string errorMessage = $"Cannot sync with main server, {Combine( FolderPath, "gardenor_filetree_structure.zip" )} not found.";
				// The message is also returned to the caller, and the listing stays unfilled.
				Logger.Error( errorMessage );
				return errorMessage;
			}

			string gtSyncRoot = GetRoot();
			GetAllFilesAndFolders( sourceFolder, gtSyncRoot, gtSyncRoot );

			// An empty string signals success.
			return string.Empty;
		}
	}
}

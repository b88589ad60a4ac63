/*
 * Applies a source listing to a destination. Most public methods forward to the wrapped handler H.
 * DoSync first loads the destination's own listing for the environment. It then deletes folders
 * and files that are missing on the source and finally creates folders that are new on the source;
 * files are not copied here. In the service latest folder, .done files under conf are listed as
 * .conf, and deleting such an entry removes the .done file on disk.
 */
namespace quamebex.Sync.Handler
{
	using Const;
	using Enums;
	using Info;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using Worker;
	using Shared.Const;

	public class GTSyncDestinationHandler<H> : GTAbstractSyncHandler<H>, IGTSyncWriteHandler where H : IGTSyncHandler
	{
		public GTSyncDestinationHandler( IGTSyncWorker worker ) : base( worker ) { }

		public void CreateDirectory( string path )
		{
			Handler.CreateDirectory( path );
		}

		public void DeleteFile( string path )
		{
			Handler.DeleteFile( path );
		}

		public void DeleteFolder( string folder, bool recursive = false )
		{
			Handler.DeleteFolder( folder, recursive );
		}

		public bool DirExists( string path )
		{
			return Handler.DirExists( path );
		}

		public bool FileExists( string path )
		{
			return Handler.FileExists( path );
		}

		public void MoveDirectory( string oldPath, string newPath )
		{
			Handler.MoveDirectory( oldPath, newPath );
		}

		public void SetTimeAndSecurityContext( string destinationFile, GTFileInfo key )
		{
			Handler.SetTimeAndSecurityContext( destinationFile, key );
		}

		public bool DoSync( string environment, IGTSyncReadHandler sourceHandler )
		{
			// Init must run first, because it sets FolderPath and fills the Directories and Files
			// listings that the three steps below compare against.
			Init( environment );

			bool hasChanges = SearchForDeletedFolders( sourceHandler.Directories );
			// Source files are made relative to the parent of the source folder;
			// SearchForDeletedFiles makes the destination files relative to the destination root.
			hasChanges |= SearchForDeletedFiles( MakeFilesRelative( sourceHandler.Files, sourceHandler.GetParent( sourceHandler.FolderPath ) ) );
			// Creating folders does not change hasChanges, so only deletions, apart from the
			// excluded files, are reported.
			CreateNewFolders( sourceHandler.Directories );

			return hasChanges;
		}

		public IEnumerable<string> GetShareEnvs( string path )
		{
			return Handler.GetShareEnvs( path );
		}

		public Dictionary<string, Shared.Info.GTSyncInformationDto> GetSyncEnvInfo( string path )
		{
			return Handler.GetSyncEnvInfo( path );
		}

		public void WriteFile( Stream reader, string destination )
		{
			Handler.WriteFile( reader, destination );
		}

		/// <summary>
		/// Renames only the direct child files of the conf folder that end in .done, changing both
		/// Name and FullName in the metadata, for example "a.done" to "a.conf". Files on disk are
		/// not touched.
		/// </summary>
		private static void AdjustConfFiles( GTMetaData confFolder )
		{
			foreach ( GTMetaData child in confFolder.Data )
			{
				if ( child.Type != GTPathType.File )
				{
					continue;
				}

				if ( !child.Name.EndsWith( ".done", System.StringComparison.OrdinalIgnoreCase ) )
				{
					continue;
				}

				child.Name = Path.ChangeExtension( child.Name, ".conf" );
				child.FullName = Path.ChangeExtension( child.FullName, ".conf" );
			}
		}

		private static void AdjustDoneFileExtensions( GTMetaData metaData )
		{
			if ( metaData?.Data == null )
			{
				return;
			}

			// On each branch the recursion stops at the first folder named conf, so that folder's
			// subfolders are not visited.
			if ( metaData.Name.Equals( "conf", System.StringComparison.OrdinalIgnoreCase ) )
			{
				AdjustConfFiles( metaData );
				return;
			}

			foreach ( GTMetaData child in metaData.Data )
			{
				AdjustDoneFileExtensions( child );
			}
		}

		private void CreateNewFolders( IEnumerable<string> sourceFolders )
		{
			Logger.Info( "Searching for new folders in {0}", FolderPath );

			// Except compares strings exactly and drops duplicates. ToList fixes the result so
			// that Any, Count and the loop do not recompute it.
			IEnumerable<string> foldersToCreate = sourceFolders.Except( Directories ).ToList();
			if ( !foldersToCreate.Any() )
			{
				return;
			}

			Logger.Info( "Found {0} new folders", foldersToCreate.Count() );
			foreach ( string relativeFolder in foldersToCreate )
			{
				// Each relative folder is resolved against the destination root; a name that would
				// resolve outside the root is skipped with a warning.
				if ( !GTSyncPathGuard.TryGetContainedPath( GetRoot(), relativeFolder, out string folderFullPath ) )
				{
					Logger.Warn( "Ignoring folder outside the synchronization destination: {0}", relativeFolder );
					continue;
				}

				Logger.Info( "Creating folder {0}", folderFullPath );
				CreateDirectory( folderFullPath );
			}
		}

		private void GetAllFilesAndFolders()
		{
			GTMetaData sourceFolder = new GTMetaData( FolderPath );
			//
			// Change done files to conf files for gardenor-service-latest folder.
			//
			if ( FolderPath.TrimEnd( '\\', '/' ).EndsWith( GTSyncConsts.ServiceLatestDir, System.StringComparison.OrdinalIgnoreCase ) )
			{
				AdjustDoneFileExtensions( sourceFolder );
			}

			string gtSyncRoot = GetRoot();
			GetAllFilesAndFolders( sourceFolder, gtSyncRoot, gtSyncRoot );
		}

		private void Init( string environment )
		{
			FolderPath = environment;

			string root = GetRoot();
			Logger.Debug( "Generating local file structure {0}", root );
			GetAllFilesAndFolders();
			Logger.Debug( "Information from {0} generated.", root );
		}

		private static List<string> MakeFilesRelative( IEnumerable<GTFileInfo> files, string rootPath )
		{
			// Cuts rootPath's length off each full name and strips the leading separators. For
			// example, "D:\\dst\\env\\a.txt" with root "D:\\dst" gives "env\\a.txt".
			return files.Select( fi => fi.FullName.Substring( rootPath.Length ).TrimStart( '\\', '/' ) ).ToList();
		}

		private bool SearchForDeletedFiles( IEnumerable<string> relativeSourceFiles )
		{
			bool hasChanges = false;
			Logger.Info( "Searching for deleted files in {0}", FolderPath );
			string root = GetRoot();

			IEnumerable<string> relativeFilesToDelete = MakeFilesRelative( Files, root ).Except( relativeSourceFiles ).ToList();
			if ( !relativeFilesToDelete.Any() )
			{
				return false;
			}

			Logger.Info( "Found {0} deleted file(s)", relativeFilesToDelete.Count() );
			// Each relative path is joined back onto the root to form the full path that is
			// deleted.
			foreach ( string filePath in relativeFilesToDelete.Select( deletedFile => Combine( root, deletedFile.TrimStart( '\\', '/' ) ) ) )
			{
				// A 1 ms pause per entry spaces out the deletes.
				Thread.Sleep( 1 );
				try
				{
					// The structure zip is never deleted and never counts as a change.
					if ( filePath.EndsWith( GTSyncConsts.FileTreeStructureZip ) )
					{
						continue;
					}

					// A .conf entry missing under the service latest conf folder stands for a
					// .done file on disk, so that .done file is deleted instead, without counting
					// a change.
					if ( filePath.EndsWith( ".conf" ) && filePath.Contains( $"gardenor-service-latest{Path.DirectorySeparatorChar}conf{Path.DirectorySeparatorChar}" ) )
					{
						string doneFilePath = Path.ChangeExtension( filePath, ".done" );
						Logger.Info( "Deleting file {0}", doneFilePath );
						DeleteFile( doneFilePath );
						continue;
					}

					// The update logs, restart.bat and the two update executables are deleted but
					// do not count as changes.
					if ( !filePath.EndsWith( "gardenor_update.log" ) &&
						 !filePath.EndsWith( "gardenor_update.0.log" ) &&
						 !filePath.EndsWith( "gardenor_update.1.log" ) &&
						 !filePath.EndsWith( "restart.bat" ) &&
						 !filePath.EndsWith( GTAppConsts.SyncServiceUpdateExe ) &&
						 !filePath.EndsWith( GTAppConsts.ControlServiceUpdateExe ) )
					{
						hasChanges = true;
					}

					Logger.Info( "Deleting file {0}", filePath );
					DeleteFile( filePath );
				}
				catch ( System.Exception e )
				{
					Logger.Error( "Can not delete file {0}", filePath );
					Logger.Debug( e );
				}
			}

			return hasChanges;
		}

		private bool SearchForDeletedFolders( IEnumerable<string> sourceFolders )
		{
			bool hasChanges = false;
			Logger.Info( "Searching for deleted folders in {0}", FolderPath );
			// Selects the destination folders that are missing from the source, comparing the
			// strings exactly.
			IEnumerable<string> foldersToDelete = Directories.Except( sourceFolders ).ToList();
			if ( !foldersToDelete.Any() )
			{
				return hasChanges;
			}

			Logger.Info( "Found {0} deleted folder(s)", foldersToDelete.Count() );
			// Dieser wurde auf der Quelle gelöscht hier auch löschen
			foreach ( string folderPath in foldersToDelete.Select( deletedFolder => Combine( GetRoot(), deletedFolder.TrimStart( '\\' ) ) ) )
			{
				Thread.Sleep( 1 );
				// Each folder counts as a change even if its delete fails.
				hasChanges = true;
				try
				{
					Logger.Info( "Deleting folder {0}", folderPath );
					// With the file system handler, protected folders are skipped and errors are
					// logged inside DeleteFolder itself.
					DeleteFolder( folderPath, true );
				}
				catch { } // this folder may not be empty, therefore the delete will fail
			}

			return hasChanges;
		}
	}
}

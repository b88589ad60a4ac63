/*
 * Carries out the sync handler operations on the file system: building paths, counting and sizing
 * folders, reading and writing files, and deleting or moving folders. Writes go through a
 * temporary file. Two service executables are redirected to their update file names both when they
 * are written and when their times are set. Folders it creates get a read-and-execute rule for the
 * world SID. The metadata and the environment list come from structure zip files, which are first
 * copied through the worker into a local location and then read from there.
 */
namespace quamebex.Sync.Handler
{
	using Const;
	using Enums;
	using Shared.Const;
	using Shared.Utils;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using Worker;

	public class GTFileSystemHandler : GTAbstractHandler
	{
		public GTFileSystemHandler( IGTSyncWorker worker ) : base( worker ) { }

		public override string Combine( params string[] folders )
		{
			// GetFullPath resolves "." and ".." segments, so Combine("C:\\a", "..\\b") gives
			// "C:\\b".
			return Path.GetFullPath( Path.Combine( folders ) );
		}

		public override long CountFiles( string dirName )
		{
			return GTFileUtil.CountFiles( new DirectoryInfo( dirName ), GTSyncConsts.FileTreeStructureZip );
		}

		public override long CountFolders( string dirName )
		{
			return GTFileUtil.CountFolders( new DirectoryInfo( dirName ) );
		}

		public override void CreateDirectory( string path )
		{
			// Directory.CreateDirectory does nothing when the folder already exists, so the ACL
			// step below also runs for existing folders.
			Directory.CreateDirectory( path );

			DirectoryInfo d = new DirectoryInfo( path );
			try
			{
				DirectorySecurity ds = d.GetAccessControl();
				SecurityIdentifier sid = new SecurityIdentifier( WellKnownSidType.WorldSid, null );
				// The inheritance flags make the rule apply to files and subfolders created inside
				// later.
				ds.AddAccessRule( new FileSystemAccessRule( sid,
					FileSystemRights.ReadAndExecute,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None,
					AccessControlType.Allow ) );
				d.SetAccessControl( ds );
			}
			catch ( Exception e )
			{
				// An ACL failure does not undo the created folder; it is only logged at debug
				// level.
				Logger.Debug( e );
			}
		}

		public override void DeleteFile( string path )
		{
			// A missing file is a silent no-op.
			if ( !File.Exists( path ) ) return;

			Logger.Debug( "Deleting file {0}", path );
			GTFileUtil.DeleteFile( path );
		}

		public override void DeleteFolder( string folder, bool recursive = false )
		{
			try
			{
				// Folders that fail CheckSafeFolder are skipped without a log entry. A
				// non-recursive delete of a non-empty folder throws, and that is logged below.
				if ( Directory.Exists( folder ) && CheckSafeFolder( folder ) )
				{
					Directory.Delete( folder, recursive );
				}
			}
			catch ( Exception e )
			{
				Logger.Error( "Could not delete {0}. \nError: {1}", folder, e );
			}
		}

		public override bool DirExists( string path )
		{
			return Directory.Exists( path );
		}

		public override long DirSize( string dirName )
		{
			return GTFileUtil.DirSize( new DirectoryInfo( dirName ) );
		}

		public override bool FileExists( string path )
		{
			return File.Exists( path );
		}

		public override string GenerateSourceFolderPath( string source, string environment )
		{
			return Path.Combine( source, environment );
		}

		public override IEnumerable<string> GetEnvironmentNames( string source, string destination )
		{
			// Both paths point at the depot structure zip. The source copy is fetched through the
			// worker into the destination folder, and the environment names are then read from
			// that local copy.
			string srcStructureZipFilePath = Path.Combine( source, GTSyncConsts.CadDepotStructureZip );
			string dstStructureZipFilePath = Path.Combine( destination, GTSyncConsts.CadDepotStructureZip );

			GTFileInfo fi = new GTFileInfo( new GTMetaData( srcStructureZipFilePath, GTPathType.File, source ), source, Combine );
			Worker.CopyFile( source, dstStructureZipFilePath, fi );

			Logger.Info( "Copy {0} zu {1}", srcStructureZipFilePath, dstStructureZipFilePath );

			return ZipToCadDepotList( dstStructureZipFilePath );
		}

		public override string GetEnvVersion( string env )
		{
			string gsAppFullName = Path.Combine( env, "software", "GARDENOR.exe" );
			// Returns an empty string when the executable is missing under env\software.
			return File.Exists( gsAppFullName ) ? FileVersionInfo.GetVersionInfo( gsAppFullName ).FileVersion : string.Empty;
		}

		public override Stream GetFileReader( string file )
		{
			// FileShare.ReadWrite lets the file be read while another process still has it open
			// for writing.
			return File.Open( file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
		}

		public override GTMetaData GetMetaData( string sourceFolder, string env )
		{
			try
			{
				// The local copy is placed in the env folder under GTGlobals.CadDepot.
				string localZipPath = Path.Combine( GTGlobals.CadDepot, env, GTSyncConsts.FileTreeStructureZip );
				Worker.CopyFile( sourceFolder, localZipPath, new GTFileInfo( new FileInfo( Path.Combine( sourceFolder, GTSyncConsts.FileTreeStructureZip ) ) ) );
				return ZipToMetaData( localZipPath );
			}
			catch
			{
				// Any failure, whether in copying or in reading, gives null; GTSyncSourceHandler
				// treats null as an unavailable depot.
				return null;
			}
		}

		public override string GetParent( string sourceFolder )
		{
			// Returns null for a root path.
			return Directory.GetParent( sourceFolder )?.FullName;
		}

		public override string GetRelative( string fullName, string sourceRoot )
		{
			// Expects fullName to start with sourceRoot plus one separator. For example,
			// "C:\\src\\a\\b.txt" with root "C:\\src" gives "a\\b.txt".
			return fullName.Substring( sourceRoot.Length + 1 );
		}

		public override IEnumerable<string> GetShareEnvs( string path )
		{
			DirectoryInfo source = new DirectoryInfo( path );
			// Enumeration is lazy and runs only when the caller iterates. It returns only the
			// names of the direct subfolders, not their full paths.
			return source.EnumerateDirectories().Select( x => x.Name );
		}

		public override Dictionary<string, Shared.Info.GTSyncInformationDto> GetSyncEnvInfo( string path )
		{
			Dictionary<string, Shared.Info.GTSyncInformationDto> value = new Dictionary<string, Shared.Info.GTSyncInformationDto>();
			// Keys are full subfolder paths as GetDirectories returns them; each folder's totals
			// are computed in their own pass.
			foreach ( String dir in Directory.GetDirectories( path ) )
			{
				value.Add( dir, new Info.GTSyncInformation() );
				value[dir].Folders = GTFileUtil.CountFolders( new DirectoryInfo( dir ) );
				value[dir].TotalSize = GTFileUtil.DirSize( new DirectoryInfo( dir ) );
				value[dir].FileCount = GTFileUtil.CountFiles( new DirectoryInfo( dir ), GTSyncConsts.FileTreeStructureZip );
				value[dir].GeniusToolsVersion = GetEnvVersion( dir );
				value[dir].ChangedFiles = 0;
				value[dir].ErrorCount = 0;
			}
			return value;
		}

		public override void MoveDirectory( string oldPath, string newPath )
		{
			try
			{
				Directory.Move( oldPath, newPath );
			}
			catch ( Exception e )
			{
				Logger.Error( "Could not move directory from {0} to {1}. Error: {2}", oldPath, newPath, e.Message );
			}
		}

		public override void SetTimeAndSecurityContext( string destinationFile, GTFileInfo key )
		{
			if ( key != null )
			{
				// Times are applied to the file that WriteFile actually wrote, which for the two
				// service executables is the update name.
				if ( destinationFile.EndsWith( GTAppConsts.SyncServiceExe ) )
				{
					destinationFile = destinationFile.Replace( GTAppConsts.SyncServiceExe, GTAppConsts.SyncServiceUpdateExe );
				}

				if ( destinationFile.EndsWith( GTAppConsts.ControlServiceExe ) )
				{
					destinationFile = destinationFile.Replace( GTAppConsts.ControlServiceExe, GTAppConsts.ControlServiceUpdateExe );
				}

				File.SetCreationTime( destinationFile, key.LastAccessTime );
				File.SetCreationTime( destinationFile, key.LastAccessTimeUtc );
				File.SetLastWriteTime( destinationFile, key.LastWriteTime );
				File.SetLastWriteTime( destinationFile, key.LastWriteTimeUtc );
			}

			// This step runs whether or not key is null.
			try
			{
				FileInfo fi = new FileInfo( destinationFile );
				SecurityIdentifier sid = new SecurityIdentifier( WellKnownSidType.WorldSid, null );
				FileSecurity acl = fi.GetAccessControl();
				acl.AddAccessRule( new FileSystemAccessRule( sid, FileSystemRights.ReadAndExecute, AccessControlType.Allow ) );
			}
			catch ( Exception e )
			{
				// As in CreateDirectory, a failed ACL step is logged only at debug level; the file
				// has already been written with its times.
				Logger.Debug( e );
			}
		}

		public override void WriteFile( Stream reader, string destination )
		{
			// The stream is first copied to destination plus ".~tmp"; any leftover temp file from
			// an earlier run is removed before that.
			string tmpDest = destination + ".~tmp";
			if ( File.Exists( tmpDest ) )
			{
				GTFileUtil.DeleteFile( tmpDest );
			}

			using ( FileStream writer = File.Create( tmpDest ) )
			{
				reader.CopyTo( writer );
			}

			// The reader is closed here, so callers must not use it after WriteFile.
			reader.Close();

			if ( destination.EndsWith( GTAppConsts.SyncServiceExe ) )
			{
				destination = destination.Replace( GTAppConsts.SyncServiceExe, GTAppConsts.SyncServiceUpdateExe );
			}

			if ( destination.EndsWith( GTAppConsts.ControlServiceExe ) )
			{
				destination = destination.Replace( GTAppConsts.ControlServiceExe, GTAppConsts.ControlServiceUpdateExe );
			}

			// Overwrites any existing destination file, then removes the temp file.
			File.Copy( tmpDest, destination, true );

			GTFileUtil.DeleteFile( tmpDest );
		}

		/// <summary>
		/// Returns true when the folder may be deleted; DeleteFolder calls it only after confirming
		/// that the folder exists.
		/// </summary>
		private static bool CheckSafeFolder( string folder )
		{
			// Refuses drive roots, anything under the Windows folder (where the system has one), and
			// the exact profile and Program Files folders. Their subfolders remain deletable.
			return new DirectoryInfo( folder ).Parent != null
				&& !( Environment.GetFolderPath( Environment.SpecialFolder.Windows ) is { Length: > 0 } windows && folder.StartsWith( windows ) )
				&& folder != Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData )
				&& folder != Environment.GetFolderPath( Environment.SpecialFolder.UserProfile )
				&& folder != Environment.GetFolderPath( Environment.SpecialFolder.Desktop )
				&& folder != Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles )
				&& folder != Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 );
		}
	}
}

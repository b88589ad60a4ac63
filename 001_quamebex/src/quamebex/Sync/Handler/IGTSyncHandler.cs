/*
 * Contracts for moving data during a sync. IGTSyncReadHandler is the source side and exposes the
 * collected Directories, Files and FolderPath. IGTSyncWriteHandler is the destination side; its
 * DoSync receives a read handler so the two can be paired. IGTSyncHandler merges both sets of
 * operations into one type. Its GetMetaData takes a source folder as well as the environment,
 * whereas the read-side version takes only the environment.
 */
using Shared.Info;

namespace quamebex.Sync.Handler;

public interface IGTSyncReadHandler
{
    /// <summary>
    /// Settable lists, so an implementation keeps state between calls. Clear is declared for
    /// resetting that state.
    /// </summary>
    List<string> Directories { get; set; }
    List<GTFileInfo> Files { get; set; }
    string FolderPath { get; set; }
    void Clear();
    string Combine(params string[] folders);
    long CountFiles(string dirName);
    long CountFolders(string dirName);
    long DirSize(string dirName);
    bool FileExists(string path);
    string GenerateSourceFolderPath(string source, string environment);
    IEnumerable<string> GetEnvironmentNames(string source, string destination);
    string GetEnvVersion(string env);
    Stream GetFileReader(string file);
    GTMetaData GetMetaData(string env);
    string GetParent(string sourceFolder);
    string GetRelative(string fullName, string sourceRoot);
    string GetRoot();
    /// <summary>
    /// Takes a source and an environment and returns a string. The meaning of the result is defined
    /// by each implementation.
    /// </summary>
    string Init(string source, string environment);
}

public interface IGTSyncWriteHandler
{
    void Clear();
    string Combine(params string[] folders);
    void CreateDirectory(string path);
    void DeleteFile(string path);
    void DeleteFolder(string folder, bool recursive = false);
    bool DirExists(string path);
    /// <summary>
    /// The destination drives the copy for one environment, pulling its data through the read
    /// handler that is passed in.
    /// </summary>
    bool DoSync(string environment, IGTSyncReadHandler sourceHandler);
    bool FileExists(string path);
    string GetParent(string sourceFolder);
    string GetRoot();
    IEnumerable<string> GetShareEnvs(string path);
    /// <summary>
    /// Returns sync information keyed by string for the given path.
    /// </summary>
    Dictionary<string, GTSyncInformationDto> GetSyncEnvInfo(string path);
    void MoveDirectory(string oldPath, string newPath);
    void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);
    void WriteFile(Stream reader, string destination);
}

public interface IGTSyncHandler
{
    string Combine(params string[] folders);
    long CountFiles(string dirName);
    long CountFolders(string dirName);
    void CreateDirectory(string path);
    void DeleteFile(string path);
    void DeleteFolder(string folder, bool recursive = false);
    bool DirExists(string path);
    long DirSize(string dirName);
    bool FileExists(string path);
    string GenerateSourceFolderPath(string source, string environment);
    IEnumerable<string> GetEnvironmentNames(string source, string destination);
    string GetEnvVersion(string env);
    Stream GetFileReader(string file);
    GTMetaData GetMetaData(string sourceFolder, string env);
    string GetParent(string sourceFolder);
    string GetRelative(string fullName, string sourceRoot);
    IEnumerable<string> GetShareEnvs(string path);
    Dictionary<string, GTSyncInformationDto> GetSyncEnvInfo(string path);
    void MoveDirectory(string oldPath, string newPath);
    void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);
    void WriteFile(Stream reader, string destination);
}

/*
 * Distinguishes whether a path names a folder or a file.
 */
namespace quamebex.Enums;

public enum GTPathType
{
    Folder,
    File
}

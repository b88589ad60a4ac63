/*
 * Names of folders, share files, structure exports and marker files used by sync; derived names
 * append an extension to a shared stem.
 */
namespace quamebex.Const
{
    public class GTSyncConsts
    {
        #region Fields

        public const string ServiceLatestDir = "gardenor-service-latest";
        public const string SatShareFilePrefix = "gt_service_share_";
        public const string FileTreeStructure = "gardenor_filetree_structure";
        /// <summary>
        /// For example, FileTreeStructureZip is "gardenor_filetree_structure.zip".
        /// </summary>
        public const string FileTreeStructureZip = FileTreeStructure + ".zip";
        public const string FileTreeStructureJson = FileTreeStructure + ".json";
        public const string CadDepotStructure = "gardenor_caddepot_structure";
        public const string CadDepotStructureJson = CadDepotStructure + ".json";
        public const string CadDepotStructureZip = CadDepotStructure + ".zip";
        /// <summary>
        /// Marker file that the share queue deletes from an environment folder once its event queue
        /// drains.
        /// </summary>
        public const string SyncLockFileName = ".syncLock";
        public const string ResultFilePrefix = "gardenor_satellite_info_";

        #endregion
    }
}

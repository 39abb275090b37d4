/*
 * Data shapes of the repository API, as sent and read with Newtonsoft.Json. The index lists mods,
 * and a download request names a file, its mod and which of the three per-mod file sets it belongs
 * to. Nullable members let an index leave a mod's flags unset.
 */
namespace SELDAVO.WebApi
{
    using System.Collections.Generic;

    public enum RepositoryFileType
    {
        FileSet,
        TeamSpeakFiles,
        UserConfig
    }

    /// <summary>
    /// Same members in the same order as RepositoryFileType, which is cast to it.
    /// </summary>
    public enum FileDownloadRequestModelRepositoryFileType
    {
        FileSet,
        TeamSpeakFiles,
        UserConfig
    }

    public class ModViewModel
    {
        public int? ModId { get; set; }

        public string Name { get; set; }

        public string FolderName { get; set; }

        public bool? MembersOnly { get; set; }

        public bool? RunOnClients { get; set; }

        public bool? RunOnServer { get; set; }

        public bool? HasTeamSpeakPlugin { get; set; }

        public bool? HasUserConfig { get; set; }
    }

    public class RepositoryIndexViewModel
    {
        /// <summary>
        /// Starts as an empty list, so an index whose JSON has no Mods property still gives a list
        /// rather than null.
        /// </summary>
        public List<ModViewModel> Mods { get; set; } = new List<ModViewModel>();
    }

    public class FileDownloadRequestModel
    {
        public string FileName { get; set; }

        public int? ModId { get; set; }

        public FileDownloadRequestModelRepositoryFileType RepositoryFileType { get; set; }
    }

}

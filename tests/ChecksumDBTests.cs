/*
 * Checks ChecksumDB.Compare on two temporary folders scanned from disk. The first pass uses
 * deleteExtra and no prefix; the second turns deleteExtra off and passes a single '\' prefix,
 * which is put before every listed path. The assembly attribute turns off parallel test runs for
 * the whole assembly, so the static BytesRequired is never set by two tests at once.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELDAVO.Syncer.Tests
{
    public class ChecksumDBTests
    {
        [Fact]
        public void CompareListsChangedAndMissingFilesAndDeletesExtrasOnlyWhenAsked()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            SydaTraTests.Write(root + "/repo/same.txt", "same");
            SydaTraTests.Write(root + "/repo/changed.txt", "new text");
            SydaTraTests.Write(root + "/repo/sub/missing.txt", "missing");
            SydaTraTests.Write(root + "/local/same.txt", "same");
            SydaTraTests.Write(root + "/local/changed.txt", "old text");
            SydaTraTests.Write(root + "/local/extra.txt", "extra");
            Directory.CreateDirectory(root + "/local/old/deeper");
            var repo = ChecksumDB.ChecksumDB.ReadFolder(root + "/repo", null);
            var local = ChecksumDB.ChecksumDB.ReadFolder(root + "/local", null);

            var download = new List<string>();
            var delete = new List<string>();
            var folders = new List<string>();
            repo.Compare(local, download, delete, folders, true, "");
            // Equivalent ignores order, because the download list follows the Files dictionary's
            // enumeration.
            Assert.Equivalent(new[] { "\\changed.txt", "\\sub\\missing.txt" }, download);
            // 15 is "new text" (8 bytes) plus "missing" (7 bytes); same.txt matches and is not
            // counted.
            Assert.Equal(15, ChecksumDB.ChecksumDB.BytesRequired);
            Assert.Equal(new[] { "\\extra.txt" }, delete);
            // The longer path comes first, so deleting in list order removes deeper before its
            // parent old.
            Assert.Equal(new[] { "\\old\\deeper", "\\old" }, folders);
            // SizeOf trims every leading backslash and adds one back, so a path carrying two of
            // them still finds the entry for sub\missing.txt.
            Assert.Equal(7, repo.SizeOf("\\\\sub\\missing.txt"));

            download.Clear();
            delete.Clear();
            folders.Clear();
            repo.Compare(local, download, delete, folders, false, "\\");
            // Each download path now starts with two backslashes: the prefix plus the key's own
            // leading one.
            Assert.Equivalent(new[] { "\\\\changed.txt", "\\\\sub\\missing.txt" }, download);
            Assert.Empty(delete);
            Assert.Empty(folders);
            Directory.Delete(root, true);
        }
    }
}

/*
 * Tests Extracter.ExtractPackage by building ustar packages in memory with TarWriter, writing them
 * to a file and extracting them into a folder. Each test gets a fresh temporary work directory,
 * because xUnit creates one class instance per test and Dispose deletes that directory. Package
 * builds the bytes, Extract writes them to pkg.tar and runs the extracter, and Files lists what
 * landed. The cases cover stripping the top folder, and packages that are missing, locked,
 * truncated or not tar at all. They also cover escaping paths, broken checksums, folder and empty
 * entries, extracting twice and long paths.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PackageExtracter.Tests
{
    public class ExtracterTests : IDisposable
    {
        readonly string work = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes every extracted output folder under work.
            Directory.Delete(work, true);
        }

        // Writes a ustar package; an entry whose text is null is a folder.
        byte[] Package(params (string name, string text)[] entries)
        {
            MemoryStream package = new MemoryStream();
            // Disposing the writer appends the end-of-archive blocks, so the bytes are read only
            // after this block.
            using (TarWriter writer = new TarWriter(package, TarEntryFormat.Ustar, true))
            {
                foreach ((string name, string text) in entries)
                {
                    UstarTarEntry entry = new UstarTarEntry(text == null ? TarEntryType.Directory : TarEntryType.RegularFile, name);
                    if (text != null)
                    {
                        // ASCII gives one byte per character, so the entry size equals the string
                        // length.
                        entry.DataStream = new MemoryStream(Encoding.ASCII.GetBytes(text));
                    }
                    writer.WriteEntry(entry);
                }
            }
            return package.ToArray();
        }

        int Extract(byte[] package, string destination)
        {
            // Every call overwrites the same pkg.tar, so a later call replaces the earlier
            // package.
            string path = Path.Combine(work, "pkg.tar");
            File.WriteAllBytes(path, package);
            return Extracter.ExtractPackage(path, destination);
        }

        string[] Files(string destination)
        {
            // Only files are listed, not folders, and they are sorted ordinally so the comparison
            // does not depend on enumeration order.
            return Directory.GetFiles(destination, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(destination, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ExtractsFilesWithoutTheirFirstFolder()
        {
            // 1300 bytes fill three 512-byte data blocks (512 + 512 + 276), so the content crosses
            // block boundaries.
            string b = new string('b', 1300);
            string destination = Path.Combine(work, "out");

            int rtn = Extract(Package(("pkg/a.txt", "alpha"), ("pkg/sub/b.txt", b)), destination);

            Assert.Equal(Extracter.PACKAGEEXTRACTER_SUCCESS, rtn);
            // The leading "pkg/" is dropped, so "pkg/sub/b.txt" lands at sub/b.txt, joined with
            // the platform separator.
            Assert.Equal(new[] { "a.txt", Path.Combine("sub", "b.txt") }, Files(destination));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Equal(b, File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
        }

        [Fact]
        public void MissingPackageReturnsBadPackagePath()
        {
            int rtn = Extracter.ExtractPackage(Path.Combine(work, "none.tar"), Path.Combine(work, "out"));

            Assert.Equal(Extracter.PACKAGEEXTRACTER_BADPACKAGEPATH, rtn);
        }

        [Fact]
        public void EntryLeavingTheDestinationIsSkipped()
        {
            // The destination sits two levels under work, so "../../evil.txt" would resolve from
            // out through a to work/evil.txt.
            string destination = Path.Combine(work, "a", "out");

            int rtn = Extract(Package(("pkg/../../evil.txt", "evil"), ("pkg/a.txt", "alpha")), destination);

            // The one bad entry makes the whole call report failure, yet the good entry after it
            // is still extracted.
            Assert.Equal(Extracter.PACKAGEEXTRACTER_FAILURE, rtn);
            Assert.False(File.Exists(Path.Combine(work, "evil.txt")));
            Assert.Equal(new[] { "a.txt" }, Files(destination));
        }

        [Fact]
        public void EntryWithBrokenChecksumIsSkipped()
        {
            byte[] package = Package(("pkg/bad.txt", "bad"), ("pkg/a.txt", "alpha"));
            package[4]++;
            string destination = Path.Combine(work, "out");

            int rtn = Extract(package, destination);

            Assert.Equal(Extracter.PACKAGEEXTRACTER_FAILURE, rtn);
            Assert.Equal(new[] { "a.txt" }, Files(destination));
        }

        [Fact]
        public void PackageThatCannotBeReadReturnsFailure()
        {
            string destination = Path.Combine(work, "out");
            byte[] package = Package(("pkg/a.txt", new string('a', 1300)));
            string path = Path.Combine(work, "locked.tar");
            File.WriteAllBytes(path, package);

            // While this exclusive handle is open, the extracter cannot open the package for
            // reading.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(Extracter.PACKAGEEXTRACTER_FAILURE, Extracter.ExtractPackage(path, destination));
            }
            // 1024 bytes hold the header and only the first of the three data blocks, so the
            // archive ends inside the entry's data.
            Assert.Equal(Extracter.PACKAGEEXTRACTER_FAILURE, Extract(package.Take(1024).ToArray(), destination));
            // These 13 bytes are shorter than a single 512-byte header.
            Assert.Equal(Extracter.PACKAGEEXTRACTER_FAILURE, Extract(Encoding.ASCII.GetBytes("not a package"), destination));
        }

        [Fact]
        public void FoldersAndEmptyFilesKeepTheEntriesAfterThem()
        {
            string destination = Path.Combine(work, "out");

            // "pkg/" becomes an empty path once its first folder is removed. The empty file has no
            // data blocks, so z.txt's header follows it directly.
            int rtn = Extract(Package(("pkg/", null), ("pkg/sub/", null), ("pkg/a.txt", "alpha"), ("pkg/empty.txt", ""), ("pkg/z.txt", "zulu")), destination);

            Assert.Equal(Extracter.PACKAGEEXTRACTER_SUCCESS, rtn);
            Assert.True(Directory.Exists(Path.Combine(destination, "sub")));
            Assert.Equal(new[] { "a.txt", "empty.txt", "z.txt" }, Files(destination));
            Assert.Equal("", File.ReadAllText(Path.Combine(destination, "empty.txt")));
            Assert.Equal("zulu", File.ReadAllText(Path.Combine(destination, "z.txt")));
        }

        [Fact]
        public void ExtractingTwiceLeavesTheFilesUnchanged()
        {
            byte[] package = Package(("pkg/a.txt", "alpha"));
            string destination = Path.Combine(work, "out");

            // Neither return value is checked; the test only requires that the second run leaves
            // the content as a single "alpha".
            Extract(package, destination);
            Extract(package, destination);

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(destination, "a.txt")));
        }

        [Fact]
        public void LongPathLandsAtItsFullPath()
        {
            // The path "pkg/" + 60 + "/" + 60 + "/f.txt" is 131 bytes, beyond ustar's 100-byte
            // name field, so TarWriter splits it into prefix and name. "pkg/" + 96 characters
            // fills the name field exactly, with no terminating zero.
            string folders = new string('d', 60) + "/" + new string('e', 60);
            string name = new string('n', 96);
            string destination = Path.Combine(work, "out");

            Extract(Package(("pkg/" + folders + "/f.txt", "foxtrot"), ("pkg/" + name, "november")), destination);

            Assert.Equal("foxtrot", File.ReadAllText(Path.Combine(destination, folders, "f.txt")));
            Assert.Equal("november", File.ReadAllText(Path.Combine(destination, name)));
        }
    }
}

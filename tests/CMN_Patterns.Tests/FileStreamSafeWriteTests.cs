/*
 * Tests FileStreamSafeWrite in a fresh temporary directory for each test, which Dispose removes
 * again. The new content should reach the target only through Close, and a failed Close should
 * leave the old content in place. Each test writes through Open and then checks both the target's
 * text and the full set of file names left behind.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CMN_Patterns.Tests
{
    using CMN_Patterns.FileSafe;

    public class FileStreamSafeWriteTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the directory exists by the time
        /// the path inside it is built.
        /// </summary>
        private readonly string m_strDir = Directory.CreateTempSubdirectory("safewrite").FullName;
        private readonly string m_strPath;

        public FileStreamSafeWriteTests()
        {
            m_strPath = Path.Combine(m_strDir, "a.txt");
        }

        public void Dispose()
        {
            Directory.Delete(m_strDir, true);
        }

        /// <summary>
        /// Leaves the writer open and uncommitted, so each test can choose between Close and plain
        /// disposal.
        /// </summary>
        private static FileStreamSafeWrite Open(string path, string text)
        {
            FileStreamSafeWrite writer = new FileStreamSafeWrite(path);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writer.FileStream.Write(bytes, 0, bytes.Length);
            return writer;
        }

        private string[] FileNames()
        {
            string[] names = Directory.GetFiles(m_strDir);
            for(int nIndex = 0; nIndex < names.Length; nIndex++)
            {
                names[nIndex] = Path.GetFileName(names[nIndex]);
            }
            // The ordinal sort keeps the order fixed for comparison with the expected arrays.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        [Fact]
        public void CloseCreatesOrReplacesTheTarget()
        {
            using(FileStreamSafeWrite writer = Open(m_strPath, "first"))
            {
                Assert.True(writer.Close());
            }
            Assert.Equal("first", File.ReadAllText(m_strPath));

            // A pre-existing file at the .safefile name and a read-only target must not stop the
            // second replace. The pre-existing file is expected unchanged, with no other files
            // left.
            File.WriteAllText(m_strPath + ".safefile", "someone else's");
            new FileInfo(m_strPath).IsReadOnly = true;
            using(FileStreamSafeWrite writer = Open(m_strPath, "second"))
            {
                writer.Close();
            }

            Assert.Equal("second", File.ReadAllText(m_strPath));
            Assert.Equal("someone else's", File.ReadAllText(m_strPath + ".safefile"));
            Assert.Equal(new[] { "a.txt", "a.txt.safefile" }, FileNames());
        }

        [Fact]
        public void DisposeWithoutCloseLeavesTheTarget()
        {
            File.WriteAllText(m_strPath, "old");
            using(Open(m_strPath, "new"))
            {
            }

            Assert.Equal("old", File.ReadAllText(m_strPath));
            Assert.Equal(new[] { "a.txt" }, FileNames());
        }

        [Fact]
        public void FailedReplaceRestoresTheOldContent()
        {
            File.WriteAllText(m_strPath, "old");
            using(FileStreamSafeWrite writer = Open(m_strPath, "new"))
            {
                // Removing the file at the .safefile name mid-write makes Close throw. Even so,
                // the target must keep "old" and nothing extra may remain.
                File.Delete(m_strPath + ".safefile");
                Assert.Throws<FileNotFoundException>(() => writer.Close());
            }

            Assert.Equal("old", File.ReadAllText(m_strPath));
            Assert.Equal(new[] { "a.txt" }, FileNames());
        }
    }
}

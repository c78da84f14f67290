using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace BelviTo.Tests
{
    /// <summary>
    /// Tests of the deinterleaving step, the part of the job that runs without WPF. Main itself
    /// needs WPF, so DeinterleaveXps is reached by reflection and keeps its private visibility.
    /// </summary>
    public class ProgramTests
    {
        static readonly MethodInfo DeinterleaveXps = Type.GetType("BelviTo.Program, BelviTo", true)
            .GetMethod("DeinterleaveXps", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Writes a zip with the given entries, in the given order, to a temporary file, calls
        /// DeinterleaveXps on it and returns the resulting package opened for reading.
        /// </summary>
        static ZipArchive Deinterleave(params string[] namesAndContents)
        {
            string path = Path.GetTempFileName();
            try
            {
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
                {
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                    {
                        using (var writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                        {
                            writer.Write(namesAndContents[i + 1]);
                        }
                    }
                }
                return new ZipArchive((Stream)DeinterleaveXps.Invoke(null, new object[] { path }));
            }
            finally
            {
                File.Delete(path);
            }
        }

        static string Read(ZipArchive zip, string name)
        {
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ReassemblesPiecesInNumericOrderAndCopiesPlainEntries()
        {
            // Listed out of order, and [10] sorts before [2] as text, so only a numeric sort
            // gives "ABC".
            using (var zip = Deinterleave(
                "Documents/1/Pages/1.fpage/[10].last.piece", "C",
                "[Content_Types].xml", "<Types/>",
                "Documents/1/Pages/1.fpage/[2].piece", "B",
                "Documents/1/Pages/1.fpage/[0].piece", "A"))
            {
                Assert.Equal(2, zip.Entries.Count);
                Assert.Equal("ABC", Read(zip, "Documents/1/Pages/1.fpage"));
                Assert.Equal("<Types/>", Read(zip, "[Content_Types].xml"));
            }
        }

        [Fact]
        public void PieceIndexTooLargeForAnIntThrowsOverflow()
        {
            // Main catches this and returns exit code 99. .NET Framework wraps an exception from
            // a reflected call in TargetInvocationException, while Mono lets OverflowException
            // through as it is.
            var thrown = Record.Exception(
                () => Deinterleave("Documents/1/Pages/1.fpage/[99999999999].piece", "A"));
            Assert.IsType<OverflowException>((thrown as TargetInvocationException)?.InnerException ?? thrown);
        }
    }
}

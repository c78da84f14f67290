/*
 * Turns one page of an XPS file into a 300 DPI PNG. Main checks the arguments and calls
 * DeinterleaveXps, which rebuilds the zip in memory so that each group of numbered piece entries
 * becomes a single part. Main then registers that stream as a package under a pack URI so
 * XpsDocument can open it, renders the requested page through the document paginator and encodes
 * it to the output path. The exit code reports the outcome: 0 for success, 1 to 5 for argument,
 * file and page problems, and 99 for any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;

namespace BelviTo
{
    /// <summary>
    /// .NET helper for extracting XPS pages to PNG using WPF's XpsDocument API.
    /// Handles interleaved XPS (parts split into [n].piece entries).
    /// Usage: BelviTo.exe <xps_path> <output_png_path> <page_number>
    /// Page number is 1-based.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set once at the start of Main from the marker file, and checked by Log, so nothing is
        /// written when the file is absent.
        /// </summary>
        static bool _logging = false;

        /// <summary>
        /// Only called when logging is on, and its return value is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        static void Log(string message)
        {
            if (_logging)
                Console.WriteLine(message);
        }

        /// <summary>
        /// WPF objects such as XpsDocument visuals and RenderTargetBitmap need a single-threaded
        /// apartment thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Enable console logging via marker file next to the exe
            _logging = File.Exists(Path.Combine(AppContext.BaseDirectory,
                "BelviTo.exe.log"));
            // An attach parent process ID of -1 attaches to the console of the parent process, so
            // output from this WinExe, which has no console of its own, reaches the launching shell.
            if (_logging)
                AttachConsole(-1);

            Log("BelviTo started");

            // Fewer than three arguments returns 1, and any arguments beyond the third are
            // ignored.
            if (args.Length < 3)
            {
                Log("Usage: BelviTo.exe <xps_path> <output_path> <page_number>");
                return 1;
            }

            string xpsPath = args[0];
            string outputPath = args[1];
            Log($"XPS file:    {xpsPath}");
            Log($"Output file: {outputPath}");
            Log($"Page:        {args[2]}");

            int pageNumber;
            // Input such as "0", "-2" or "abc" fails here and returns 1, the same code as missing
            // arguments.
            if (!int.TryParse(args[2], out pageNumber) || pageNumber < 1)
            {
                Log("Error: Invalid page number");
                return 1;
            }

            if (!File.Exists(xpsPath))
            {
                Log($"Error: XPS file not found: {xpsPath}");
                return 2;
            }

            try
            {
                // Step 1: Deinterleave the XPS in memory
                // We reassemble these pieces into standard XPS format before loading.
                Log("Deinterleaving XPS package...");
                // The using keeps the memory stream alive until after the finally block below has
                // closed the package built on it.
                using (var deinterleaved = DeinterleaveXps(xpsPath))
                {
                    // Step 2: Open the deinterleaved package from the stream
                    var uri = new Uri("pack://xpsdoc.xps", UriKind.Absolute);
                    // Opening with FileMode.Open needs the stream to already hold a complete
                    // package positioned at its start, which is why DeinterleaveXps rewinds it.
                    var package = Package.Open(deinterleaved, FileMode.Open, FileAccess.Read);
                    // XpsDocument resolves parts through the PackageStore entry for this URI, so
                    // registration must come before the document is created.
                    PackageStore.AddPackage(uri, package);

                    try
                    {
                        using (var doc = new XpsDocument(package,
                            CompressionOption.NotCompressed,
                            uri.AbsoluteUri))
                        {
                            var sequence = doc.GetFixedDocumentSequence();
                            if (sequence == null)
                            {
                                Log("Error: No document sequence found in XPS file");
                                return 3;
                            }

                            var paginator = sequence.DocumentPaginator;
                            int pageCount = paginator.PageCount;
                            Log($"Document has {pageCount} page(s)");

                            if (pageNumber > pageCount)
                            {
                                Log($"Error: Page {pageNumber} out of range (1-{pageCount})");
                                return 4;
                            }

                            // Step 3: Get and render the page
                            Log($"Extracting page {pageNumber}...");
                            // The paginator is zero-based, so page 1 maps to index 0.
                            using (var page = paginator.GetPage(pageNumber - 1))
                            {
                                if (page?.Visual == null)
                                {
                                    Log("Error: Page visual is null");
                                    return 5;
                                }

                                const double dpi = 300;
                                // WPF sizes are in units of 1/96 inch, so a Letter page of 816 by
                                // 1056 units gives 816 * 300 / 96 = 2550 by 1056 * 300 / 96 = 3300
                                // pixels, with any fraction truncated by the cast.
                                int width = (int)(page.Size.Width * dpi / 96.0);
                                int height = (int)(page.Size.Height * dpi / 96.0);
                                Log($"Rendering at {dpi} DPI ({width}x{height} pixels)...");
                                var bitmap = new RenderTargetBitmap(
                                    width, height, dpi, dpi,
                                    System.Windows.Media.PixelFormats.Pbgra32);
                                bitmap.Render(page.Visual);

                                var encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                Log($"Saving to {outputPath}...");
                                // FileMode.Create overwrites an existing file at the output path.
                                using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                                {
                                    encoder.Save(stream);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // This also runs on the early returns 3, 4 and 5, and the URI is removed
                        // from the store before its package is closed.
                        PackageStore.RemovePackage(uri);
                        package.Close();
                    }
                }

                Log("Done");
                return 0;
            }
            catch (Exception ex)
            {
                // Failures in deinterleaving, rendering or saving all end here with code 99, and
                // only the first level of inner exception is logged.
                Log($"Error: {ex.GetType().Name}: {ex.Message}");
                Log(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    Log($"Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    Log(ex.InnerException.StackTrace);
                }
                return 99;
            }
        }

        /// <summary>
        /// Reads the XPS zip, reassembles pieced resource files, and returns
        /// a MemoryStream containing a standard XPS package.
        /// </summary>
        static MemoryStream DeinterleaveXps(string xpsPath)
        {
            // The stream is returned undisposed, so the caller owns it.
            var memoryStream = new MemoryStream();
            // For example, "Documents/1/Pages/1.fpage/[0].piece" and
            // "Documents/1/Pages/1.fpage/[1].last.piece" both give the base name
            // "Documents/1/Pages/1.fpage", with indices 0 and 1.
            var pieceRegex = new Regex(
                @"^(.+)/\[(\d+)\]\.(?:last\.)?piece$",
                RegexOptions.IgnoreCase);

            // The destination archive is created with leaveOpen set to true, so disposing it at
            // the end of this block writes the zip directory but leaves the memory stream usable.
            using (var sourceZip = ZipFile.OpenRead(xpsPath))
            using (var destZip = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                // Collect piece groups: normalized name -> sorted pieces
                var pieceGroups = new Dictionary<string, SortedDictionary<int, ZipArchiveEntry>>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (var entry in sourceZip.Entries)
                {
                    var match = pieceRegex.Match(entry.FullName);
                    if (match.Success)
                    {
                        string baseName = match.Groups[1].Value;
                        int index = int.Parse(match.Groups[2].Value);
                        if (!pieceGroups.ContainsKey(baseName))
                            pieceGroups[baseName] = new SortedDictionary<int, ZipArchiveEntry>();
                        // SortedDictionary orders pieces by numeric index, so [10] follows [2]. A
                        // repeated index replaces the earlier entry, and gaps in the numbering are
                        // not checked.
                        pieceGroups[baseName][index] = entry;
                    }
                    else
                    {
                        // Copy non-piece files as-is
                        var dest = destZip.CreateEntry(entry.FullName);
                        // Entries that are not pieces, such as [Content_Types].xml, keep their
                        // original names.
                        using (var src = entry.Open())
                        using (var dst = dest.Open())
                        {
                            src.CopyTo(dst);
                        }
                    }
                }

                // Reassemble piece groups into single files
                foreach (var kvp in pieceGroups)
                {
                    Log($"  Reassembling: {kvp.Key} ({kvp.Value.Count} pieces)");
                    // The joined part takes the base name without the piece suffix. Because the
                    // group keys ignore case, base names that differ only in case are merged into
                    // one part.
                    var dest = destZip.CreateEntry(kvp.Key);
                    using (var dst = dest.Open())
                    {
                        foreach (var piece in kvp.Value)
                        {
                            using (var src = piece.Value.Open())
                            {
                                src.CopyTo(dst);
                            }
                        }
                    }
                }
            }

            // Rewinding is required because writing the archive left the position at the end.
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}

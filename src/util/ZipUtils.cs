using log4net;
using System.IO.Compression;

namespace Launcher.util
{
    /// <summary>
    /// Utility class for ZIP file handling in DORDAVIO-Launcher.
    /// </summary>
    internal static class ZipUtils
    {
        /// <summary>
        /// The <see cref="ILog"/>
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ZipUtils));

        /// <summary>
        /// Extracts the zip file.
        /// </summary>
        /// <param name="zipFilePath">The ZIP file to be extracted.</param>
        /// <param name="extractPath">The target directory of the extraction.</param>
        /// <returns>The target directory of the extracted files, or null if they could not be extracted.</returns>
        public static async Task<string> ExtractZip(string zipFilePath, string extractPath)
        {
            // Removing the old directory keeps files from an earlier extraction from surviving. A
            // failed delete is only logged, and extraction goes ahead over whatever is left.
            if (Directory.Exists(extractPath))
            {
                try
                {
                    Directory.Delete(extractPath, true);
                }
                catch (IOException e)
                {
                    log.Error("Could not delete existing richclient directory '" + extractPath + "'", e);
                }
                catch (SystemException e)
                {
                    log.Error("Could not delete existing richclient directory '" + extractPath + "'", e);
                }
            }

            try
            {
                // The scan and the extraction run off the calling thread. An exception thrown
                // inside is rethrown at the await, and only IOException and InvalidDataException
                // are turned into null. A missing ZIP file raises FileNotFoundException, which is
                // an IOException.
                bool extracted = await Task.Factory.StartNew(() =>
                {
                    // NOTE: We should consider the case where the download file is faulty (or the server malicious).
                    if (IsZipFileSafe(zipFilePath))
                    {
                        // Overwriting is required because files from a failed delete may still be
                        // in place.
                        ZipFile.ExtractToDirectory(zipFilePath, extractPath, true);
                        return true;
                    }
                    else
                    {
                        log.Error("Downloaded ZIP file is potentially malicious. The file was not extracted.");
                        return false;
                    }
                });
                if (!extracted)
                {
                    return null;
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException)
            {
                log.Error($"Could not extract {zipFilePath} to richclient directory '{extractPath}'", e);
                return null;
            }

            log.InfoFormat("Unzipped \"{0}\" to \"{1}\"", zipFilePath, extractPath);
            return extractPath;
        }

        /// <summary>
        /// Every entry is decompressed in full here, so an accepted archive is read twice: once
        /// here and once by the extraction. The scan stops at the first entry over the ratio, or
        /// once the running total passes the size cap.
        /// </summary>
        private static bool IsZipFileSafe(string zipFilePath)
        {
            // Our server does not produce 4GB+ payloads that we need to unpack, so we can cap it at ~1GB. This will be orders of magnitude faster.
            int BytesInGB = 1000000000; // Approx
            // 1,000,000,000 fits in an int (the maximum is 2,147,483,647) and is compared against
            // the long running total.
            int MaxResourceAllocatedBytes = BytesInGB;

            // A zip file can contain some highly compressable redundant patterns in an archive that are designed to eat up all of your hard drive space and destroy your PC, this is the Zip bomb attack.
            // Given we don't have a huge plethora of zip files that we unpack, we can simply ensure none of our zip files exceed a threshold ratio of compressed:uncompressed.
            // Text is as compressable as 7:1, so we'll chose 75:1 as our cap. Lots of sources say go as high as 1000:1 though. We've just chosen a conservative limit.
            double MaxCompressionRatio = 75;

            // The total counts every entry read so far. It is checked only after each entry has
            // been read to its end.
            long TotalUncompressedBytesExtracted = 0;
            int TotalFilesSafelyScanned = 0;

            using (FileStream FStream = new FileStream(zipFilePath, FileMode.Open))
            {
                // Iterate through the entries in the compressed zip archive.
                using (ZipArchive CompressedZip = new ZipArchive(FStream, ZipArchiveMode.Read))
                {
                    foreach (var CompressedZipEntry in CompressedZip.Entries)
                    {
                        TotalFilesSafelyScanned += 1;

                        // First, we iterate throug each entry and unpack it a small amount and see how many bytes we need to extract to reach it.
                        using (Stream UncompressedZipEntry = CompressedZipEntry.Open())
                        {
                            byte[] Buffer = new byte[1024]; // ~1KB
                            long BytesScanned = 0;
                            int IterationBytesRead = 0;

                            do
                            {
                                // Read may return fewer than 1024 bytes, and it returns 0 only at
                                // the end of the entry.
                                IterationBytesRead = UncompressedZipEntry.Read(Buffer, 0, 1024);
                                BytesScanned += IterationBytesRead;
                                // The ratio is checked after every chunk, so an entry is rejected
                                // early instead of being expanded fully. For example, an entry
                                // with a compressed length of 1,000 bytes fails once more than
                                // 75,000 bytes have been read. An entry with compressed length 0,
                                // such as a directory, skips the ratio check.
                                TotalUncompressedBytesExtracted += IterationBytesRead; // Used for total resources tracking.

                                // If that is highly suspicious, we KNOW at that point, we'll just stop trying to extract it and flag it as malicious.
                                if (CompressedZipEntry.CompressedLength != 0 && ((double)BytesScanned / CompressedZipEntry.CompressedLength) > MaxCompressionRatio)
                                {
                                    log.ErrorFormat("Ratio between compressed and uncompressed data is highly suspicious in entry '{0}' of '{1}', looks like a Zip Bomb Attack", CompressedZipEntry.Name, zipFilePath);
                                    return false;
                                }
                            }
                            while (IterationBytesRead > 0); // Continue until we hit the end of the file, if we don't find a Bomb
                        }

                        // We can also check if the entire extraction would kill our ability to operate.
                        // We want to limit this to 1GB since 4GB is the limit for a bad system, if we use 50% however we'll kill any system
                        if (TotalUncompressedBytesExtracted > MaxResourceAllocatedBytes)
                        {
                            log.ErrorFormat("The uncompressed data size of {0} bytes in '{1}' is too much for the application resource capacity of {2} bytes", TotalUncompressedBytesExtracted, zipFilePath, MaxResourceAllocatedBytes);
                            return false;
                        }
                    }

                    // If we finish scanning the entire compressed zip archive, we can assume we're okay!
                    return true;
                }
            }
        }
    }
}

/*
 * Stand-in for velriRio.Unzipper, the product's COM unzip component, done with
 * System.IO.Compression. Only the members the generator sets and calls are here.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace velriRio
{
    public enum enumOverwriteModes
    {
        omAlways
    }

    public class Unzipper
    {
        public string ZipName { get; set; } = string.Empty;
        public string DestDir { get; set; } = string.Empty;
        /// <summary>Keeps each entry's stored time on the written file; otherwise it gets the extraction time.</summary>
        public bool RetainAttributes { get; set; }
        /// <summary>Recreates the entries' folders; when false every file goes straight into DestDir.</summary>
        public bool RecreateDirs { get; set; } = true;
        /// <summary>Existing files are always overwritten.</summary>
        public enumOverwriteModes OverwriteMode { get; set; }

        /// <summary>
        /// Extracts ZipName into DestDir and returns the number of files written; errors from the
        /// archive or disk are thrown.
        /// </summary>
        public int Unzip()
        {
            int count = 0;
            string dest = Path.GetFullPath(DestDir.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(dest);
            using (ZipArchive zip = ZipFile.OpenRead(ZipName))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/"))
                    {
                        if (RecreateDirs)
                            Directory.CreateDirectory(Path.Combine(dest, name));
                        continue;
                    }
                    string target = Path.Combine(dest, RecreateDirs ? name : Path.GetFileName(name));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                        File.SetAttributes(target, FileAttributes.Normal);
                    entry.ExtractToFile(target, true);
                    File.SetLastWriteTime(target, RetainAttributes ? entry.LastWriteTime.DateTime : DateTime.Now);
                    count++;
                }
            }
            return count;
        }
    }
}

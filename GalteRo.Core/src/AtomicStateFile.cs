/*
 * Swaps new bytes into a file so that readers see either the old contents or the new ones. The
 * data is written to a uniquely named temp file beside the target, flushed to disk, and then moved
 * into place, all under one process-wide lock.
 */
using System;
using System.IO;

namespace GalteRo.Core;

public static class AtomicStateFile
{
    private static readonly object Gate = new();

    public static void Write(string path, byte[] bytes)
    {
        lock (Gate)
        {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    destination.Write(bytes);
                    destination.Flush(flushToDisk: true);
                }
                // File.Replace keeps the previous contents as path.bak, while a first write has
                // nothing to replace and just moves the file.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}

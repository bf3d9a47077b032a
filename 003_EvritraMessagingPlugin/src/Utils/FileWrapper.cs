/*
 * Wraps file reads, existence checks and a backup-and-restore copy behind one shared instance
 * whose methods are virtual, so code in the same assembly can put a subclass in Instance and have
 * GetInstance return it. The copy keeps the old destination as a .bak file while the new file is
 * written. It deletes that backup on success and copies it back over the destination on an
 * exception.
 */
using PluginUtilities;
using System;
using System.IO;

namespace Evritra.MessagingPlugin.Utils
{
    public class FileWrapper
    {
        /// <summary>
        /// Holds the shared object. GetInstance creates it only when the field is still null, so a
        /// value assigned here beforehand is returned as is.
        /// </summary>
        internal static FileWrapper Instance;

        public static FileWrapper GetInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }

            Instance = new FileWrapper();
            return Instance;
        }

        public virtual string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public virtual bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Copy src to dest with rollback protection in case the copy fails half-way.
        /// </summary>
        /// <param name="sourcePath">Full path to source file.</param>
        /// <param name="destPath">Full path to destination file.</param>
        /// <returns>True if the copy succeeds, false otherwise.</returns>
        public virtual bool CopyFileWithRollback(string sourcePath, string destPath)
        {
            PluginHostSingleton.LogDebug("Copying " + sourcePath + " to " + destPath, nameof(CopyFileWithRollback));

            // A missing source returns false before any folder or backup is created.
            if (!File.Exists(sourcePath))
            {
                PluginHostSingleton.LogDebug(sourcePath + " doesn't exist", nameof(CopyFileWithRollback));
                return false;
            }

            // Create directories if they do not exist
            string destinationDirectory = Path.GetDirectoryName(destPath);
            // CreateDirectory also creates any missing parent folders of the destination.
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // The backup sits beside the target (for example settings.json becomes
            // settings.json.bak), and an existing file of that name is overwritten.
            string backupPath = destPath + ".bak";
            try
            {
                if (File.Exists(destPath))
                {
                    File.Copy(destPath, backupPath, true);
                }

                // Overwrites the destination. If this throws, the catch below restores the copy
                // saved above.
                File.Copy(sourcePath, destPath, true);

                if (File.Exists(destPath) && File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                PluginHostSingleton.LogDebug("Successfully copied " + sourcePath + " to " + destPath, nameof(CopyFileWithRollback));

                return true;
            }
            catch (Exception)
            {
                PluginHostSingleton.LogDebug("Failed to copy " + sourcePath + " to " + destPath + ". Preserving the previously copied file.", nameof(CopyFileWithRollback));

                // The restore runs only when both files are present: the backup is copied over the
                // partly written destination and then removed.
                if (File.Exists(destPath) && File.Exists(backupPath))
                {
                    File.Copy(backupPath, destPath, true);
                    File.Delete(backupPath);
                }

                return false;
            }
        }
    }
}

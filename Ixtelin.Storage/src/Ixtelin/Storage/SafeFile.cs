using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Newtonsoft.Json;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Helper to perform file editing that reduces the likelihood of file corruption.
    /// </summary>
    public static class SafeFile
    {
        private static readonly ILogger logger = new Log4netLogger(typeof(SafeFile));
        /// <summary>
        /// This is set before the elevated command runs, so a process makes at most one attempt,
        /// even when that attempt fails.
        /// </summary>
        private static bool permissionsFixed = false;

        /// <summary>
        /// Write the given text to the file. 
        /// Will create or replace the existing file. 
        /// </summary>
        /// <param name="filename">The relative or absolute path to the file</param>
        /// <param name="text">The string to be written to file</param>
        /// <param name="fixPermissions">If true, will attempt to fix permissions and try again when writing to a priviledged directory</param>
        public static void WriteAllText(string filename, string text, bool fixPermissions = true)
        {
            string backup = null; // so it stays in scope
            try
            {
                // Write to a temporary file first.
                string dest = filename + "." + "temp";
                // If the old backup cannot be deleted, backup becomes null and Replace then keeps
                // no backup copy.
                backup = filename + "." + "backup";
                File.WriteAllText(dest, text);
                // Delete the backup file, if it exists
                try { File.Delete(backup); }
                catch (Exception) { backup = null; }
                
                // If the destination file already exists, replace it, otherwise simply copy
                if (File.Exists(filename))
                {
                    // Replace moves the temp file over the target and renames the old target to
                    // the backup name in one call.
                    File.Replace(dest, filename, backup);
                }
                else
                {
                    // Overwrite is true so that a file created after the Exists check is still
                    // replaced.
                    File.Copy(dest, filename, true);
                }
                // Remove the leftover files
                try { File.Delete(backup); }
                catch (Exception) { }

                try { File.Delete(dest); }
                catch (Exception) { }
            } // If we session 0 SAS or the parent directory has bad permissions...
            catch (UnauthorizedAccessException)
            {
                // Retry once if permissions haven't been fixed yet and fixing them succeeds
                if (!permissionsFixed && fixPermissions && FixPermissions(filename))
                {
                    // Passing false stops any further retry, so recursion goes at most one level
                    // deep.
                    WriteAllText(filename, text, false);
                }
                // Relay exception
                else throw;
            }
        }

        public static void WriteAllBytes(string filename, byte[] bytes, bool fixPermissions = true)
        {
            string backup = null; // so it stays in scope
            try
            {
                // Write to a temporary file first.
                string dest = filename + "." + "temp";
                backup = filename + "." + "backup";
                File.WriteAllBytes(dest, bytes);
                // Delete the backup file, if it exists
                try { File.Delete(backup); }
                catch (Exception) { backup = null; }

                // If the destination file already exists, replace it, otherwise simply copy
                if (File.Exists(filename))
                {
                    File.Replace(dest, filename, backup);
                }
                else
                {
                    File.Copy(dest, filename, true);
                }
                // Remove the leftover files
                try { File.Delete(backup); }
                catch (Exception) { }

                try { File.Delete(dest); }
                catch (Exception) { }
            }
            // If we session 0 SAS or the parent directory has bad permissions...
            catch (UnauthorizedAccessException)
            {
                // Retry once if permissions haven't been fixed yet and fixing them succeeds
                if (!permissionsFixed && fixPermissions && FixPermissions(filename))
                {
                    // Passing false stops any further retry, so recursion goes at most one level
                    // deep.
                    WriteAllBytes(filename, bytes, false);
                }
                // Relay exception
                else throw;
            }
        }

        public static void WriteAllLines(string filename, IEnumerable<string> lines, bool fixPermissions = true)
        {
            try
            {
                // Write to a temporary file first.
                string dest = filename + "." + "temp";
                File.WriteAllLines(dest, lines);
                // Delete the backup file, if it exists
                string backup = filename + "." + "backup";
                try { File.Delete(backup); }
                catch (Exception) { backup = null; }

                // If the destination file already exists, replace it, otherwise simply copy
                if (File.Exists(filename))
                {
                    File.Replace(dest, filename, backup);
                }
                else
                {
                    File.Copy(dest, filename, true);
                }
                // Remove the leftover files
                try { File.Delete(backup); }
                catch (Exception) { }

                try { File.Delete(dest); }
                catch (Exception) { }
            }
            // If we session 0 SAS or the parent directory has bad permissions...
            catch (UnauthorizedAccessException)
            {
                // Retry once if permissions haven't been fixed yet and fixing them succeeds
                if (!permissionsFixed && fixPermissions && FixPermissions(filename))
                {
                    // Passing false stops any further retry. The lines sequence is enumerated
                    // again here.
                    WriteAllLines(filename, lines, false);
                }
                // Relay exception
                else throw;
            }
        }

        public static bool Exists(string filename)
        {
            return !string.IsNullOrEmpty(filename) && File.Exists(filename);
        }

        /// <summary>
        /// The file's bytes, or null when it cannot be read.
        /// </summary>
        public static byte[] ReadAllBytes(string filename)
        {
            try
            {
                return File.ReadAllBytes(filename);
            }
            catch (Exception ex)
            {
                logger.Warn("ReadAllBytes {0}: {1}", filename, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes the file and the temporary and backup copies the writes leave behind.
        /// </summary>
        public static void SafeDelete(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return;
            foreach (string path in new[] { filename, filename + "." + "temp", filename + "." + "backup" })
            {
                try { File.Delete(path); }
                catch (Exception ex) { logger.Warn("SafeDelete {0}: {1}", path, ex.Message); }
            }
        }

        public static bool FixPermissions(string filename)
        {
            string projectFolder = null;
            try
            {
                permissionsFixed = true;

                // The command targets the project folder from MainStorage, not filename or its
                // directory.
                projectFolder = Singleton<MainStorage>.Instance.ProjectFolder();

                logger.Warn("Attempting to reset storage permissions..." + projectFolder);
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    UseShellExecute = true, // <--Use shellexecute so Powershell can display a user response prompt
                    WindowStyle = ProcessWindowStyle.Hidden, // <--Even with UAC disabled, hide the UAC window.
                    FileName = "powershell.exe",
                    Arguments = string.Format("-Command \"& {{ icacls '{0}' /grant '{1}:(OI)(CI)F' /T /C /Q }}\"", (projectFolder ?? string.Empty).Replace("'", "''"), WindowsIdentity.GetCurrent().Name.Replace("'", "''")),
                    Verb = "runas"
                };

                // With shell execute, the "runas" verb asks for elevation. Any failure to start
                // lands in the catch below and returns false.
                var process = Process.Start(psi);

                // Wait for the process to finish
                process.WaitForExit();

                logger.Debug("psi:Verb {0}, psi:Arguments {1}, process.ExitCode {2}", psi.Verb, psi.Arguments, process.ExitCode);
                // Only exit code 0 counts as success and allows the caller to retry the write.
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so the caller rethrows its original
                // access error.
                logger.Warn("A fatal error occured while accessing ixdara!", ex);
                return false;
            }
        }
    }
}

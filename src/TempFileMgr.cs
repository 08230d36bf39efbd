using System;
using System.IO;
using System.Collections;
using System.Web;

namespace Priveren.Web.Mail
{
    /// <summary>
    /// Summary description for TempFileMgr.
    /// </summary>
    public class TempFileMgr : IDisposable
    {
        #region Private members
        private ArrayList _files;
        #endregion

        public TempFileMgr()
        {
            _files = new ArrayList();
        }

        /// <summary>
        /// The finalizer also deletes the tracked files, so they are removed even when Dispose is
        /// never called.
        /// </summary>
        ~TempFileMgr()
        {
            this.Dispose();
        }

        /// <summary>
        /// Deletes every path handed out, but for files still in use, then forgets them; a second
        /// call has nothing left to delete.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _files.Count; i++)
            {
                string s = (string) _files[i];
                try
                {
                    File.Delete(s);
                }
                catch (IOException)
                {
                    // A file still open or locked stays; the finalizer thread must not throw.
                }
            }
            _files.Clear();
        }

        public string GetTempFile(string filename)
        {
            string tempDir = "~/temp/";
            tempDir = HttpContext.Current.Server.MapPath(tempDir);
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            // A trailing separator is added so the prefix check cannot accept a sibling folder
            // such as "temp2".
            string baseDir = Path.GetFullPath(tempDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, filename));
            // Rejects names that resolve outside the temp folder, such as "..\x", and names that
            // resolve to the folder itself.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseDir.Length)
            {
                throw new ArgumentException("Invalid file name", "filename");
            }
            tempDir = fullPath;
            // Every returned path is tracked so Dispose can delete it.
            _files.Add(tempDir);
            
            return tempDir;
        }
    }
}

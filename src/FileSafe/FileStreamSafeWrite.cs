/*
 * Writes a file through a temporary sibling, so the target is replaced only after the write has
 * finished. The constructor picks unused temp and backup paths beside the target and opens the
 * temp file, and callers write through FileStream. Close flushes and closes the temp file, moves
 * any existing target aside as a backup, moves the temp file into place and deletes the backup. If
 * a step fails, it puts the backup back. Dispose without a prior Close discards the temp file and
 * leaves the target untouched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using log4net;

namespace CMN_Patterns.FileSafe
{
    public class FileStreamSafeWrite : IDisposable
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private FileStream m_fileStream;
        public FileStream FileStream { get { return m_fileStream; } }

        private string m_strPath = string.Empty;
        private string m_strPathTemp = string.Empty;
        private string m_strPathBackup = string.Empty;

        private string m_strExt = ".safefile";
        private string m_strBack = ".backup";

        public FileStreamSafeWrite(string path)
        {
            int nIndex = 0;

            string strTempPath = String.Empty;

            m_strPath = path;

            strTempPath = path + m_strExt;
            m_strPathTemp = strTempPath;
            nIndex = 0;
            // Appends 0, 1, 2 and so on until a name is free. For "a.txt" it tries
            // "a.txt.safefile", then "a.txt.safefile0", then "a.txt.safefile1".
            while(File.Exists(m_strPathTemp))
            {
                m_strPathTemp = strTempPath + nIndex++;
            }

            strTempPath = path + m_strBack;
            m_strPathBackup = strTempPath;
            nIndex = 0;
            while(File.Exists(m_strPathBackup))
            {
                m_strPathBackup = strTempPath + nIndex++;
            }

            // Only the temp file is opened; the target keeps its old content until Close.
            m_fileStream = new FileStream(m_strPathTemp, FileMode.OpenOrCreate, FileAccess.Write);
        }

        /// <summary>
        /// Only the first call does any work; later calls find a null stream and just return true.
        /// On failure the temp file is deleted and the exception is rethrown.
        /// </summary>
        public bool Close()
        {
            if(m_fileStream != null)
            {
                try
                {
                    // The stream is closed before the move because the temp file cannot be renamed
                    // while this handle holds it open.
                    m_fileStream.Flush();
                    m_fileStream.Close();
                    m_fileStream.Dispose();
                    m_fileStream = null;

                    BackupMoveDeleteFile();
                }
                catch(Exception ex)
                {
                    if(m_fileStream != null)
                    {
                        m_fileStream.Dispose();
                        m_fileStream = null;
                    }

                    DeleteTempFile();
                    throw ex;
                }
            }

            return true;
        }

        /// <summary>
        /// Abandons the write. The finally block always disposes the stream and deletes the temp
        /// file, even when Flush or Close throws, and the exception then still propagates.
        /// </summary>
        private bool CloseDispose()
        {
            if(m_fileStream != null)
            {
                try
                {
                    try
                    {
                        m_fileStream.Flush();
                        m_fileStream.Close();
                    }
                    catch(Exception ex)
                    {
                        throw ex;
                    }
                }
                finally
                {
                    m_fileStream.Dispose();
                    m_fileStream = null;

                    DeleteTempFile();
                }
            }

            return true;
        }

        private void DeleteTempFile()
        {
            if(File.Exists(m_strPathTemp))
            {
                File.Delete(m_strPathTemp);
            }
        }

        /// <summary>
        /// Replaces the target in three steps: target to backup, temp to target, then delete the
        /// backup. bBackup stays true from the backup move until just before the backup is deleted.
        /// A failure in that span, such as the temp move, restores the old file.
        /// </summary>
        private void BackupMoveDeleteFile()
        {
            bool bBackup = false;

            try
            {
                if(File.Exists(m_strPath))
                {
                    FileInfo fileInfo = new FileInfo(m_strPath);
                    // Read-only is cleared because File.Delete refuses read-only files, and the
                    // backup made from this file is deleted later.
                    if(fileInfo.IsReadOnly)
                    {
                        fileInfo.IsReadOnly = false;
                    }

                    File.Move(m_strPath, m_strPathBackup);
                    bBackup = true;
                }

                File.Move(m_strPathTemp, m_strPath);

                if(bBackup)
                {
                    bBackup = false;
                    File.Delete(m_strPathBackup);
                }
            }
            catch(Exception ex)
            {
                // Removes any partial target and renames the backup back, so the old content is at
                // the original path again. The catch then drops the temp file, logs and rethrows.
                if(bBackup)
                {
                    if(File.Exists(m_strPath))
                    {
                        File.Delete(m_strPath);
                    }

                    File.Move(m_strPathBackup, m_strPath);
                }

                if(File.Exists(m_strPathTemp))
                {
                    File.Delete(m_strPathTemp);
                }

                if(m_log.IsFatalEnabled)
			    {
                    m_log.Fatal(ex);
                }

                throw ex;
            }
        }

        /// <summary>
        /// Serves as the cleanup path for using blocks: after a successful Close it finds a null
        /// stream and does nothing.
        /// </summary>
        public void Dispose()
        {
            CloseDispose();
        }
    }
}

/*
 * Passes one message between processes as a header of four uint32 fields followed by the stored
 * bytes. The bytes go in a named memory-mapped file when header plus data fit the shared-memory
 * limit, otherwise in a uniquely named temp file. The writing side calls Write, which buffers the
 * whole source, optionally encrypts it with machine-scope DPAPI and publishes ShmemName or
 * FilePath with DataOffset and DataSize. The reading side calls Update with that name and the
 * plain size, then Read. Errors from the public methods are logged and rethrown, and Dispose
 * releases what Write created.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;

namespace XmonAgent
{
    /// <summary>
    /// Where CSharedTempStream reports its errors.
    /// </summary>
    public class CStreamLog
    {
        /// <summary>
        /// Prefixes each text so the shared log shows which component reported it.
        /// </summary>
        public void LogError(string sText)
        {
            XmonShared.LogError("SharedTempStream: " + sText);
        }
    }
}

namespace SOLVEREN
{
    /// <summary>
    /// One message handed between the agent and the scanner: a header (uint32 flags, bit 0 =
    /// encrypted; uint32 plain size; uint32 stored size; uint32 data offset) and the data at the
    /// data offset, in named shared memory when it fits, else in a temp file. Encryption uses DPAPI
    /// with machine scope, so both sides can undo it without exchanging a key.
    /// </summary>
    public class CSharedTempStream : IDisposable
    {
        /// <summary>
        /// Bit 0 of the header's first field; Read decrypts only when it is set, so the reader
        /// follows the writer's choice rather than its own m_bEncrypt.
        /// </summary>
        private const uint FLAG_ENCRYPTED = 0x1;
        /// <summary>
        /// The four fields take 16 bytes; m_nHeaderSize may be larger, with the gap left zero, but
        /// must be at least this or the header copy in Write throws.
        /// </summary>
        private const int HEADER_FIELDS_SIZE = 4 * sizeof(uint);

        private readonly string m_sTempDir;
        private readonly string m_sSubFolder;
        private readonly string m_sPrefix;
        /// <summary>
        /// Only a capacity hint for the buffer in Write, clamped to int.MaxValue; the source may be
        /// longer or shorter.
        /// </summary>
        private readonly uint m_nSize;
        private readonly XmonAgent.CStreamLog m_cLog;
        /// <summary>
        /// Compared with header plus stored size, so encryption overhead counts toward the limit.
        /// </summary>
        private readonly uint m_nMaxSharedMemorySize;
        private readonly uint m_nHeaderSize;
        private readonly string m_sOwnerName;
        private readonly bool m_bEncrypt;

        /// <summary>
        /// Holding this open keeps the named memory available for the other process to open, since
        /// a named mapping lasts only while some handle to it exists.
        /// </summary>
        private MemoryMappedFile m_cOwnMap;     // created by Write, kept until Dispose
        private string m_sOwnFilePath;          // created by Write, deleted by Dispose
        private MemoryMappedFile m_cOpenedMap;  // opened by Update
        private MemoryMappedFile m_cMap;        // content Read uses, when in memory
        private string m_sFilePath;             // content Read uses, when in a file

        public CSharedTempStream(string sTempDir, string sSubFolder, string sPrefix, uint nSize, XmonAgent.CStreamLog cLog,
            uint nMaxSharedMemorySize, uint nHeaderSize, string sOwnerName, bool bEncrypt)
        {
            m_sTempDir = sTempDir;
            m_sSubFolder = sSubFolder ?? "";
            m_sPrefix = sPrefix ?? "";
            m_nSize = nSize;
            m_cLog = cLog ?? new XmonAgent.CStreamLog();
            m_nMaxSharedMemorySize = nMaxSharedMemorySize;
            m_nHeaderSize = nHeaderSize;
            m_sOwnerName = sOwnerName;
            m_bEncrypt = bEncrypt;
        }

        public string ShmemName { get; private set; }
        public string FilePath { get; private set; }
        public uint DataOffset { get; private set; }
        public uint DataSize { get; private set; }

        /// <summary>
        /// Stores all of cSource and returns its plain byte count.
        /// </summary>
        public uint Write(Stream cSource)
        {
            try
            {
                // Drops the previous write, deleting its file, so an instance owns at most one
                // mapping or file at a time.
                ReleaseAll();

                byte[] arrData;
                using (MemoryStream cPlain = new MemoryStream((int)Math.Min(m_nSize, int.MaxValue)))
                {
                    // CopyTo reads from the source's current position to its end; the whole
                    // message must be in memory because encryption and the header's sizes need it
                    // complete.
                    cSource.CopyTo(cPlain);
                    arrData = cPlain.ToArray();
                }

                uint nPlainSize = (uint)arrData.Length;

                if (m_bEncrypt)
                    arrData = ProtectedData.Protect(arrData, null, DataProtectionScope.LocalMachine);

                byte[] arrHeader = new byte[m_nHeaderSize];
                // Writes flags, plain size, stored size and data offset in the machine's byte
                // order.
                Buffer.BlockCopy(new uint[] { m_bEncrypt ? FLAG_ENCRYPTED : 0, nPlainSize, (uint)arrData.Length, m_nHeaderSize }, 0, arrHeader, 0, HEADER_FIELDS_SIZE);

                // Example: a 16-byte header and 100 stored bytes give 116, which goes to shared
                // memory when the limit is at least 116 and to a file otherwise.
                long nTotal = (long)m_nHeaderSize + arrData.Length;

                if (nTotal <= m_nMaxSharedMemorySize)
                {
                    // A fresh GUID per write keeps CreateNew from colliding with a mapping a
                    // reader may still hold open.
                    string sName = m_sOwnerName + "_" + Guid.NewGuid().ToString("N");

                    m_cOwnMap = MemoryMappedFile.CreateNew(sName, nTotal);
                    using (MemoryMappedViewStream cView = m_cOwnMap.CreateViewStream(0, nTotal))
                    {
                        cView.Write(arrHeader, 0, arrHeader.Length);
                        cView.Write(arrData, 0, arrData.Length);
                    }

                    m_cMap = m_cOwnMap;
                    ShmemName = sName;
                }
                else
                {
                    // An empty temp dir falls back to the user's temp folder; backslashes become
                    // the platform separator.
                    string sDir = string.IsNullOrEmpty(m_sTempDir) ? Path.GetTempPath() : ToLocalPath(m_sTempDir);

                    sDir = Path.Combine(sDir, ToLocalPath(m_sSubFolder));
                    Directory.CreateDirectory(sDir);

                    string sPath = Path.Combine(sDir, m_sPrefix + Guid.NewGuid().ToString("N") + ".tmp");

                    // Recorded before the file is written, so a failed write still leaves the
                    // partial file for ReleaseAll to delete.
                    m_sOwnFilePath = sPath;
                    // CreateNew throws rather than overwrite an existing file; FileShare.Read lets
                    // a reader open it while this handle is open.
                    using (FileStream cFile = new FileStream(sPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    {
                        cFile.Write(arrHeader, 0, arrHeader.Length);
                        cFile.Write(arrData, 0, arrData.Length);
                    }

                    m_sFilePath = sPath;
                    FilePath = sPath;
                }

                // DataSize is the stored, possibly encrypted, length, not the plain size this
                // method returns.
                DataOffset = m_nHeaderSize;
                DataSize = (uint)arrData.Length;

                return nPlainSize;
            }
            catch (Exception ex)
            {
                m_cLog.LogError("Write failed. " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Opens content written by another instance: sName is a file path when rooted, else a
        /// shared-memory name; nSize is the plain message size the writer reported.
        /// </summary>
        public void Update(string sName, uint nSize)
        {
            try
            {
                if (string.IsNullOrEmpty(sName))
                    throw new ArgumentException("No shared memory name or file path.", nameof(sName));

                // Clears the previous read target first so a failed open leaves nothing for Read;
                // content owned by this instance's own Write is not released here.
                CloseOpenedMap();
                m_cMap = null;
                m_sFilePath = null;

                // A rooted path names a temp file written by the other side; anything else is
                // taken as a mapping name.
                if (Path.IsPathRooted(sName))
                {
                    m_sFilePath = sName;
                }
                else
                {
                    m_cOpenedMap = MemoryMappedFile.OpenExisting(sName, MemoryMappedFileRights.Read);
                    m_cMap = m_cOpenedMap;
                }

                // Reads and checks the header now, discarding the data, so a missing or truncated
                // message fails here rather than in Read.
                uint[] arrHeader = ReadHeader(out _);

                // Compares the plain size, since encryption changes the stored size.
                if (arrHeader[1] != nSize)
                    throw new InvalidDataException(string.Format("Size {0} of '{1}' differs from the expected {2}.", arrHeader[1], sName, nSize));

                // ShmemName and FilePath are not set by Update; they still describe this
                // instance's own write, if any.
                DataOffset = arrHeader[3];
                DataSize = arrHeader[2];
            }
            catch (Exception ex)
            {
                m_cLog.LogError("Update failed. " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes the plain (decrypted) content to cDestination.
        /// </summary>
        public void Read(Stream cDestination)
        {
            try
            {
                byte[] arrData;
                // Uses whichever target the last Write or Update chose; before either, ReadHeader
                // throws InvalidOperationException.
                uint[] arrHeader = ReadHeader(out arrData);

                if ((arrHeader[0] & FLAG_ENCRYPTED) != 0)
                    arrData = ProtectedData.Unprotect(arrData, null, DataProtectionScope.LocalMachine);

                // A mismatch fails before anything reaches cDestination.
                if (arrData.Length != arrHeader[1])
                    throw new InvalidDataException("Stored content does not match its plain size.");

                cDestination.Write(arrData, 0, arrData.Length);
            }
            catch (Exception ex)
            {
                m_cLog.LogError("Read failed. " + ex.ToString());
                throw;
            }
        }

        public void Dispose()
        {
            ReleaseAll();
        }

        /// <summary>
        /// Reads the header (flags, plain size, stored size, data offset) and the stored bytes of
        /// the current content.
        /// </summary>
        private uint[] ReadHeader(out byte[] arrData)
        {
            if (m_cMap == null && m_sFilePath == null)
                throw new InvalidOperationException("No content.");

            // A view size of 0 maps the whole mapping; the file sharing flags let the writer still
            // hold the file or delete it without blocking this reader.
            using (Stream cStream = m_cMap != null ? (Stream)m_cMap.CreateViewStream(0, 0, MemoryMappedFileAccess.Read)
                : new FileStream(m_sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] arrHeaderBytes = ReadExactly(cStream, HEADER_FIELDS_SIZE);
                uint[] arrHeader = new uint[4];

                Buffer.BlockCopy(arrHeaderBytes, 0, arrHeader, 0, HEADER_FIELDS_SIZE);

                // Long arithmetic keeps offset plus size from wrapping; e.g. offset 16 and stored
                // size 100 need a stream of at least 116 bytes.
                if (arrHeader[3] < HEADER_FIELDS_SIZE || (long)arrHeader[3] + arrHeader[2] > cStream.Length)
                    throw new InvalidDataException("Invalid header.");

                // Seeks to the stored offset instead of assuming 16, so a writer with a larger
                // header size is read correctly.
                cStream.Position = arrHeader[3];
                arrData = ReadExactly(cStream, (int)arrHeader[2]);

                return arrHeader;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops; a 0 return before nCount
        /// bytes throws EndOfStreamException, and a count of 0 returns an empty array.
        /// </summary>
        private static byte[] ReadExactly(Stream cStream, int nCount)
        {
            byte[] arrBuffer = new byte[nCount];
            int nRead = 0;

            while (nRead < nCount)
            {
                int n = cStream.Read(arrBuffer, nRead, nCount - nRead);

                if (n <= 0)
                    throw new EndOfStreamException();

                nRead += n;
            }

            return arrBuffer;
        }

        private static string ToLocalPath(string sPath)
        {
            // On Windows the separator is already a backslash, so the path comes back unchanged.
            return sPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        private void CloseOpenedMap()
        {
            if (m_cOpenedMap != null)
            {
                m_cOpenedMap.Dispose();
                m_cOpenedMap = null;
            }
        }

        /// <summary>
        /// Shared by Write and Dispose: closes both mappings, deletes the owned file and resets
        /// every property. A delete failure is only logged, so Dispose does not throw for it, and
        /// the path is forgotten either way.
        /// </summary>
        private void ReleaseAll()
        {
            CloseOpenedMap();

            if (m_cOwnMap != null)
            {
                m_cOwnMap.Dispose();
                m_cOwnMap = null;
            }

            if (m_sOwnFilePath != null)
            {
                try
                {
                    File.Delete(m_sOwnFilePath);
                }
                catch (Exception ex)
                {
                    m_cLog.LogError("Could not delete " + m_sOwnFilePath + ". " + ex.Message);
                }

                m_sOwnFilePath = null;
            }

            m_cMap = null;
            m_sFilePath = null;
            ShmemName = null;
            FilePath = null;
            DataOffset = 0;
            DataSize = 0;
        }
    }
}

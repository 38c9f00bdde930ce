// Stand-in for SharpCifs.Std's SmbFile (not served here): reads a file named by an smb:// url by
// handing on to SMBLibrary's SMB2 client, logged in as the url's user or as guest. A file that
// isn't there neither exists nor can be read, and its length is 0.
using System;
using System.IO;
using System.Threading.Tasks;
using SMBLibrary;
using SMBLibrary.Client;

namespace SharpCifs.Smb
{
    /// <summary>
    /// This stub only reads. Every path is opened with read access, and it has none of SmbFile's
    /// writing or listing members.
    /// </summary>
    public class SmbFile
    {
        readonly Uri _url;

        public SmbFile(string url)
        {
            _url = new Uri(url);
        }

        public bool CanRead()
        {
            return Exists();
        }

        public bool Exists()
        {
            return Open((store, handle) => true, false);
        }

        public bool IsDirectory()
        {
            return Open((store, handle) => Query(store, handle).Directory, false);
        }

        public long Length()
        {
            return Open((store, handle) => Query(store, handle).EndOfFile, 0L);
        }

        public Task<Stream> GetInputStreamAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(Open(ReadWhole, null)));
        }

        static FileStandardInformation Query(ISMBFileStore store, object handle)
        {
            Check(store.GetFileInformation(out FileInformation info, handle, FileInformationClass.FileStandardInformation));
            return (FileStandardInformation)info;
        }

        static byte[] ReadWhole(ISMBFileStore store, object handle)
        {
            MemoryStream whole = new MemoryStream();
            while (true)
            {
                NTStatus status = store.ReadFile(out byte[] data, handle, whole.Length, (int)store.MaxReadSize);
                if (status == NTStatus.STATUS_END_OF_FILE || (status == NTStatus.STATUS_SUCCESS && data.Length == 0))
                {
                    return whole.ToArray();
                }
                Check(status);
                whole.Write(data, 0, data.Length);
            }
        }

        // Connects to the url's host, opens the file or folder and hands it to work; a path that
        // isn't there gives missing.
        T Open<T>(Func<ISMBFileStore, object, T> work, T missing)
        {
            string[] parts = Uri.UnescapeDataString(_url.AbsolutePath).Trim('/').Split(new[] { '/' }, 2);
            string[] user = Uri.UnescapeDataString(_url.UserInfo).Split(new[] { ':' }, 2);
            SMB2Client client = new SMB2Client();
            if (!client.Connect(_url.Host, SMBTransportType.DirectTCPTransport))
            {
                throw new IOException("can't connect to " + _url.Host);
            }
            try
            {
                Check(client.Login(string.Empty, user[0] == "" ? "guest" : user[0], user.Length > 1 ? user[1] : ""));
                ISMBFileStore store = client.TreeConnect(parts[0], out NTStatus status);
                Check(status);
                status = store.CreateFile(out object handle, out FileStatus fileStatus, parts.Length > 1 ? parts[1].Replace('/', '\\') : "",
                    AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Normal, ShareAccess.Read, CreateDisposition.FILE_OPEN, 0, null);
                if (status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND || status == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
                {
                    return missing;
                }
                Check(status);
                try
                {
                    return work(store, handle);
                }
                finally
                {
                    store.CloseFile(handle);
                    store.Disconnect();
                }
            }
            finally
            {
                client.Logoff();
                client.Disconnect();
            }
        }

        static void Check(NTStatus status)
        {
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw new IOException("smb: " + status);
            }
        }
    }
}

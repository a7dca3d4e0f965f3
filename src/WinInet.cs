using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CetsBoot
{
    /**
     * Puts downloaded files into the Windows Internet cache through wininet.dll.
     */
    public class WinInet
    {
        private const int MAX_PATH = 260;
        private const uint NORMAL_CACHE_ENTRY = 0x00000001;

        // CharSet.Auto binds the W entry points on Windows and the A ones, with UTF-8 strings,
        // under Mono elsewhere.
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool CreateUrlCacheEntry(string lpszUrlName, uint dwExpectedFileSize, string lpszFileExtension, StringBuilder lpszFileName, uint dwReserved);

        // A FILETIME is passed by value as its 64-bit count of 100 ns ticks since 1601.
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool CommitUrlCacheEntry(string lpszUrlName, string lpszLocalFileName, long ExpireTime, long LastModifiedTime, uint CacheEntryType, string lpHeaderInfo, uint cchHeaderInfo, string lpszFileExtension, string lpszOriginalUrl);

        /**
         * Copies the file at path into the Internet cache as the entry for url, last modified at time.
         * Nothing is committed when the cache gives no file name.
         */
        public static void CommitFile(string url, DateTime time, string path)
        {
            string ext = Path.GetExtension(path).TrimStart('.');
            StringBuilder cacheFile = new StringBuilder(MAX_PATH);
            if (!CreateUrlCacheEntry(url, 0, ext, cacheFile, 0))
                return;
            File.Copy(path, cacheFile.ToString(), true);
            CommitUrlCacheEntry(url, cacheFile.ToString(), 0, time.ToFileTimeUtc(), NORMAL_CACHE_ENTRY, null, 0, ext, null);
        }
    }
}

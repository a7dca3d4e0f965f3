using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CetsBoot.Tests
{
    /// <summary>
    /// The load list brought into the cache, the clean-up and the boot, against the application
    /// server stand-in. The cache is HttpClient.CachePath, which stubs/start sets.
    /// </summary>
    public class CacheTest
    {
        private static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site"));
        /// <summary>
        /// Cache folders are named by host and URL path. The port 8080 is not part of the name.
        /// </summary>
        private static readonly string AppCache = Path.Combine(HttpClient.CachePath, "127.0.0.1/app/cets_bin45");

        [Fact]
        public void SignInFillsTheCacheClearsAStrayFileAndStartsTheProgram()
        {
            string stray = Path.Combine(AppCache, "stray.txt");
            string started = Path.Combine(Path.GetTempPath(), "cets-started.txt");
            // cets-started.txt is appended to and never emptied, so this GUID, passed as an extra
            // argument, makes the expected line unique to this run.
            string run = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(AppCache);
            // A file the load list does not name, which the clean-up after sign-in must delete.
            File.WriteAllText(stray, "no longer listed");
            // Logon starts the program with all of its args joined by spaces, so the started line
            // is the exe path, then BaseUrl, then run.
            using (Logon logon = new Logon(new[] { LogonTest.BaseUrl, run }))
            {
                logon.Show();
                LogonTest.SignIn(logon, "demo", "secret");
                // OnLogOn closes the window only when every download succeeded and the program was
                // started, and closing a shown form disposes it.
                Assert.True(logon.IsDisposed);
            }
            Assert.True(File.Exists(Path.Combine(AppCache, "readme.txt")));
            Assert.False(File.Exists(stray));
            string start = Path.Combine(AppCache, "cets.exe") + " " + LogonTest.BaseUrl + " " + run;
            // Process.Start does not wait for the program, so this polls up to 100 times at 100
            // ms, about 10 s, for its line.
            for (int i = 0; i < 100 && !(File.Exists(started) && File.ReadAllText(started).Contains(start)); i++)
                Thread.Sleep(100);
            Assert.Contains(start, File.ReadAllLines(started));
        }

        [Fact]
        public void GetFileDownloadsFindsCachedAndNotModifiedFilesAndReportsMissingOnes()
        {
            HttpClient.SetCredentials(LogonTest.BaseUrl, "demo", "secret");
            string name = "getfile-" + Guid.NewGuid().ToString("N") + ".txt";
            string url = "http://127.0.0.1:8080/" + name;
            File.WriteAllText(Path.Combine(Site, name), "content");
            try
            {
                // Expected GetFile results: 0 for a first download, 2 when repeated, 1 once the
                // file key is removed, and -404 for a URL the server lacks.
                Assert.Equal(0, new HttpClient(url).GetFile());
                // GetFile also commits the file to the Internet cache, whose index here is a text
                // file under HOME with lines that start with the URL and a tab.
                string index = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".wininet/index.txt");
                Assert.Contains(url + "\t", File.ReadAllText(index));
                Assert.Equal(2, new HttpClient(url).GetFile());
                HttpClient.RemoveFileKey(url);
                Assert.Equal(1, new HttpClient(url).GetFile());
                Assert.Equal(-404, new HttpClient(url + ".missing").GetFile());
            }
            finally
            {
                File.Delete(Path.Combine(Site, name));
                // Removes both the served file and its cached copy, so neither outlives the test.
                File.Delete(new HttpClient(url).GetLocalCacheFilePath());
            }
        }

        [Fact]
        public void ClearCacheNeedsClearCetsAndKeepsCetsbootAndLibcef()
        {
            // The host is never contacted; ClearCache only works on the cache folder derived from
            // the base URL.
            string folder = Path.Combine(HttpClient.CachePath, "clearcache.test/app/cets_bin45");
            // cetsboot.exe and libcef.so must survive by name, and listed.dll because the load
            // list names it.
            string[] kept = { "cetsboot.exe", "libcef.so", "listed.dll" };
            string unlisted = Path.Combine(folder, "unlisted.txt");
            Directory.CreateDirectory(folder);
            foreach (string file in kept)
                File.WriteAllText(Path.Combine(folder, file), file);
            File.WriteAllText(unlisted, "unlisted");

            // With ClearCets set to N, nothing is deleted, not even the unlisted file.
            new ClearCache(LogonData("N"), "http://clearcache.test/app/");
            Assert.True(File.Exists(unlisted));

            new ClearCache(LogonData("Y"), "http://clearcache.test/app/");
            Assert.False(File.Exists(unlisted));
            foreach (string file in kept)
                Assert.True(File.Exists(Path.Combine(folder, file)), file);
        }

        /// <summary>
        /// Builds the least logon answer that ClearCache reads: a ClearCets variable under
        /// Config/Vars and a LoadList with one Program.
        /// </summary>
        private static Document LogonData(string clearCets)
        {
            Document doc = new Document("Response");
            doc.LoadXml("<Response><Config><Vars><Var name='ClearCets' value='" + clearCets + "'/></Vars></Config>"
                + "<LoadList><Program Url='http://clearcache.test/app/cets_bin45/listed.dll'/></LoadList></Response>");
            return doc;
        }
    }
}

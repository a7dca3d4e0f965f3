/*
 * Deletes files from the cache folder of baseurl that the logon data no longer lists, but only
 * when the logon configuration allows it. The constructor does all the work. It builds the cache
 * folder from the cache root, the host and path of baseurl, and cets_bin45. It then lists every
 * file below that folder and subtracts the Program and Data entries of LoadList plus cetsboot.exe.
 * It deletes what is left, except names containing libcef, and then prunes the empty folders. Both
 * sides are lowercased, so the comparison ignores case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace CetsBoot
{
    public class ClearCache
    {
        public ClearCache(Document LogonData, string baseurl)
        {
            try
            {
                // Nothing is deleted unless Config holds a Var with name ClearCets and value Y; a
                // missing Config or Vars throws into the empty catch below.
                if (!ClearAllowed(LogonData.GetElement("Config")))
                    return;

                // GlobalCachePath is used when it is non-null, otherwise CachePath.
                string cachepath = HttpClient.GlobalCachePath??HttpClient.CachePath;
                Uri uri = new Uri(baseurl);
                string hostpath = Path.Combine(cachepath, uri.Host);
                // Collapsing runs of '/' and trimming them keeps the path relative, because a
                // leading separator would make Path.Combine drop the host folder. Example:
                // "/app//web/" becomes "app/web".
                var fulldir = CollapseRuns(uri.AbsolutePath, '/');
                hostpath = Path.Combine(hostpath, fulldir);
                // Lowercasing here matches DirSearch and GetFileName, which lowercase their paths
                // too.
                hostpath = Path.Combine(hostpath, "cets_bin45").ToLower();

                // If the folder cannot be listed, DirSearch returns null, the query below throws
                // into the empty catch, and nothing is removed.
                List<string> filelist = DirSearch(hostpath, true);
                
                var loadedFileList = GetLoadedFileNameList(LogonData.GetElement("LoadList"), hostpath);

                List<string> unusedFiles = filelist.Where(p => !(loadedFileList.Any(p2 => p2 == p))).ToList();

                //disable deleting libcef
                unusedFiles = unusedFiles.Where(p => !p.Contains("libcef")).ToList();
                if (unusedFiles.Count == 0)
                    return;

                RemoveUnusedFiles(unusedFiles, filelist);
                // This runs after the deletions, so folders they emptied are removed too.
                RemoveEmptyDirectories(hostpath);
            }
            catch
            {

            }
        }
        private List<string> DirSearch(string sDir, bool fullpath)
        {
            try
            {
                // With fullpath false, only bare file names come back; the constructor passes true
                // so results compare with the full paths from GetLoadedFileNameList.
                return fullpath?Directory.GetFiles(sDir, "*.*", SearchOption.AllDirectories).ToList().ConvertAll(d => d.ToLower()) 
                    : Directory.GetFiles(sDir, "*.*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList().ConvertAll(d => d.ToLower());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Maps a Url attribute to a cache path by appending the text after cets_bin45 to filepath,
        /// with '/' turned into the platform separator. Example: ".../cets_bin45/lib/a.dll" with
        /// filepath "c:\cache\host\app\cets_bin45" gives "c:\cache\host\app\cets_bin45\lib\a.dll".
        /// Urls containing cets/zip give "" and the caller skips them.
        /// </summary>
        private string GetFileName(Element node ,string filepath)
        {
            string filename = node.GetAttribute("Url").ToLower();
            if (filename.IndexOf("cets/zip") >= 0)
                return "";

            string fullfile = filepath + this.Sub(filename, filename.IndexOf("cets_bin45")+10);
            return fullfile.Replace('/', Path.DirectorySeparatorChar);
        }
        private List<string> GetLoadedFileNameList(Element loadlist, string filepath)
        {
           // cetsboot.exe is kept whether or not the load list names it.
           List<string> fileNameList = new List<string>(){Path.Combine(filepath, "cetsboot.exe") };
            Element[] proglist = loadlist.GetElements("Program");
            foreach(Element node in proglist)
            {
                string filename = GetFileName(node, filepath);
                if (!String.IsNullOrEmpty(filename))
                {
                    fileNameList.Add(filename);
                }
            }

            Element[] datalist = loadlist.GetElements("Data");
            foreach (Element node in datalist)
            {
                string filename = GetFileName(node, filepath);
                if (!String.IsNullOrEmpty(filename))
                {
                    fileNameList.Add(filename);
                }
            }

            return fileNameList;
        }
        private void RemoveUnusedFiles(List<string> unusedFiles, List<string> savedFullFileList)
        {
            foreach (string file in unusedFiles)
            {
                try
                {
                    if (savedFullFileList.Contains(file))
                    {
                        if (File.Exists(file))
                        {
                            // File.Delete fails on read-only files, so that flag is cleared first;
                            // each file has its own try, so one failure does not stop the rest.
                            FileAttributes attributes = File.GetAttributes(file);
                            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
                                File.SetAttributes(file, attributes);
                            }

                            File.Delete(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Clear CetsEX: " + ex.Message);
                }
            }
        }
        private FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            // Example: ReadOnly | Archive with ReadOnly removed leaves Archive.
            return attributes & ~attributesToRemove;
        }
        private void RemoveEmptyDirectories(string startLocation)
        {
            try
            {
                foreach (var directory in Directory.GetDirectories(startLocation))
                {
                    // Recursing first lets children be deleted before the parent is tested, so a
                    // chain of empty folders goes in one pass; startLocation itself is never
                    // deleted.
                    RemoveEmptyDirectories(directory);
                    if (Directory.GetFiles(directory).Length == 0 &&
                        Directory.GetDirectories(directory).Length == 0)
                    {
                        try
                        {
                            // With false the delete is not recursive, so a folder that gained
                            // content in the meantime throws here instead of losing it.
                            Directory.Delete(directory, false);
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine("RemoveEmptyDirectoriesEX: " + ex.Message);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("RemoveEmptyDirectoriesEX: " + ex.Message);
            }
        }
        private string CollapseRuns(string text, char c)
        {
            int num = text.Length;
            StringBuilder stringBuilder = new StringBuilder(num);
            if (num > 0)
            {
                stringBuilder.Append(text[0]);
            }
            for (int i = 1; i < num; i++)
            {
                // A character is dropped only when both it and the one before equal c, so each run
                // keeps its first c.
                if (text[i - 1] != c || text[i] != c)
                {
                    stringBuilder.Append(text[i]);
                }
            }
            return stringBuilder.ToString().Trim(c);
        }
        private string Sub(string s, int start)
        {
            // An out-of-range start yields "" instead of throwing.
            if (s != null && start >= 0 && start < s.Length)
                return s.Substring(start).Trim();

            return "";
        }
        private bool ClearAllowed(Element config)
        {
            Element el = config.GetElement("Vars");
            Element[] vars = el.GetElements("Var");
            foreach (Element elVar in vars)
            {
                // Name and value are compared case-sensitively after trimming; any matching Var
                // with value Y allows clearing, and other values keep the search going.
                if (elVar.GetAttribute("name") == "ClearCets")
                {
                    if (elVar.GetAttribute("value") == "Y")
                        return true;
                }
            }

            return false;
        }
    }
}

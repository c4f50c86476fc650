/*
 * Runs a line-based build script. Each line is split on spaces: its first word picks a command and
 * the rest are its arguments, and lines with unknown commands or too few words are skipped. SET
 * stores variables in shared static state that BUILD later writes out, so a SET must come before
 * any BUILD that should include it. GITHUB walks a repository's folders through the contents API,
 * gathers file URLs into a shared list, downloads them and then clears the list. EXTRACT and BUILD
 * unpack zips through a path check that keeps every entry inside its target folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Diagnostics;

namespace vbe
{
    public class Config
    {
        #region Functions

        /// <summary>
        /// Filled by SET and never cleared, so every BUILD writes every variable set so far. A
        /// second SET of the same name throws from Add.
        /// </summary>
        static Dictionary<string, string> enviormentVariables = new Dictionary<string, string>();
        /// <summary>
        /// Collects the download URLs of one GITHUB command; cleared once its files are downloaded.
        /// </summary>
        static List<string> fileUrls = new List<string>();

        public static void ParseConfig(string file, string workdir)
        {
            Console.WriteLine("Parsing Config...");
            using(StreamReader configReader = new StreamReader(file))
            {
                while(!configReader.EndOfStream)
                {
                    // Arguments can't contain spaces, and a doubled space yields an empty word. A
                    // blank line splits to one empty word and matches no case.
                    string[] line = configReader.ReadLine().Split(' ');
                    switch(line[0]) 
                    {
                        case "SET":
                            // All the text after the first '=' is kept, so "A=b=c" stores "b=c";
                            // with no '=' at all, indexing [1] throws. Every '$' in the value
                            // becomes the work directory.
                            if(line.Length >= 2) enviormentVariables.Add(line[1].Split('=')[0], line[1].Split(new[] { '=' }, 2)[1].Replace("$", workdir));
                            break;
                        case "MOVE":
                            // A '$' in either path stands for the work directory. File.Move throws
                            // if the destination already exists.
                            if(line.Length >= 3)Move(line[1].Replace("$", workdir), line[2].Replace("$", workdir));
                            break;
                        case "GITHUB_RAW":
                            if(line.Length >= 2)Github_Raw(line[1], workdir);
                            break;
                        case "GITHUB":
                            if(line.Length >=2) {
                                Console.WriteLine("Copying Repository...");
                                // Wait blocks until the whole folder tree has been walked, so
                                // fileUrls holds every file of the repository before any download
                                // starts. The empty second argument lists the root.
                                GithubAsync(line[1], "", workdir).Wait();
                                fileUrls.ForEach((url) => {
                                    using (WebClient client = new WebClient()) {
                                        // Same-named files from different folders map to one path
                                        // here, so the last one downloaded is the one kept.
                                        Console.WriteLine($"{workdir}\\{url.Split('/')[url.Split('/').Length - 1]}");
                                        // Files land flat in the work directory by their last URL
                                        // segment and replace an older copy, so a rerun gives the
                                        // same content.
                                        File.WriteAllBytes($"{workdir}\\{url.Split('/')[url.Split('/').Length - 1]}", client.DownloadData(url));
                                    }
                                });
                                // Clearing stops this repository's files from being fetched again
                                // by a later GITHUB line.
                                fileUrls.Clear();
                            }
                            break;
                        case "IMPORT":
                            if(line.Length >= 2) Import(line[1], workdir);
                            break;
                        case "EXTRACT":
                            if(line.Length >= 2) Extract(line[1], workdir);
                            break;
                        case "BUILD":
                            // BUILD takes no arguments and may appear more than once, and each run
                            // rewrites the env file.
                            Build(workdir);
                            break;
                    }
                }
            }
        }

        private static void Move(string src, string dest)
        {
            File.Move(src, dest);
        }

        /// <summary>
        /// Fetches a single file through curl's standard output, written byte for byte in place of
        /// the old copy.
        /// </summary>
        private static void Github_Raw(string url, string dir) {
            string file = url.Split('/')[url.Split('/').Length - 1];
            Console.WriteLine($"Output for file is {dir}\\{file}");
            if(File.Exists($"{dir}\\{file}")) File.Delete($"{dir}\\{file}");
            Console.WriteLine("------------------------------------------[cUrl]------------------------------------------");
            Console.WriteLine($"Url = {url}");
            Process proc = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.FileName = "curl.exe";
            // Double quotes in the URL are percent-encoded so it stays one quoted argument. Curl
            // then writes the response body to standard output.
            info.Arguments = $"--http1.1 --anyauth --url \"{url.Replace("\"", "%22")}\"";
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            proc.StartInfo = info;
            proc.Start();
            MemoryStream cmdOutput = new MemoryStream();
            // Standard output is read to its end before WaitForExit, so curl never stalls on a
            // full pipe while this side waits. The exit code isn't read, so whatever curl printed
            // is what gets written.
            proc.StandardOutput.BaseStream.CopyTo(cmdOutput);
            proc.WaitForExit();
            Console.WriteLine("------------------------------------------[cUrl]------------------------------------------");
            File.WriteAllBytes($"{dir}\\{file}", cmdOutput.ToArray());
        }

        /// <summary>
        /// Lists one folder through the contents API, using VBE_GITHUB_API as the base when it is
        /// set, and adds that folder's file URLs to fileUrls. It then recurses into each subfolder
        /// after the loop, so URLs arrive depth-first, with a folder's own files before those of
        /// its subfolders. The workdir parameter is only passed along.
        /// </summary>
        private static async Task GithubAsync(string repo, string dir, string workdir) {
            var httpClient = new HttpClient();
            // The GitHub API rejects requests that have no User-Agent header.
            httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VirtualBuildEnviorment","1"));

            var contentsUrl = $"{Environment.GetEnvironmentVariable("VBE_GITHUB_API") ?? "https://api.github.com"}/repos/{repo}/contents/{dir}";
            var contentsJson = await httpClient.GetStringAsync(contentsUrl);
            // A folder path returns a JSON array. A path naming a single file returns an object,
            // and this cast throws. Entries whose type is neither dir nor file are skipped below.
            var contents = (JArray)JsonConvert.DeserializeObject(contentsJson);
            var folderPaths = new List<string>();

            foreach (var file in contents)
            {
                var fileType = (string)file["type"];
                    
                if (fileType == "dir")
                {
                    // The entry's path inside the repository, so nested folders are asked for
                    // by their whole path.
                    var directoryPath = (string)file["path"];
                    Console.WriteLine($"DIR: {directoryPath}");
                    folderPaths.Add(directoryPath);
                }
                else if (fileType == "file")
                {
                    var downloadUrl = (string)file["download_url"];
                    Console.WriteLine($"FILE: {downloadUrl}");
                    fileUrls.Add(downloadUrl);
                }
            }

            folderPaths.ForEach((path) => {
                GithubAsync(repo, path, workdir).Wait();
            });
        }

        private static void Import(string import, string workdir) {
            // Plugins are read from Plugins under the process's current directory, not the work
            // directory. A missing plugin is skipped silently.
            if(File.Exists($@"{Directory.GetCurrentDirectory()}\Plugins\{import}")) {
                Console.WriteLine($@"{Directory.GetCurrentDirectory()}\Plugins\{import}");
                if(!Directory.Exists($@"{workdir}\Shell\Plugins\"))
                    Directory.CreateDirectory($@"{workdir}\Shell\Plugins\");
                // An existing copy in the work directory is kept, not overwritten.
                if(!File.Exists($@"{workdir}\Shell\Plugins\{import}"))
                    File.Copy($@"{Directory.GetCurrentDirectory()}\Plugins\{import}", $@"{workdir}\Shell\Plugins\{import}");
            }
        }

        private static void Extract(string zip, string workdir) {
            // The zip is read from Resources under the current directory and unpacked into
            // Resources under the work directory. A missing zip does nothing.
            if(File.Exists($@"{Directory.GetCurrentDirectory()}\Resources\{zip}")) 
            {
                Console.WriteLine($@"Extracting from {Directory.GetCurrentDirectory()}\Resources\{zip}");
                ZipArchive archive = new ZipArchive(File.OpenRead($@"{Directory.GetCurrentDirectory()}\Resources\{zip}"));
                foreach(ZipArchiveEntry entry in archive.Entries) 
                {
                    Console.WriteLine($@"{entry.FullName}");
                    string entryPath = ResolveEntryPath($@"{workdir}\Resources\", entry.FullName);
                    // Entries with a name are files, made in their folder and overwritten;
                    // an entry with an empty name (ending in '/') is a directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    if(entry.Name != "") entry.ExtractToFile(entryPath, true);
                    else Directory.CreateDirectory(entryPath);
                }
            }
        }

        /// <summary>
        /// Turns an entry name into an absolute path under baseDir and throws IOException if it
        /// resolves outside it. For example, with base C:\w\Resources\, the entry ../a.txt resolves
        /// to C:\w\a.txt, fails the prefix test and throws, while sub/a.txt becomes
        /// C:\w\Resources\sub\a.txt and passes.
        /// </summary>
        private static string ResolveEntryPath(string baseDir, string entryName) {
            string basePath = Path.GetFullPath(baseDir);
            // Without the trailing separator, a base of C:\w would also accept C:\wx\file through
            // the prefix test.
            if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName.Replace("/","\\")));
            if(!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Archive entry {entryName} lies outside of {basePath}");
            return fullPath;
        }

        private static void Build(string workdir) {
            Console.WriteLine("Building VBE...");
            // Shell.zip unpacks straight into the work directory root. Without it, the env file
            // below is still written.
            if(File.Exists($@"{Directory.GetCurrentDirectory()}\Resources\Shell.zip")) 
            {
                Console.WriteLine($@"Extracting from {Directory.GetCurrentDirectory()}\Resources\Shell.zip");
                ZipArchive archive = new ZipArchive(File.OpenRead($@"{Directory.GetCurrentDirectory()}\Resources\Shell.zip"));
                foreach(ZipArchiveEntry entry in archive.Entries) 
                {
                    Console.WriteLine($@"{entry.FullName}");
                    string entryPath = ResolveEntryPath($@"{workdir}\", entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    if(entry.Name != "") entry.ExtractToFile(entryPath, true);
                    else Directory.CreateDirectory(entryPath);
                }
            }
            // File.Create truncates any earlier vbewcfg.env, so the file holds only the variables
            // known at this BUILD, one name|value per line.
            StreamWriter writer = new StreamWriter(File.Create($@"{workdir}\vbewcfg.env"));
            writer.AutoFlush = true;
            for(int i = 0; i < enviormentVariables.Count; i++) {
                // Keys and Values enumerate in the same order, so ElementAt(i) on each gives a
                // matching pair.
                writer.WriteLine($"{enviormentVariables.Keys.ElementAt(i)}|{enviormentVariables.Values.ElementAt(i)}");
            }
            writer.Close();
        }

        #endregion
    }
}

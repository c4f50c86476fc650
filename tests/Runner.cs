using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace vbe.Tests
{
    /// <summary>
    /// Runs vbe.exe under Mono as a user does: from a folder of its own that holds Plugins/ and
    /// Resources/, with stubs/ first on PATH and an empty standard input. A process per run keeps
    /// Config's static collections from leaking from one run into the next.
    /// </summary>
    public abstract class Runner : IDisposable
    {
        protected readonly string root = Path.Combine(Path.GetTempPath(), "vbe-" + Guid.NewGuid().ToString("N"));
        /// <summary>When set, the VBE_GITHUB_API of the run.</summary>
        protected string api;
        protected string Work => Path.Combine(root, "work");

        protected Runner()
        {
            Directory.CreateDirectory(Path.Combine(root, "Plugins"));
            Directory.CreateDirectory(Path.Combine(root, "Resources"));
            Directory.CreateDirectory(Work);
        }

        public virtual void Dispose() => Directory.Delete(root, true);

        protected static string Stubs
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while(!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "stubs");
            }
        }

        protected (int code, string output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vbe.exe")}\" \"{string.Join("\" \"", args)}\"")
            {
                WorkingDirectory = root, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if(api != null) info.EnvironmentVariables["VBE_GITHUB_API"] = api;
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using(var proc = Process.Start(info))
            {
                proc.StandardInput.Close();
                var error = proc.StandardError.ReadToEndAsync();
                string output = proc.StandardOutput.ReadToEnd() + error.Result;
                proc.WaitForExit();
                return (proc.ExitCode, output);
            }
        }

        /// <summary>Writes the lines to root/vbe.cfg and runs it in Work; fails on a non-zero exit.</summary>
        protected string RunConfig(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(root, "vbe.cfg"), lines);
            var (code, output) = Run("--config=vbe.cfg", $"--workdir={Work}");
            Assert.True(code == 0, output);
            return output;
        }

        /// <summary>Writes root/Resources/name as a zip of the given entries, each name then text.</summary>
        protected void Zip(string name, params string[] entries)
        {
            using(var archive = new ZipArchive(File.Create(Path.Combine(root, "Resources", name)), ZipArchiveMode.Create))
                for(int i = 0; i < entries.Length; i += 2)
                    using(var writer = new StreamWriter(archive.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1]);
        }

        protected string Read(params string[] path) => File.ReadAllText(Path.Combine(Work, Path.Combine(path)));
    }
}

/*
 * Reads --config= and --workdir= arguments and, when a config file was named, runs it against the
 * work directory, which defaults to the current directory.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.IO.Compression;

namespace vbe
{
    public class Program
    {
        #region Variables

        private static string configfile = "";
        private static string workdir = Directory.GetCurrentDirectory();

        #endregion
        public static void Main(string[] args)
        {
            Console.WriteLine("Parsing Arguments");
            for(int l = 0; l < args.Length; l++) {
                if(args[l].StartsWith("--config=")) {
                    // Replace drops every occurrence of the prefix, not only the leading one, and
                    // a later argument overrides an earlier one.
                    configfile = args[l].Replace("--config=", "");
                }
                if(args[l].StartsWith("--workdir=")) {
                    workdir = args[l].Replace("--workdir=", "");
                }
            }
            if(configfile != "") Config.ParseConfig(configfile, workdir);
            // Blocks until console input arrives before the program exits.
            Console.Read();
        }
    }
}

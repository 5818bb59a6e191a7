/*
 * Sets up each test's run. It creates a fresh random folder under the temp path, makes it the
 * current folder, and fills it with the sample files from the build output. It then returns a
 * NodeHost for the given node, with default parameters for Preview or Byonic plus any name=value
 * overrides. After a run, its helpers read back the host's messages and the files the process
 * still holds open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LantaRa.Nodes.Host;
using Thermo.Magellan.BL.Processing;

namespace LantaRa.Nodes.Tests
{
    // A node run on the example's sample, in a folder of its own that is also the current folder, as PD's is
    public static class SampleRun
    {
        public static readonly string BinDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static NodeHost Create(ProcessingNode node, params string[] overrides)
        {
            // A random folder per run keeps each test's output files apart.
            string directory = Path.Combine(Path.GetTempPath(), "LantaRa.Nodes.Tests", Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            // The current folder is process-wide, which is why test parallelization is turned off.
            Directory.SetCurrentDirectory(directory);
            foreach (string file in Directory.GetFiles(Path.Combine(BinDirectory, "sample")))
            {
                File.Copy(file, Path.GetFileName(file));
            }
            // The Preview node needs only its database and directory; the Byonic node also gets
            // the modifications file.
            List<KeyValuePair<string, string>> parameters = node is PreviewNode
                ? new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("PreviewFastaDatabase", Path.GetFullPath("sample.fasta")),
                    new KeyValuePair<string, string>("PreviewDirectory", BinDirectory)
                }
                : new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("ByonicFastaDatabase", Path.GetFullPath("sample.fasta")),
                    new KeyValuePair<string, string>("ModificationsFile", Path.GetFullPath("sample_mods.txt")),
                    new KeyValuePair<string, string>("ByonicDirectory", BinDirectory)
                };
            foreach (string entry in overrides)
            {
                // Overrides are appended after the defaults. Each entry is split at its first '=',
                // so a value may itself contain '='. An entry with no '=' makes Substring throw.
                parameters.Add(new KeyValuePair<string, string>(entry.Substring(0, entry.IndexOf('=')), entry.Substring(entry.IndexOf('=') + 1)));
            }
            return new NodeHost(node, "sample.mgf", parameters);
        }

        // The files that this process still holds open, as the system lists them
        public static List<string> OpenFiles()
        {
            // Lists /proc/<pid>/fd, which exists on Linux. Each open descriptor shows as a link,
            // and the text after " -> " is the file it points to.
            string list = SystemUtils.LaunchExeAndWaitForExit("ls", new List<string> { "-l", "/proc/" + Process.GetCurrentProcess().Id + "/fd" });
            return list.Split('\n').Where(line => line.Contains(" -> ")).Select(line => line.Substring(line.IndexOf(" -> ") + 4)).ToList();
        }

        public static List<string> MessagesOf(NodeHost host)
        {
            return host.Messages.Select(message => message.Text).ToList();
        }
    }
}

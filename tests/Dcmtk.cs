using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DICOMCommon.Tests
{
    /// <summary>
    /// Runs dcmtk's tools, so files made and read by the stand-in are checked against another
    /// implementation, and makes temporary folders.
    /// </summary>
    static class Dcmtk
    {
        /// <summary>Runs the tool and fails on a non-zero exit or an error line; gives its output.</summary>
        public static string Run(string tool, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(tool, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                var errors = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0 && !errors.Result.Contains("E: "), tool + ": " + errors.Result);
                return output;
            }
        }

        /// <summary>The whole file, UIDs as numbers, long values in full.</summary>
        public static string Dump(string path)
        {
            return Run("dcmdump", "-Un", "+L", path);
        }

        /// <summary>The value of the first element of the tag ("gggg,eeee", lower case), or null.</summary>
        public static string Value(string dump, string tag)
        {
            Match m = Regex.Match(dump, @"^\s*\(" + tag + @"\) \w\w (?:\[([^\]]*)\]|=(\S+)|(\d+))", RegexOptions.Multiline);
            return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        }

        /// <summary>A DICOM file made by dump2dcm from dcmdump-style lines.</summary>
        public static string FromDump(string folder, string name, string dump)
        {
            string txt = Path.Combine(folder, name + ".txt"), dcm = Path.Combine(folder, name);
            File.WriteAllText(txt, dump);
            Run("dump2dcm", "-q", "+te", txt, dcm);
            return dcm;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dcmtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

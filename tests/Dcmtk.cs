using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs dcmtk's tools, so files made and read by the stand-in are checked against another
/// implementation, and makes temporary folders.
/// </summary>
static class Dcmtk
{
    public static string Run(string tool, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0 || output.Contains("E: "))
                throw new Exception(tool + " " + args + " failed:\n" + output);
            return output;
        }
    }

    /// <summary>dcmdump's text of the file; throws when dcmdump finds an error.</summary>
    public static string Dump(string path)
    {
        return Run("dcmdump", "-q +L \"" + path + "\"");
    }

    /// <summary>A DICOM file made by dump2dcm from dcmdump-style lines.</summary>
    public static string FromDump(string folder, string name, string dump)
    {
        string txt = Path.Combine(folder, name + ".txt"), dcm = Path.Combine(folder, name);
        File.WriteAllText(txt, dump);
        Run("dump2dcm", "-q +te \"" + txt + "\" \"" + dcm + "\"");
        return dcm;
    }

    public static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "dcmtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

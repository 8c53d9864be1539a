// Stand-in for the rzdcxLib DICOM toolkit's DICOMDIR writer; it hands the work to dcmtk's dcmmkdir.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace rzdcxLib
{
    public class DCXDICOMDIR
    {
        /// <summary>
        /// Writes folder/DICOMDIR over every file below the folder, named relative to it. The
        /// general purpose profile is the one dcmtk has for CD-R; -Nxc lets video files keep their
        /// transfer syntax and +I invents type 1 values a file lacks. dcmmkdir takes only A-Z, 0-9
        /// and _ in a file-set ID, so any other character becomes _ ("RZ MODALIZERPLUS" is written
        /// "RZ_MODALIZERPLUS"). dcmmkdir's error text is thrown as a COMException.
        /// </summary>
        public void ScanAndCreate(string folder, APPLICATION_PROFILE profile, string fileSetId, bool update)
        {
            folder = folder.Replace('\\', Path.DirectorySeparatorChar);
            fileSetId = Regex.Replace(fileSetId.ToUpperInvariant(), "[^A-Z0-9_]", "_");
            bool exists = File.Exists(Path.Combine(folder, "DICOMDIR"));
            ProcessStartInfo info = new ProcessStartInfo("dcmmkdir",
                "-ll error +r -Pgp -Nxc +I -nb " + (update && exists ? "+U" : "-A") +
                " +F \"" + fileSetId + "\" +D DICOMDIR");
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new COMException("dcmmkdir failed in " + folder + ": " + errors.Trim());
            }
        }
    }
}

/*
 * Tests host jobs on the real file system through GlobalObjects and EXAPAcquisition. A shell
 * script stands in for the capture program, and start-up and clean-up run against folders under
 * HOME. The Task helpers are checked with a countdown and a sleep. The acquisition test reuses one
 * EXAPAcquisition for three runs and swaps the script between them, so each run starts from the
 * folders the one before left.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DICOMCommon;
using Xunit;

namespace DICOMCommon.Tests
{
    /// <summary>
    /// Jobs a host runs around the conversions: acquiring through an external program, start-up and
    /// clean-up. run.sh points HOME at a temporary folder, so the user's folders are the test's.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Read once for the class; the start-up test checks that it lies under the temp path
        /// before anything beneath it is deleted.
        /// </summary>
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        [Fact]
        public void ExternalProgramImagesAreCollected()
        {
            string folder = Dcmtk.TempFolder(), shared = Path.Combine(folder, "shared"), output = Path.Combine(folder, "out");
            string template = Path.Combine(folder, "exap.xml"), program = Path.Combine(folder, "capture.sh");
            // The exchange template: $PatientName$ and $PatientID$ are filled from
            // InputPatientInfo.
            File.WriteAllText(template, "<Patient Name=\"$PatientName$\" ID=\"$PatientID$\"/>");
            // Stands in for the capture program: it copies the exchange file to an image in its folder.
            File.WriteAllText(program, "#!/bin/sh\ncp \"$1\" \"$(dirname \"$1\")/image1.jpg\"\n");
            // The script must be executable for the acquisition to start it.
            Dcmtk.Run("chmod", "+x", program);
            ProcedureInfo procedure = new ProcedureInfo();
            procedure.PatientInfo.Patient_Name = "Doe^John";
            procedure.PatientInfo.Patient_ID = "P1";
            // Stays null until the end handler runs, so a run that never calls the handler fails
            // the asserts.
            bool? hasImages = null;
            EXAPAcquisition acquisition = new EXAPAcquisition(template)
            {
                PathToExternalExecutable = program, InputFolder = shared, OutputFolder = output,
                InputPatientInfo = procedure, OnAcquisitionProcessEndHandler = has => hasImages = has
            };

            // The handler has already run when StartAcquisitionProcess returns, so the call waits
            // for the program to finish.
            acquisition.StartAcquisitionProcess();
            Assert.True(hasImages);
            // The image the script made is the filled exchange file, moved from the shared input
            // folder into the output folder.
            Assert.Equal("<Patient Name=\"Doe^John\" ID=\"P1\"/>", File.ReadAllText(Path.Combine(output, "image1.jpg")));
            Assert.Empty(Directory.GetFiles(shared));

            // A second acquisition into the same output folder; only images are left there.
            File.WriteAllText(program, "#!/bin/sh\ncp \"$1\" \"$(dirname \"$1\")/image2.jpg\"\n");
            hasImages = null;
            acquisition.StartAcquisitionProcess();
            Assert.True(hasImages);
            // The output now holds both images and no exchange file.
            Assert.Equal(new[] { "image1.jpg", "image2.jpg" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Empty(Directory.GetFiles(shared));

            // A script that writes nothing makes the handler report false, and the shared folder
            // is still emptied.
            File.WriteAllText(program, "#!/bin/sh\n");
            acquisition.StartAcquisitionProcess();
            Assert.False(hasImages);
            Assert.Empty(Directory.GetFiles(shared));
        }

        [Fact]
        public void StartUpCopiesDataOnceAndCleanUpEmptiesTheWorkFolders()
        {
            // A guard, because the clean-up below deletes folders under HOME.
            Assert.StartsWith(Path.GetTempPath(), Home + "/");
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // A fresh product name gives empty data folders, so OnStart has to create the database
            // and the log folder itself.
            string product = "Test" + Guid.NewGuid().ToString("N");
            GlobalObjects.OnStart(product, product);
            string presets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), product, "ContrastPresets.xml");
            Assert.True(File.Exists(GlobalObjects.DBPath));
            Assert.True(Directory.Exists(GlobalObjects.PathToLogs));
            // Running OnStart again leaves an existing presets file untouched, so the copy happens
            // only once.
            File.WriteAllText(presets, "edited");
            GlobalObjects.OnStart(product, product);
            Assert.Equal("edited", File.ReadAllText(presets));
            Directory.Delete(Path.GetDirectoryName(presets), true);
            Directory.Delete(Path.GetDirectoryName(GlobalObjects.DBPath), true);

            string taken = Path.Combine(Home, "MODALIZERPLUS", "TAKEN_IMAGES", "old"), edited = Path.Combine(Home, "MODALIZERPLUS", "EDITED", "sub");
            Directory.CreateDirectory(taken);
            Directory.CreateDirectory(edited);
            File.WriteAllText(Path.Combine(taken, "a.jpg"), "");
            File.WriteAllText(Path.Combine(edited, "b.txt"), "");
            // DeleteOldTakenImages removes whole subfolders under TAKEN_IMAGES, but only the files
            // under EDITED, leaving its subfolder in place.
            GlobalObjects.DeleteOldTakenImages();
            Assert.False(Directory.Exists(taken));
            Assert.Empty(Directory.GetFiles(edited));

            string current = Path.Combine(Home, "MODALIZERPLUS", "TAKEN_IMAGES", "current");
            Directory.CreateDirectory(current);
            File.WriteAllText(Path.Combine(edited, "c.txt"), "");
            // Finishing deletes each folder listed in TakenImageFolders and the subfolders of
            // EDITED, leaving EDITED itself.
            GlobalObjects.TakenImageFolders.Add(current);
            GlobalObjects.Finishing();
            Assert.False(Directory.Exists(current));
            Assert.False(Directory.Exists(edited));
            Assert.True(Directory.Exists(Path.GetDirectoryName(edited)));
        }

        [Fact]
        public void TasksRunTheirContinuationsAndAbortWhenLate()
        {
            // Short actions, as hosts chain them: many end before their continuation is attached.
            CountdownEvent done = new CountdownEvent(200);
            int ranAfterAction = 0;
            for (int i = 0; i < 200; i++)
            {
                // Declared inside the loop, so each action and its continuation share a flag of
                // their own.
                bool ran = false;
                Task.Factory.StartNew(() => ran = true).ContinueWith(t => { if (ran) Interlocked.Increment(ref ranAfterAction); done.Signal(); });
            }
            Assert.True(done.Wait(10000));
            // Every continuation found its action's flag set, including those attached after the
            // action had already ended.
            Assert.Equal(200, ranAfterAction);

            bool finished = false;
            Task slow = Task.Factory.StartNew(() => { Thread.Sleep(10000); finished = true; });
            // Abort is called with 100 while the action is still sleeping, and finished is read
            // after 200 ms.
            slow.Abort(100);
            Thread.Sleep(200);
            Assert.False(finished);
        }
    }
}

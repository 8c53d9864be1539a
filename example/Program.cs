/*
 * Command-line example that builds one manual procedure for a fixed patient, adds each file
 * argument as media and each --report text as a report, writes the DICOM files into the output
 * folder, builds a DICOMDIR over them and prints every written path. Exit code 1 means too few
 * arguments and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DICOMCommon;

namespace Example
{
    /// <summary>
    /// Converts pictures and PDFs of one patient, and an optional report, into a DICOMDIR folder:
    /// Example.exe output-folder file... [--report "text"]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // An output folder and at least one more argument are needed.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe output-folder file... [--report \"text\"]");
                return 1;
            }
            ProcedureInfo info = new ProcedureInfo();
            info.PatientInfo.Patient_Name = "Example^Patient";
            info.PatientInfo.Patient_ID = "EX0001";
            ManualProcedure procedure = new ManualProcedure(info);
            GlobalObjects.CurrentProcedure = procedure;

            for (int i = 1; i < args.Length; i++)
            {
                // --report takes the next argument as its text, and that argument is then skipped
                // as media; other paths are made absolute before MediaFactory reads them.
                if (args[i] == "--report" && i + 1 < args.Length)
                    procedure.AddReport(args[++i], false);
                else
                    procedure.AddMedia(MediaFactory.CreateFromFile(Path.GetFullPath(args[i]), false));
            }

            ConversionParameters parameters = new ConversionParameters();
            parameters.conversionAction = ConversionAction.CreateDICOMDIR;
            parameters.outputFolder = Path.GetFullPath(args[0]);
            parameters.repFormat = ReportFormat.SR;
            parameters.reportTitle = "Report";
            // The parameters ask for a DICOMDIR and SR reports; the files are written before the
            // DICOMDIR is built over the output path.
            procedure.PrepareStudy(parameters, null).WriteDICOMFiles();
            DICOMDIRHandler.CreateDICOMDIR(info.OutputPath);

            foreach (string file in procedure.GetFilesToSend())
                Console.WriteLine(file);
            Console.WriteLine(Path.Combine(info.OutputPath, "DICOMDIR"));
            return 0;
        }
    }
}

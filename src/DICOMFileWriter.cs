using System;
using System.Collections.Generic;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// Writes the patient, study, series and instance elements and the media content into the
    /// objects that MediaStudy saves.
    /// </summary>
    public static class DICOMFileWriter
    {
        /// <summary>
        /// Asked when an output file exists; null never asks and overwrites.
        /// </summary>
        public static ObtainOverrideActionFromUser _ObtainOverrideActionFromUser;

        public static void InsertPatientsElements(DCXOBJ obj, PatientInfo patient) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertStudyElements(DCXOBJ obj, ProcedureInfo procedure) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertSeriesElements(DCXOBJ obj, MediaSeries series) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertInstanceElements(DCXOBJ obj, int instanceNumber) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertOneImage(DCXOBJ obj, string path) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertPDF(DCXOBJ obj, string path) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertVideo(DCXOBJ obj, string path, ENCAPSULATED_VIDEO_PROPS props) { throw new NotImplementedException("issue 3: conversion"); }
        public static void CreatePDFReport(DCXOBJ obj, string title, string text, string folder) { throw new NotImplementedException("issue 3: conversion"); }
        public static DCXOBJ CreateSRReport(string text, string title) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertMultiframeImage(DCXOBJ obj, string[] paths, List<string> comments, string folder) { throw new NotImplementedException("issue 3: conversion"); }
        public static void InsertTemplate(DCXOBJ obj, string templatePath, ref string modality, ref string institutionName, ref string bodyPart, ref string requestedProcedureDescription) { throw new NotImplementedException("issue 3: conversion"); }
    }
}

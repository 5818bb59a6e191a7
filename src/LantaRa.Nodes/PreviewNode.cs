using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Kajabity.Tools.Java;
using log4net;
using Microsoft.Win32;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;

namespace LantaRa.Nodes
{
    [LegalInformation(
         LegalNotice = "Copyright © 2011-2017 LantaRa Inc.\r\n" +
                       "JALVEVO-Byonic node version 1.0.122",
         LicenseType = StandardLicenseTypes.LGPL,
         LicenseText = "Please see the end user software license agreement at http://www.vendor.example/products/license-byonic-preview/")]
    [ProcessingNode("11438653-8001-4779-8B39-6041E09053BE",
        Category = "Sequence Database Search",
        DisplayName = "JALVEVO-Preview",
        MainVersion = 0,
        MinorVersion = 32,
        Description = "Run Preview.",
        Visible = true)]
    public class PreviewNode : ProcessingNode, ISpectrumSink, IDisplayInfo
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string ByonicWorkflowTemplateName = "JALVEVO-Byonic Template";
        private const string ByonicWorkflowTemplateFilename = ByonicWorkflowTemplateName + ".xml";
        public const string ByonicFromPreviewWorkflowName = "JALVEVO-Byonic Search Suggested by JALVEVO-Preview";
        public const string RecalibrationRestrictedToLabel = "Recalibration available only for: ";
        private const string ErrorMessageStandaloneNotFound = "ERROR: Standalone Preview not found. Please install standalone Preview (download from http://www.vendor.example)";

        [ParameterInfo(Position = 1, ValueRequired = true, Category = "1. Protein Database",
            DisplayName = "Protein database",
            Description = "Protein database in FASTA format.")]
        public FileSelectionParameter PreviewFastaDatabase;


        [ParameterInfo(Position = 11, ValueRequired = true, Category = "2. Static Modifications",
            DefaultValue = "(unknown)",
            DisplayName = "Cysteine",
            Description = "In default mode (unknown), Preview will test for common cysteine modifications (0, 46, 57, 58, and 71).",
            Subset = "(unknown);" +
                    "+0.0 (no modification);" +
                    "+57.021464 (carbamidomethylation);" +
                    "+58.005479 (carboxymethylation);" +
                    "+45.987721 (beta-methylthiolation);" +
                    "+71.037114 (propionamide);" +
                    "Custom")]
        public ReadOnlyStringListParameter CysteineModificationMass;
        [ParameterInfo(Position = 12, ValueRequired = false, Category = "2. Static Modifications",
            IsAdvanced = true,
            DefaultValue = "",
            DisplayName = "Cysteine (custom)",
            Description = "Enabled only if the \"Cysteine\" parameter above is set to \"Custom.\"\n\nType in cysteine modification mass.")]
        public StringParameter CysteineModificationMassCustom;


        [ParameterInfo(Position = 13, ValueRequired = false, Category = "2. Static Modifications",
            DisplayName = "Lysine",
            Description = "",
            Subset = "(none);" +
                    "+6.020129 (SILAC);" +
                    "+8.014199 (SILAC);" +
                    "+144.102063 (iTRAQ4plex);" +
                    "+304.205360 (iTRAQ8plex);" +
                    "+224.152478 (TMT);" +
                    "+225.155833 (TMT2plex);" +
                    "+229.162932 (TMT6plex);" +
                    "+42.010565 (Acetylation);" +
                    "Custom")]
        public ReadOnlyStringListParameter LysineModificationMass;
        [ParameterInfo(Position = 14, ValueRequired = false, Category = "2. Static Modifications",
            IsAdvanced = true,
            DefaultValue = "",
            DisplayName = "Lysine (custom)",
            Description = "Enabled only if the \"Lysine\" parameter above is set to \"Custom.\"\n\nType in lysine modification mass.")]
        public StringParameter LysineModificationMassCustom;


        [ParameterInfo(Position = 15, ValueRequired = false, Category = "2. Static Modifications",
            DisplayName = "Arginine",
            Description = "",
            Subset = "(none);" +
                    "+10.008269 (SILAC);" +
                    "Custom")]
        public ReadOnlyStringListParameter ArginineModificationMass;
        [ParameterInfo(Position = 16, ValueRequired = false, Category = "2. Static Modifications",
            IsAdvanced = true,
            DefaultValue = "",
            DisplayName = "Arginine (custom)",
            Description = "Enabled only if the \"Arginine\" parameter above is set to \"Custom.\"\n\nType in arginine modification mass.")]
        public StringParameter ArginineModificationMassCustom;


        [ParameterInfo(Position = 17, ValueRequired = false, Category = "2. Static Modifications",
            DisplayName = "N-terminal",
            Description = "",
            Subset = "(none);" +
                    "+144.102063 (iTRAQ4plex);" +
                    "+304.205360 (iTRAQ8plex);" +
                    "+224.152478 (TMT);" +
                    "+225.155833 (TMT2plex);" +
                    "+229.162932 (TMT6plex);" +
                    "+42.010565 (Acetylation);" +
                    "Custom")]
        public ReadOnlyStringListParameter NTerminalModificationMass;
        [ParameterInfo(Position = 18, ValueRequired = false, Category = "2. Static Modifications",
            IsAdvanced = true,
            DefaultValue = "",
            DisplayName = "N-terminal (custom)",
            Description = "Enabled only if the \"N-terminal\" parameter above is set to \"Custom.\"\n\nType in N-terminal modification mass.")]
        public StringParameter NTerminalModificationMassCustom;


        [ParameterInfo(Position = 19, ValueRequired = false, Category = "2. Static Modifications",
            DisplayName = "C-terminal",
            Description = "",
            Subset = "(none);" +
                    "+2.004246 (O18 labeling);" +
                    "Custom")]
        public ReadOnlyStringListParameter CTerminalModificationMass;
        [ParameterInfo(Position = 20, ValueRequired = false, Category = "2. Static Modifications",
            IsAdvanced = true,
            DefaultValue = "",
            DisplayName = "C-terminal (custom)",
            Description = "Enabled only if the \"C-terminal\" parameter above is set to \"Custom.\"\n\nType in C-terminal modification mass.")]
        public StringParameter CTerminalModificationMassCustom;


        [ParameterInfo(Position = 21, ValueRequired = true, Category = "3. Sample Digestion",
            DefaultValue = "RK",
            DisplayName = "Cleavage site(s)",
            Description = "One-letter residue codes adjacent to cleavage points. Default of RK (along with C-terminal for the cleavage side) gives trypsin digest. Leaving field blank searches full sequence.")]
        public StringParameter DigestLetters;


        [ParameterInfo(Position = 22, ValueRequired = true, Category = "3. Sample Digestion",
            DefaultValue = "C-terminal",
            DisplayName = "Cleavage side",
            Description = "Sets cleavage point to N-terminal or C-terminal side of the residue(s). Note: First and last residues of protein sequence are always optional. Default of C-terminal (along with RK for the cleavage sites) means trypsin.",
            Subset = "C-terminal;" +
                    "N-terminal")]
        public ReadOnlyStringListParameter DigestCutterType;


        [ParameterInfo(Position = 23, ValueRequired = true, Category = "3. Sample Digestion",
            DefaultValue = "Fully specific (fastest)",
            DisplayName = "Digestion specificity",
            Description = "Fully specific: Both peptide termini must agree with the input digestion cleavages.\n" + 
                "N-ragged: C-terminus must agree.\n" + 
                "C-ragged: N-terminus must agree.\n" + 
                "Semispecific: One terminus can disagree.\n" +
                "Nonspecific: Both termini can disagree.",
            Subset = "Non specific (slowest);" +
                    "Semi specific (slow);" +
                    "Fully specific (fastest);" +
                    "Semi specific N-ragged (slow);" +
                    "Semi specific C-ragged (slow)")]
        public ReadOnlyStringListParameter DigestType;


        [ParameterInfo(Position = 31, ValueRequired = true, Category = "4. Search Options",
            DefaultValue = "false",
            DisplayName = "Wildcard search",
            Description = "Searches for any mass delta on any residue between -50 and +120 (at most one per peptide).")]
        public BooleanParameter WildcardCheckbox;


        [ParameterInfo(Position = 32, ValueRequired = true, Category = "4. Search Options",
            DefaultValue = "false",
            DisplayName = "Phospho enriched",
            Description = "Searches for phosphorylation in the initial search.")]
        public BooleanParameter PhosphoSearch;

        [ParameterInfo(Position = 33, ValueRequired = true, Category = "4. Search Options",
            DefaultValue = "false",
            DisplayName = "Try all charge assignments",
            Description = "By default, Preview considers only the precursor charge assignments in the input, but selecting this option will force Preview to consider z = +1, +2, +3 for each CID/HCD spectrum, and +2, +3, +4 for each ETD spectrum. This may give better results for lower resolution ion-trap precursor scans.")]
        public BooleanParameter AllChargeCheckbox;


        [ParameterInfo(Position = 34, ValueRequired = true, Category = "4. Search Options",
            DefaultValue = "CID / HCD",
            DisplayName = "Fragmentation type",
            Description = "Choose between CID / HCD (b and y ions) or ETD / ECD (c and z ions).",
            Subset = "CID / HCD;" +
                    "ETD / ECD")]
        public ReadOnlyStringListParameter FragType;


        [ParameterInfo(Position = 35, ValueRequired = true, Category = "4. Search Options",
            DefaultValue = "Fragment & Precursor",
            DisplayName = "Recalibrate masses",
            Description = "Preview optionally creates a new MS/MS data file with recalibrated (1) precursors only, (2) fragments only, or (3) both precursors and fragments. The original file is not altered.",
            Subset = "None;" +
                    "Fragments;" +
                    "Precursor;" +
                    "Fragment & Precursor")]
        public ReadOnlyStringListParameter RecalSpectra;


        [ParameterInfo(Position = 70, ValueRequired = false, Category = "1. Configuration",
            DefaultValue = "",
            IsConfig = true,
            IsHidden = true,
            DisplayName = "Preview Directory",
            Description = "You may specify a custom folder name here indicating where JalveVo-Preview-Console.exe (standalone Preview) is located, but this is rarely necessary. Usually, this parameter should be left blank, in which case Proteome Discoverer tries to locate standalone Preview automatically as follows: (1) Look in the Windows registry (2) C:\\Program Files (x86)\\LantaRa\\JalveVo-Preview\\Preview (3) C:\\Program Files\\LantaRa\\JalveVo-Preview\\Preview")]
        public StringParameter PreviewDirectory;

        string _workingDirectory;
        int _spectraCount;
        bool _runningModificationSearch;

        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            PreviewFastaDatabase = (FileSelectionParameter)parameters["PreviewFastaDatabase"];
            CysteineModificationMass = (ReadOnlyStringListParameter)parameters["CysteineModificationMass"];
            CysteineModificationMassCustom = (StringParameter)parameters["CysteineModificationMassCustom"];
            LysineModificationMass = (ReadOnlyStringListParameter)parameters["LysineModificationMass"];
            LysineModificationMassCustom = (StringParameter)parameters["LysineModificationMassCustom"];
            ArginineModificationMass = (ReadOnlyStringListParameter)parameters["ArginineModificationMass"];
            ArginineModificationMassCustom = (StringParameter)parameters["ArginineModificationMassCustom"];
            NTerminalModificationMass = (ReadOnlyStringListParameter)parameters["NTerminalModificationMass"];
            NTerminalModificationMassCustom = (StringParameter)parameters["NTerminalModificationMassCustom"];
            CTerminalModificationMass = (ReadOnlyStringListParameter)parameters["CTerminalModificationMass"];
            CTerminalModificationMassCustom = (StringParameter)parameters["CTerminalModificationMassCustom"];
            DigestLetters = (StringParameter)parameters["DigestLetters"];
            DigestCutterType = (ReadOnlyStringListParameter)parameters["DigestCutterType"];
            DigestType = (ReadOnlyStringListParameter)parameters["DigestType"];
            WildcardCheckbox = (BooleanParameter)parameters["WildcardCheckbox"];
            PhosphoSearch = (BooleanParameter)parameters["PhosphoSearch"];
            AllChargeCheckbox = (BooleanParameter) parameters["AllChargeCheckbox"];
            FragType = (ReadOnlyStringListParameter)parameters["FragType"];
            RecalSpectra = (ReadOnlyStringListParameter)parameters["RecalSpectra"];
            PreviewDirectory = (StringParameter) parameters["PreviewDirectory"];
        }

        public void OnSpectraSent(object sender, MassSpectrumCollection spectraSent)
        {
            var spectrumFilter = new SpectrumFilter();
            spectrumFilter.SetMSOrderFilter(EqualityConditionOperator.NotEqual, MSOrderType.MS1);
            spectrumFilter.SetPolarityFilter(EqualityConditionOperator.Equal, PolarityType.Positive);
            var spectra = spectrumFilter.FilterSpectra(spectraSent);

            if (spectra.Count == 0)
                return;

            bool exeExists = (GetPreviewConsoleExeFilePath(true) != null);
            if (_spectraCount == 0 && (! exeExists))
            {
                var assembly = Assembly.GetExecutingAssembly();
                var info = FileVersionInfo.GetVersionInfo(assembly.Location);
                Log.Info("Preview node DLL: " + assembly.Location + ", " + info.ProductVersion);
                SendAndLogErrorMessage(ErrorMessageStandaloneNotFound);
                throw new MagellanProcessingException(ErrorMessageStandaloneNotFound);
            }

            using (var mgfFileWriter = new StreamWriter(GetMgfFilePath(), true))
                foreach (var spectrum in spectra)
                {
                    _spectraCount++;
                    MiscUtils.WriteSpectrumInMGFFormat(mgfFileWriter, spectrum, _spectraCount.ToString(CultureInfo.InvariantCulture));
                }
        }

        private void CreatePreviewParameterSet(string suggestedWorkflowFilename)
        {
            var parameterSet = new PreviewParameterSet();

            parameterSet.Set("CysMod", CysteineModificationMass.Value != "Custom" ?
                CysteineModificationMass.Value :
                CysteineModificationMassCustom.Value);
            parameterSet.Set("LysMod", LysineModificationMass.Value != "Custom" ?
                LysineModificationMass.Value :
                LysineModificationMassCustom.Value);
            parameterSet.Set("ArgMod", ArginineModificationMass.Value != "Custom" ?
                ArginineModificationMass.Value :
                ArginineModificationMassCustom.Value);
            parameterSet.Set("NTermMod", NTerminalModificationMass.Value != "Custom" ?
                NTerminalModificationMass.Value :
                NTerminalModificationMassCustom.Value);
            parameterSet.Set("CTermMod", CTerminalModificationMass.Value != "Custom" ?
                CTerminalModificationMass.Value :
                CTerminalModificationMassCustom.Value);
            parameterSet.Set("DigestLetters", DigestLetters.Value);
            parameterSet.Set("digest_side", MiscUtils.ConvertToInt(DigestCutterType).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("DigestType", MiscUtils.ConvertToInt(DigestType).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("AllCharges", MiscUtils.ConvertToInt(AllChargeCheckbox).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("phospho_search", MiscUtils.ConvertToInt(PhosphoSearch).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("Wildcard", MiscUtils.ConvertToInt(WildcardCheckbox).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("FragType", MiscUtils.ConvertToInt(FragType).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("RecalibrateType", MiscUtils.ConvertToInt(RecalSpectra).ToString(CultureInfo.InvariantCulture));
            parameterSet.Set("SpectraFiles", GetMgfFilePath());
            parameterSet.Set("DatabaseFiles", PreviewFastaDatabase.Value);
            parameterSet.Set("OutputFolder", GetWorkingDirectory());
            parameterSet.Set("ProteomeDiscovererVersion", "1.4");
            parameterSet.Set("ProteomeDiscovererSuggestedByonicWorkflow", suggestedWorkflowFilename);
            parameterSet.WriteToJavaStylePropertiesFile(GetPreviewparmsFilePath());
        }

        private string GetUnusedPDResultFilePath(string extension)
        {
            return MiscUtils.GetUnusedFilePath(MiscUtils.GetPDResultFileBase(WorkflowID, ProcessingServices), extension);
        }

        private string GetWorkingDirectory()
        {
            if (_workingDirectory == null)
            {
                _workingDirectory =
                    MiscUtils.GetUnusedWorkingDirectory(WorkflowID, ProcessingServices, ".prv[" + ProcessingNodeNumber.ToString(CultureInfo.InvariantCulture) + "]");

                if (_workingDirectory == null)
                {
                    SendAndLogErrorMessage("ERROR: Cannot create working directory for Preview to use.");
                    throw new MagellanProcessingException("ERROR: Cannot create working directory for Preview to use.");
                }

                Directory.CreateDirectory(_workingDirectory);
            }

            return _workingDirectory;
        }

        private string GetPreviewResultDirectory()
        {
            var dirs = Directory.GetDirectories(GetWorkingDirectory());
            if (dirs.Length == 0)
                return "";
            else
                return dirs[0];           
        }

        private string GetPreviewResultFilePath(string extension)
        {
            var dir = GetPreviewResultDirectory();
            if (String.IsNullOrEmpty(dir))
                return "";

            var files = Directory.GetFiles(dir, "*" + extension, SearchOption.AllDirectories);
            if (files.Length == 0)
                return "";
            else
                return files[0];
        }

        private string GetMgfFilePath()
        {
            return Path.Combine(GetWorkingDirectory(), MiscUtils.GetShortenedPDResultFileNameWithoutExtension(WorkflowID, ProcessingServices) + ".mgf");
        }

        private string GetPreviewparmsFilePath()
        {
            return Path.Combine(GetWorkingDirectory(), MiscUtils.GetShortenedPDResultFileNameWithoutExtension(WorkflowID, ProcessingServices) + ".prv");
        }

        /// <summary>
        /// Attempt to locate Preview executable. Confirm exe file exists before returning path.
        /// (1) First try Preview path from "Show this Node" dialog.
        /// (2) Then try node registration key.
        /// (3) Then try "C:\Program Files (x86)\ProteinMetrics\JalveVo-Preview\Preview".
        /// (4) Then try "C:\Program Files\LantaRa\JalveVo-Preview\Preview".
        /// </summary>
        private string GetPreviewConsoleExeFilePath(bool verbose = false)
        {
            string path;

            if (! string.IsNullOrEmpty(PreviewDirectory.Value))
            {
                path = Path.Combine(PreviewDirectory.Value.Trim(), "JalveVo-Preview-Console.exe");
                if (File.Exists(path))
                    return path;

                if (verbose)
                    Log.Info(StringUtils.SurroundWithDoubleQuotes(path) + " not found.");

                path = Path.Combine(PreviewDirectory.Value, "JalveVo-Preview-Console.exe");
                if (File.Exists(path))
                    return path;

                if (verbose)
                    Log.Info(StringUtils.SurroundWithDoubleQuotes(path) + " not found.");

                return null;
            }
                                    
            var installFolder = SystemUtils.GetRegistryKeyValue(RegistryView.Registry32, RegistryHive.LocalMachine, @"SOFTWARE\LantaRa\JalveVo-Preview", "INSTALLFOLDER");
            if (installFolder != null)
            {
                path = Path.Combine(Path.Combine(installFolder, @"Preview"), "JalveVo-Preview-Console.exe");
                if (File.Exists(path))
                    return path;

                if (verbose)
                    Log.Info("[From registry value]" + StringUtils.SurroundWithDoubleQuotes(path) + " not found.");
            }

            path = Path.Combine(@"C:/Program Files (x86)/LantaRa/JalveVo-Preview/Preview", "JalveVo-Preview-Console.exe");
            if (File.Exists(path))
                return path;

            if (verbose)
                Log.Info(StringUtils.SurroundWithDoubleQuotes(path) + " not found.");

            path = Path.Combine(@"C:/Program Files/LantaRa/JalveVo-Preview/Preview", "JalveVo-Preview-Console.exe");
            if (File.Exists(path))
                return path;

            if (verbose)
                Log.Info(StringUtils.SurroundWithDoubleQuotes(path) + " not found.");

            return null;
        }

        private string CreateShortcutNextToMsf(string extension)
        {
            if (String.IsNullOrEmpty(GetPreviewResultFilePath(extension)))
                return "";

            var destinationShortcutPath = GetUnusedPDResultFilePath(extension + ".lnk");
            dynamic shell = new IWshRuntimeLibrary.WshShell();
            dynamic shortcut = shell.CreateShortcut(destinationShortcutPath);
            shortcut.TargetPath = GetPreviewResultFilePath(extension);
            shortcut.Save();

            return destinationShortcutPath;
        }

        private string CopyFileNextToMsf(string extension)
        {
            var sourceFilePath = GetPreviewResultFilePath(extension);
            var destinationFilePath = GetUnusedPDResultFilePath(extension);

            if (String.IsNullOrEmpty(sourceFilePath) || String.IsNullOrEmpty(destinationFilePath))
                return "";

            File.Copy(sourceFilePath, destinationFilePath);

            return destinationFilePath;
        }

        private void CreateShortcutInWorkingDirectory(string extension)
        {
            if (String.IsNullOrEmpty(GetPreviewResultFilePath(extension)))
                return;

            dynamic shell = new IWshRuntimeLibrary.WshShell();
            var msfFileName = Path.GetFileName(MiscUtils.GetPDResultFileBase(WorkflowID, ProcessingServices));

            var destinationShortcutPath = Path.Combine(GetWorkingDirectory(), msfFileName + "_" + extension + ".lnk");
            dynamic shortcut = shell.CreateShortcut(destinationShortcutPath);
            shortcut.TargetPath = GetPreviewResultFilePath(extension);
            shortcut.Save();
        }

        private void PreviewVersionOutputHandler(object sendingProcess, DataReceivedEventArgs line)
        {
            if (String.IsNullOrEmpty(line.Data))
                return;

            var trimmedLine = line.Data.Trim();
            Log.InfoFormat(trimmedLine);
        }

        private void PreviewConsoleOutputHandler(object sendingProcess, DataReceivedEventArgs line)
        {
            if (String.IsNullOrEmpty(line.Data))
                return;

            var trimmedLine = line.Data.Trim();

            trimmedLine = StringUtils.AddSupplementaryInstructionsIfNoValidLicense(trimmedLine, "Preview");

            string innerText;

            if ((innerText = StringUtils.StripTagFromBeginningAndEnd(trimmedLine, "ProgressPercent")) != null)
            {
                int percent;
                if (! int.TryParse(innerText, out percent))
                    return;

                var percentOverall = _runningModificationSearch ? (percent / 2) + 50 : (percent / 2);
                SendProcessingMessage(new ProcessingSingleStepProgressMessage(this, percentOverall / 100.0));
                SendProcessingMessage(new ProcessingTotalProgressMessage(this, percentOverall / 100.0));
            }
            else if ((innerText = StringUtils.StripTagFromBeginningAndEnd(trimmedLine, "Warning")) != null)
            {
                SendAndLogMessage("WARNING: " + innerText);
            }
            else if ((innerText = StringUtils.StripTagFromBeginningAndEnd(trimmedLine, "Error")) != null)
            {
                SendAndLogErrorMessage("ERROR: " + innerText);
            }
            else if ((innerText = StringUtils.StripTagFromBeginningAndEnd(trimmedLine, "ProgressTitle")) != null)
            {
                _runningModificationSearch = innerText.ToLower().StartsWith("running modification search");
                SendAndLogMessage("Progress: " + innerText);
            }
            else if (trimmedLine.ToLower() == "<preview_run_status>success</preview_run_status>")
            {
                SendAndLogMessage("Search successful.");
            }
            else
                SendAndLogMessage(trimmedLine);
        }

        public void OnAllSpectraSent(object sender, EventArgs eventArgs)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            Log.InfoFormat("Preview node DLL: " + assembly.Location + ", " + info.ProductVersion);

            if (GetPreviewConsoleExeFilePath() == null) // if verbose is true, could generate false messages, i.e., if registry key exists and program files (x86) default dir is used.
            {
                SendAndLogErrorMessage(ErrorMessageStandaloneNotFound);
                throw new MagellanProcessingException(ErrorMessageStandaloneNotFound);
            }
            Log.InfoFormat("Using Preview at " + GetPreviewConsoleExeFilePath());
            Log.InfoFormat(@"--------------- Begin --version ---------------");
            using (Process versionProcess = SystemUtils.LaunchExe(GetPreviewConsoleExeFilePath(), new List<string> { "--version" }, false, PreviewVersionOutputHandler))
            {
                versionProcess.WaitForExit();
            }
            Log.InfoFormat(@"---------------- End --version ----------------");

            if (_spectraCount == 0)
            {
                SendAndLogErrorMessage("ERROR: No spectra to search.");
                throw new MagellanProcessingException("ERROR: No spectra to search.");
            }

            string suggestedWorkflowFilename = GetUnusedPDResultFilePath(".suggestedByonicSearch.workflow.xml");

            CreatePreviewParameterSet(suggestedWorkflowFilename);
            SendAndLogMessage("Starting Preview.");

            Process process = null;
            try
            {
                process = SystemUtils.LaunchExe(GetPreviewConsoleExeFilePath(), new List<string>
                    { GetPreviewparmsFilePath(), "--batchModeLaunch", "--force_display_of_html" },
                    true, PreviewConsoleOutputHandler);

                do
                { }
                while (!process.WaitForExit(1000));
            }
            catch
            {
                if (process != null)
                {
                    process.StandardInput.WriteLine("<ABORT/>");
                }
                SendAndLogMessage("Aborting...");
                throw;
            }

            using (process)
            {
                if (process == null || process.ExitCode != 0)
                {
                    SendAndLogErrorMessage("ERROR: Preview execution failed.");
                    throw new MagellanProcessingException("ERROR: Preview execution failed.");
                }
            }

            var recalMgfFilePath = CopyFileNextToMsf(".recal.mgf");
            var filePathHtmlSummary = CreateShortcutNextToMsf("_summary.html");
            CreateShortcutNextToMsf("_detail.html");

            if (!String.IsNullOrEmpty(filePathHtmlSummary))
                SendAndLogMessage("***** HTML summary at: " + filePathHtmlSummary + " *****");

            CreateByonicWorkflow(recalMgfFilePath, suggestedWorkflowFilename);
        }

        private void CreateByonicWorkflow(string recalMgfFilePath, string suggestedWorkflowFilename)
        {
            string propertiesFilePathPreview = GetPreviewResultFilePath(".byparms");
            if (string.IsNullOrEmpty(propertiesFilePathPreview))
                return;

            if (!File.Exists(ByonicWorkflowTemplateFilename))
            {
                SendAndLogErrorMessage("ERROR: Could not find JALVEVO-Byonic Template.xml. Suggested .xml workflow for Byonic search was not generated. Please see the installation instructions for the LantaRa nodes.");
            }
            
            if (!File.Exists(ByonicWorkflowTemplateFilename) || File.Exists(suggestedWorkflowFilename))
                return;

            var hashtable = new Hashtable();
            using (var propertiesStream = new FileStream(propertiesFilePathPreview, FileMode.Open, FileAccess.Read))
            {
                new JavaPropertyReader(hashtable).Parse(propertiesStream);
            }

            PDWorkflowCreator.Create(ByonicWorkflowTemplateFilename,
                suggestedWorkflowFilename,
                PopulatePDByonicNodeParamsOverwrite(hashtable),
                PopulatePDSpectrumSelectorNodeParamsOverwrite(hashtable),
                PopulatePDSpectrumFilesNodeParamsOverwrite(recalMgfFilePath));

            SendAndLogMessage("***** Suggested Byonic search at: " + suggestedWorkflowFilename + " *****");

        }

        private Dictionary<string, string> PopulatePDByonicNodeParamsOverwrite(Hashtable byonicParams)
        {
            var paramsOverwrite = new Dictionary<string, string> {{"ByonicFastaDatabase", PreviewFastaDatabase.Value}};

            if (byonicParams.ContainsKey("DigestLetters"))
                paramsOverwrite.Add("DigestLetters", byonicParams["DigestLetters"].ToString());

            if (byonicParams.ContainsKey("DigestCutterType")) // int32 --> string
                paramsOverwrite.Add("DigestCutterType", PDWorkflowCreator.ConvertToDigestionCleavageSidePD1Point4(MiscUtils.ConvertToInt(byonicParams["DigestCutterType"].ToString())));

            if (byonicParams.ContainsKey("DigestType")) // int32 --> string
                paramsOverwrite.Add("DigestType", PDWorkflowCreator.ConvertToDigestionSpecificityStringPD1Point4(MiscUtils.ConvertToInt(byonicParams["DigestType"].ToString())));

            if (byonicParams.ContainsKey("machine_type")) // int32 --> string
                paramsOverwrite.Add("MachineType", PDWorkflowCreator.ConvertToFragmentationTypeStringForByonicNode(MiscUtils.ConvertToInt(byonicParams["machine_type"].ToString())));

            if (byonicParams.ContainsKey("precursor_mass_error") && byonicParams.ContainsKey("precursor_unit")) // double + int32  -->  double + " " + string
                paramsOverwrite.Add("PrecursorMassTolerance", byonicParams["precursor_mass_error"].ToString() + " " + PDWorkflowCreator.ConvertToPPMOrDaString(MiscUtils.ConvertToInt(byonicParams["precursor_unit"].ToString())));

            if (byonicParams.ContainsKey("fragment_mass_error") && byonicParams.ContainsKey("fragment_unit")) // double + int32  -->  double + " " + string
                paramsOverwrite.Add("FragmentMassTolerance", byonicParams["fragment_mass_error"].ToString() + " " + PDWorkflowCreator.ConvertToPPMOrDaString(MiscUtils.ConvertToInt(byonicParams["fragment_unit"].ToString())));

            if (byonicParams.ContainsKey("common_max"))
                paramsOverwrite.Add("CommonMax", byonicParams["common_max"].ToString());

            if (byonicParams.ContainsKey("mod_text"))
            {
                var temporaryModFilePath = GetUnusedPDResultFilePath(".suggested.mods.txt");
                File.WriteAllText(temporaryModFilePath, byonicParams["mod_text"].ToString());
                paramsOverwrite.Add("ModificationsFile", temporaryModFilePath);
            }

            var mzFileNames = StringUtils.ConvertListToString(GetSpectraFileNames(), ';');      
            if (byonicParams.ContainsKey("recal_coeffs"))
                paramsOverwrite.Add("RecalCoeffs", StringUtils.SetTagContents(byonicParams["recal_coeffs"].ToString(), "MSMS_data_file", mzFileNames));
            paramsOverwrite.Add("DoNotEdit", RecalibrationRestrictedToLabel + mzFileNames);

            return paramsOverwrite;
        }

        private IList<string> GetSpectraFileNames()
        {
            return ProcessingServices.WorkflowRepository.GetWorkflow().GetSpectrumContainerFiles().Select(file => file.FullPhysicalFileName).Select(Path.GetFileName).ToList();
        }

        /// <summary>
        /// Mimic Proteome Discoverer Byonic built-in node behavior
        /// </summary>
        private Dictionary<string, string> PopulatePDSpectrumSelectorNodeParamsOverwrite(Hashtable byonicParams)
        {
            var paramsOverwrite = new Dictionary<string, string>();

            if (byonicParams.ContainsKey("machine_type"))
                paramsOverwrite.Add("UnrecognizedActivationTypeReplacement", PDWorkflowCreator.ConvertToFragmentationTypeStringForSpectrumSelectorNode(MiscUtils.ConvertToInt(byonicParams["machine_type"].ToString())));

            return paramsOverwrite;
        }

        private Dictionary<string, string> PopulatePDSpectrumFilesNodeParamsOverwrite(string recalMgfFilePath)
        {
            var paramsOverwrite = new Dictionary<string, string>();

            var semicolonSeparatedList = "";
            var originalFileContainer = ProcessingServices.WorkflowRepository.GetWorkflow().GetSpectrumContainerFiles();
            for (var i = 0; i < originalFileContainer.Count; i++)
            {
                if (i > 0)
                    semicolonSeparatedList += ";";
                semicolonSeparatedList += originalFileContainer[i].FullPhysicalFileName;
            }
            paramsOverwrite.Add("SpectrumFileNames", semicolonSeparatedList);

            return paramsOverwrite;
        }

        private void SendAndLogMessage(string message)
        {
            SendProcessingMessage(message);
            Log.Info(message);
        }

        private void SendAndLogErrorMessage(string message)
        {
            SendProcessingMessage(message);
            Log.Error(message);
        }

    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;

namespace LantaRa.Nodes
{
    [ProcessingNode("A7DB988D-5617-4E3F-9056-2BD241FE2452", Category = "Sequence Database Search", MainVersion = 1, MinorVersion = 67, DisplayName = "JALVEVO-Byonic", Description = "Perform a Byonic search.", Visible = true)]
    [LegalInformation(LegalNotice = "Copyright © 2011-2017 LantaRa Inc.\r\nJALVEVO-Byonic node version 1.0.122", LicenseType = StandardLicenseTypes.WebLicense, LicenseText = "Please see the end user software license agreement at http://www.lantara.com/products/license-byonic-preview/")]
    public class ByonicNode : ProcessingNode, ISpectrumSink, IDisplayInfo, IPeptideAssignmentsSource, IPeptideIdentifier, IResultValidationSource
    {
        #region Private Variables

        private ArrayList _observerList = new ArrayList();
        private const string DecoyProteinFlag = "decoy";
        private const string ErrorMessageStandaloneNotFound = "ERROR: Standalone Byonic not found. Please install standalone Byonic (download from http://www.lantara.com)";
        private const bool WriteByspec = true;
        private const bool HideDecoys = false;
        private readonly List<IPeptideAssignmentsSink> _peptideAssignmentSinkList = new List<IPeptideAssignmentsSink>();
        private IResultValidationSink _resultValidationSink;

        // Working directory (used by both standalone Byonic and PD node). 
        // Results are also kept here
        private string _workingDirectory;

        // Maps Byonic spectrum IDs to Proteome Discoverer spectrum IDs
        private Dictionary<int, int> _byonicSpectrumIDToProteomeDiscovererSpectrumID = new Dictionary<int, int>();

        private int _spectraCount;
        private Recalibration _recalibration;
        
        // SQLite connection to byspec if WriteByspec is true
        private SQLiteConnection _sqLiteConnectionByspec;
        #endregion

        #region Private FastaFile Members

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static readonly Guid GuidProteinLogProbCustomDataField = new Guid("3B076358-AF6F-4B6E-B78B-351A25CB1C37");
        private static readonly Guid GuidGlycanCompositionCustomDataField = new Guid("48805222-805E-43D1-846E-398B54975A08");
        private static readonly Guid GuidPpmErrorCustomDataField = new Guid("76179B4C-4FE3-4CE8-80C9-E516BBA3FE4F");
        private static readonly Guid GuidOffByXCustomDataField = new Guid("DC0AB87A-E186-426F-A102-B9849B6B5E63");
        private static readonly Guid GuidPositionInProteinCustomDataField = new Guid("760FA324-5FE4-4E50-8741-69B12A00064C");
        private static readonly Guid GuidNumCumulativeDecoysProteinCustomDataField = new Guid("1ACD9DD6-9849-485E-BAD5-8DE3C4367CAC");
        private static readonly Guid GuidProteinFDRCustomDataField = new Guid("3A1AB6FF-7EE0-4B57-8B9E-175FDF1E13F9");
        private static readonly Guid GuidProteinConfidenceColorCustomDataField = new Guid("4061D876-503B-4A29-939D-9F20FAAECDFE");
        private FastaFile _foundProteinFastaFile = null;
        #endregion
        #region Public properties

        /// <summary>
        /// The sequence database to be searched
        /// </summary>
        [ParameterInfo(Category = "1. Protein Database", DisplayName = "Protein database", Description = "The sequence database to be searched.", IntendedPurpose = ParameterPurpose.FastaFile, ValueRequired = false, IsHidden = true, Position = 11)]
        public FastaFileParameter FastaDatabase;

        /// <summary>
        /// The sequence database to be searched in PD format
        /// </summary>
        [ParameterInfo(Category = "1. Protein Database", DisplayName = "Protein database", Description = "Protein database in FASTA format.", ValueRequired = true, Position = 12)]
        public FileSelectionParameter ByonicFastaDatabase;

        /// <summary>
        /// Append reversed protein sequences to the sequence database
        /// </summary>
        [ParameterInfo(Category = "1. Protein Database", DisplayName = "Add decoys", Description = "Appends reversed protein sequences to the protein database.", ValueRequired = true, DefaultValue = "true", Position = 13)]
        public BooleanParameter AddDecoys;

        /// <summary>
        /// Attach common contaminants to the protein database
        /// </summary>
        [ParameterInfo(Category = "1. Protein Database", DisplayName = "Add common contaminants", Description = "Appends common contaminants (trypsin, other digestive enzymes, keratins, BSA, etc.) to the protein database. May reduce specificity and sensitivity for focused database searches.", ValueRequired = true, DefaultValue = "false", Position = 14)]
        public BooleanParameter AddContaminants;

        /// <summary>
        /// Residues which cleavage points can be next to
        /// </summary>
        [ParameterInfo(Category = "2. Sample Digestion", DisplayName = "Cleavage site(s)", Description = "One-letter residue codes adjacent to cleavage points. Default of RK (along with C-terminal for the cleavage side) gives trypsin digest. Leaving field blank searches full sequence (i.e. top-down).", ValueRequired = true, DefaultValue = "RK", Position = 21)]
        public StringParameter DigestLetters;
        
        /// <summary>
        /// Whether the cleavages are located on the N-terminal side of the residue, or the C-terminal side
        /// </summary>
        [ParameterInfo(Category = "2. Sample Digestion", DisplayName = "Cleavage side", Description = "Sets cleavage point to N-terminal or C-terminal side of the residue(s). Note: First and last residues of protein sequence are always optional. Default of C-terminal (along with RK for the cleavage sites) means trypsin.", ValueRequired = true, Subset = "C-terminal;N-terminal",	DefaultValue = "C-terminal", Position = 22)]
        public ReadOnlyStringListParameter DigestCutterType;
        
        /// <summary>
        /// Fully specific: Both peptide termini must agree with the input digestion cleavages.
        /// Semispecific: Only 1 peptide terminus have to agree with the input digestion cleavages.
        /// Nonspecific: Neither peptide termini need to argee with the input digestion cleavages.
        /// </summary>
        [ParameterInfo(Category = "2. Sample Digestion", DisplayName = "Digestion specificity", Description = "Fully specific: Both peptide termini must agree with the input digestion cleavages.\nN-ragged: C-terminus must agree.\nC-ragged: N-terminus must agree.\nSemispecific: One terminus can disagree.\nNonspecific: Both termini can disagree.", ValueRequired = true, Subset = "Non specific (slowest);Semi specific (slow);Fully specific (fastest);Semi specific N-ragged (slow);Semi specific C-ragged (slow)", DefaultValue = "Fully specific (fastest)", Position = 23)]
        public ReadOnlyStringListParameter DigestType;
        
        /// <summary>
        /// Maximum number of missed cleavages at any given spot on the protein
        /// </summary>
        [ParameterInfo(Category = "2. Sample Digestion", DisplayName = "Missed cleavages", Description = "Maximum number of missed cleavages per peptide. Value of -1 allows any number of cleavages.", ValueRequired = true, DefaultValue = "2", MinimumValue = "-1", Position = 24)]
        public IntegerParameter MaximumMissedCleavages;

        /// <summary>
        /// Pull-down Mass tolerance (Precursor ions)
        /// </summary>
        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Precursor mass tolerance", Description = "Maximum accepted precursor mass error. E.g., 1.5 Da ion trap, 6 ppm Orbitrap.", ValueRequired = true, Subset = "Da|ppm", DefaultValue = "10 ppm", IntendedPurpose = ParameterPurpose.TolerancePPMPurpose, Position = 31)]
        public MassToleranceParameter PrecursorMassTolerance;

        /// <summary>
        /// MS/MS detector type.
        /// </summary>
        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Fragmentation type", Description = "The fragmentation method affects Byonic's predicted ion types and intensities (a, b, c, y, z, neutral losses, immonium, oxonium, etc.).", ValueRequired = true, Subset = "CID low energy;HCD;ETD;EThcD;NETD;UVPD;NUVPD;Both: HCD & ETD;Both: CID & ETD;Both: CID & HCD;Both: HCD & EThcD", DefaultValue = "HCD", Position = 32)]
        public ReadOnlyStringListParameter MachineType;

        /// <summary>
        /// Pull-down Mass tolerance (Fragment ions)
        /// </summary>
        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Fragment mass tolerance", Description = "Maximum accepted fragment mass error. E.g., 0.5 Da ion trap (ETD or HCD), 20 ppm Orbitrap.", ValueRequired = true, Subset = "Da|ppm", DefaultValue = "20 ppm", IntendedPurpose = ParameterPurpose.FragmentTolerance, Position = 33)]
        public MassToleranceParameter FragmentMassTolerance;

        /// <summary>
        /// Pull-down Fragment mass tolerance (second offsite spectrum)
        /// </summary>
        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Fragment mass tolerance (2nd), if applicable", Description = "Maximum accepted fragment mass error. E.g., 0.5 Da ion trap (ETD or HCD), 20 ppm Orbitrap.\n\nApplicable only when there are 2 fragmentation types (\"Both: HCD && ETD,\" \"Both: CID && ETD,\" \"Both: CID && HCD,\" or \"Both: HCD && EThcD\").", ValueRequired = true, Subset = "Da|ppm", IsAdvanced = false, DefaultValue = "20 ppm", Position = 34)]
        public MassToleranceParameter FragmentMassTolerance2;

        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Do NOT edit this parameter", Description = "Get recalibration by running Preview and opening the suggested analysis template (.suggestedByonicSearch.workflow.xml file) generated by Preview", ValueRequired = false, DefaultValue = "No recalibration available", Position = 35)]
        public StringParameter DoNotEdit;

        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Recalibration (from Preview)", Description = "Applicable only if the previous parameter does NOT say \"No recalibration available\"", ValueRequired = true, Subset = "None;Fragments;Precursor;Fragment & Precursor", DefaultValue = "None", Position = 36)]
        public ReadOnlyStringListParameter RecalOption;

        [ParameterInfo(Category = "3. Instrument Parameters", DisplayName = "Do NOT edit this parameter - Recalibration coefficients", Description = "", ValueRequired = false, DefaultValue = "", IsHidden = false, IsAdvanced = true, Position = 37)]
        public StringParameter RecalCoeffs;

        /// <summary>
        /// How many modification can appear on one peptide at most.
        /// </summary>
        [ParameterInfo(Category = "4. Static and Dynamic Modifications", DisplayName = "Total common modification max", Description = "Maximum number of common modifications per peptide. Search size grows by an order of magnitude with each increase in total common max.", ValueRequired = true, DefaultValue = "2", MinimumValue = "0", MaximumValue = "12", Position = 41)]
        public IntegerParameter CommonMax;

        /// <summary>
        /// How many rare modification can appear on one peptide at most.
        /// The search size is O(n^2)!! 
        /// </summary>   
        [ParameterInfo(Category = "4. Static and Dynamic Modifications", DisplayName = "Total rare modification max", Description = "Maximum number of rare modifications per peptide. Search size grows by an order of magnitude with increase in total rare max.", ValueRequired = true, DefaultValue = "1", MinimumValue = "0", MaximumValue = "2", Position = 42)]
        public IntegerParameter RareMax;

        /// <summary>
        /// File containing modification rules
        /// </summary>
        [ParameterInfo(Category = "4. Static and Dynamic Modifications", DisplayName = "Modifications file", Description = "Create modification search rules using the “Modifications UI (PD 1.4 Tool)” utility program. To launch from the Windows start menu, go to All Programs -> JalveVo-Byonic -> Modifications UI (PD 1.4 Tool).", ValueRequired = false, Position = 43)]
        public FileSelectionParameter ModificationsFile;

        /// <summary>
        /// File containing glycan structures
        /// </summary>
        [ParameterInfo(Category = "5. Glycan Modifications", DisplayName = "Glycans file", Description = "Create glycan search rules using the “Modifications UI (PD 1.4 Tool)” utility program. To launch from the Windows start menu, go to All Programs -> JalveVo-Byonic -> Modifications UI (PD 1.4 Tool).", ValueRequired = false, Position = 43)]
        public FileSelectionParameter GlycansFile;

        /// <summary>
        /// When this option is enabled, show all matches - even the ones that don't pass the FDR calculation.
        /// This option in intended for glycopeptides where digestion usually produces big peptides,
        /// thus causing the threshold for peptide match to be higher. It is recommended for simple samples only.
        /// </summary>
        [ParameterInfo(Category = "5. Glycan Modifications", DisplayName = "Show all N-glycopeptides", Description = "Show glycopeptide matches regardless of score or FDR. Recommended for simple samples only. Can be especially useful for low-energy CID.", ValueRequired = true, DefaultValue = "false", IsAdvanced = true, Position = 59)]
        public BooleanParameter EnablePromoteScoreNglycan;

        /// <summary>
        /// Enable the wildcard search
        /// </summary>
        [ParameterInfo(Category = "6. Wildcard Search", DisplayName = "Enable wildcard search", Description = "Searches for any mass delta on any residue within the specified range (at most one per peptide).", ValueRequired = true, DefaultValue = "false", Position = 61)]
        public BooleanParameter WildcardCheckbox;

        /// <summary>
        /// Lower limit for the wildcard search
        /// </summary>
        [ParameterInfo(Category = "6. Wildcard Search", DisplayName = "Wildcard minimum mass", Description = "Lower limit for wildcard mass.\n\nApplicable only if wildcard search is enabled.", ValueRequired = false, DefaultValue = "-40", Position = 62)]
        public IntegerParameter WildcardMinMass;

        /// <summary>
        /// Upper limit for the wildcard search
        /// </summary>
        [ParameterInfo(Category = "6. Wildcard Search", DisplayName = "Wildcard maximum mass", Description = "Upper limit for wildcard mass.\n\nApplicable only if wildcard search is enabled.", ValueRequired = false, DefaultValue = "100", Position = 63)]
        public IntegerParameter WildcardMaxMass;

        /// <summary>
        /// Restrictions on wildcard residues. Should be a nonempty collection of the codes B, J, K, N, P, n, c.
        /// </summary>
        [ParameterInfo(Category = "6. Wildcard Search", DisplayName = "Wildcard restrict to residues", Description = "Restrictions on wildcard residues (K = Lys, n = N-term, c = C-term, blank = all residues. E.g., Kn searches lysine and N-terminus).\n\nApplicable only if wildcard search is enabled.", ValueRequired = false, DefaultValue = "", Position = 64)]
        public StringParameter WildcardResidues;

        /// <summary>
        /// folder where Byonic files are located
        /// </summary>
        [ParameterInfo(Category = "1. Configuration", DisplayName = "Byonic Directory", Description = "You may specify a custom folder name here indicating where JalveVo-Byonic-Console.exe (standalone Byonic) is located, but this is rarely necessary. Usually, this parameter should be left blank, in which case Proteome Discoverer tries to locate standalone Byonic automatically as follows: (1) Look in the Windows registry (2) C:\\Program Files (x86)\\LantaRa\\JalveVo-Byonic\\Byonic (3) C:\\Program Files\\LantaRa\\JalveVo-Byonic\\Byonic", ValueRequired = false, DefaultValue = "", IsHidden = true, IsConfig = true, Position = 70)]
        public StringParameter ByonicDirectory;

        /// <summary>
        /// How many CPU cores to use
        /// </summary>
        [ParameterInfo(Category = "2. Processing Options", DisplayName = "Multicore options", Description = "Light: Use 1 core.\nNormal: Use 2 less than all available cores.\nHeavy: Use all available cores.", ValueRequired = true, Subset = "Light;Normal;Heavy;Custom", DefaultValue = "Normal", IsHidden = true, IsConfig = true, Position = 71)]
        public ReadOnlyStringListParameter MulticoreOptions;

        /// <summary>
        /// How many CPU cores to use (if in Custom mode)
        /// </summary>
        [ParameterInfo(Category = "2. Processing Options", DisplayName = "Number of cores to use (custom)", Description = "Applicable only if \"Multicore options\" is set to \"Custom\".", ValueRequired = false, IsHidden = true, IsConfig = true, MinimumValue = "1", Position = 72)]
        public IntegerParameter NumberOfCoresToUseCustom;

        /// <summary>
        /// Override the provided charges with the custom value provided.
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Apply charges", Description = "Apply to all spectra overrides all charges.\nApply to charge-unassigned spectra adds charges to unassigned spectra.", ValueRequired = true, IsAdvanced = true, Subset = "Apply to all spectra;Apply to unassigned spectra", DefaultValue = "Apply to unassigned spectra", Position = 81)]
        public ReadOnlyStringListParameter ApplyChargesIndex;

        /// <summary>
        /// Comma-separated charge states to apply e.g. 1,2,4
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Z values to apply", Description = "Charge states to apply to spectra separated by commas (e.g., 2,3,4,5).", ValueRequired = false, IsAdvanced = true, DefaultValue = "", Position = 82)]
        public StringParameter ApplyChargesText;

        /// <summary>
        /// Skip spectra with unknown, multiple, or too low a charge
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Skip bad spectra", Description = "", ValueRequired = true, IsAdvanced = true, DefaultValue = "true", Position = 83)]
        public BooleanParameter SkipBadSpectra;

        /// <summary>
        /// How to to error-test the monoisotopic mass assignment
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Precursor isotope off by x", Description = "No error check: Assume correct monoisotope.\nToo high (narrow): (0-1000Da) -> no error check, (1000-2500Da) -> +1 error check, (2500+Da) -> +2 error check.\nToo high (wide): Error check = +floor((mass in Da) / 1000).\nToo high or low (narrow): Error check = +/-floor((mass in Da) / 4000).\nToo high or too low (wide): Error check = +/-floor((mass in Da) / 2000).", ValueRequired = true, IsAdvanced = true, Subset = "No error check;Too high (narrow);Too high (wide);Too high or low (narrow);Too high or low (wide)", DefaultValue = "Too high or low (narrow)", Position = 84)]
        public ReadOnlyStringListParameter OffByOne;

        /// <summary>
        /// The maximum precursor mass to use in the search
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Maximum precursor mass", Description = "Maximum precursor mass to search. Increase this value for top-down.", ValueRequired = true, IsAdvanced = true, DefaultValue = "10000", Position = 85)]
        public DoubleParameter PrecursorMassMax;

        /// <summary>
        /// To use the mass, charge provided in spectrum, or reassign these values
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Precursor and charge assignments", Description = "Originally assigned: Use the precursor monoisotopic mass and charge provided by the MS/MS file.\nCompute from MS1: Reassign monoisotopic mass and charge using \"averagine\".", ValueRequired = true, IsAdvanced = true, Subset = "Originally assigned;Compute from MS1", DefaultValue = "Compute from MS1", Position = 86)]
        public ReadOnlyStringListParameter PrecursorAssignments;

        /// <summary>
        /// Maximum number of precursors take into account if multiple with similar intensity.
        /// If the data was generated by a method with isolation window, set it to the estimated precursor multiplicity.
        /// </summary>
        [ParameterInfo(Category = "7. Spectrum Input Options", DisplayName = "Maximum # of precursors per scan", Description = "Typically, set this to 2 or 3 for an isolation window of 3 Th.", ValueRequired = true, IsAdvanced = true, DefaultValue = "2", Position = 87)]
        public IntegerParameter MaximumNumberOfPrecursors;

        /// <summary>
        /// Protein FDR settings.
        /// </summary>
        [ParameterInfo(Category = "8. Protein Output Options", DisplayName = "Protein FDR", Description = "Protein false discovery rate control.", ValueRequired = true, IsAdvanced = true, Subset = "1% FDR (or 20 reverse counts);2% FDR (or 50 reverse counts);No cuts", DefaultValue = "1% FDR (or 20 reverse counts)", Position = 91)]
        public ReadOnlyStringListParameter ProteinFDRPulldown;

        /// <summary>
        /// Whether or not to produce a focused database
        /// </summary>
        [ParameterInfo(Category = "8. Protein Output Options", DisplayName = "Create focused database", Description = "Output a new FASTA file containing only the proteins found in the search, including decoys for unbiased FDR estimation. Focused database can be used for subsequent searches that include more modifications and/or a wildcard.\n\nThe focused database will have the same location and same root name as the .msf file.", ValueRequired = true, IsAdvanced = true, DefaultValue = "false", Position = 92)]
        public BooleanParameter FocusedDatabaseCheckbox;

        /// <summary>
        /// Whether or not to export an mzIdentML file
        /// </summary>
        [ParameterInfo(Category = "8. Protein Output Options", DisplayName = "Export mzIdentML", Description = "The mzIdentML file will have the same location and same root name as the .msf file.", ValueRequired = true, IsAdvanced = true, DefaultValue = "false", Position = 93)]
        public BooleanParameter ExportMZIdentMLCheckbox;

        /// <summary>
        /// Use automatic cuts for peptide matches? Setting this to false will use result cuts based on explicit score values.
        /// </summary>
        [ParameterInfo(Category = "9. Peptide Output Options", DisplayName = "Automatic score cut", Description = "", ValueRequired = true, IsAdvanced = true, DefaultValue = "true", Position = 101)]
        public BooleanParameter CombyneAutoScore;

        /// <summary>
        /// Minimum score required for peptide hits to be included in the output.
        /// </summary>
        [ParameterInfo(Category = "9. Peptide Output Options", DisplayName = "Manual score cut", Description = "Applicable only if \"Automatic score cut\" is set to false.", ValueRequired = false, IsAdvanced = true, DefaultValue = "0", Position = 102)]
        public DoubleParameter CombyneMinScore;

        /// <summary>
        /// Enzyme
        /// </summary>
        [ParameterInfo(Category = "Dummy, needed to prevent crashing!!", DisplayName = "Enzyme name", Description = "The reagent used for protein digestion.", IntendedPurpose = ParameterPurpose.EnzymeName, ValueRequired = true, DefaultValue = "Trypsin (Full)", IsHidden = true, Position = 103)]
        public EnzymeParameter Enzyme;

        #region DummyIonSeries
        /// <summary>
        /// Ion series for the b-ions
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "true", Description = "Use B ions for spectrum matching.", DisplayName = "Weight of B Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 205, PurposeDetails = "IonSeriesPurpose/B_Ions")]
        public BooleanParameter IonSeriesB;

        /// <summary>
        /// Ion series for the c-ions
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "false", Description = "Use C ions for spectrum matching.", DisplayName = "Weight of C Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 206, PurposeDetails = "IonSeriesPurpose/C_Ions")]
        public BooleanParameter IonSeriesC;

        /// <summary>
        /// Ion series for the y-ions
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "true", Description = "Use Y ions for spectrum matching.", DisplayName = "Weight of Y Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 208, PurposeDetails = "IonSeriesPurpose/Y_Ions")]
        public BooleanParameter IonSeriesY;

        /// <summary>
        /// Ion series for the z-ions
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "false", Description = "Use Z ions for spectrum matching.", DisplayName = "Weight of Z Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 209, PurposeDetails = "IonSeriesPurpose/Z_Ions")]
        public BooleanParameter IonSeriesZ;

        /// <summary>
        /// Neutral losses for b-ions?
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "false", Description = "Use B ions with neutral losses for spectrum matching.", DisplayName = "Use Neutral Loss B Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 211, PurposeDetails = "IonSeriesPurpose/B_IonsWithNeutralLosses")]
        public BooleanParameter UseNeutralBIons;

        /// <summary>
        /// Neutral losses for y-ions?
        /// </summary>
        [ParameterInfo(Category = "Ion Series (more dummy parameters)", DefaultValue = "false", Description = "Use Y ions with neutral losses for spectrum matching.", DisplayName = "Use Neutral Loss Y Ions", IntendedPurpose = ParameterPurpose.IonSeriesPurpose, IsHidden = true, Position = 214, PurposeDetails = "IonSeriesPurpose/Y_IonsWithNeutralLosses")]
        public BooleanParameter UseNeutralYIons;
        #endregion

        #region Hidden Decoy Database Setting
        /// <summary>
        /// Search against a decoy database for determination of FDR
        /// </summary>
        [ParameterInfo(Category = "Decoy Database Search (more dummy parameters)", DisplayName = "Search Against Decoy Database", Description = "Specifies whether an automatic search against a decoy database for determination of false discovery rates should be done.", DefaultValue = "true", IntendedPurpose = ParameterPurpose.UseDecoyDatabase, PurposeDetails = "PeptideValidationPurpose/PerformDecoySearch", IsHidden = true)]
        public BooleanParameter UseDecoyDatabase;
        #endregion

        #region Scores
        /// <summary>
        /// Absolute value of the Base 10 log probability
        /// </summary>
        [ScoreInfo("62E5A897-ABA9-4648-BA5A-F41011A8ED9E", Category = ProcessingNodeScores.ScoreCategoryType.PeptideScore, FriendlyName = "|Log Prob|", Description = "Absolute value of the log probability (base 10)", FormatString = "F2", Hidden = false, IsMainScore = true)]
        public ByonicScore AbsLogProbability;

        /// <summary>
        /// Byonic score
        /// </summary>
        [ScoreInfo("81AE4504-68A2-44DE-8CEC-33B11C8E40C4", Category = ProcessingNodeScores.ScoreCategoryType.PeptideScore, FriendlyName = "Byonic Score", Description = "Byonic score", FormatString = "F1", Hidden = false)]
        public ProcessingNodeScores.NativeScore ByonicScore;

        /// <summary>
        /// Byonic score difference
        /// </summary>
        [ScoreInfo("CFEF70AA-7E11-4C62-8BEE-E10FB991C511", Category = ProcessingNodeScores.ScoreCategoryType.PeptideScore, FriendlyName = "Delta Byonic Score", Description = "Delta Byonic score", FormatString = "F1", Hidden = false)]
        public ProcessingNodeScores.NativeScore DeltaByonicScore;

        /// <summary>
        /// Modification score difference
        /// </summary>
        [ScoreInfo("F3C2816D-9A0D-4E58-8EAC-38E5C3C59798", Category = ProcessingNodeScores.ScoreCategoryType.PeptideScore, FriendlyName = "Delta Mod Score", Description = "Delta modification score", FormatString = "F1", Hidden = false)]
        public ProcessingNodeScores.NativeScore DeltaModScore;
        #endregion

        #endregion

        public int GetNumCores()
        {
            int processorCount = Environment.ProcessorCount;
            switch (MiscUtils.ConvertToInt(MulticoreOptions))
            {
                case 0:
                    return 1;
                case 1:
                    return Math.Max(1, processorCount - 2);
                case 2:
                    return Math.Max(1, processorCount);
                case 3:
                    return NumberOfCoresToUseCustom.Value;
                default:
                    return 1;
            }
        }

        private void SetDecoyDatabase()
        {
            UseDecoyDatabase.Value = AddDecoys.Value;                
            // The third parameter, updateInCache, controls whether the updated parameters are 
            // applied to the next Execute() automatically.
            Dictionary<string, ProcessingNodeParameter> decoyParameters = new Dictionary<string, ProcessingNodeParameter> {
				{ UseDecoyDatabase.Name, UseDecoyDatabase },
			};
            ProcessingServices.WorkflowRepository.UpdateProcessingNodeParameters(WorkflowID, ProcessingNodeNumber, ProcessingNodeID, decoyParameters, true);
        }

        private void SetIonSeries()
        {
            // Set all of them to false
            IonSeriesB.Value = false;
            IonSeriesC.Value = false;
            IonSeriesY.Value = false;
            IonSeriesZ.Value = false;
            UseNeutralBIons.Value = false;
            UseNeutralYIons.Value = false;

            if (MachineType.Value == "ETD")
            {
                IonSeriesC.Value = true;
                IonSeriesZ.Value = true;
            } else if (MachineType.Value == "EThcD")
			{
				IonSeriesC.Value = true;
				IonSeriesZ.Value = true;
				
				IonSeriesB.Value = true;
				IonSeriesY.Value = true;
				UseNeutralBIons.Value = true;
				UseNeutralYIons.Value = true;
			}
            else
            {
                if (MachineType.Value.StartsWith("Both:"))
                {
                    // Either "Both: CID && ETD", "Both: HCD && ETD" or "Both: HCD && EThcD"
                    if (MachineType.Value.Contains("ETD") || MachineType.Value.Contains("EThcD"))
                    {
                        IonSeriesC.Value = true;
                        IonSeriesZ.Value = true;
                        IonSeriesB.Value = true;
                        IonSeriesY.Value = true;
                        UseNeutralBIons.Value = true;
                        UseNeutralYIons.Value = true;
                    }
                    else
                    {
                        // Not ETD at all
                        IonSeriesB.Value = true;
                        IonSeriesY.Value = true;
                        UseNeutralBIons.Value = true;
                        UseNeutralYIons.Value = true;
                    }
                }
                else
                {
                    // All other fragmentation types need the same ions set
                    IonSeriesB.Value = true;
                    IonSeriesY.Value = true;
                    UseNeutralBIons.Value = true;
                    UseNeutralYIons.Value = true;
                }
            }

            // The third parameter, updateInCache, controls whether the updated parameters are 
            // applied to the next Execute() automatically.
            Dictionary<string, ProcessingNodeParameter> ionseriesParameters = new Dictionary<string, ProcessingNodeParameter> {
				{ IonSeriesB.Name, IonSeriesB },
				{ IonSeriesC.Name, IonSeriesC },
				{ IonSeriesY.Name, IonSeriesY },
				{ IonSeriesZ.Name, IonSeriesZ },
				{ UseNeutralBIons.Name, UseNeutralBIons },
				{ UseNeutralYIons.Name, UseNeutralYIons },
			};
            ProcessingServices.WorkflowRepository.UpdateProcessingNodeParameters(WorkflowID, ProcessingNodeNumber, ProcessingNodeID, ionseriesParameters, true);
        }


        #region Implementation of IProcessingNode

        /// <summary>
        /// Set parameters from the node configuration
        /// </summary>
        public override void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters)
        {
            FastaDatabase = (FastaFileParameter)parameters["FastaDatabase"];
            ByonicFastaDatabase = (FileSelectionParameter)parameters["ByonicFastaDatabase"];
            AddContaminants = (BooleanParameter)parameters["AddContaminants"];
            AddDecoys = (BooleanParameter)parameters["AddDecoys"];
            DigestLetters = (StringParameter)parameters["DigestLetters"];
            DigestCutterType = (ReadOnlyStringListParameter)parameters["DigestCutterType"];
            DigestType = (ReadOnlyStringListParameter)parameters["DigestType"];
            MaximumMissedCleavages = (IntegerParameter)parameters["MaximumMissedCleavages"];
            PrecursorMassTolerance = (MassToleranceParameter)parameters["PrecursorMassTolerance"];
            MachineType = (ReadOnlyStringListParameter)parameters["MachineType"];
            FragmentMassTolerance = (MassToleranceParameter)parameters["FragmentMassTolerance"];
            FragmentMassTolerance2 = (MassToleranceParameter)parameters["FragmentMassTolerance2"];
            DoNotEdit = (StringParameter)parameters["DoNotEdit"];
            RecalOption = (ReadOnlyStringListParameter)parameters["RecalOption"];
            RecalCoeffs = (StringParameter)parameters["RecalCoeffs"];
            CommonMax = (IntegerParameter)parameters["CommonMax"];
            RareMax = (IntegerParameter)parameters["RareMax"];
            ModificationsFile = (FileSelectionParameter)parameters["ModificationsFile"];
            GlycansFile = (FileSelectionParameter)parameters["GlycansFile"];
            EnablePromoteScoreNglycan = (BooleanParameter)parameters["EnablePromoteScoreNglycan"];
            WildcardCheckbox = (BooleanParameter)parameters["WildcardCheckbox"];
            WildcardMinMass = (IntegerParameter)parameters["WildcardMinMass"];
            WildcardMaxMass = (IntegerParameter)parameters["WildcardMaxMass"];
            WildcardResidues = (StringParameter)parameters["WildcardResidues"];
            ByonicDirectory = (StringParameter)parameters["ByonicDirectory"];
            MulticoreOptions = (ReadOnlyStringListParameter)parameters["MulticoreOptions"];
            NumberOfCoresToUseCustom = (IntegerParameter)parameters["NumberOfCoresToUseCustom"];
            ApplyChargesIndex = (ReadOnlyStringListParameter)parameters["ApplyChargesIndex"];
            ApplyChargesText = (StringParameter)parameters["ApplyChargesText"];
            SkipBadSpectra = (BooleanParameter)parameters["SkipBadSpectra"];
            OffByOne = (ReadOnlyStringListParameter)parameters["OffByOne"];
            PrecursorMassMax = (DoubleParameter)parameters["PrecursorMassMax"];
            PrecursorAssignments = (ReadOnlyStringListParameter)parameters["PrecursorAssignments"];
            MaximumNumberOfPrecursors = (IntegerParameter)parameters["MaximumNumberOfPrecursors"];
            ProteinFDRPulldown = (ReadOnlyStringListParameter)parameters["ProteinFDRPulldown"];
            FocusedDatabaseCheckbox = (BooleanParameter)parameters["FocusedDatabaseCheckbox"];
            ExportMZIdentMLCheckbox = (BooleanParameter)parameters["ExportMZIdentMLCheckbox"];
            CombyneAutoScore = (BooleanParameter)parameters["CombyneAutoScore"];
            CombyneMinScore = (DoubleParameter)parameters["CombyneMinScore"];
            Enzyme = (EnzymeParameter)parameters["Enzyme"];
            IonSeriesB = (BooleanParameter)parameters["IonSeriesB"];
            IonSeriesC = (BooleanParameter)parameters["IonSeriesC"];
            IonSeriesY = (BooleanParameter)parameters["IonSeriesY"];
            IonSeriesZ = (BooleanParameter)parameters["IonSeriesZ"];
            UseNeutralBIons = (BooleanParameter)parameters["UseNeutralBIons"];
            UseNeutralYIons = (BooleanParameter)parameters["UseNeutralYIons"];
            UseDecoyDatabase = (BooleanParameter)parameters["UseDecoyDatabase"];
        }

        #endregion

        #region Implementation of ISpectrumSinkHandling
        /// <summary>Handle the processed data and use the node settings</summary> 
        /// <param name="sender">The parent node sending these spectra</param>
        /// <param name="spectraSent">Spectra as sent by this nodes parent</param>
        public void OnSpectraSent(object sender, MassSpectrumCollection spectraSent)
        {
            // Only positive polarity spectra are searched
            SpectrumFilter filter = new SpectrumFilter();
            filter.SetPolarityFilter(EqualityConditionOperator.Equal, PolarityType.Positive);
            MassSpectrumCollection spectraSentPositivePolarity = filter.FilterSpectra(spectraSent);
            if (spectraSentPositivePolarity.Count == 0)
                return;

            if (_spectraCount == 0)
            {
                // Initialize now

                if (GetByonicConsoleExeFilePath(true) == null)
                {
                    // Byonic not found
                    Assembly serverAssembly = Assembly.GetExecutingAssembly();
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(serverAssembly.Location);
                    Log.Info("Byonic node DLL: " + serverAssembly.Location + ", " + fvi.ProductVersion);
                    SendAndLogErrorMessage(ErrorMessageStandaloneNotFound);
                    throw new MagellanProcessingException(ErrorMessageStandaloneNotFound);
                }

                // Set search type to use decoys
                SetDecoyDatabase();

                // Set appropriate ion series
                SetIonSeries();

                // Find preview parameter values
                _recalibration = new Recalibration();
                if (StringUtils.IntersectingSets(GetPreviewSpectraFileNames(), GetSpectraFileNames()))
                {
                    // The ith element of recalParameter is used when recalStatus has value i in the range 0..3
                    _recalibration.Status = MiscUtils.ConvertToInt(RecalOption);
                    _recalibration.PrecursorCoeffM00 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "precursor_coeff_m00"), 0.0);
                    _recalibration.PrecursorCoeffM11 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "precursor_coeff_m11"), 0.0);
                    _recalibration.PrecursorCoeffM22 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "precursor_coeff_m22"), 0.0);
                    _recalibration.FragmentCoeffM00 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "fragment_coeff_m00"), 0.0);
                    _recalibration.FragmentCoeffM11 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "fragment_coeff_m11"), 0.0);
                    _recalibration.FragmentCoeffM22 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(RecalCoeffs.Value, "fragment_coeff_m22"), 0.0);
                }
                else
                {
                    if (MiscUtils.ConvertToInt(RecalOption) != 0)
                    {
                        SendAndLogMessage("WARNING: No recalibration parameters available for these input spectra file(s). Recalibration turned OFF.");
                    }
                    _recalibration.Status = 0;
                    _recalibration.PrecursorCoeffM00 = 0;
                    _recalibration.PrecursorCoeffM11 = 0;
                    _recalibration.PrecursorCoeffM22 = 0;
                    _recalibration.FragmentCoeffM00 = 0;
                    _recalibration.FragmentCoeffM11 = 0;
                    _recalibration.FragmentCoeffM22 = 0;
                }

                _sqLiteConnectionByspec = MiscUtils.OpenDatabase(GetByspecFilePath());

                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "CREATE TABLE Files(Id INTEGER PRIMARY KEY,Filename TEXT,Location TEXT,Type TEXT,Signature TEXT)");
                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "CREATE TABLE FilesInfo(Id INTEGER PRIMARY KEY, FilesId INT, Key TEXT,Value TEXT, FOREIGN KEY(FilesId) REFERENCES Files(Id))");
                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "CREATE TABLE Info(Id INTEGER PRIMARY KEY, Key TEXT, Value TEXT)");
                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "CREATE TABLE Peaks(Id INTEGER PRIMARY KEY, PeaksMz BLOB, PeaksIntensity BLOB, SpectraIdList TEXT, PeaksCount INT, MetaText TEXT, Comment TEXT)");
                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "CREATE TABLE Spectra(Id INTEGER PRIMARY KEY, FilesId INT, MSLevel INT, ObservedMz REAL, IsolationWindowLowerOffset REAL, IsolationWindowUpperOffset REAL, RetentionTime REAL, ScanNumber INT, NativeId TEXT, ChargeList TEXT, PeaksId INT, PrecursorIntensity REAL, FragmentationType TEXT, ParentScanNumber INT, ParentNativeId TEXT, Comment TEXT, MetaText TEXT, DebugText TEXT, FOREIGN KEY(FilesId) REFERENCES Files(Id), FOREIGN KEY(PeaksId) REFERENCES Peaks(Id))");
                MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, @"INSERT into Info(Id,Key,Value) values(1,'byspec_version',2)");

                foreach (SpectrumFile file in ProcessingServices.WorkflowRepository.GetWorkflow().GetSpectrumContainerFiles())
                {
                    SQLiteCommand fileCommand = new SQLiteCommand(@"INSERT into Files(Id,Filename,Type,Signature) values(@FileId,@Filename,'','')", _sqLiteConnectionByspec);
                    fileCommand.Parameters.Add("@FileId", DbType.Int32).Value = file.ID;
                    fileCommand.Parameters.Add("@Filename", DbType.String).Value = file.FullPhysicalFileName;
                    fileCommand.ExecuteNonQuery();
                    fileCommand.Dispose();
                }
            }

            if (_sqLiteConnectionByspec == null)
                return;

            if (_recalibration.Status != 0)
            {
                foreach (MassSpectrum spectrum in spectraSentPositivePolarity)
                {
                    if (spectrum.Header == null || spectrum.ScanEvent == null)
                        continue;
                    if (GetMSOrderAsInt(spectrum.ScanEvent.MSOrder) == 1 && MiscUtils.ConvertToInt(PrecursorAssignments) == 0)
                        continue;

                    // Recalibrate precursors
                    if (spectrum.Precursor != null && spectrum.Precursor.MonoisotopicPeakCentroids != null && spectrum.Precursor.MonoisotopicPeakCentroids.Count >= 1)
                    {
                        spectrum.Precursor.MonoisotopicPeakCentroids[0].Position = _recalibration.RecalibratePrecursorMZ(spectrum.Precursor.MonoisotopicPeakCentroids[0].Position);
                        spectrum.Precursor.SinglyChargedMass = new MassValue(spectrum.Precursor.MonoisotopicPeakCentroids[0].Position * spectrum.Precursor.Charge - (spectrum.Precursor.Charge - 1) * 1.00727663);
                    }
                    
                    // Recalibrate fragments
                    if (spectrum.PeakCentroids != null)
                    {
                        foreach (MassCentroid peakCentroid in spectrum.PeakCentroids)
                        {
                            peakCentroid.Position = GetMSOrderAsInt(spectrum.ScanEvent.MSOrder) == 1 ? _recalibration.RecalibratePrecursorMZ(peakCentroid.Position) : _recalibration.RecalibrateFragmentMZ(peakCentroid.Position);
                        }
                    }
                }
            }

            MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "BEGIN TRANSACTION");
            foreach (MassSpectrum spectrum in spectraSentPositivePolarity)
            {
                _spectraCount++;
                
                if (spectrum.Header == null || spectrum.ScanEvent == null)
                    continue;
                _byonicSpectrumIDToProteomeDiscovererSpectrumID.Add(_spectraCount, spectrum.Header.SpectrumID);
                if (GetMSOrderAsInt(spectrum.ScanEvent.MSOrder) == 1 && MiscUtils.ConvertToInt(PrecursorAssignments) == 0)
                    continue;

                double[] peaksMzArray;
                float[] peaksIntensityArray;
                if (spectrum.PeakCentroids != null)
                {
                    peaksMzArray = new double[spectrum.PeakCentroids.Count];
                    peaksIntensityArray = new float[spectrum.PeakCentroids.Count];
                    for (int i = 0; i < spectrum.PeakCentroids.Count; i++)
                    {
                        peaksMzArray[i] = spectrum.PeakCentroids[i].Position;
                        peaksIntensityArray[i] = (float)spectrum.PeakCentroids[i].Intensity;
                    }
                }
                else
                {
                    peaksMzArray = new double[0];
                    peaksIntensityArray = new float[0];
                }

                string insertPeaksCommandText = "INSERT into Peaks(Id,PeaksMz,PeaksIntensity,PeaksCount) values(";
                insertPeaksCommandText += _spectraCount + ",";
                insertPeaksCommandText += "@PeaksMz,";
                insertPeaksCommandText += "@PeaksIntensity,";
                insertPeaksCommandText += peaksMzArray.Length + ")";
                SQLiteCommand commandInsertPeaks = new SQLiteCommand(insertPeaksCommandText, _sqLiteConnectionByspec);
                commandInsertPeaks.Parameters.Add("@PeaksMz", DbType.Binary, peaksMzArray.Length * 8).Value = MiscUtils.GetByteArray(peaksMzArray);
                commandInsertPeaks.Parameters.Add("@PeaksIntensity", DbType.Binary, peaksIntensityArray.Length * 4).Value = MiscUtils.GetByteArray(peaksIntensityArray);
                commandInsertPeaks.ExecuteNonQuery();
                commandInsertPeaks.Dispose();
                
                string commandText = @"INSERT into Spectra(Id,FilesId,MSLevel,ObservedMz,IsolationWindowLowerOffset,IsolationWindowUpperOffset,RetentionTime,ScanNumber,NativeId,ChargeList,PeaksId,PrecursorIntensity,FragmentationType,ParentScanNumber,ParentNativeId,Comment,MetaText) values(@Id,@FilesId,@MSLevel,@ObservedMz,@IsolationWindowLowerOffset,@IsolationWindowUpperOffset,@RetentionTime,@ScanNumber,@NativeId,@ChargeList,@PeaksId,@PrecursorIntensity,@FragmentationType,@ParentScanNumber,@ParentNativeId,@Comment,@MetaText)";
                SQLiteCommand commandSpectra = new SQLiteCommand(commandText, _sqLiteConnectionByspec);
                
                commandSpectra.Parameters.Add("@Id", DbType.Int32).Value = _spectraCount;
                commandSpectra.Parameters.Add("@FilesId", DbType.Int32).Value = spectrum.Header.FileID;
                commandSpectra.Parameters.Add("@MSLevel", DbType.Int32).Value = GetMSOrderAsInt(spectrum.ScanEvent.MSOrder);
                if (spectrum.Precursor == null || spectrum.Precursor.MonoisotopicPeakCentroids == null || spectrum.Precursor.MonoisotopicPeakCentroids.Count < 1)
                {
                    commandSpectra.Parameters.Add("@ObservedMz", DbType.Double).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@ObservedMz", DbType.Double).Value = spectrum.Precursor.MonoisotopicPeakCentroids[0].Position;
                }
                if (spectrum.Precursor == null || spectrum.Precursor.MonoisotopicPeakCentroids == null || spectrum.Precursor.MonoisotopicPeakCentroids.Count < 1 || spectrum.ScanEvent.IsolationWindow.LowerLimit <= 0 || spectrum.ScanEvent.IsolationWindow.UpperLimit <= 0)
                {
                    commandSpectra.Parameters.Add("@IsolationWindowLowerOffset", DbType.Double).Value = null;
                    commandSpectra.Parameters.Add("@IsolationWindowUpperOffset", DbType.Double).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@IsolationWindowLowerOffset", DbType.Double).Value = spectrum.Precursor.MonoisotopicPeakCentroids[0].Position - spectrum.ScanEvent.IsolationWindow.LowerLimit;
                    commandSpectra.Parameters.Add("@IsolationWindowUpperOffset", DbType.Double).Value = spectrum.ScanEvent.IsolationWindow.UpperLimit - spectrum.Precursor.MonoisotopicPeakCentroids[0].Position;
                }
                if (spectrum.Header.RetentionTimes == null || spectrum.Header.RetentionTimes.Count < 1)
                {
                    commandSpectra.Parameters.Add("@RetentionTime", DbType.Double).Value = null;
                }
                else
                {
                    // Retention time arrives in PD node as minutes. Byonic expects seconds. Convert here.
                    commandSpectra.Parameters.Add("@RetentionTime", DbType.Double).Value = spectrum.Header.RetentionTimes[0] * 60.0;
                }
                if (spectrum.Header.ScanNumbers == null || spectrum.Header.ScanNumbers.Count < 1)
                {
                    commandSpectra.Parameters.Add("@ScanNumber", DbType.Int32).Value = null;
                    commandSpectra.Parameters.Add("@NativeId", DbType.String).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@ScanNumber", DbType.Int32).Value = spectrum.Header.ScanNumbers[0];
                    commandSpectra.Parameters.Add("@NativeId", DbType.String).Value = TranslateScanNumberToNativeID(spectrum.Header.ScanNumbers[0], !string.IsNullOrEmpty(spectrum.Header.InstrumentName));
                }

                if (spectrum.Precursor == null)
                {
                    commandSpectra.Parameters.Add("@ChargeList", DbType.String).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@ChargeList", DbType.String).Value = spectrum.Precursor.Charge;
                }
                commandSpectra.Parameters.Add("@PeaksId", DbType.Int32).Value = _spectraCount;
                if (spectrum.Precursor == null || spectrum.Precursor.MonoisotopicPeakCentroids == null || spectrum.Precursor.MonoisotopicPeakCentroids.Count < 1)
                {
                    commandSpectra.Parameters.Add("@PrecursorIntensity", DbType.Double).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@PrecursorIntensity", DbType.Double).Value = spectrum.Precursor.MonoisotopicPeakCentroids[0].Intensity;
                }
                commandSpectra.Parameters.Add("@FragmentationType", DbType.String).Value = spectrum.ScanEvent.ActivationTypes;
                if (spectrum.Header.MasterScanNumbers == null || spectrum.Header.MasterScanNumbers.Count < 1 || spectrum.Header.MasterScanNumbers[0] < 0)
                {
                    commandSpectra.Parameters.Add("@ParentScanNumber", DbType.Int32).Value = null;
                    commandSpectra.Parameters.Add("@ParentNativeId", DbType.String).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@ParentScanNumber", DbType.Int32).Value = spectrum.Header.MasterScanNumbers[0];
                    commandSpectra.Parameters.Add("@ParentNativeId", DbType.String).Value = TranslateScanNumberToNativeID(spectrum.Header.MasterScanNumbers[0], !string.IsNullOrEmpty(spectrum.Header.InstrumentName));
                }
                if (spectrum.Header.ScanNumbers == null || spectrum.Header.ScanNumbers.Count < 1)
                {
                    commandSpectra.Parameters.Add("@Comment", DbType.String).Value = null;
                }
                else
                {
                    commandSpectra.Parameters.Add("@Comment", DbType.String).Value = "File" + spectrum.Header.FileID + "_Scan" + spectrum.Header.ScanNumbers[0];
                }
                // Retention time arrives in PD node as minutes. Byonic expects seconds. Convert here.
                commandSpectra.Parameters.Add("@MetaText", DbType.String).Value = "<RetentionTimeUnit>seconds</RetentionTimeUnit>";
                commandSpectra.ExecuteNonQuery();
                commandSpectra.Dispose();
            }
            MiscUtils.ExecuteSQLiteNonQuery(_sqLiteConnectionByspec, "END TRANSACTION");
        }

        #region Private helper methods

        private string TranslateScanNumberToNativeID(int scanNumber, bool isThermo)
        {
            if (isThermo)
            {
                return "controllerType=0 controllerNumber=1 scan=" + scanNumber;
            }
            return "index=" + scanNumber;
        }

        private IList<string> GetSpectraFileNames()
        {
            return ProcessingServices.WorkflowRepository.GetWorkflow().GetSpectrumContainerFiles().Select(file => file.FullPhysicalFileName).Select(Path.GetFileName).ToList();
        }

        private IList<string> GetPreviewSpectraFileNames()
        {
            string previewMessage = DoNotEdit.Value.ToString(CultureInfo.InvariantCulture);
            const string previewPrefix = PreviewNode.RecalibrationRestrictedToLabel;
            if (!previewMessage.StartsWith(previewPrefix))
                return null;
            return previewMessage.Substring(previewPrefix.Length).Split(';').Select(Path.GetFileName).ToList();
        }

        private static int GetMSOrderAsInt(MSOrderType msOrder)
        {
            switch (msOrder)
            {
                case MSOrderType.Ms1:
                    return 1;
                case MSOrderType.Ms2:
                    return 2;
                case MSOrderType.Ms3:
                    return 3;
                case MSOrderType.Ms4:
                    return 4;
                case MSOrderType.Ms5:
                    return 5;
                case MSOrderType.Ms6:
                    return 6;
                case MSOrderType.Ms7:
                    return 7;
                case MSOrderType.Ms8:
                    return 8;
                case MSOrderType.Ms9:
                    return 9;
                case MSOrderType.Ms10:
                    return 10;
                default:
                    return -1;
            }
        }

        private void CreateByonicParameterSet()
        {
            ByonicParameterSet parms = new ByonicParameterSet();
            bool hasNETD = IsStandaloneByonicVersion2Point9OrLater();

            // Set the version of the .byparms file format
            if (hasNETD)
            {
                parms.Set("PARAMETER_VERSION", "1.4.0");
            }

            // Set parameter values
            parms.Set("DigestLetters", DigestLetters.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("DigestCutterType", MiscUtils.ConvertToInt(DigestCutterType).ToString(CultureInfo.InvariantCulture));
            parms.Set("DigestType", MiscUtils.ConvertToInt(DigestType).ToString(CultureInfo.InvariantCulture));
            parms.Set("maximum_missed_cleavages", MaximumMissedCleavages.Value.ToString(CultureInfo.InvariantCulture));

            double massToleranceValue;
            ByonicParameterSet.ByonicMassToleranceUnitEnum massToleranceUnit;
            ByonicParameterSet.ParseMassToleranceParameter(PrecursorMassTolerance, out massToleranceValue, out massToleranceUnit);
            parms.Set("precursor_mass_error", massToleranceValue.ToString(CultureInfo.InvariantCulture));
            parms.Set("precursor_unit", MiscUtils.ConvertToInt(massToleranceUnit).ToString(CultureInfo.InvariantCulture));

            ByonicParameterSet.ParseMassToleranceParameter(FragmentMassTolerance, out massToleranceValue, out massToleranceUnit);
            parms.Set("fragment_mass_error", massToleranceValue.ToString(CultureInfo.InvariantCulture));
            parms.Set("fragment_unit", MiscUtils.ConvertToInt(massToleranceUnit).ToString(CultureInfo.InvariantCulture));

            ByonicParameterSet.ParseMassToleranceParameter(FragmentMassTolerance2, out massToleranceValue, out massToleranceUnit);
            parms.Set("fragment_mass_error2", massToleranceValue.ToString(CultureInfo.InvariantCulture));
            parms.Set("fragment_unit2", MiscUtils.ConvertToInt(massToleranceUnit).ToString(CultureInfo.InvariantCulture));

            parms.Set("machine_type", GetMachineTypeAsInt(hasNETD).ToString(CultureInfo.InvariantCulture));

            parms.Set("common_max", CommonMax.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("rare_max", RareMax.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("mod_text", MiscUtils.ReadTextFile(ModificationsFile.Value.ToString(CultureInfo.InvariantCulture)));
            parms.Set("glycan_text", MiscUtils.ReadTextFile(GlycansFile.Value.ToString(CultureInfo.InvariantCulture)));
            parms.Set("enable_promote_score_nglycan", MiscUtils.ConvertToInt(EnablePromoteScoreNglycan).ToString(CultureInfo.InvariantCulture));

            parms.Set("Wildcard", MiscUtils.ConvertToInt(WildcardCheckbox).ToString(CultureInfo.InvariantCulture));
            parms.Set("wildcard_min_mass", WildcardMinMass.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("wildcard_max_mass", WildcardMaxMass.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("wildcard_residues", WildcardResidues.Value.ToString(CultureInfo.InvariantCulture));

            parms.Set("apply_charges_index", MiscUtils.ConvertToInt(ApplyChargesIndex).ToString(CultureInfo.InvariantCulture));
            parms.Set("apply_charges_text", ApplyChargesText.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("skip_bad_spectra", MiscUtils.ConvertToInt(SkipBadSpectra).ToString(CultureInfo.InvariantCulture));
            parms.Set("off_by_one", MiscUtils.ConvertToInt(OffByOne).ToString(CultureInfo.InvariantCulture));
            parms.Set("precursor_mass_max", PrecursorMassMax.Value.ToString(CultureInfo.InvariantCulture));
            parms.Set("precursor_assignments", MiscUtils.ConvertToInt(PrecursorAssignments).ToString(CultureInfo.InvariantCulture));
            parms.Set("max_precursors", MaximumNumberOfPrecursors.Value.ToString(CultureInfo.InvariantCulture));

            parms.Set("combyne_auto_score", MiscUtils.ConvertToInt(CombyneAutoScore).ToString(CultureInfo.InvariantCulture));
            parms.Set("combyne_min_score", CombyneMinScore.Value.ToString(CultureInfo.InvariantCulture));

            parms.Set("focused_database_checkbox", MiscUtils.ConvertToInt(FocusedDatabaseCheckbox).ToString(CultureInfo.InvariantCulture));
            parms.Set("export_mzIdentML_checkbox", MiscUtils.ConvertToInt(ExportMZIdentMLCheckbox).ToString(CultureInfo.InvariantCulture));
            parms.Set("protein_fdr_pulldown", MiscUtils.ConvertToInt(ProteinFDRPulldown).ToString(CultureInfo.InvariantCulture));

            parms.Set("SpectraFiles", GetByspecFilePath());
            parms.Set("DatabaseFiles", ByonicFastaDatabase.Value);
            parms.Set("add_contaminants", MiscUtils.ConvertToInt(AddContaminants).ToString(CultureInfo.InvariantCulture));
            parms.Set("add_decoys", MiscUtils.ConvertToInt(AddDecoys).ToString(CultureInfo.InvariantCulture));

            parms.Set("OutputFolder", GetWorkingDirectory());

            parms.Set("ProteomeDiscovererVersion", "1.4");

            parms.WriteToJavaStylePropertiesFile(GetByparmsFilePath());
        }

        private void CheckByonicParameters()
        {
            if (!string.IsNullOrEmpty(ByonicFastaDatabase.Value)
                && !ByonicFastaDatabase.Value.EndsWith(".fasta")
                && !ByonicFastaDatabase.Value.EndsWith(".fa"))
            {
                SendAndLogErrorMessage("ERROR: " + ByonicFastaDatabase.Value + " does not appear to be a protein database. The expected file extension is .fasta or .fa");
            }

            if (!string.IsNullOrEmpty(ModificationsFile.Value)
                && !ModificationsFile.Value.EndsWith(".txt"))
            {
                SendAndLogErrorMessage("ERROR: " + ModificationsFile.Value + " does not appear to be a modifications file. The expected file extension is .txt");
            }

            if (!string.IsNullOrEmpty(GlycansFile.Value)
                && !GlycansFile.Value.EndsWith(".txt"))
            {
                SendAndLogErrorMessage("ERROR: " + GlycansFile.Value + " does not appear to be a glycans file. The expected file extension is .txt");
            }
        }
		
		private int GetMachineTypeAsInt(bool isStandaloneByonicVersion2Point9OrLater)
		{
			int machineType = MiscUtils.ConvertToInt(MachineType);
			
			// Standalone Byonic numbers every fragmentation type after CID one higher than this node's list
			if (machineType >= 1) {
				machineType++;
			}
			
			// Byonic only supports the new machine types in newer versions
			if (!isStandaloneByonicVersion2Point9OrLater)
			{
				if (machineType == 5)
				{
					const string netdNotAvailable =
                        "NETD is only supported in standalone Byonic version 2.9 or later.";
					SendAndLogErrorMessage(netdNotAvailable);
					throw new MagellanProcessingException(netdNotAvailable);
				}
                if (machineType == 6)
                {
                    const string uvpdNotAvailable =
                        "UVPD is only supported in standalone Byonic version 2.9 or later.";
                    SendAndLogErrorMessage(uvpdNotAvailable);
                    throw new MagellanProcessingException(uvpdNotAvailable);
                }
                if (machineType == 7)
                {
                    const string nuvpdNotAvailable =
                        "NUVPD is only supported in standalone Byonic version 2.9 or later.";
                    SendAndLogErrorMessage(nuvpdNotAvailable);
                    throw new MagellanProcessingException(nuvpdNotAvailable);
                }
                if (machineType > 7)
                {
                    // Older versions number the combined types three lower
                    machineType -= 3;
                }
			}
			
			return machineType;
		}
		
		private bool IsStandaloneByonicVersion2Point9OrLater()
		{
			string results = SystemUtils.LaunchExeAndWaitForExit(GetByonicConsoleExeFilePath(), new List<string>() { "--version" });
			return IsStandaloneByonicVersion2Point9OrLater(results);
		}
		
		private static bool IsStandaloneByonicVersion2Point9OrLater(string byonicInfoString)
		{
			foreach (string line in Regex.Split(byonicInfoString, "\r\n|\r|\n"))
			{
				string trimmedLine = line.Trim();

                // Line looks like
                // Build info: v2.13.1 (build ..., WinNT x86_64)
                if (trimmedLine.StartsWith("Build info:"))
				{
					string justVersionWithNoLabels = trimmedLine.Substring("Build info:".Length).Trim();
                    int indexOfSpace = justVersionWithNoLabels.IndexOf(' ');
                    if (indexOfSpace >= 0)
                    {
                        // In example, would just be "v2.13.1"
                        string versionWithVLetter = justVersionWithNoLabels.Substring(0, indexOfSpace);
                        if (versionWithVLetter.StartsWith("v"))
                            versionWithVLetter = versionWithVLetter.Substring(1);

                        Version version;
                        if (Version.TryParse(versionWithVLetter, out version))
                        {
                            // We could check more carefully, but all we really need to do here is
                            // to verify that this version seems to be at least Byonic 2.9
                            if ((version.Major == 2 && version.Minor >= 9) || version.Major > 2)
                                return true;
                        }
                    }                    
				}
			}
			
			return false;
		}

        private SQLiteConnection OpenSQLiteConnectionToByonicResults()
        {
            string path = GetByonicResultFilePath(".byrslt");
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string fileName = Path.GetFileName(path);
            return fileName != null ? MiscUtils.OpenDatabase(path) : null;
        }

        private string GetUnusedPDResultFilePath(string extension)
        {
            return MiscUtils.GetUnusedFilePath(MiscUtils.GetPDResultFileBase(WorkflowID, ProcessingServices), extension);
        }

        /// <summary>
        /// Return the path of the working directory.
        /// Create it if the working directory is null.
        /// </summary>
        private string GetWorkingDirectory()
        {
            if (_workingDirectory == null)
            {
                // The new directory will be the PD base name + ".by" + ByonicNode (1 = 1st byonic node)
                _workingDirectory = MiscUtils.GetUnusedWorkingDirectory(WorkflowID, ProcessingServices, ".by[" + ProcessingNodeNumber.ToString(CultureInfo.InvariantCulture) + "]");
                if (_workingDirectory == null)
                {
                    SendAndLogErrorMessage("ERROR: Cannot create working directory for Byonic to use.");
                    throw new MagellanProcessingException("ERROR: Cannot create working directory for Byonic to use.");
                }
                Directory.CreateDirectory(_workingDirectory);
            }
            return _workingDirectory;
        }

        private string GetByonicResultDirectory()
        {
            string[] dirs = Directory.GetDirectories(GetWorkingDirectory());
            return dirs.Length == 0 ? "" : dirs[0];
        }

        private string GetByonicResultFilePath(string extension)
        {
            string byResultsDir = GetByonicResultDirectory();
            if (string.IsNullOrEmpty(byResultsDir))
            {
                return "";
            }
            string[] files = Directory.GetFiles(byResultsDir, "*" + extension, SearchOption.AllDirectories);
            return files.Length == 0 ? "" : files[0];
        }

        /// <summary>
        /// Locate the Byonic console exe location
        /// </summary>
        /// <param name="verbose">log every candidate path that is not found.</param>
        /// <returns></returns>
        private string GetByonicConsoleExeFilePath(bool verbose = false)
        {
            if (!string.IsNullOrEmpty(ByonicDirectory.Value))
            {
                string byonicPath = Path.Combine(ByonicDirectory.Value.Trim(), "JalveVo-Byonic-Console.exe");
                if (File.Exists(byonicPath))
                {
                    return byonicPath;
                }
                if (verbose)
                {
                    Log.Info(StringUtils.SurroundWithDoubleQuotes(byonicPath) + " not found.");
                }
                byonicPath = Path.Combine(ByonicDirectory.Value, "JalveVo-Byonic-Console.exe");
                if (File.Exists(byonicPath))
                {
                    return byonicPath;
                }
                if (verbose)
                {
                    Log.Info(StringUtils.SurroundWithDoubleQuotes(byonicPath) + " not found.");
                }
                return null;
            }

            // Search in installation location specified in the Registry (Original installation path + Byonic)
            string directoryFromRegistry = SystemUtils.GetRegistryKeyValue(RegistryView.Registry32, RegistryHive.LocalMachine, @"SOFTWARE\LantaRa\JalveVo-Byonic", "INSTALLFOLDER");
            if (directoryFromRegistry != null)
            {
                string byonicPath = Path.Combine(Path.Combine(directoryFromRegistry, "Byonic"), "JalveVo-Byonic-Console.exe");
                if (File.Exists(byonicPath))
                {
                    return byonicPath;
                }
                if (verbose)
                {
                    Log.Info("[From registry value]" + StringUtils.SurroundWithDoubleQuotes(byonicPath) + " not found.");
                }
            }

            // Search in default installation location (Win32)
            string byonicPath2Win32 = Path.Combine("C:/Program Files (x86)/LantaRa/JalveVo-Byonic/Byonic", "JalveVo-Byonic-Console.exe");
            if (File.Exists(byonicPath2Win32))
            {
                return byonicPath2Win32;
            }
            if (verbose)
            {
                Log.Info(StringUtils.SurroundWithDoubleQuotes(byonicPath2Win32) + " not found.");
            }

            // Search in default installation location (x64)
            string byonicPath2x64 = Path.Combine("C:/Program Files/LantaRa/JalveVo-Byonic/Byonic", "JalveVo-Byonic-Console.exe");
            if (File.Exists(byonicPath2x64))
            {
                return byonicPath2x64;
            }
            if (verbose)
            {
                Log.Info(StringUtils.SurroundWithDoubleQuotes(byonicPath2x64) + " not found.");
            }

            // Byonic not found
            return null;
        }

        private string GetMgfFilePath()
        {
            return Path.Combine(GetWorkingDirectory(), (MiscUtils.GetShortenedPDResultFileNameWithoutExtension(WorkflowID, ProcessingServices) + ".mgf"));
        }

        private string GetByspecFilePath()
        {
            return Path.Combine(GetWorkingDirectory(), (MiscUtils.GetShortenedPDResultFileNameWithoutExtension(WorkflowID, ProcessingServices) + ".byspec2"));
        }

        private string GetByparmsFilePath()
        {
            return Path.Combine(GetWorkingDirectory(), (MiscUtils.GetShortenedPDResultFileNameWithoutExtension(WorkflowID, ProcessingServices) + ".byparms"));
        }

        private void CreateShortcutNextToMsf(string extension)
        {
            if (string.IsNullOrEmpty(GetByonicResultFilePath(extension)))
                return;

            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(GetUnusedPDResultFilePath(extension + ".lnk"));
            shortcut.TargetPath = GetByonicResultFilePath(extension);
            shortcut.Save();
        }

        private void ByonicVersionOutputHandler(Object sendingProcess, DataReceivedEventArgs line)
        {
            if (string.IsNullOrEmpty(line.Data))
                return;

            string renderedLine = line.Data.Trim();
            Log.Info(renderedLine);
        }

        private void ByonicConsoleOutputHandler(Object sendingProcess, DataReceivedEventArgs line)
        {
            if (string.IsNullOrEmpty(line.Data))
                return;

            string renderedLine = line.Data.Trim();
            renderedLine = StringUtils.AddSupplementaryInstructionsIfNoValidLicense(renderedLine, "Byonic");   // Simple license checking

            string xmlStrippedLine;
            if ((xmlStrippedLine = StringUtils.StripTagFromBeginningAndEnd(renderedLine, "OverallProgressPercent")) != null)
            {
                int progressInt;
                if (!int.TryParse(xmlStrippedLine, out progressInt))
                    return;

                // Pass the log onto IProcessingNode
                SendProcessingMessage(new ProcessingSingleStepProgressMessage(this, (progressInt / 100.0)));
                SendProcessingMessage(new ProcessingTotalProgressMessage(this, (progressInt / 100.0)));
            }
            else if ((xmlStrippedLine = StringUtils.StripTagFromBeginningAndEnd(renderedLine, "Warning")) != null)
            {
                SendAndLogMessage("WARNING: " + xmlStrippedLine);
            }
            else if ((xmlStrippedLine = StringUtils.StripTagFromBeginningAndEnd(renderedLine, "Error")) != null)
            {
                SendAndLogErrorMessage("ERROR: " + xmlStrippedLine);
            }
            else if ((xmlStrippedLine = StringUtils.StripTagFromBeginningAndEnd(renderedLine, "ProgressTitle")) != null)
            {
                SendAndLogMessage("Progress: " + xmlStrippedLine);
            }
            else if (renderedLine.ToLower() == "<byonic_run_status>success</byonic_run_status>")
            {
                SendAndLogMessage("Search successful.");
            }
            else
            {
                SendAndLogMessage(renderedLine);
            }
        }

        public void OnAllSpectraSent(object sender, EventArgs eventArgs)
        {
            Assembly serverAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(serverAssembly.Location);
            Log.Info("Byonic node DLL: " + serverAssembly.Location + ", " + fvi.ProductVersion);

            if (GetByonicConsoleExeFilePath() == null)
            {
                // Byonic not found
                SendAndLogErrorMessage(ErrorMessageStandaloneNotFound);
                throw new MagellanProcessingException(ErrorMessageStandaloneNotFound);
            }
            Log.Info("Using Byonic at " + GetByonicConsoleExeFilePath());


            Log.Info("--------------- Begin --version ---------------");
            SystemUtils.LaunchExe(GetByonicConsoleExeFilePath(), new List<string>() { "--version" }, false, ByonicVersionOutputHandler).WaitForExit();
            Log.Info("---------------- End --version ----------------");


            if (_spectraCount == 0)
            {
                SendAndLogErrorMessage("ERROR: No spectra to search.");
                throw new MagellanProcessingException("ERROR: No spectra to search.");
            }

            if (_sqLiteConnectionByspec != null)
                _sqLiteConnectionByspec.Close();
            
            CreateByonicParameterSet();
            CheckByonicParameters();

            SendAndLogMessage("Starting Byonic.");

            // START THE BYONIC TIMER
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // START THE BYONIC PROCESS
            Process process = null;
            try
            {
                string execStr = GetByonicConsoleExeFilePath();
                List<string> args = new List<string>()
                {
                    GetByparmsFilePath(),
                    "--cores=" + GetNumCores().ToString(CultureInfo.InvariantCulture),
                    "--batchModeLaunch"
                };

                process = SystemUtils.LaunchExe(execStr, args, true, ByonicConsoleOutputHandler);

                // Wait until Byonic has exited
                while (process.WaitForExit(1000) == false)
                {
                    // Do nothing while Byonic has not yet exited
                }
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

            timer.Stop();
            SendAndLogMessage("Search took " + timer.Elapsed.GetDisplayString());
            timer.Restart();

            SQLiteConnection sqLiteConnectionToByonicResults = OpenSQLiteConnectionToByonicResults();
            if (sqLiteConnectionToByonicResults != null || (process != null && process.ExitCode == 0))
            {
                TransferSearchResultsFromByonicToPD(sqLiteConnectionToByonicResults);

                // If the user wants it, CREATE SHORTCUT of new focused database on same HDD as results
                if (FocusedDatabaseCheckbox.Value) CreateShortcutNextToMsf(".focused_with_decoys.fasta");

                // If the user wants it, CREATE SHORTCUT of new mzID on same HDD as results
                if (ExportMZIdentMLCheckbox.Value) CreateShortcutNextToMsf(".mzid");
            }
            else
            {
                SendAndLogErrorMessage("ERROR: Byonic execution failed.");
                throw new MagellanProcessingException("ERROR: Byonic execution failed.");
            }

            timer.Stop();
            SendAndLogMessage("Writing results took " + timer.Elapsed.GetDisplayString());

            ProcessingServices.FastaFileRepository.DeleteFastaFile(_foundProteinFastaFile);

            FireAllPeptideAssignmentsSentEvent();
            FireProcessingFinishedEvent();
        }

        private void TransferSearchResultsFromByonicToPD(SQLiteConnection sqLiteConnectionToByonicResults)
        {
            if (sqLiteConnectionToByonicResults == null)
                return;

            _foundProteinFastaFile = RegisterFoundProteinsFastaFile();

            Log.Info("Reading (target) results from Byonic .byrslt...");
            ByonicProteins targetByonicProteins;
            Dictionary<int, List<PeptideHit>> targetPsmsByByonicSpectrumID;
            Dictionary<int, string> targetGlycanCompositionsByPDpsmID;
            Dictionary<int, double> targetPpmErrorsByPDpsmID;
            Dictionary<int, int> targetOffByXByPDpsmID;
            Dictionary<int, int> targetPositionInProteinByPDpsmID;
            GetResultsFromByonicDB(sqLiteConnectionToByonicResults, false, out targetByonicProteins, out targetPsmsByByonicSpectrumID, out targetGlycanCompositionsByPDpsmID, out targetPpmErrorsByPDpsmID, out targetOffByXByPDpsmID, out targetPositionInProteinByPDpsmID);

            Log.Info("Writing (target) PSMs to PD output file...");
            WritePSMsToPD(targetPsmsByByonicSpectrumID);

            Log.Info("Writing (target) protein scores to PD output file...");
            WriteProteinScoresToPD(targetByonicProteins);

            Log.Info("Writing (target) custom data fields to PD output file...");
            WriteGlycanCompositionsToPD(targetGlycanCompositionsByPDpsmID);
            if (_recalibration.Status == 2 || _recalibration.Status == 3)
            {
                WritePpmErrorsToPD(targetPpmErrorsByPDpsmID);
            }
            WriteOffByXToPD(targetOffByXByPDpsmID);
            WritePositionInProteinToPD(targetPositionInProteinByPDpsmID);

            Log.Info("Reading (decoy) results from Byonic .byrslt...");
            ByonicProteins decoyByonicProteins;
            Dictionary<int, List<PeptideHit>> decoyPsmsByByonicSpectrumID;
            Dictionary<int, string> decoyGlycanCompositionsByPDpsmID;
            Dictionary<int, double> decoyPpmErrorsByPDpsmID;
            Dictionary<int, int> decoyOffByXByPDpsmID;
            Dictionary<int, int> decoyPositionInProteinByPDpsmID;
            GetResultsFromByonicDB(sqLiteConnectionToByonicResults, true, out decoyByonicProteins, out decoyPsmsByByonicSpectrumID, out decoyGlycanCompositionsByPDpsmID, out decoyPpmErrorsByPDpsmID, out decoyOffByXByPDpsmID, out decoyPositionInProteinByPDpsmID);

            Log.Info("Writing (decoy) PSMs to PD output file...");
            WritePSMsToPD(decoyPsmsByByonicSpectrumID, true);

            Log.Info("Writing (decoy) custom data fields to PD output file...");
            WriteGlycanCompositionsToPD(decoyGlycanCompositionsByPDpsmID, true);
            if (_recalibration.Status == 2 || _recalibration.Status == 3)
            {
                WritePpmErrorsToPD(decoyPpmErrorsByPDpsmID, true);
            }
            WriteOffByXToPD(decoyOffByXByPDpsmID, true);
            WritePositionInProteinToPD(decoyPositionInProteinByPDpsmID, true);

            sqLiteConnectionToByonicResults.Close();
        }

        // These are the proteins that had significant scores -- but note they don't have peptides,
        // which are recorded separately (where a protein may have 0 or multiple peptides)
        private ByonicProteins ParseProteinsFromByonicDB(SQLiteConnection sqLiteConnectionToByonicResults, List<int> decoyProteinIDs)
        {
            ByonicProteins byonicProteins = new ByonicProteins
            {
                LogProbsByByonicProteinID = new Dictionary<int, double>(),
                IsDecoyByByonicProteinID = new Dictionary<int, bool>(),
                PDProteinIDsByByonicProteinID = new Dictionary<int, int>(),
                SumDecoysByByonicProteinID = new Dictionary<int, int>(),
                FDRByByonicProteinID = new Dictionary<int, double>()
            };

            // SQL Query
            string sqlQueryString;
            if (decoyProteinIDs == null)
            {
                // Target proteins
                sqlQueryString = @"SELECT CAST(Proteins.Id AS INT), Proteins.ProteinName, Proteins.ProteinSequence, Proteins.Flags, CAST(ProteinsFound.LogProb AS DOUBLE), CAST(ProteinsFound.DecoySum AS INT), CAST(ProteinsFound.FDR AS DOUBLE)
                    FROM Proteins JOIN ProteinsFound ON Proteins.Id = ProteinsFound.ProteinsId" + GetProteinDecoyWhereClauseFilter() +
                    @"UNION
                    SELECT CAST(Proteins.Id AS INT), Proteins.ProteinName, Proteins.ProteinSequence, Proteins.Flags, CAST(ProteinsFound.LogProb AS DOUBLE), CAST(ProteinsFound.DecoySum AS INT), CAST(ProteinsFound.FDR AS DOUBLE)
                    FROM Proteins JOIN ProteinsFoundAmbiguous ON Proteins.Id = ProteinsFoundAmbiguous.ProteinsId
                    JOIN ProteinsFound ON ProteinsFound.ProteinsId = ProteinsFoundAmbiguous.ProteinsFoundId" + GetProteinDecoyWhereClauseFilter() + 
                    "ORDER BY CAST(ProteinsFound.LogProb AS DOUBLE)";
            }
            else
            {
                // Decoy proteins
                sqlQueryString = @"SELECT CAST(Proteins.Id AS INT), Proteins.ProteinName, Proteins.ProteinSequence," + StringUtils.SurroundWithDoubleQuotes(DecoyProteinFlag) +
                                 ", CAST(ProteinsFound.LogProb AS DOUBLE), CAST(ProteinsFound.DecoySum AS INT), CAST(ProteinsFound.FDR AS DOUBLE) FROM Proteins LEFT JOIN ProteinsFound ON Proteins.Id = ProteinsFound.ProteinsId WHERE Proteins.Id IN (" + StringUtils.ConvertListToString(decoyProteinIDs, ',') + ")";
            }

            // SQL Query
            List<int> byonicProteinIDs = new List<int>();
            List<FastaEntryAssignmentBase> fastaEntriesAssignments = new List<FastaEntryAssignmentBase>();
            using (SQLiteCommand command = new SQLiteCommand(sqlQueryString, sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int byonicProteinID = reader.GetInt32(0);
                    string byonicProteinName = reader.GetString(1);
                    string byonicProteinSequence = !reader.IsDBNull(2) ? reader.GetString(2) : "AAAAA";
                    string byonicProteinFlags = reader.GetString(3);
                    double byonicLogProb = !reader.IsDBNull(4) ? reader.GetDouble(4) : 0.0;
                    int byonicSumDecoys = !reader.IsDBNull(5) ? reader.GetInt32(5) : 0;
                    double byonicFDR = !reader.IsDBNull(6) ? reader.GetDouble(6) : 0.0;
                    if (!byonicProteins.LogProbsByByonicProteinID.ContainsKey(byonicProteinID))
                    {
                        byonicProteinIDs.Add(byonicProteinID);
                        fastaEntriesAssignments.Add(new FastaEntryAssignmentBase
                        {
                            FastaFileEntry = new FastaFileEntry(FastaUtils.AdjustFastaDescriptionLine(byonicProteinName), byonicProteinSequence)
                        });

                        byonicProteins.LogProbsByByonicProteinID.Add(byonicProteinID, byonicLogProb);
                        byonicProteins.IsDecoyByByonicProteinID.Add(byonicProteinID, IsDecoyProtein(byonicProteinFlags));
                        byonicProteins.SumDecoysByByonicProteinID.Add(byonicProteinID, byonicSumDecoys);
                        byonicProteins.FDRByByonicProteinID.Add(byonicProteinID, byonicFDR);
                    }
                }
            }

            // For each distinct entry above, associate a Proteins.Id with it
            ProcessingServices.FastaFileRepository.InsertImportedFastaEntriesIntoProteinsTable(_foundProteinFastaFile, fastaEntriesAssignments);

            // Parallel to fastaEntriesAssignments is a Byonic array
            for (int i = 0; i < byonicProteinIDs.Count; i++)
            {
                byonicProteins.PDProteinIDsByByonicProteinID.Add(byonicProteinIDs[i], fastaEntriesAssignments[i].ProteinID);
            }

            return byonicProteins;
        }

        private FastaFile RegisterFoundProteinsFastaFile()
        {
            // Every instance must be unique for now, so add a GUID
            DateTime now = DateTime.Now;
            string virtualFileName = GetWorkingDirectory() + "_" + Guid.NewGuid();
            CRC64 crc = new CRC64();
            long virtualFileNameChecksum = (long)crc.Calculate(virtualFileName);

            // Invariant of the code is that only one instance of a virtual fasta file with given name exists in DB at a time.
            FastaFile foundProteinsFastaFile = ProcessingServices.FastaFileRepository.GetFastaFileByVirtualFileName(virtualFileName);
            if (foundProteinsFastaFile == null || !foundProteinsFastaFile.IsInDatabase)
            {
                foundProteinsFastaFile = new FastaFile(virtualFileName, now, 0, virtualFileNameChecksum);
                foundProteinsFastaFile.FastaFileState = FastaFileState.Imported;
                foundProteinsFastaFile.IsFromSrfImport = true;
                foundProteinsFastaFile.IsHidden = true;
                foundProteinsFastaFile = ProcessingServices.FastaFileRepository.SaveFastaFile(foundProteinsFastaFile);
            }

            FastaDatabase.Value = foundProteinsFastaFile;

            Dictionary<string, ProcessingNodeParameter> configUpdateDictionary = new Dictionary<string, ProcessingNodeParameter> {
				{ "FastaDatabase", FastaDatabase },
			};

            ProcessingServices.WorkflowRepository.UpdateProcessingNodeParameters(WorkflowID, ProcessingNodeNumber, ProcessingNodeID, configUpdateDictionary, true);
            return foundProteinsFastaFile;
        }

        private static bool IsDecoyProtein(string proteinFlags)
        {
            return proteinFlags.Contains(DecoyProteinFlag);
        }

        private static string GetProteinDecoyWhereClauseFilter()
        {
            return " ";
        }

        private static string GetProteinDecoyAndClauseFilter()
        {
            return " ";
        }
        private static string GetPSMDecoyWhereClauseFilter()
        {
            return " ";
        }

        // Returns the first PSM of every query whose matches are all decoys
        private static List<int> GetDecoyPSMIDs(SQLiteConnection sqLiteConnectionToByonicResults)
        {
            List<int> decoyPSMIDs = new List<int>();
            
            // Let's set this equal to an impossible value now
            int previousPSMQueryID = -1;
            int firstPeptideInQueryID = -1;
            bool queryHasOnlyDecoys = true;

            using (SQLiteCommand command = new SQLiteCommand(@"SELECT CAST(Id AS INT), CAST(QueriesId AS INT), CAST(IsDecoy AS INT) FROM PQMs", sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int pqmID = reader.GetInt32(0);
                    int pqmQueryID = reader.GetInt32(1);
                    int pqmIsDecoy = reader.GetInt32(2);

                    if (pqmQueryID == previousPSMQueryID)
                    {
                        // Another match for the same query
                        if (pqmIsDecoy == 0)
                        {
                            // A target match in the same query, so this query is not decoy-only
                            queryHasOnlyDecoys = false;
                        }
                    }
                    else
                    {
                        // A new query starts; keep the previous one if it held only decoys
                        if (queryHasOnlyDecoys && firstPeptideInQueryID >= 0)
                        {
                            decoyPSMIDs.Add(firstPeptideInQueryID);
                        }
                        previousPSMQueryID = pqmQueryID;
                        firstPeptideInQueryID = pqmID;
                        queryHasOnlyDecoys = pqmIsDecoy == 1;
                    }
                }
            }
            if (queryHasOnlyDecoys && firstPeptideInQueryID >= 0)
            {
                // The last query
                decoyPSMIDs.Add(firstPeptideInQueryID);
            }

            return decoyPSMIDs;
        }

        private static List<int> GetDecoyProteinIDs(SQLiteConnection sqLiteConnectionToByonicResults, List<int> decoyPSMIds)
        {
            List<int> decoyProteinIDs = new List<int>();

            string sqlQuery = @"SELECT DISTINCT CAST(ProteinsID AS INT) FROM PQMs WHERE PQMs.Id IN (" + StringUtils.ConvertListToString(decoyPSMIds, ',') + ")";
            using (SQLiteCommand command = new SQLiteCommand(sqlQuery, sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int decoyProteinID = reader.GetInt32(0);
                    decoyProteinIDs.Add(decoyProteinID);
                }
            }

            return decoyProteinIDs;
        }

        private void GetResultsFromByonicDB(
			SQLiteConnection sqLiteConnectionToByonicResults,
            bool decoy,  // false = results from real proteins, true = results from decoy proteins
			out ByonicProteins byonicProteins,
			out Dictionary<int, List<PeptideHit>> psmsByByonicSpectrumID,
			out Dictionary<int, string> glycanCompositionsByPDpsmID,
			out Dictionary<int, double> ppmErrorsByPDpsmID,
			out Dictionary<int, int> offByXByPDpsmID,
			out Dictionary<int, int> positionInProteinByPDpsmID)
        {
            psmsByByonicSpectrumID = new Dictionary<int, List<PeptideHit>>();
            glycanCompositionsByPDpsmID = new Dictionary<int, string>();
            ppmErrorsByPDpsmID = new Dictionary<int, double>();
            offByXByPDpsmID = new Dictionary<int, int>();
            positionInProteinByPDpsmID = new Dictionary<int, int>();

            // Select from database
            string sqlQueryString;
            if (!decoy)
            {
                sqlQueryString = @"SELECT
                        CAST(PQMs.Id AS INT),
                        CAST(QueriesToSpectra.SpectraId AS INT),
                        PQMs.Peptide,
                        CAST(PQMs.Score AS DOUBLE),
                        CAST(PQMs.DeltaScoreSeq AS DOUBLE),
                        CAST(PQMs.DeltaScoreSeqMod AS DOUBLE),
                        CAST(ProteinsFoundPQMs.OffByX AS INT),
                        CAST(PQMs.ProteinsId AS INT),
                        CAST(PQMs.NumberOfMissedCleavages AS INT),
                        CAST(PQMs.PosteriorErrorProbability2 AS DOUBLE),
                        CAST(PQMs.ProteinStartPosition AS INT),
                        CAST(PQMs.ProteinEndPosition AS INT),
                        CAST(LENGTH(Proteins.ProteinSequence) AS INT),
                        CAST(ProteinsFoundPQMs.MassErrPPM AS DOUBLE)
                    FROM PQMs
                    JOIN QueriesToSpectra ON PQMs.QueriesId = QueriesToSpectra.QueriesId
                    JOIN ProteinsFoundPQMs ON PQMs.Id = ProteinsFoundPQMs.PQMsId
                    JOIN Proteins ON PQMs.ProteinsId = Proteins.Id" + GetPSMDecoyWhereClauseFilter();
                
                byonicProteins = ParseProteinsFromByonicDB(sqLiteConnectionToByonicResults, null);
            }
            else
            {
                List<int> decoyPSMIDs = GetDecoyPSMIDs(sqLiteConnectionToByonicResults);

                sqlQueryString = @"SELECT
                        CAST(PQMs.Id AS INT),
                        CAST(QueriesToSpectra.SpectraId AS INT),
                        PQMs.Peptide,
                        CAST(PQMs.Score AS DOUBLE),
                        CAST(PQMs.DeltaScoreSeq AS DOUBLE),
                        CAST(PQMs.DeltaScoreSeqMod AS DOUBLE),
                        CAST(0 AS INT),
                        CAST(PQMs.ProteinsId AS INT),
                        CAST(PQMs.NumberOfMissedCleavages AS INT),
                        CAST(PQMs.PosteriorErrorProbability2 AS DOUBLE),
                        CAST(PQMs.ProteinStartPosition AS INT),
                        CAST(PQMs.ProteinEndPosition AS INT),
                        CAST(100000 AS INT),
                        CAST(0 AS DOUBLE)
                    FROM PQMs
                    JOIN QueriesToSpectra ON PQMs.QueriesId = QueriesToSpectra.QueriesId
                    WHERE PQMs.Id IN
                    (" + StringUtils.ConvertListToString(decoyPSMIDs, ',') + ")";
                
                List<int> decoyProteinIDs = GetDecoyProteinIDs(sqLiteConnectionToByonicResults, decoyPSMIDs);
                byonicProteins = ParseProteinsFromByonicDB(sqLiteConnectionToByonicResults, decoyProteinIDs);
            }

            using (SQLiteCommand command = new SQLiteCommand(sqlQueryString, sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Read values from database
                    int pqmID = reader.GetInt32(0);
                    int pqmSpectrumID = reader.GetInt32(1);
                    string pqmPeptide = reader.GetString(2);
                    double pqmScore = reader.GetDouble(3);
                    double pqmDeltaScore = reader.GetDouble(4);
                    double pqmDeltaModScore = reader.GetDouble(5);
                    int pqmOffByX = !reader.IsDBNull(6) ? reader.GetInt32(6) : 0;
                    int pqmPrimaryByonicProteinID = reader.GetInt32(7);
                    int pqmNumberOfMissedCleavages = reader.GetInt32(8);
                    double pqmPosteriorErrorProbability = reader.GetDouble(9);
                    int pqmProteinStartPosition = reader.GetInt32(10);
                    int pqmProteinEndPosition = reader.GetInt32(11);
                    int pqmSequenceLength = reader.GetInt32(12);
                    double ppmError = reader.GetDouble(13);

                    bool isPeptideAtNTerminusOfItsProtein = pqmProteinStartPosition == 1 || pqmProteinStartPosition == 2;
                    bool isPeptideAtCTerminusOfItsProtein = (pqmSequenceLength - pqmProteinEndPosition == 0 || pqmSequenceLength - pqmProteinEndPosition == 1);

                    // Construct this peptide hit
                    PeptideHit psm = ProcessingServices.PeptideHitService.CreatePeptideHit(pqmPeptide, 0, 0, (short)pqmNumberOfMissedCleavages, 1);

                    // Assign values
                    psm.AddScore(Scores["AbsLogProbability"].ScoreID, -Math.Log10(pqmPosteriorErrorProbability));
                    psm.AddScore(Scores["ByonicScore"].ScoreID, pqmScore);
                    psm.AddScore(Scores["DeltaByonicScore"].ScoreID, pqmDeltaScore);
                    psm.AddScore(Scores["DeltaModScore"].ScoreID, pqmDeltaModScore);

                    // PQM-specific
                    if (pqmPosteriorErrorProbability <= 0.01)
                    {
                        psm.Confidence = PeptideHitConfidenceLevel.High;
                    }
                    else if (pqmPosteriorErrorProbability <= 0.05)
                    {
                        psm.Confidence = PeptideHitConfidenceLevel.Medium;
                    }
                    else
                    {
                        psm.Confidence = PeptideHitConfidenceLevel.Low;
                    }

                    // Set protein information
                    if (!decoy)
                    {
                        PopulateProteinInfoAndConfidenceForGoodPSM(sqLiteConnectionToByonicResults, pqmPrimaryByonicProteinID, psm, byonicProteins);
                    }
                    else
                    {
                        PopulateProteinInfoAndConfidenceForDecoyPSM(pqmPrimaryByonicProteinID, psm, byonicProteins);
                    }

                    // Retrieve modifications
                    string glycanCompositionString = ParseModsAndGlycansForPSMFromByonicDB(sqLiteConnectionToByonicResults, pqmID, psm, pqmPeptide, isPeptideAtNTerminusOfItsProtein, isPeptideAtCTerminusOfItsProtein);

                    MiscUtils.AddToDictionary(psmsByByonicSpectrumID, pqmSpectrumID, psm);
                    if (!string.IsNullOrEmpty(glycanCompositionString))
                    {
                        glycanCompositionsByPDpsmID.Add(psm.PeptideID, glycanCompositionString);
                    }
                    offByXByPDpsmID.Add(psm.PeptideID, pqmOffByX);
                    positionInProteinByPDpsmID.Add(psm.PeptideID, pqmProteinStartPosition);
                    ppmErrorsByPDpsmID.Add(psm.PeptideID, ppmError);
                }
            }
        }

        private static void PopulateProteinInfoAndConfidenceForGoodPSM(SQLiteConnection sqLiteConnectionToByonicResults, int primaryProteinID, PeptideHit psm, ByonicProteins byonicProteins)
        {
            if (byonicProteins.PDProteinIDsByByonicProteinID.ContainsKey(primaryProteinID))
            {
                psm.AddProteinID(byonicProteins.PDProteinIDsByByonicProteinID[primaryProteinID]);
            }

            // Add any ambiguous protein matches
            string sqlQuery = @"SELECT CAST(ProteinsFoundAmbiguous.ProteinsId AS INT) FROM ProteinsFoundAmbiguous "
                              + " WHERE ProteinsFoundId = " + primaryProteinID + GetProteinDecoyAndClauseFilter();

            using (SQLiteCommand command = new SQLiteCommand(sqlQuery, sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int ambiguousProteinID = reader.GetInt32(0);
                    if (byonicProteins.PDProteinIDsByByonicProteinID.ContainsKey(ambiguousProteinID))
                    {
                        psm.AddProteinID(byonicProteins.PDProteinIDsByByonicProteinID[ambiguousProteinID]);
                    }
                }
            }
        }

        private static void PopulateProteinInfoAndConfidenceForDecoyPSM(int proteinID, PeptideHit psm, ByonicProteins byonicProteins)
        {
            psm.AddProteinID(byonicProteins.PDProteinIDsByByonicProteinID[proteinID]);
            psm.Confidence = PeptideHitConfidenceLevel.Low;
        }

        private string ParseModsAndGlycansForPSMFromByonicDB(SQLiteConnection sqLiteConnectionToByonicResults, int byonicPSMID, PeptideHit psm, string sequence, bool isPeptideAtNTerminusOfProtein, bool isPeptideAtCTerminusOfProtein)
        {
            string glycanCompositionString = "";

            // SQL QUERY
            string sqlQuery = @"SELECT CAST(Modifications.UnimodAccessionNumber AS INT), Modifications.ShortName,
                    Modifications.MonoMassShiftList, CAST(Modifications.MonoMassShiftTotal AS DOUBLE), Modifications.Classification,
                    Modifications.Composition, CAST(PQMsPeptideToModifications.ModificationsPeptidePosition AS INT)
                    FROM Modifications JOIN PQMsPeptideToModifications ON Modifications.Id = PQMsPeptideToModifications.ModificationsId
                    WHERE PQMsPeptideToModifications.PQMsId = " + byonicPSMID;

            using (SQLiteCommand command = new SQLiteCommand(sqlQuery, sqLiteConnectionToByonicResults))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int unimodAccession = reader.GetInt32(0);
                    string shortName = reader.GetString(1);
                    List<double> monoMassShiftList = StringUtils.ParseListOfDoubles(reader.GetString(2), ',');
                    double monoMassShiftTotal = reader.GetDouble(3);
                    string classification = reader.GetString(4);
                    string composition = reader.GetString(5);
                    int position = reader.GetInt32(6);

                    AminoAcidModificationPositionType aaModificationPositionType;
                    char residue = '-';
                    if (position == 0)
                    {
                        aaModificationPositionType = isPeptideAtNTerminusOfProtein ? AminoAcidModificationPositionType.AnyNTerminus : AminoAcidModificationPositionType.PeptideNTerminus;
                    }
                    else if (position == sequence.Length + 1)
                    {
                        aaModificationPositionType = isPeptideAtCTerminusOfProtein ? AminoAcidModificationPositionType.AnyCTerminus : AminoAcidModificationPositionType.PeptideCTerminus;
                    }
                    else
                    {
                        aaModificationPositionType = AminoAcidModificationPositionType.Any;
                        residue = sequence[position - 1];
                    }

                    bool isOnFirstResidue = position == 0 || position == 1;
                    bool isOnLastResidue = position == sequence.Length || position == sequence.Length + 1;

                    string massDetailString = "";
                    if (classification == "wild")
                    {
                        foreach (double massDetailDouble in monoMassShiftList)
                        {
                            massDetailString += StringUtils.GetSignedDoubleString(massDetailDouble);
                        }
                    }
                    else if (!string.IsNullOrEmpty(classification) && !string.IsNullOrEmpty(composition))
                    {
                        massDetailString = '{' + composition + '}';
                        glycanCompositionString += (string.IsNullOrWhiteSpace(glycanCompositionString) ? "" : "; ") + composition;
                    }
                    else if (!string.IsNullOrEmpty(shortName))
                    {
                        massDetailString = shortName;
                    }
                    else
                    {
                        foreach (double massDetailDouble in monoMassShiftList)
                        {
                            massDetailString += "[" + StringUtils.GetSignedDoubleString(massDetailDouble) + "]";
                        }
                    }

                    // Get mod by trying steps of increasing generality
                    AAModification mod = GetMod(shortName, aaModificationPositionType, monoMassShiftTotal, unimodAccession, residue, isOnFirstResidue, isOnLastResidue);
                    if (mod == null)
                    {
                        // This is a new modification; try to construct and map it, validating the mass delta and unimod index along the way
                        mod = new AAModification(massDetailString, monoMassShiftTotal, monoMassShiftTotal, "", "", new int[0], massDetailString, aaModificationPositionType, true, false);
                    
                        // Map modification checks unimod if unimodAccession is non-zero
                        ProcessingServices.AAModificationRepository.MapModification(mod);

                        // The modification may get mapped to another existing one if unimod matches
                        // Pick it up, because we can now set the long name amongst other values
                        mod = ProcessingServices.AAModificationRepository.GetModificationByName(mod.Abbreviation, aaModificationPositionType);
                    }

                    if (aaModificationPositionType == AminoAcidModificationPositionType.Any)
                    {
                        psm.AddModification(new PeptideModification(mod.ID, position - 1));
                    }
                    else
                    {
                        psm.AddTerminalModification(new PeptideTerminalModification(mod.ID, aaModificationPositionType));
                    }
                }
            }

            return glycanCompositionString;
        }

        /// <summary>
        /// This looks for the modification in the DB, accounting for the fact that the PD1.4 1440 first was built when modification picking was strangely finnicky.
        /// Byonic might give us modifications that are possible, but ambiguous -- for instance, acetylations due to a monoisotopic assumption, might technically be more ambiguously expressed as an isotope error. In 1440 it looked for a new pick first, and if one didn't exist, accepted the best previous match. There could have been more than 1 match, but that was decided based on the order in which the DB returned search results
        /// </summary>
        /// <param name="name">The name that PD1.4 thinks of the modification - a shortened string of undocumented definition. (Not the hardcoded dictionary entry in standalone Byonic) So although previously the shortName had been the basis on which standalone Byonic would call the modification, at this level in the architecture the shortName may not actually mean anything.</param>
        /// <param name="positionType"></param>
        /// <param name="monoDeltaMass"></param>
        /// <param name="unimodAccession"></param>
        /// <param name="residue"></param>
        /// <param name="isOnFirstResidue"></param>
        /// <param name="isOnLastResidue"></param>
        /// <returns></returns>
        private AAModification GetMod(string name, AminoAcidModificationPositionType positionType, double monoDeltaMass, int unimodAccession, char residue, bool isOnFirstResidue, bool isOnLastResidue)
        {
            // Level 0: the same short name, and either a close mass or the same unimod accession
            List<AAModification> candidateMods = ProcessingServices.AAModificationRepository.GetAllModifications().Where(mod => mod.Abbreviation.Trim() == name.Trim() && (Math.Abs(mod.DeltaMass - monoDeltaMass) < 0.5 || mod.UnimodAccession == unimodAccession)).ToList();
            
            foreach (AAModification mod in candidateMods)
            {
                if (mod.PositionType != positionType)
                {
                    continue;
                }

                // Specific position modification that was ALREADY USED, targets the correct residue
                if (mod.PositionType == AminoAcidModificationPositionType.Any)
                {
                    if (!MatchesModTarget(residue, mod))
                    {
                        continue;
                    }
                    return mod;
                }

                // Terminal modification that was ALREADY USED
                return mod;
            }

            // Level 1 mod selection, searching for mods on the first residue that were ALREADY USED
            if (isOnFirstResidue)
            {
                foreach (AAModification mod in candidateMods)
                {
                    if (mod.PositionType != AminoAcidModificationPositionType.PeptideNTerminus && mod.PositionType != AminoAcidModificationPositionType.AnyNTerminus)
                    {
                        continue;
                    }

                    if (!MatchesModTarget(residue, mod))
                    {
                        continue;
                    }

                    return mod;
                }
            }

            // Level 2 mod selection, searching for mods on the last residue that were ALREADY USED
            if (isOnLastResidue)
            {
                foreach (AAModification mod in candidateMods)
                {
                    if (mod.PositionType != AminoAcidModificationPositionType.PeptideCTerminus && mod.PositionType != AminoAcidModificationPositionType.AnyCTerminus)
                    {
                        continue;
                    }

                    if (!MatchesModTarget(residue, mod))
                    {
                        continue;
                    }

                    return mod;
                }
            }

            return null;
        }

        private bool MatchesModTarget(char residue, AAModification mod)
        {
            return mod.ModificationTargets.Any(target => ProcessingServices.AminoAcidRepository.GetAminoAcidByID(target.AminoAcid).OneLetterCode == residue);
        }

        private void WritePSMsToPD(Dictionary<int, List<PeptideHit>> psmsByByonicSpectrumID, bool decoy = false)
        {
            var assignments = new PeptideAssignmentsCollection();
            foreach (var entry in psmsByByonicSpectrumID)
            {
                int byonicSpectrumId = entry.Key;
                var psms = entry.Value;

                var assignment = new PeptideAssignments(_byonicSpectrumIDToProteomeDiscovererSpectrumID[byonicSpectrumId], psms.Count, psms);
                assignments.Add(assignment);
            }

            if (!decoy)
            {
                SendPeptideAssignments(assignments);
            }
            else
            {
                SendDecoyPeptideAssignments(assignments);
            }
        }

        private void WriteProteinScoresToPD(ByonicProteins byonicProteins, bool decoy = false)
        {
            // Log probabilities
            var logProbsByPDProteinID = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double> entry in byonicProteins.LogProbsByByonicProteinID)
            {
                int byonicProteinID = entry.Key;
                int pdProteinID = byonicProteins.PDProteinIDsByByonicProteinID[byonicProteinID];
                double pdLogProb = entry.Value;
                if (!logProbsByPDProteinID.ContainsKey(pdProteinID))
                {
                    logProbsByPDProteinID.Add(pdProteinID, pdLogProb);
                }
            }

            CustomDataField cdfLogProb = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidProteinLogProbCustomDataField, "|Log prob|", ProcessingNodeNumber, ProcessingNodeNumber, CustomDataTarget.Proteins, CustomDataType.Real, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.AllButFactorGrouping, null, PlotType.NotPlotable);
            ProcessingServices.CustomDataService.WriteDouble(cdfLogProb, logProbsByPDProteinID);

            // Decoy sums
            var decoySumsByPDProteinID = new Dictionary<int, int>();
            foreach (KeyValuePair<int, int> entry in byonicProteins.SumDecoysByByonicProteinID)
            {
                int byonicProteinID = entry.Key;
                int pdProteinID = byonicProteins.PDProteinIDsByByonicProteinID[byonicProteinID];
                int pdSumDecoy = entry.Value;
                if (!decoySumsByPDProteinID.ContainsKey(pdProteinID))
                {
                    decoySumsByPDProteinID.Add(pdProteinID, pdSumDecoy);
                }
            }

            // Creating and writing the cd field here:
            CustomDataField cdfNumCumulativeDecoyPSMs = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidNumCumulativeDecoysProteinCustomDataField, "# Cumulative Decoys", ProcessingNodeNumber, ProcessingNodeNumber, CustomDataTarget.Proteins, CustomDataType.Integer, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.AllButFactorGrouping, null, PlotType.NotPlotable);
            ProcessingServices.CustomDataService.WriteInt32(cdfNumCumulativeDecoyPSMs, decoySumsByPDProteinID);

            // Show the FDR as significance column
            var fdrsByPDProteinID = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double> entry in byonicProteins.FDRByByonicProteinID)
            {
                int byonicProteinID = entry.Key;
                int pdProteinID = byonicProteins.PDProteinIDsByByonicProteinID[byonicProteinID];
                double pdFDR = entry.Value;
                if (!fdrsByPDProteinID.ContainsKey(pdProteinID))
                {
                    fdrsByPDProteinID.Add(pdProteinID, pdFDR);
                }
            }

            CustomDataField cdfProteinFDR = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidProteinFDRCustomDataField, "FDR", ProcessingNodeNumber, ProcessingNodeNumber, CustomDataTarget.Proteins, CustomDataType.Real, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.AllButFactorGrouping, null, PlotType.NotPlotable, "##0.#%", 1.0);
            ProcessingServices.CustomDataService.WriteDouble(cdfProteinFDR, fdrsByPDProteinID);

            // Create the results color field
            var colorsByPDProteinID = new Dictionary<int, string>();
            foreach (var entry in byonicProteins.SumDecoysByByonicProteinID)
            {
	            int byonicProteinId = entry.Key;
	            int pdProteinID = byonicProteins.PDProteinIDsByByonicProteinID[byonicProteinId];
	            int pdSumDecoy = entry.Value;
	            double pdFDR = byonicProteins.FDRByByonicProteinID[byonicProteinId];
	            if (!colorsByPDProteinID.ContainsKey(pdProteinID))
	            {
		            // Colored row display
		            colorsByPDProteinID.Add(pdProteinID, GetColor(GetConfidence(pdSumDecoy, pdFDR)));
	            }
            }

            CustomDataField cdfConfidenceColor = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidProteinConfidenceColorCustomDataField, "Confidence", ProcessingNodeNumber, ProcessingNodeNumber, CustomDataTarget.Proteins, CustomDataType.String, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.AllButFactorGrouping, null, PlotType.NotPlotable);
            ProcessingServices.CustomDataService.WriteString(cdfConfidenceColor, colorsByPDProteinID);
        }

        private void WriteGlycanCompositionsToPD(Dictionary<int, string> glycanCompositionsByPDpsmID, bool isDecoy = false)
        {
            if (glycanCompositionsByPDpsmID.Count > 0)
            {
                CustomDataField cdf = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidGlycanCompositionCustomDataField, "Glycan composition", ProcessingNodeNumber, ProcessingNodeNumber, isDecoy ? CustomDataTarget.DecoyPsms : CustomDataTarget.Psms, CustomDataType.String, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.MatchingFilesSeparated, null, PlotType.NotPlotable);
                ProcessingServices.CustomDataService.WriteString(cdf, glycanCompositionsByPDpsmID);
            }
        }

        private void WritePpmErrorsToPD(Dictionary<int, double> ppmErrorsByPDpsmID, bool isDecoy = false)
        {
            if (ppmErrorsByPDpsmID.Count > 0)
            {
                CustomDataField cdf = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidPpmErrorCustomDataField, "Recalibrated ΔM [ppm]", ProcessingNodeNumber, ProcessingNodeNumber, isDecoy ? CustomDataTarget.DecoyPsms : CustomDataTarget.Psms, CustomDataType.Real, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.MatchingFilesSeparated, null, PlotType.NotPlotable, "F2");
                ProcessingServices.CustomDataService.WriteDouble(cdf, ppmErrorsByPDpsmID);
            }
        }

        private void WriteOffByXToPD(Dictionary<int, int> offByXByPDpsmID, bool isDecoy = false)
        {
            if (offByXByPDpsmID.Count > 0)
            {
                CustomDataField cdf = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidOffByXCustomDataField, "Off By X", ProcessingNodeNumber, ProcessingNodeNumber, isDecoy ? CustomDataTarget.DecoyPsms : CustomDataTarget.Psms, CustomDataType.Integer, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.MatchingFilesSeparated, null, PlotType.NotPlotable);
                ProcessingServices.CustomDataService.WriteInt32(cdf, offByXByPDpsmID);
            }
        }

        private void WritePositionInProteinToPD(Dictionary<int, int> positionInProteinByPDpsmID, bool isDecoy = false)
        {
            if (positionInProteinByPDpsmID.Count > 0)
            {
                CustomDataField cdf = ProcessingServices.CustomDataService.GetOrCreateCustomDataField(WorkflowID, GuidPositionInProteinCustomDataField, "Position in Protein", ProcessingNodeNumber, ProcessingNodeNumber, isDecoy ? CustomDataTarget.DecoyPsms : CustomDataTarget.Psms, CustomDataType.Integer, CustomDataAccessMode.ReadWrite, DataVisibility.Changeable, GroupVisibility.MatchingFilesSeparated, null, PlotType.NotPlotable);
                ProcessingServices.CustomDataService.WriteInt32(cdf, positionInProteinByPDpsmID);
            }
        }

        private PeptideHitConfidenceLevel GetConfidence(int sumDecoys, double fdr)
        {
            if (sumDecoys == 0)
            {
                return PeptideHitConfidenceLevel.High;
            }
            if (sumDecoys > 1 && fdr > 0.01)
            {
                return PeptideHitConfidenceLevel.Low;
            }
            return PeptideHitConfidenceLevel.Medium;
        }

        private string GetColor(PeptideHitConfidenceLevel matchConfidence)
        {
            switch (matchConfidence)
            {
                case PeptideHitConfidenceLevel.High:
                    return "Green";
                case PeptideHitConfidenceLevel.Medium:
                    return "Yellow";
                default:
                    return "Red";
            }
        }
        #endregion

        #region IPeptideAssignmentsSource and IPeptideAssignmentsSink

        public void AddPeptideAssignmentsSink(IPeptideAssignmentsSink sink)
        {
            ArgumentHelper.AssertNotNull(sink, "sink");
            if (!_peptideAssignmentSinkList.Contains(sink))
            {
                _peptideAssignmentSinkList.Add(sink);
            }
        }

        public void SendPeptideAssignments(PeptideAssignmentsCollection assignments)
        {
            foreach (IPeptideAssignmentsSink sink in _peptideAssignmentSinkList)
            {
		        sink.OnPeptideAssignemtsSent(this, assignments, false);
	        }
        }

        public void SendDecoyPeptideAssignments(PeptideAssignmentsCollection decoyAssignments)
        {
            foreach (IPeptideAssignmentsSink sink in _peptideAssignmentSinkList)
            {
		        sink.OnDecoyPeptideAssignmentsSent(this, decoyAssignments, false);
	        }
        }

        public void FireAllPeptideAssignmentsSentEvent()
        {
            if (_resultValidationSink != null)
	        {
		        _resultValidationSink.OnAllPeptidesAssignmentsSent(this, EventArgs.Empty);
	        }

            // Inform every peptide assignment sink that all assignments were sent
	        foreach (IPeptideAssignmentsSink sink in _peptideAssignmentSinkList)
	        {
		        sink.OnAllPeptidesAssignmentsSent(this, EventArgs.Empty);
	        }
        }

        public override void FireProcessingFinishedEvent()
        {
            if (_resultValidationSink != null)
	        {
		        _resultValidationSink.OnProcessingFinished(this, EventArgs.Empty);
	        }

            // Inform everyone that this node finished processing
            foreach (IPeptideAssignmentsObserver sink in ObserverList)
            {
		        sink.OnProcessingFinished(this, new EventArgs());
	        }
        }

        public void SetResultValidationSink(IResultValidationSink sink)
        {
            ArgumentHelper.AssertNotNull(sink, "sink");
            
            if (_resultValidationSink != null)
            {
                throw new NotSupportedException("Only one result validation sink is supported!");
            }
            _resultValidationSink = sink;
        }

        #endregion IPeptideAssignmentsSource and IPeptideAssignmentsSink members

        public ArrayList ObserverList
        {
            get
            {
                return _observerList ?? new ArrayList();
            }
            set { _observerList = value; }
        }
        #endregion

        public Dictionary<string, ProcessingNodeScores.ProcessingNodeScoreInfo> Scores { get; set; }

        #region Custom accessor for FastaDatabase, since it's a hidden parameter
        public FastaFile SelectedFastaFile
        {
            get
            {
                if (FastaDatabase == null || FastaDatabase.Value == null)
                {
                    const string errorMessage = "Selecting a FASTA database is required!";
                    string error = string.Format("{0}({1}): {2}", DisplayName, ProcessingNodeNumber, errorMessage);
                    SendAndLogMessage(errorMessage);
                    throw new MagellanProcessingException(error);
                }
                return FastaDatabase.Value;
            }
        }
        #endregion

        public bool HasIdentified(IFalseDiscoveryRatePeptideItem peptideItem)
        {
            return peptideItem.PeptideIdentifier == this;
        }

        #region Exception handling and message indirections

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
        #endregion
        #region Byonic Private Classes
        class ByonicProteins
        {
            public Dictionary<int, double> LogProbsByByonicProteinID { get; set; }
            public Dictionary<int, bool> IsDecoyByByonicProteinID { get; set; }
            public Dictionary<int, int> PDProteinIDsByByonicProteinID { get; set; }
            public Dictionary<int, int> SumDecoysByByonicProteinID { get; set; }
            public Dictionary<int, double> FDRByByonicProteinID { get; set; }
        }
        #endregion
		#region Recalibration Private Classes

        private class Recalibration
        {
            public int Status { get; set; }// 0 = none, 1 = fragments, 2 = precursors, 3 = fragments & precursors

            public double PrecursorCoeffM00 { private get; set; }
            public double PrecursorCoeffM11 { private get; set; }
            public double PrecursorCoeffM22 { private get; set; }

            public double FragmentCoeffM00 { private get; set; }
            public double FragmentCoeffM11 { private get; set; }
            public double FragmentCoeffM22 { private get; set; }

            public double RecalibrateFragmentMZ(double mz)
            {
                if (Status == 1 || Status == 3)
                {
                    return RecalibrateMZ(mz, FragmentCoeffM00, FragmentCoeffM11, FragmentCoeffM22);
                }
                return mz;
            }

            public double RecalibratePrecursorMZ(double mz)
            {
                if (Status == 2 || Status == 3)
                {
                    return RecalibrateMZ(mz, PrecursorCoeffM00, PrecursorCoeffM11, PrecursorCoeffM22);
                }
                return mz;
            }

            private double RecalibrateMZ(double mz, double m00, double m11, double m22)
            {
                return mz + m00 + m11 * mz + m22 * mz * mz;
            }
        }
        #endregion
    }
}

// Stand-in for Proteome Discoverer 1.4's data layer (Thermo.Magellan.BL.Data): plain in-memory
// services in place of PD's result (.msf) database, with only the members the LantaRa nodes call
// and the few a host needs to list what a node wrote.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace Thermo.Magellan.BL.Data
{
    /// <summary>
    /// Keeps one result's data in memory and hands it to nodes through the repositories and
    /// services created here. The custom-data store is static, so every CustomDataService instance
    /// shares it under a lock on the field list, and each new ProcessingServices clears whatever
    /// fields and values earlier instances wrote. Protein IDs count up from 1, one per new distinct
    /// sequence. Peptide IDs count up from 1 within each PeptideHitService. Modification IDs count
    /// up from 1 in list order. Amino acid IDs are 1-based positions in the twenty-letter code
    /// string, and a letter not in that string gets 0. A write replaces a field's whole dictionary.
    /// Reading a null or unwritten field gives an empty Hashtable.
    /// </summary>
    public class ProcessingServices
    {
        // A host's services serve one result, as PD's do one .msf file
        public ProcessingServices()
        {
            CustomDataService.NewResult();
        }

        public WorkflowRepository WorkflowRepository { get; } = new WorkflowRepository();
        public FastaFileRepository FastaFileRepository { get; } = new FastaFileRepository();
        public PeptideHitService PeptideHitService { get; } = new PeptideHitService();
        public AminoAcidRepository AminoAcidRepository { get; } = new AminoAcidRepository();
        public AAModificationRepository AAModificationRepository { get; } = new AAModificationRepository();
        public CustomDataService CustomDataService { get; } = new CustomDataService(false);
    }

    #region workflow

    public class SpectrumFile
    {
        public int ID { get; set; }
        public string FullPhysicalFileName { get; set; }
    }

    public class WorkflowBase
    {
        public List<SpectrumFile> SpectrumFiles { get; } = new List<SpectrumFile>();

        // Path of the result (.msf) file the workflow writes
        public string ResultFilePath { get; set; }

        public IList<SpectrumFile> GetSpectrumContainerFiles()
        {
            return SpectrumFiles;
        }
    }

    public class WorkflowRepository
    {
        private readonly WorkflowBase _workflow = new WorkflowBase();

        // Parameters that nodes updated, by node number and parameter name
        public Dictionary<int, Dictionary<string, ProcessingNodeParameter>> UpdatedParameters { get; } = new Dictionary<int, Dictionary<string, ProcessingNodeParameter>>();

        public WorkflowBase GetWorkflow()
        {
            return _workflow;
        }

        public void UpdateProcessingNodeParameters(int workflowID, int processingNodeNumber, int processingNodeID, Dictionary<string, ProcessingNodeParameter> parameters, bool updateInCache)
        {
            if (!UpdatedParameters.ContainsKey(processingNodeNumber))
            {
                UpdatedParameters[processingNodeNumber] = new Dictionary<string, ProcessingNodeParameter>();
            }
            foreach (KeyValuePair<string, ProcessingNodeParameter> entry in parameters)
            {
                UpdatedParameters[processingNodeNumber][entry.Key] = entry.Value;
            }
        }
    }

    #endregion

    #region FASTA files and proteins

    public enum FastaFileState { NotImported, Imported }

    public class FastaFile
    {
        public FastaFile(string virtualFileName, DateTime fileTime, long fileSize, long checksum)
        {
            VirtualFileName = virtualFileName;
        }

        public string VirtualFileName { get; private set; }
        public FastaFileState FastaFileState { get; set; }
        public bool IsFromSrfImport { get; set; }
        public bool IsHidden { get; set; }
        public bool IsInDatabase { get; internal set; }
    }

    public class FastaFileEntry
    {
        public FastaFileEntry(string description, string sequence)
        {
            Description = description;
            Sequence = sequence;
        }

        public string Description { get; private set; }
        public string Sequence { get; private set; }
    }

    public class FastaEntryAssignmentBase
    {
        public FastaFileEntry FastaFileEntry { get; set; }
        public int ProteinID { get; set; }
    }

    public class FastaFileRepository
    {
        private readonly List<FastaFile> _fastaFiles = new List<FastaFile>();
        private readonly Dictionary<string, int> _proteinIDsBySequence = new Dictionary<string, int>();

        // Every protein registered, by ProteinID
        public Dictionary<int, FastaFileEntry> Proteins { get; } = new Dictionary<int, FastaFileEntry>();

        public FastaFile GetFastaFileByVirtualFileName(string virtualFileName)
        {
            return _fastaFiles.FirstOrDefault(file => file.VirtualFileName == virtualFileName);
        }

        public FastaFile SaveFastaFile(FastaFile fastaFile)
        {
            if (!_fastaFiles.Contains(fastaFile))
            {
                _fastaFiles.Add(fastaFile);
            }
            fastaFile.IsInDatabase = true;
            return fastaFile;
        }

        // Gives each distinct protein sequence one ProteinID
        public void InsertImportedFastaEntriesIntoProteinsTable(FastaFile fastaFile, List<FastaEntryAssignmentBase> assignments)
        {
            foreach (FastaEntryAssignmentBase assignment in assignments)
            {
                string sequence = assignment.FastaFileEntry.Sequence;
                int proteinID;
                if (!_proteinIDsBySequence.TryGetValue(sequence, out proteinID))
                {
                    proteinID = _proteinIDsBySequence.Count + 1;
                    _proteinIDsBySequence.Add(sequence, proteinID);
                    Proteins.Add(proteinID, assignment.FastaFileEntry);
                }
                assignment.ProteinID = proteinID;
            }
        }

        // Drops the file's record; its proteins stay
        public void DeleteFastaFile(FastaFile fastaFile)
        {
            if (fastaFile != null && _fastaFiles.Remove(fastaFile))
            {
                fastaFile.IsInDatabase = false;
            }
        }
    }

    #endregion

    #region peptides and modifications

    public enum PeptideHitConfidenceLevel { Unknown, Low, Medium, High }

    public enum AminoAcidModificationPositionType { Any, AnyNTerminus, AnyCTerminus, PeptideNTerminus, PeptideCTerminus, ProteinNTerminus, ProteinCTerminus }

    public class PeptideModification
    {
        public PeptideModification(int modificationID, int position)
        {
            ModificationID = modificationID;
            Position = position;
        }

        public int ModificationID { get; private set; }
        public int Position { get; private set; }
    }

    public class PeptideTerminalModification
    {
        public PeptideTerminalModification(int modificationID, AminoAcidModificationPositionType positionType)
        {
            ModificationID = modificationID;
            PositionType = positionType;
        }

        public int ModificationID { get; private set; }
        public AminoAcidModificationPositionType PositionType { get; private set; }
    }

    public class PeptideHit
    {
        public int PeptideID { get; internal set; }
        public string Sequence { get; internal set; }
        public short MissedCleavages { get; internal set; }
        public PeptideHitConfidenceLevel Confidence { get; set; }
        public Dictionary<int, double> Scores { get; } = new Dictionary<int, double>();
        public List<int> ProteinIDs { get; } = new List<int>();
        public List<PeptideModification> Modifications { get; } = new List<PeptideModification>();
        public List<PeptideTerminalModification> TerminalModifications { get; } = new List<PeptideTerminalModification>();

        public void AddScore(int scoreID, double value)
        {
            Scores[scoreID] = value;
        }

        public void AddProteinID(int proteinID)
        {
            if (!ProteinIDs.Contains(proteinID))
            {
                ProteinIDs.Add(proteinID);
            }
        }

        public void AddModification(PeptideModification modification)
        {
            Modifications.Add(modification);
        }

        public void AddTerminalModification(PeptideTerminalModification modification)
        {
            TerminalModifications.Add(modification);
        }
    }

    public class PeptideHitService
    {
        private int _lastPeptideID;

        public PeptideHit CreatePeptideHit(string sequence, int searchEngineRank, int matchedIonsCount, short missedCleavages, int totalIonsCount)
        {
            return new PeptideHit { PeptideID = ++_lastPeptideID, Sequence = sequence, MissedCleavages = missedCleavages };
        }
    }

    public class PeptideAssignments
    {
        public PeptideAssignments(int spectrumID, int count, List<PeptideHit> peptideHits)
        {
            SpectrumID = spectrumID;
            PeptideHits = peptideHits;
        }

        public int SpectrumID { get; private set; }
        public List<PeptideHit> PeptideHits { get; private set; }
    }

    public class PeptideAssignmentsCollection : List<PeptideAssignments>
    {
    }

    public class AminoAcid
    {
        public int ID { get; set; }
        public char OneLetterCode { get; set; }
    }

    public class AminoAcidRepository
    {
        public const string OneLetterCodes = "ACDEFGHIKLMNPQRSTVWY";

        public AminoAcid GetAminoAcidByID(int id)
        {
            return new AminoAcid { ID = id, OneLetterCode = OneLetterCodes[id - 1] };
        }

        public static int GetID(char oneLetterCode)
        {
            return OneLetterCodes.IndexOf(oneLetterCode) + 1;
        }
    }

    public class ModificationTarget
    {
        public int AminoAcid { get; set; }
    }

    public class AAModification
    {
        public AAModification(string name, double deltaMass, double deltaAverageMass, string substitution, string leavingGroup, int[] targetAminoAcidIDs, string abbreviation, AminoAcidModificationPositionType positionType, bool isActive, bool isFixed)
        {
            Name = name;
            DeltaMass = deltaMass;
            Abbreviation = abbreviation;
            PositionType = positionType;
            ModificationTargets = targetAminoAcidIDs.Select(id => new ModificationTarget { AminoAcid = id }).ToList();
        }

        public int ID { get; internal set; }
        public string Name { get; private set; }
        public string Abbreviation { get; private set; }
        public double DeltaMass { get; private set; }
        public int UnimodAccession { get; internal set; }
        public AminoAcidModificationPositionType PositionType { get; private set; }
        public List<ModificationTarget> ModificationTargets { get; private set; }
    }

    public class AAModificationRepository
    {
        private readonly List<AAModification> _modifications = new List<AAModification>();

        // Seeded as PD's own table is: a few common Unimod modifications with their targets
        public AAModificationRepository()
        {
            Seed("Carbamidomethyl", 57.021464, 57.0513, "C", 4, AminoAcidModificationPositionType.Any);
            Seed("Oxidation", 15.994915, 15.9994, "M", 35, AminoAcidModificationPositionType.Any);
            Seed("Phospho", 79.966331, 79.9799, "STY", 21, AminoAcidModificationPositionType.Any);
            Seed("Deamidated", 0.984016, 0.9848, "NQ", 7, AminoAcidModificationPositionType.Any);
            Seed("Acetyl", 42.010565, 42.0367, "K", 1, AminoAcidModificationPositionType.Any);
            Seed("Acetyl", 42.010565, 42.0367, "", 1, AminoAcidModificationPositionType.AnyNTerminus);
        }

        private void Seed(string name, double mass, double averageMass, string targets, int unimodAccession, AminoAcidModificationPositionType positionType)
        {
            AAModification modification = new AAModification(name, mass, averageMass, "", "", targets.Select(AminoAcidRepository.GetID).ToArray(), name, positionType, true, false);
            modification.UnimodAccession = unimodAccession;
            modification.ID = _modifications.Count + 1;
            _modifications.Add(modification);
        }

        public IEnumerable<AAModification> GetAllModifications()
        {
            return _modifications;
        }

        public AAModification GetModificationByName(string abbreviation, AminoAcidModificationPositionType positionType)
        {
            return _modifications.FirstOrDefault(mod => mod.Abbreviation == abbreviation && mod.PositionType == positionType);
        }

        // Reuses a mapped modification of the same abbreviation and position type, else adds it with a new ID
        public void MapModification(AAModification modification)
        {
            AAModification existing = GetModificationByName(modification.Abbreviation, modification.PositionType);
            if (existing != null)
            {
                modification.ID = existing.ID;
                return;
            }
            modification.ID = _modifications.Count + 1;
            _modifications.Add(modification);
        }
    }

    #endregion

    #region custom data

    public enum CustomDataTarget { Proteins, UniqueProtein, Psms, DecoyPsms }

    public enum CustomDataType { Integer, Double, Real, String }

    public enum CustomDataAccessMode { Read, ReadWrite }

    public enum DataVisibility { Hidden, Visible, Changeable }

    public enum GroupVisibility { AllButFactorGrouping, MatchingFilesSeparated }

    public enum PlotType { NotPlotable, Plotable }

    public class CustomDataField
    {
        public Guid Guid { get; set; }
        public string DisplayName { get; set; }
        public int CreatingNodeNumber { get; set; }
        public CustomDataTarget Target { get; set; }
        public CustomDataType DataType { get; set; }
    }

    // One store for the whole result, as PD's .msf is: what a node writes through
    // ProcessingServices.CustomDataService, any other instance reads back by field GUID and creating node.
    public class CustomDataService
    {
        private static readonly List<CustomDataField> _fields = new List<CustomDataField>();
        private static readonly Dictionary<CustomDataField, IDictionary> _values = new Dictionary<CustomDataField, IDictionary>();

        public CustomDataService(bool readFromScratch)
        {
        }

        internal static void NewResult()
        {
            lock (_fields)
            {
                _fields.Clear();
                _values.Clear();
            }
        }

        public IList<CustomDataField> Fields
        {
            get { lock (_fields) { return _fields.ToList(); } }
        }

        public CustomDataField GetOrCreateCustomDataField(int workflowID, Guid guid, string displayName, int creatingNodeNumber, int processingNodeNumber, CustomDataTarget target, CustomDataType dataType, CustomDataAccessMode accessMode, DataVisibility dataVisibility, GroupVisibility groupVisibility, string sortOrder, PlotType plotType, string formatString = null, double scale = 1.0)
        {
            lock (_fields)
            {
                CustomDataField field = Find(guid, creatingNodeNumber, target);
                if (field == null)
                {
                    field = new CustomDataField { Guid = guid, DisplayName = displayName, CreatingNodeNumber = creatingNodeNumber, Target = target, DataType = dataType };
                    _fields.Add(field);
                }
                return field;
            }
        }

        // Looks up by GUID and creating node; a reader may name the target and type otherwise than the writer
        public CustomDataField GetCustomDataField(int creatingNodeNumber, Guid guid, int workflowID, int analysisID, CustomDataTarget target, CustomDataType dataType)
        {
            lock (_fields)
            {
                return Find(guid, creatingNodeNumber, target) ?? _fields.LastOrDefault(field => field.Guid == guid && field.CreatingNodeNumber == creatingNodeNumber);
            }
        }

        private static CustomDataField Find(Guid guid, int creatingNodeNumber, CustomDataTarget target)
        {
            return _fields.LastOrDefault(field => field.Guid == guid && field.CreatingNodeNumber == creatingNodeNumber && field.Target == target);
        }

        public void WriteDouble(CustomDataField field, Dictionary<int, double> values)
        {
            Write(field, values);
        }

        public void WriteInt32(CustomDataField field, Dictionary<int, int> values)
        {
            Write(field, values);
        }

        public void WriteString(CustomDataField field, Dictionary<int, string> values)
        {
            Write(field, values);
        }

        private static void Write(CustomDataField field, IDictionary values)
        {
            lock (_fields)
            {
                _values[field] = values;
            }
        }

        public IDictionary Read(CustomDataField field)
        {
            lock (_fields)
            {
                IDictionary values;
                return field != null && _values.TryGetValue(field, out values) ? values : new Hashtable();
            }
        }

        public Dictionary<int, double> ReadDouble(CustomDataField field)
        {
            Dictionary<int, double> result = new Dictionary<int, double>();
            foreach (DictionaryEntry entry in Read(field))
            {
                result[(int)entry.Key] = Convert.ToDouble(entry.Value);
            }
            return result;
        }
    }

    #endregion
}

namespace Thermo.Magellan.BL.Data.ProcessingNodeScores
{
    public enum ProcessingNodeScoreInitValues { CreatorNodeNumber = 0, AnalysisID = 1, WorkflowID = 2, ProcessingNodeNumber = 3 }

    public class PeptideDataForProteinScoring
    {
    }

    public interface IProcessingNodeScore
    {
        void Initialize(ListDictionary initParameters);
        ProcessingNodeScoreInitValues[] InitParameters { get; }
    }

    public interface IProteinScore
    {
        bool CalculateProteinScore(string proteinSequence, int proteinID, IList<PeptideDataForProteinScoring> peptides, out double proteinScore);
    }

    public abstract class ProcessingNodeScoreBase
    {
        public bool ReadFromScratch { get; set; }
    }
}

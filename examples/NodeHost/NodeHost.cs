// The host's part of a node run, as Proteome Discoverer does it: builds a node's parameters from
// its [ParameterInfo] fields, fills its scores, hands it the processing services, a workflow and a
// result sink, sends it the spectra of an MGF file and collects what comes back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using LantaRa.Nodes;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace LantaRa.Nodes.Host
{
    /// <summary>
    /// Stands in for the host around one ProcessingNode: the constructor wires the node to
    /// services, parameters, scores and this object as its result sink, Run feeds it spectra, and
    /// the sink methods below collect what the node sends back into the public lists.
    /// </summary>
    public class NodeHost : IPeptideAssignmentsSink, IResultValidationSink
    {
        /// <summary>
        /// Given to the node as its workflow ID and reused in ScoreProteins as the analysis ID
        /// passed to each protein score.
        /// </summary>
        public const int WorkflowID = 1;
        /// <summary>
        /// Given to the node as its processing node number; ScoreProteins reads it back from the
        /// node as the score's creator node number.
        /// </summary>
        public const int ProcessingNodeNumber = 2;

        /// <summary>
        /// BuildParameters runs before the node receives anything from this constructor, so an
        /// unknown override name throws ArgumentException before SetParameters, Services or the
        /// sinks are set on the node.
        /// </summary>
        public NodeHost(ProcessingNode node, string spectrumFilePath, IEnumerable<KeyValuePair<string, string>> overrides)
        {
            Node = node;
            Services = new ProcessingServices();
            WorkflowBase workflow = Services.WorkflowRepository.GetWorkflow();
            // ID 1 matches the FileID that ReadMgf stamps on every spectrum header.
            workflow.SpectrumFiles.Add(new SpectrumFile { ID = 1, FullPhysicalFileName = Path.GetFullPath(spectrumFilePath) });
            // Only the file name is kept, so the result path resolves against the current
            // directory: "data/run1.mgf" gives "run1.msf" in the working folder, not beside the
            // spectra.
            workflow.ResultFilePath = Path.GetFullPath(Path.GetFileNameWithoutExtension(spectrumFilePath) + ".msf");

            node.SetParameters(BuildParameters(node.GetType(), overrides));
            // A node without a public Scores property gets no score setup, since GetProperty then
            // returns null.
            PropertyInfo scores = node.GetType().GetProperty("Scores");
            if (scores != null)
            {
                // Score IDs count from 1 in the order GetScoreFields yields the fields, keyed by
                // field name; two [ScoreInfo] fields get IDs 1 and 2.
                scores.SetValue(node, GetScoreFields(node.GetType()).Select((field, i) => new { field.Name, ScoreID = i + 1 })
                    .ToDictionary(score => score.Name, score => new ProcessingNodeScores.ProcessingNodeScoreInfo { ScoreID = score.ScoreID }));
            }
            node.ProcessingServices = Services;
            node.WorkflowID = WorkflowID;
            node.ProcessingNodeNumber = ProcessingNodeNumber;
            node.ProcessingNodeID = 1;
            // Keeps every message the node raises; other handlers, such as the console printer in
            // Program, can subscribe alongside this one.
            node.ProcessingMessageSent += message => Messages.Add(message);
            (node as IPeptideAssignmentsSource)?.AddPeptideAssignmentsSink(this);
            (node as IResultValidationSource)?.SetResultValidationSink(this);
        }

        public ProcessingNode Node { get; private set; }
        public ProcessingServices Services { get; private set; }
        public List<ProcessingMessage> Messages { get; } = new List<ProcessingMessage>();
        public List<string> Events { get; } = new List<string>();
        /// <summary>
        /// Filled by the sink callbacks; target and decoy PSMs arrive through separate methods and
        /// stay in separate collections.
        /// </summary>
        public PeptideAssignmentsCollection Assignments { get; } = new PeptideAssignmentsCollection();
        public PeptideAssignmentsCollection DecoyAssignments { get; } = new PeptideAssignmentsCollection();

        // Sends the spectra to the node, then tells it that all were sent
        public void Run(MassSpectrumCollection spectra)
        {
            // The whole collection goes in one OnSpectraSent call, then the end-of-spectra call; a
            // node that is not an ISpectrumSink makes this cast throw InvalidCastException.
            ISpectrumSink sink = (ISpectrumSink)Node;
            sink.OnSpectraSent(this, spectra);
            sink.OnAllSpectraSent(this, EventArgs.Empty);
        }

        // PD's scoring step: the node's protein score, created from its [ScoreInfo] field, scores every registered protein
        public Dictionary<int, double> ScoreProteins()
        {
            // Keyed by the FASTA repository's protein key; if several protein-score fields exist,
            // a later one overwrites an earlier one's value for the same protein.
            Dictionary<int, double> proteinScores = new Dictionary<int, double>();
            foreach (FieldInfo field in GetScoreFields(Node.GetType()).Where(field => typeof(IProteinScore).IsAssignableFrom(field.FieldType)))
            {
                // The score type needs a public parameterless constructor for CreateInstance to
                // succeed.
                object score = Activator.CreateInstance(field.FieldType);
                ListDictionary initParameters = new ListDictionary
                {
                    { ProcessingNodeScoreInitValues.CreatorNodeNumber, Node.ProcessingNodeNumber },
                    { ProcessingNodeScoreInitValues.AnalysisID, WorkflowID }
                };
                ((IProcessingNodeScore)score).Initialize(initParameters);
                foreach (KeyValuePair<int, FastaFileEntry> protein in Services.FastaFileRepository.Proteins)
                {
                    double proteinScore;
                    ((IProteinScore)score).CalculateProteinScore(protein.Value.Sequence, protein.Key, new List<PeptideDataForProteinScoring>(), out proteinScore);
                    // Each protein is scored on its sequence and key alone, with an empty peptide
                    // list.
                    proteinScores[protein.Key] = proteinScore;
                }
            }
            return proteinScores;
        }

        private static IEnumerable<FieldInfo> GetScoreFields(Type nodeType)
        {
            // GetFields without binding flags returns only public fields, so a non-public
            // [ScoreInfo] field is never found here.
            return nodeType.GetFields().Where(field => Attribute.IsDefined(field, typeof(ScoreInfoAttribute)));
        }

        // Parameters from the node's [ParameterInfo] fields: DefaultValue (else the first Subset entry), then the overrides
        public static Dictionary<string, ProcessingNodeParameter> BuildParameters(Type nodeType, IEnumerable<KeyValuePair<string, string>> overrides)
        {
            Dictionary<string, ProcessingNodeParameter> parameters = new Dictionary<string, ProcessingNodeParameter>();
            // Same public-field rule as GetScoreFields; each field's name becomes both the
            // parameter name and its key in the result.
            foreach (FieldInfo field in nodeType.GetFields())
            {
                ParameterInfoAttribute info = (ParameterInfoAttribute)Attribute.GetCustomAttribute(field, typeof(ParameterInfoAttribute));
                if (info == null)
                {
                    continue;
                }
                // The field type must be a ProcessingNodeParameter subtype with a parameterless
                // constructor, or creation or the cast throws.
                ProcessingNodeParameter parameter = (ProcessingNodeParameter)Activator.CreateInstance(field.FieldType);
                parameter.Name = field.Name;
                // Subset is split on ';' with no trimming: "A;B" gives "A" and "B", but "A; B"
                // keeps the leading space in " B".
                string[] subset = info.Subset == null ? new string[0] : info.Subset.Split(';');
                if (parameter is ReadOnlyStringListParameter)
                {
                    ((ReadOnlyStringListParameter)parameter).PossibleValues = subset.ToList();
                }
                // Only a null DefaultValue falls through, so an empty one still wins; otherwise a
                // list parameter with Subset "A;B" starts at "A", a BooleanParameter at "false",
                // and anything else at "".
                parameter.ValueAsString = info.DefaultValue ?? (subset.Length > 0 && parameter is ReadOnlyStringListParameter ? subset[0] : parameter is BooleanParameter ? "false" : "");
                parameters.Add(field.Name, parameter);
            }
            // Overrides apply in order, so a later entry with the same name wins, such as a
            // command-line Name=Value after workflow-file values.
            foreach (KeyValuePair<string, string> entry in overrides)
            {
                if (!parameters.ContainsKey(entry.Key))
                {
                    throw new ArgumentException("The node has no parameter " + entry.Key);
                }
                parameters[entry.Key].ValueAsString = entry.Value;
            }
            return parameters;
        }

        // The JALVEVO-Byonic node's parameters in a workflow file
        public static List<KeyValuePair<string, string>> ReadByonicNodeParameters(string workflowFilePath)
        {
            // The node is found by the Guid of ByonicNode's ProcessingNodeAttribute, compared
            // case-insensitively with each WorkflowNode's Guid attribute.
            string byonicNodeGuid = ((ProcessingNodeAttribute)Attribute.GetCustomAttribute(typeof(ByonicNode), typeof(ProcessingNodeAttribute))).Guid.ToString();
            // Every ProcessingNodeParameter at any depth under any matching node is taken in
            // document order, with its text content as the value.
            return XDocument.Load(workflowFilePath).Descendants("WorkflowNode")
                .Where(node => string.Equals((string)node.Attribute("Guid"), byonicNodeGuid, StringComparison.OrdinalIgnoreCase))
                .SelectMany(node => node.Descendants("ProcessingNodeParameter"))
                .Select(parameter => new KeyValuePair<string, string>((string)parameter.Attribute("Name"), parameter.Value)).ToList();
        }

        // MS2, positive-polarity spectra of an MGF file
        public static MassSpectrumCollection ReadMgf(string path)
        {
            MassSpectrumCollection spectra = new MassSpectrumCollection();
            // Null between blocks, so lines outside BEGIN IONS ... END IONS are ignored.
            MassSpectrum spectrum = null;
            foreach (string rawLine in File.ReadLines(path))
            {
                // Trimming lets indented lines and stray whitespace still match the markers and
                // keys.
                string line = rawLine.Trim();
                if (line == "BEGIN IONS")
                {
                    // Every spectrum is marked MS2 and positive whatever the file says; SpectrumID
                    // is one more than the spectra finished so far, so IDs run 1, 2, 3.
                    spectrum = new MassSpectrum
                    {
                        Header = new SpectrumHeader { SpectrumID = spectra.Count + 1, FileID = 1 },
                        ScanEvent = new ScanEvent { MSOrder = MSOrderType.Ms2, Polarity = PolarityType.Positive },
                        Precursor = new PrecursorInfo()
                    };
                }
                else if (line == "END IONS" && spectrum != null)
                {
                    // Without a SCANS line, the scan number falls back to the SpectrumID.
                    if (spectrum.Header.ScanNumbers.Count == 0)
                    {
                        spectrum.Header.ScanNumbers.Add(spectrum.Header.SpectrumID);
                    }
                    spectra.Add(spectrum);
                    spectrum = null;
                }
                else if (spectrum != null && line.Contains("="))
                {
                    // The key is the text before the first '=', and the values are the
                    // whitespace-split rest: "PEPMASS=512.3 1500" gives PEPMASS with "512.3" and
                    // "1500"; keys not listed below, such as TITLE, are ignored.
                    string key = line.Substring(0, line.IndexOf('='));
                    string[] values = line.Substring(key.Length + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    switch (key)
                    {
                        case "PEPMASS":
                            // Intensity is optional and becomes 0 when missing; the same mass and
                            // intensity go into both centroid lists.
                            double intensity = values.Length > 1 ? ParseDouble(values[1]) : 0;
                            spectrum.Precursor.MonoisotopicPeakCentroids.Add(new MassCentroid(ParseDouble(values[0]), intensity));
                            spectrum.Precursor.MeasuredMonoisotopicPeakCentroids.Add(new MassCentroid(ParseDouble(values[0]), intensity));
                            break;
                        case "CHARGE":
                            // A trailing '+' is removed, so "2+" becomes 2.
                            spectrum.Precursor.Charge = int.Parse(values[0].TrimEnd('+'), CultureInfo.InvariantCulture);
                            break;
                        case "RTINSECONDS":
                            // Seconds become minutes: 1800 gives 30.0.
                            spectrum.Header.RetentionTimes.Add(ParseDouble(values[0]) / 60.0);
                            break;
                        case "SCANS":
                            spectrum.Header.ScanNumbers.Add(int.Parse(values[0], CultureInfo.InvariantCulture));
                            break;
                    }
                }
                else if (spectrum != null && line.Length > 0 && char.IsDigit(line[0]))
                {
                    // A peak line starts with a digit; "123.4 567" adds m/z 123.4 with intensity
                    // 567, and a lone mass gets intensity 0.
                    string[] values = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    spectrum.PeakCentroids.Add(new MassCentroid(ParseDouble(values[0]), values.Length > 1 ? ParseDouble(values[1]) : 0));
                }
            }
            return spectra;
        }

        private static double ParseDouble(string text)
        {
            // Invariant culture makes '.' the decimal separator whatever the machine's locale.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        #region sinks

        public void OnPeptideAssignemtsSent(object sender, PeptideAssignmentsCollection assignments, bool isLast)
        {
            // Every batch is appended; isLast is not consulted.
            Assignments.AddRange(assignments);
        }

        public void OnDecoyPeptideAssignmentsSent(object sender, PeptideAssignmentsCollection assignments, bool isLast)
        {
            DecoyAssignments.AddRange(assignments);
        }

        public void OnAllPeptidesAssignmentsSent(object sender, EventArgs e)
        {
            // Events are recorded by name in the order they arrive.
            Events.Add("AllPeptidesAssignmentsSent");
        }

        public void OnProcessingFinished(object sender, EventArgs e)
        {
            Events.Add("ProcessingFinished");
        }

        #endregion
    }
}

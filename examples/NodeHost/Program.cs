// Runs a LantaRa node as Proteome Discoverer would, from the folder that holds the plug-in:
//   NodeHost byonic|preview <spectra.mgf> [--workflow <suggested workflow.xml>] [Name=Value ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.Exceptions;

namespace LantaRa.Nodes.Host
{
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 for bad usage, 1 for a MagellanProcessingException during the run, 0
        /// otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "byonic" && args[0] != "preview"))
            {
                Console.WriteLine("Usage: NodeHost byonic|preview <spectra.mgf> [--workflow <workflow.xml>] [Name=Value ...]");
                return 2;
            }

            List<KeyValuePair<string, string>> overrides = new List<KeyValuePair<string, string>>();
            // Options follow the mode and spectrum path; an argument that is neither form, or a
            // trailing --workflow with no path, is ignored.
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--workflow" && i + 1 < args.Length)
                {
                    // Workflow values are inserted where the option appears, so Name=Value
                    // arguments after it override them and earlier ones are overridden by them.
                    overrides.AddRange(NodeHost.ReadByonicNodeParameters(args[++i]));
                }
                else if (args[i].Contains("="))
                {
                    // Splits at the first '=', so "A=b=c" sets A to "b=c".
                    overrides.Add(new KeyValuePair<string, string>(args[i].Substring(0, args[i].IndexOf('=')), args[i].Substring(args[i].IndexOf('=') + 1)));
                }
            }

            ProcessingNode node = args[0] == "byonic" ? (ProcessingNode)new ByonicNode() : new PreviewNode();
            NodeHost host = new NodeHost(node, args[1], overrides);
            // Added after the host's constructor ran, so messages raised during setup are not
            // printed; progress messages are filtered out.
            node.ProcessingMessageSent += message =>
            {
                if (!(message is ProcessingSingleStepProgressMessage) && !(message is ProcessingTotalProgressMessage))
                {
                    Console.WriteLine("[" + node.DisplayName + "] " + message.Text);
                }
            };

            try
            {
                host.Run(NodeHost.ReadMgf(args[1]));
            }
            catch (MagellanProcessingException)
            {
                // The node has reported the error as a processing message
                return 1;
            }

            PrintAssignments("PSM", host.Assignments, host);
            PrintAssignments("Decoy PSM", host.DecoyAssignments, host);
            // Shows only the custom data fields this node created, with their integer keys in
            // ascending order.
            foreach (CustomDataField field in host.Services.CustomDataService.Fields.Where(field => field.CreatingNodeNumber == node.ProcessingNodeNumber))
            {
                IDictionary values = host.Services.CustomDataService.Read(field);
                Console.WriteLine("Custom data \"" + field.DisplayName + "\" (" + field.Target + "): " +
                    string.Join(", ", values.Keys.Cast<int>().OrderBy(id => id).Select(id => id + " = " + Convert.ToString(values[id], CultureInfo.InvariantCulture))));
            }
            foreach (string e in host.Events)
            {
                Console.WriteLine("Event: " + e);
            }
            if (node is ByonicNode)
            {
                // Protein scores are computed and printed only in byonic mode.
                foreach (KeyValuePair<int, double> score in host.ScoreProteins())
                {
                    Console.WriteLine("Protein score " + score.Value.ToString("F2", CultureInfo.InvariantCulture) + ": " + host.Services.FastaFileRepository.Proteins[score.Key].Description);
                }
            }
            return 0;
        }

        private static void PrintAssignments(string label, PeptideAssignmentsCollection assignments, NodeHost host)
        {
            // Maps modification IDs to names for printing; positions print 1-based, so Position 0
            // shows as "@1", while terminal modifications show their position type.
            Dictionary<int, string> modificationNames = host.Services.AAModificationRepository.GetAllModifications().ToDictionary(mod => mod.ID, mod => mod.Name);
            foreach (PeptideAssignments assignment in assignments)
            {
                foreach (PeptideHit psm in assignment.PeptideHits)
                {
                    Console.WriteLine(label + " spectrum " + assignment.SpectrumID + ": " + psm.Sequence
                        + " mods [" + string.Join("; ", psm.Modifications.Select(mod => modificationNames[mod.ModificationID] + "@" + (mod.Position + 1))
                            .Concat(psm.TerminalModifications.Select(mod => modificationNames[mod.ModificationID] + "@" + mod.PositionType))) + "]"
                        + " scores [" + string.Join(", ", psm.Scores.Select(score => score.Value.ToString("F2", CultureInfo.InvariantCulture))) + "]"
                        + " confidence " + psm.Confidence
                        + " proteins [" + string.Join("; ", psm.ProteinIDs.Select(id => host.Services.FastaFileRepository.Proteins[id].Description)) + "]");
                }
            }
        }
    }
}

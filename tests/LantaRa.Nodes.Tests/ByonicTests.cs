/*
 * Runs the Byonic node through NodeHost on the sample spectra and checks what it hands back:
 * target and decoy PSMs with their sequences, proteins, modifications, confidences and scores, the
 * custom data fields it creates, the events it raises and the messages it logs. The other tests
 * each change one input and check how the node copes: a cleared spectrum header, a missing Byonic
 * directory, only negative-polarity spectra, or file parameters with wrong extensions. Each test
 * first builds a fresh run folder with SampleRun.Create, then calls Run, and only afterwards reads
 * the host's results or the files left in the folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kajabity.Tools.Java;
using LantaRa.Nodes.Host;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;
using Xunit;

namespace LantaRa.Nodes.Tests
{
    public class ByonicTests
    {
        /// <summary>
        /// Finds the one assignment for the spectrum and returns its first peptide hit. Single
        /// throws when the spectrum has no assignment or more than one, and that fails the test.
        /// </summary>
        private static PeptideHit PsmOf(PeptideAssignmentsCollection assignments, int spectrumID)
        {
            return assignments.Single(assignment => assignment.SpectrumID == spectrumID).PeptideHits.First();
        }

        [Fact]
        public void SearchGivesTargetAndDecoyPsmsWithProteinsModificationsAndScores()
        {
            NodeHost host = SampleRun.Create(new ByonicNode());
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            // Spectrum 5 is TVMENFVAFVDK with an oxidized M, spectrum 7 SLHTLFGDELCK with a carbamidomethyl C
            PeptideHit oxidized = PsmOf(host.Assignments, 5);
            Assert.Equal("TVMENFVAFVDK", oxidized.Sequence);
            Assert.Equal(PeptideHitConfidenceLevel.High, oxidized.Confidence);
            Assert.Equal("sp|LTR003|ALB3_SAMPLE Serum albumin fragment 3", host.Services.FastaFileRepository.Proteins[oxidized.ProteinIDs.Single()].Description);
            PeptideModification oxidation = oxidized.Modifications.Single();
            // Position is zero-based: in TVMENFVAFVDK the M sits at index 2 (T is 0, V is 1, M is
            // 2).
            Assert.Equal(2, oxidation.Position);
            Assert.Equal("Oxidation", host.Services.AAModificationRepository.GetAllModifications().Single(mod => mod.ID == oxidation.ModificationID).Name);
            Assert.Equal("SLHTLFGDELCK", PsmOf(host.Assignments, 7).Sequence);
            // Each target PSM is expected to carry four scores.
            Assert.Equal(4, PsmOf(host.Assignments, 7).Scores.Count);

            // Spectrum 8 is a peptide of the reversed protein 3
            PeptideHit decoy = PsmOf(host.DecoyAssignments, 8);
            Assert.Equal("PGEVAFCAEK", decoy.Sequence);
            Assert.Equal(PeptideHitConfidenceLevel.Low, decoy.Confidence);
            // A spectrum matched to a decoy must not also appear among the target assignments.
            Assert.DoesNotContain(host.Assignments, assignment => assignment.SpectrumID == 8);

            CustomDataField logProb = host.Services.CustomDataService.Fields.Single(field => field.DisplayName == "|Log prob|");
            // The log prob values are keyed by protein ID, and the protein of the oxidized PSM is
            // expected below -2.
            Assert.True(host.Services.CustomDataService.ReadDouble(logProb)[oxidized.ProteinIDs.Single()] < -2);
            Assert.Contains("Position in Protein", host.Services.CustomDataService.Fields.Select(field => field.DisplayName));
            // No recalibration option is set here, so the node must not create the recalibrated
            // mass-error field.
            Assert.DoesNotContain("Recalibrated ΔM [ppm]", host.Services.CustomDataService.Fields.Select(field => field.DisplayName));
            // The whole event list is compared, so the order matters: two assignment sends, then
            // ProcessingFinished.
            Assert.Equal(new[] { "AllPeptidesAssignmentsSent", "AllPeptidesAssignmentsSent", "ProcessingFinished" }, host.Events);
            Assert.Contains("Search successful.", SampleRun.MessagesOf(host));

            // Done, the node holds none of the run's files open: not the .byspec2 it wrote, nor Byonic's .byrslt
            Assert.DoesNotContain(SampleRun.OpenFiles(), file => file.StartsWith(Directory.GetCurrentDirectory()));
        }

        [Fact]
        public void SpectrumWithoutHeaderIsLeftOut()
        {
            NodeHost host = SampleRun.Create(new ByonicNode());
            MassSpectrumCollection spectra = NodeHost.ReadMgf("sample.mgf");
            // Clearing the first spectrum's header must drop that spectrum, ID 1, without stopping
            // the search of the rest.
            spectra[0].Header = null;
            host.Run(spectra);

            Assert.Equal("TVMENFVAFVDK", PsmOf(host.Assignments, 5).Sequence);
            Assert.DoesNotContain(host.Assignments, assignment => assignment.SpectrumID == 1);
        }

        [Fact]
        public void ProteinScoreIsMinusTheLogProbabilityTheRunWrote()
        {
            NodeHost host = SampleRun.Create(new ByonicNode());
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            Dictionary<int, double> logProbs = host.Services.CustomDataService.ReadDouble(host.Services.CustomDataService.Fields.Single(field => field.DisplayName == "|Log prob|"));
            Dictionary<int, double> scores = host.ScoreProteins();
            Assert.NotEmpty(logProbs);
            foreach (KeyValuePair<int, double> score in scores)
            {
                // Proteins without a log prob score 0, and every other protein scores the negated
                // log prob, so a log prob of -3.2 gives 3.2.
                Assert.Equal(logProbs.ContainsKey(score.Key) ? -logProbs[score.Key] : 0, score.Value);
            }
        }

        [Fact]
        public void MissingByonicThrowsTheNodesMessage()
        {
            // Pointing ByonicDirectory at a folder that does not exist makes Run throw.
            NodeHost host = SampleRun.Create(new ByonicNode(), "ByonicDirectory=" + Path.GetFullPath("no-byonic-here"));
            MagellanProcessingException e = Assert.Throws<MagellanProcessingException>(() => host.Run(NodeHost.ReadMgf("sample.mgf")));
            Assert.StartsWith("ERROR: Standalone Byonic not found.", e.Message);
            // The thrown message must also appear in the host's log, not only in the exception.
            Assert.Contains(e.Message, SampleRun.MessagesOf(host));
        }

        [Fact]
        public void NoSpectraThrows()
        {
            NodeHost host = SampleRun.Create(new ByonicNode());
            MassSpectrumCollection negativeOnly = NodeHost.ReadMgf("sample.mgf");
            // With every spectrum set to negative polarity, no spectrum is left to search and Run
            // throws.
            negativeOnly.ForEach(spectrum => spectrum.ScanEvent.Polarity = PolarityType.Negative);
            MagellanProcessingException e = Assert.Throws<MagellanProcessingException>(() => host.Run(negativeOnly));

            Assert.Equal("ERROR: No spectra to search.", e.Message);
            Assert.Contains(e.Message, SampleRun.MessagesOf(host));
        }

        [Fact]
        public void ParametersFileHoldsTheMappedValuesAndWrongExtensionsAreReported()
        {
            // The three file parameters have extensions the node does not accept. The run still
            // completes and reports them as messages rather than throwing, so the parameters file
            // can be read below.
            NodeHost host = SampleRun.Create(new ByonicNode(), "ByonicFastaDatabase=proteins.txt", "ModificationsFile=mods.mod", "GlycansFile=glycans.csv",
                "MachineType=EThcD", "PrecursorMassTolerance=0.5 Da", "DigestType=Semi specific (slow)", "AddDecoys=false");
            File.Copy("sample.fasta", "proteins.txt");
            File.Copy("sample_mods.txt", "mods.mod");
            File.WriteAllText("glycans.csv", "HexNAc(2)Hex(5) % 1216.422863\n");
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            Assert.Contains("ERROR: proteins.txt does not appear to be a protein database. The expected file extension is .fasta or .fa", SampleRun.MessagesOf(host));
            Assert.Contains("ERROR: mods.mod does not appear to be a modifications file. The expected file extension is .txt", SampleRun.MessagesOf(host));
            Assert.Contains("ERROR: glycans.csv does not appear to be a glycans file. The expected file extension is .txt", SampleRun.MessagesOf(host));

            Hashtable byparms = new Hashtable();
            // The node writes its parameters as a Java-style properties file into the sample.by[2]
            // folder.
            using (FileStream stream = File.OpenRead(Path.Combine("sample.by[2]", "sample.byparms")))
            {
                new JavaPropertyReader(byparms).Parse(stream);
            }
            // EThcD maps to 4. The value "0.5 Da" splits into 0.5 and unit 0, while the default
            // fragment tolerance of 20 keeps unit 1, which RulesTests shows is ppm.
            Assert.Equal("4", byparms["machine_type"]);
            Assert.Equal("0.5", byparms["precursor_mass_error"]);
            Assert.Equal("0", byparms["precursor_unit"]);
            Assert.Equal("20", byparms["fragment_mass_error"]);
            Assert.Equal("1", byparms["fragment_unit"]);
            // Semi specific maps to 1, its index in the DigestType list, and AddDecoys false maps
            // to 0.
            Assert.Equal("1", byparms["DigestType"]);
            Assert.Equal("0", byparms["add_decoys"]);
            Assert.Equal("1.4.0", byparms["PARAMETER_VERSION"]);
            // The modification and glycan files go in as their text, not as paths. SpectraFiles
            // holds the absolute path of the written .byspec2.
            Assert.Equal(File.ReadAllText("mods.mod"), byparms["mod_text"]);
            Assert.Equal("HexNAc(2)Hex(5) % 1216.422863\n", byparms["glycan_text"]);
            Assert.Equal(Path.GetFullPath(Path.Combine("sample.by[2]", "sample.byspec2")), byparms["SpectraFiles"]);
        }
    }
}

/*
 * Covers the Preview node and the recalibration it sets up for the Byonic node. A Preview run
 * should leave a recalibrated MGF, summary and detail shortcuts, and a suggested workflow built
 * from a template. Fed back into a Byonic run, that workflow's parameters must shift the precursor
 * m/z values written into the .byspec2 by the fitted linear coefficient. The remaining tests give
 * the Byonic node a fixed coefficient string. Using ReadByspec and the Recalibrate formula, they
 * check which of the precursor and fragment m/z values change for each RecalOption, and that
 * recalibration turns off when the coefficients name another spectrum file.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using LantaRa.Nodes.Host;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.MassSpec;
using Xunit;

namespace LantaRa.Nodes.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// The Preview node writes this file when it finds the workflow template, and its
        /// parameters are read back below.
        /// </summary>
        private const string SuggestedWorkflow = "sample.suggestedByonicSearch.workflow.xml";
        /// <summary>
        /// Recalibration coefficients for sample.mgf, in the tag form that StringUtils reads:
        /// constant, linear and quadratic terms for precursors and for fragments.
        /// </summary>
        private const string Coefficients = "<MSMS_data_file>sample.mgf</MSMS_data_file><precursor_coeff_m00>0.001</precursor_coeff_m00><precursor_coeff_m11>-3E-06</precursor_coeff_m11>"
            + "<precursor_coeff_m22>1E-09</precursor_coeff_m22><fragment_coeff_m00>0</fragment_coeff_m00><fragment_coeff_m11>-5E-06</fragment_coeff_m11><fragment_coeff_m22>0</fragment_coeff_m22>";

        /// <summary>
        /// Applies a quadratic correction, mz + m00 + m11·mz + m22·mz². For mz 1000 with only m11 =
        /// -3e-6, this gives 1000 - 0.003 = 999.997.
        /// </summary>
        private static double Recalibrate(double mz, double m00, double m11, double m22)
        {
            return mz + m00 + m11 * mz + m22 * mz * mz;
        }

        // Precursor m/z and the first peak of each spectrum that the Byonic node wrote into its .byspec2
        private static List<double[]> ReadByspec()
        {
            List<double[]> spectra = new List<double[]>();
            // Rows are ordered by spectrum ID so that index i lines up with the i-th spectrum of
            // the MGF, as the callers assume.
            using (SQLiteConnection connection = MiscUtils.OpenDatabase(Path.Combine("sample.by[2]", "sample.byspec2")))
            using (SQLiteDataReader reader = new SQLiteCommand("SELECT Spectra.ObservedMz, Peaks.PeaksMz FROM Spectra JOIN Peaks ON Spectra.PeaksId = Peaks.Id ORDER BY Spectra.Id", connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    // PeaksMz is a byte blob. BitConverter reads its first eight bytes as a
                    // double, in the machine's byte order, which gives the first peak's m/z.
                    spectra.Add(new[] { reader.GetDouble(0), BitConverter.ToDouble((byte[])reader[1], 0) });
                }
            }
            return spectra;
        }

        [Fact]
        public void PreviewWritesRecalibratedMgfShortcutsAndSuggestedWorkflowThatDrivesARecalibratedSearch()
        {
            NodeHost preview = SampleRun.Create(new PreviewNode());
            // Copies the workflow template into the run folder. Without it no workflow is
            // suggested, as WithoutTemplateNoWorkflowIsSuggested shows.
            File.Copy(Path.Combine(SampleRun.BinDirectory, PreviewNode.ByonicWorkflowTemplateName + ".xml"), PreviewNode.ByonicWorkflowTemplateName + ".xml");
            preview.Run(NodeHost.ReadMgf("sample.mgf"));

            // All eight sample spectra must come back in the recalibrated MGF.
            Assert.Equal(8, NodeHost.ReadMgf("sample.recal.mgf").Count);
            Assert.True(File.Exists("sample_summary.html.lnk"));
            Assert.True(File.Exists("sample_detail.html.lnk"));
            Assert.Contains("***** Suggested Byonic search at: " + Path.GetFullPath(SuggestedWorkflow) + " *****", SampleRun.MessagesOf(preview));
            Dictionary<string, string> suggested = NodeHost.ReadByonicNodeParameters(SuggestedWorkflow).ToDictionary(entry => entry.Key, entry => entry.Value);
            Assert.Equal(Path.GetFullPath("sample.fasta"), suggested["ByonicFastaDatabase"]);
            Assert.Equal("RK", suggested["DigestLetters"]);
            Assert.Equal("C-terminal", suggested["DigestCutterType"]);
            Assert.Equal("Fully specific (fastest)", suggested["DigestType"]);
            Assert.Equal("HCD", suggested["MachineType"]);
            Assert.EndsWith(" ppm", suggested["PrecursorMassTolerance"]);
            Assert.Equal("Recalibration available only for: sample.mgf", suggested["DoNotEdit"]);
            Assert.Contains("<MSMS_data_file>sample.mgf</MSMS_data_file>", suggested["RecalCoeffs"]);
            Assert.Contains("Carbamidomethyl", File.ReadAllText(suggested["ModificationsFile"]));
            // The fitted linear precursor term is read from the suggested coefficients and must
            // fall between -4e-6 and -2e-6.
            double precursorM11 = MiscUtils.ConvertToDouble(StringUtils.FindTagContents(suggested["RecalCoeffs"], "precursor_coeff_m11"), 0);
            Assert.InRange(precursorM11, -4e-6, -2e-6);

            // The suggested workflow, with a recalibration chosen, recalibrates the spectra the Byonic node writes
            List<KeyValuePair<string, string>> workflowParameters = NodeHost.ReadByonicNodeParameters(SuggestedWorkflow);
            // Built from the suggested workflow's own parameters, plus the Byonic directory and a
            // precursor-only recalibration.
            NodeHost byonic = new NodeHost(new ByonicNode(), "sample.mgf", workflowParameters.Concat(new[]
            {
                new KeyValuePair<string, string>("ByonicDirectory", SampleRun.BinDirectory),
                new KeyValuePair<string, string>("RecalOption", "Precursor")
            }));
            // Read separately from the collection passed to Run, so the reference m/z values stay
            // as in the file even if the node changes the spectra it is given.
            MassSpectrumCollection spectra = NodeHost.ReadMgf("sample.mgf");
            byonic.Run(NodeHost.ReadMgf("sample.mgf"));

            List<double[]> written = ReadByspec();
            for (int i = 0; i < spectra.Count; i++)
            {
                double mz = spectra[i].Precursor.MonoisotopicPeakCentroids[0].Position;
                // Only the linear precursor term is expected to apply here, with the constant and
                // quadratic terms taken as 0. Fragment peaks must stay unchanged to nine decimals.
                Assert.Equal(Recalibrate(mz, 0, precursorM11, 0), written[i][0], 9);
                Assert.Equal(spectra[i].PeakCentroids[0].Position, written[i][1], 9);
            }
            // Recalibrating precursors adds the recalibrated mass-error field.
            Assert.Contains("Recalibrated ΔM [ppm]", byonic.Services.CustomDataService.Fields.Select(field => field.DisplayName));
            Assert.Equal(7, byonic.Assignments.Count);
        }

        [Fact]
        public void RecalibrationAppliesTheChosenCoefficients()
        {
            // The DoNotEdit label names sample.mgf, the file being run, so the coefficients apply.
            NodeHost host = SampleRun.Create(new ByonicNode(), "DoNotEdit=" + PreviewNode.RecalibrationRestrictedToLabel + "sample.mgf", "RecalCoeffs=" + Coefficients, "RecalOption=Fragments");
            MassSpectrumCollection spectra = NodeHost.ReadMgf("sample.mgf");
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            List<double[]> written = ReadByspec();
            for (int i = 0; i < spectra.Count; i++)
            {
                Assert.Equal(spectra[i].Precursor.MonoisotopicPeakCentroids[0].Position, written[i][0], 9);
                // With Fragments only, precursors stay as read and each fragment m/z moves by
                // -5e-6 times itself, so 1000 becomes 999.995.
                Assert.Equal(Recalibrate(spectra[i].PeakCentroids[0].Position, 0, -5e-6, 0), written[i][1], 9);
            }
            // Precursors are not recalibrated, so there is no recalibrated mass-error field.
            Assert.DoesNotContain("Recalibrated ΔM [ppm]", host.Services.CustomDataService.Fields.Select(field => field.DisplayName));

            host = SampleRun.Create(new ByonicNode(), "DoNotEdit=" + PreviewNode.RecalibrationRestrictedToLabel + "sample.mgf", "RecalCoeffs=" + Coefficients, "RecalOption=Fragment & Precursor");
            MassSpectrumCollection sent = NodeHost.ReadMgf("sample.mgf");
            host.Run(sent);

            written = ReadByspec();
            double mz = spectra[0].Precursor.MonoisotopicPeakCentroids[0].Position;
            // With both recalibrated, a precursor at 1000 would become 1000 + 0.001 - 0.003 +
            // 0.001 = 999.999.
            Assert.Equal(Recalibrate(mz, 0.001, -3e-6, 1e-9), written[0][0], 9);
            int charge = sent[0].Precursor.Charge;
            // The node also updates the singly charged mass of the spectrum it was given, as mz·z
            // - (z-1)·proton mass. So 999.999 at charge 2 gives 1999.998 - 1.00727663 =
            // 1998.99072337.
            Assert.Equal(written[0][0] * charge - (charge - 1) * 1.00727663, sent[0].Precursor.SinglyChargedMass.Mass, 9);
            Assert.Equal(Recalibrate(spectra[0].PeakCentroids[0].Position, 0, -5e-6, 0), written[0][1], 9);
        }

        [Fact]
        public void RecalibrationTurnsOffForOtherSpectrumFiles()
        {
            // The label names other.mgf while the run is on sample.mgf, so the coefficients are
            // refused and both m/z values stay as read.
            NodeHost host = SampleRun.Create(new ByonicNode(), "DoNotEdit=" + PreviewNode.RecalibrationRestrictedToLabel + "other.mgf", "RecalCoeffs=" + Coefficients, "RecalOption=Fragment & Precursor");
            MassSpectrumCollection spectra = NodeHost.ReadMgf("sample.mgf");
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            Assert.Contains("WARNING: No recalibration parameters available for these input spectra file(s). Recalibration turned OFF.", SampleRun.MessagesOf(host));
            List<double[]> written = ReadByspec();
            Assert.Equal(spectra[0].Precursor.MonoisotopicPeakCentroids[0].Position, written[0][0], 9);
            Assert.Equal(spectra[0].PeakCentroids[0].Position, written[0][1], 9);
        }

        [Fact]
        public void MissingPreviewThrowsTheNodesMessage()
        {
            NodeHost host = SampleRun.Create(new PreviewNode(), "PreviewDirectory=" + Path.GetFullPath("no-preview-here"));
            MagellanProcessingException e = Assert.Throws<MagellanProcessingException>(() => host.Run(NodeHost.ReadMgf("sample.mgf")));
            Assert.StartsWith("ERROR: Standalone Preview not found.", e.Message);
        }

        [Fact]
        public void NoSpectraThrows()
        {
            NodeHost host = SampleRun.Create(new PreviewNode());
            // An empty collection must throw the same error the Byonic node gives when no spectrum
            // is left.
            MagellanProcessingException e = Assert.Throws<MagellanProcessingException>(() => host.Run(new MassSpectrumCollection()));
            Assert.Equal("ERROR: No spectra to search.", e.Message);
        }

        [Fact]
        public void WithoutTemplateNoWorkflowIsSuggested()
        {
            NodeHost host = SampleRun.Create(new PreviewNode());
            host.Run(NodeHost.ReadMgf("sample.mgf"));

            // Without the template in the run folder, the node logs an error but still writes the
            // recalibrated MGF, and no suggested workflow file appears.
            Assert.Contains(SampleRun.MessagesOf(host), message => message.StartsWith("ERROR: Could not find JALVEVO-Byonic Template.xml. Suggested .xml workflow for Byonic search was not generated."));
            Assert.False(File.Exists(SuggestedWorkflow));
            Assert.True(File.Exists("sample.recal.mgf"));
        }
    }
}

/*
 * Checks the conversion helpers the nodes share, without running Byonic or Preview. These are the
 * Java-style properties writer, the index and unit conversions of node parameters, the
 * machine-type numbers for both numberings, the tag and list helpers in StringUtils, the license
 * message and the workflow creator. The private GetMachineTypeAsInt is reached through reflection,
 * so the exceptions it throws arrive wrapped. Parallel test runs are turned off for the whole
 * assembly, since SampleRun changes the process-wide current folder for each run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Kajabity.Tools.Java;
using LantaRa.Nodes.Host;
using Thermo.Magellan.BL.Processing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaRa.Nodes.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ParameterSetFileReadsBackWithJavaPropertyReader()
        {
            string path = Path.GetTempFileName();
            ParameterSet parameterSet = new ParameterSet();
            // Holds CRLF and LF line breaks, the characters =, :, #, !, backslash and space, and a
            // non-ASCII letter, all of which must survive the write and read unchanged.
            string modText = "Carbamidomethyl / +57.021464 @ C | fixed\r\nOxidation / +15.994915 @ M | common2\n% comment: a=b #!\\ \u00e9";
            parameterSet.Set("mod_text", modText);
            parameterSet.Set("DatabaseFiles", @"C:\data\my proteins.fasta");
            // A key with spaces and a value with a leading space must also survive the round trip
            // as written.
            parameterSet.Set("key with spaces", " leading space");
            // Setting DatabaseFiles again replaces the first value, so three keys remain.
            parameterSet.Set("DatabaseFiles", "/data/proteins.fasta");
            parameterSet.WriteToJavaStylePropertiesFile(path);

            Hashtable hashtable = new Hashtable();
            using (FileStream stream = File.OpenRead(path))
            {
                new JavaPropertyReader(hashtable).Parse(stream);
            }

            Assert.Equal(3, hashtable.Count);
            Assert.Equal(modText, hashtable["mod_text"]);
            Assert.Equal("/data/proteins.fasta", hashtable["DatabaseFiles"]);
            Assert.Equal(" leading space", hashtable["key with spaces"]);
        }

        [Fact]
        public void ConvertToIntGivesIndexInTheNodesSubsets()
        {
            Dictionary<string, ProcessingNodeParameter> parameters = NodeHost.BuildParameters(typeof(ByonicNode), new Dictionary<string, string>
            {
                { "DigestType", "Semi specific (slow)" },
                { "MachineType", "Both: HCD & EThcD" },
                { "AddDecoys", "false" }
            });

            // ConvertToInt gives the chosen value's index in the parameter's list: Semi specific
            // is 1 and Both: HCD & EThcD is 10.
            Assert.Equal(1, MiscUtils.ConvertToInt((ReadOnlyStringListParameter)parameters["DigestType"]));
            Assert.Equal(10, MiscUtils.ConvertToInt((ReadOnlyStringListParameter)parameters["MachineType"]));
            // Parameters that are not given keep their defaults, expected here as indexes 0 and 3.
            Assert.Equal(0, MiscUtils.ConvertToInt((ReadOnlyStringListParameter)parameters["DigestCutterType"]));
            Assert.Equal(3, MiscUtils.ConvertToInt((ReadOnlyStringListParameter)parameters["OffByOne"]));
            // Booleans map false to 0 and true to 1. SkipBadSpectra is not given and comes out as
            // 1.
            Assert.Equal(0, MiscUtils.ConvertToInt((BooleanParameter)parameters["AddDecoys"]));
            Assert.Equal(1, MiscUtils.ConvertToInt((BooleanParameter)parameters["SkipBadSpectra"]));
            Assert.Equal(1, MiscUtils.ConvertToInt(ByonicParameterSet.ByonicMassToleranceUnitEnum.ppm));
        }

        [Fact]
        public void WorkflowConversionsGiveBackTheByonicNodesValues()
        {
            // GetMachineTypeAsInt is private, so it is found by reflection. Its bool argument is
            // true here; in the next test it is false, where combined types get other numbers and
            // UVPD is refused.
            MethodInfo getMachineTypeAsInt = typeof(ByonicNode).GetMethod("GetMachineTypeAsInt", BindingFlags.NonPublic | BindingFlags.Instance);
            ByonicNode node = new ByonicNode();
            // Every value the MachineType list offers must survive the round trip to Byonic's
            // number and back through PDWorkflowCreator.
            foreach (string machineType in ((ReadOnlyStringListParameter)NodeHost.BuildParameters(typeof(ByonicNode), new Dictionary<string, string>())["MachineType"]).PossibleValues)
            {
                node.SetParameters(NodeHost.BuildParameters(typeof(ByonicNode), new Dictionary<string, string> { { "MachineType", machineType } }));
                int byonicMachineType = (int)getMachineTypeAsInt.Invoke(node, new object[] { true });
                Assert.Equal(machineType, PDWorkflowCreator.ConvertToFragmentationTypeStringForByonicNode(byonicMachineType));
            }

            // Fixed mappings: cleavage side 1 is N-terminal, specificity 4 is semi specific
            // C-ragged, spectrum selector types 3 and 2 are ETD and HCD, and each unit enum maps
            // back to its name.
            Assert.Equal("N-terminal", PDWorkflowCreator.ConvertToDigestionCleavageSidePD1Point4(1));
            Assert.Equal("Semi specific C-ragged (slow)", PDWorkflowCreator.ConvertToDigestionSpecificityStringPD1Point4(4));
            Assert.Equal("Da", PDWorkflowCreator.ConvertToPPMOrDaString((int)ByonicParameterSet.ByonicMassToleranceUnitEnum.Da));
            Assert.Equal("ppm", PDWorkflowCreator.ConvertToPPMOrDaString((int)ByonicParameterSet.ByonicMassToleranceUnitEnum.ppm));
            Assert.Equal("ETD", PDWorkflowCreator.ConvertToFragmentationTypeStringForSpectrumSelectorNode(3));
            Assert.Equal("HCD", PDWorkflowCreator.ConvertToFragmentationTypeStringForSpectrumSelectorNode(2));
        }

        [Fact]
        public void OlderByonicRefusesNewFragmentationTypesAndRenumbersCombinedOnes()
        {
            MethodInfo getMachineTypeAsInt = typeof(ByonicNode).GetMethod("GetMachineTypeAsInt", BindingFlags.NonPublic | BindingFlags.Instance);
            ByonicNode node = new ByonicNode();
            node.SetParameters(NodeHost.BuildParameters(typeof(ByonicNode), new Dictionary<string, string> { { "MachineType", "Both: HCD & ETD" } }));
            // With false, Both: HCD & ETD comes out as 5.
            Assert.Equal(5, (int)getMachineTypeAsInt.Invoke(node, new object[] { false }));

            node.SetParameters(NodeHost.BuildParameters(typeof(ByonicNode), new Dictionary<string, string> { { "MachineType", "UVPD" } }));
            // Invoke wraps the exception the method throws in a TargetInvocationException, so the
            // message is read from the inner one.
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => getMachineTypeAsInt.Invoke(node, new object[] { false }));
            Assert.Equal("UVPD is only supported in standalone Byonic version 2.9 or later.", e.InnerException.Message);
        }

        [Fact]
        public void TagRules()
        {
            string coefficients = "<MSMS_data_file></MSMS_data_file><precursor_coeff_m00>0.5</precursor_coeff_m00>";
            // Fills the empty tag and leaves the other tags as they are.
            string named = StringUtils.SetTagContents(coefficients, "MSMS_data_file", "a.mgf;b.raw");
            Assert.Equal("a.mgf;b.raw", StringUtils.FindTagContents(named, "MSMS_data_file"));
            Assert.Equal("0.5", StringUtils.FindTagContents(named, "precursor_coeff_m00"));
            // A tag that is absent reads as an empty string, and setting it returns the string
            // unchanged rather than adding it.
            Assert.Equal("", StringUtils.FindTagContents(named, "fragment_coeff_m00"));
            Assert.Equal(coefficients, StringUtils.SetTagContents(coefficients, "fragment_coeff_m00", "1"));

            // Surrounding spaces and the tag pair are removed, leaving the contents. Asking for a
            // different tag than the one present gives null.
            Assert.Equal("42", StringUtils.StripTagFromBeginningAndEnd("  <OverallProgressPercent>42</OverallProgressPercent> ", "OverallProgressPercent"));
            Assert.Null(StringUtils.StripTagFromBeginningAndEnd("<Warning>x</Warning>", "Error"));

            // Byonic writes mass shift lists with '.' decimals, also where PD runs in a ',' culture
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture uses ',' as its decimal separator, so parsing with the current
            // culture would misread 15.994915.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new List<double> { 15.994915, -1.5 }, StringUtils.ParseListOfDoubles("15.994915,-1.5", ','));
                // An entry that does not parse is skipped rather than reported.
                Assert.Equal(new List<double> { 15.994915 }, StringUtils.ParseListOfDoubles("15.994915,x", ','));
            }
            finally
            {
                // The culture is restored even when an assertion fails, since it belongs to the
                // thread and later tests may run on the same thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LicenseMessageGetsInstructions()
        {
            // Only a no-license message gets the registration instructions appended; any other
            // message comes back unchanged.
            Assert.Equal("No valid Byonic license. To get a license, launch standalone Byonic from the Windows Start menu, go to the Help menu, select Register, and follow the instructions.",
                StringUtils.AddSupplementaryInstructionsIfNoValidLicense("No valid Byonic license.", "Byonic"));
            Assert.Equal("Search done.", StringUtils.AddSupplementaryInstructionsIfNoValidLicense("Search done.", "Byonic"));
        }

        [Fact]
        public void SuggestedWorkflowHoldsTheGivenValues()
        {
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".workflow.xml");
            // Three maps are passed: values for the Byonic node, a replacement activation type,
            // and the spectrum file names. Each is written into the copy of the template at
            // output.
            PDWorkflowCreator.Create(Path.Combine(SampleRun.BinDirectory, PreviewNode.ByonicWorkflowTemplateName + ".xml"), output,
                new Dictionary<string, string> { { "DigestLetters", "KR" }, { "RecalCoeffs", "<precursor_coeff_m00>1</precursor_coeff_m00>" } },
                new Dictionary<string, string> { { "UnrecognizedActivationTypeReplacement", "ETD" } },
                new Dictionary<string, string> { { "SpectrumFileNames", "/data/a.mgf" } });

            List<KeyValuePair<string, string>> byonicParameters = NodeHost.ReadByonicNodeParameters(output);
            Assert.Contains(new KeyValuePair<string, string>("DigestLetters", "KR"), byonicParameters);
            Assert.Contains(new KeyValuePair<string, string>("RecalCoeffs", "<precursor_coeff_m00>1</precursor_coeff_m00>"), byonicParameters);
            // A Byonic parameter that is not given keeps the template's value.
            Assert.Contains(new KeyValuePair<string, string>("DigestType", "Fully specific (fastest)"), byonicParameters);
            XDocument workflow = XDocument.Load(output);
            // Workflow nodes without a Guid attribute each hold one parameter, and the test
            // expects their values to be the file name and then the activation replacement, in
            // that order.
            Assert.Equal(new[] { "/data/a.mgf", "ETD" }, workflow.Descendants("WorkflowNode").Where(node => (string)node.Attribute("Guid") == null)
                .Select(node => node.Descendants("ProcessingNodeParameter").Single().Value));
        }
    }
}

/*
 * Helpers shared by the processing nodes. ParameterSet keeps insertion-ordered string settings and
 * writes them as an ASCII Java-style properties file, and PreviewParameterSet seeds one default
 * per key. MiscUtils, StringUtils, FastaUtils and SystemUtils convert parameter values to numbers
 * and text, derive output and working paths from the workflow's result file, write spectra as MGF
 * blocks and launch external programs with quoted arguments. PDWorkflowCreator loads a template
 * workflow XML, overwrites named parameters on three kinds of node, and maps integer codes back to
 * entries of ByonicNode's Subset strings read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace LantaRa.Nodes
{
    #region helper classes
    #region parameter sets

    /// <summary>
    /// Ordered key/value store. The key list fixes the write order and the dictionary holds the
    /// current values, so Set updates both together.
    /// </summary>
    public class ParameterSet
    {
        /// <summary>
        /// Records the order of first insertion. A key that is set again later keeps its original
        /// position.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// A duplicate key only replaces the value and leaves its place in _keys. A null value is
        /// stored as "", so writing never meets null. A null key makes the dictionary throw.
        /// </summary>
        public void Set(string key, string value)
        {
            if (!_values.ContainsKey(key))
            {
                _keys.Add(key);
            }
            _values[key] = value ?? "";
        }

        public void WriteToJavaStylePropertiesFile(string path)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in _keys)
            {
                sb.Append(EscapeForJavaProperties(key, true)).Append('=').Append(EscapeForJavaProperties(_values[key], false)).Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        }

        // Java .properties escaping: line breaks, backslashes, separators and non-ASCII characters
        private static string EscapeForJavaProperties(string str, bool isKey)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                switch (c)
                {
                    // The backslash is doubled so that a literal backslash cannot be read back as
                    // the start of one of the escapes added below.
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\f': sb.Append("\\f"); break;
                    // These characters act as separators or comment markers in properties syntax,
                    // so they get a backslash in keys and values alike.
                    case '=':
                    case ':':
                    case '#':
                    case '!':
                        sb.Append('\\').Append(c); break;
                    // A space ends a key, and readers drop a value's leading whitespace. So every
                    // space in a key, and a value's space at index 0, is escaped, while inner
                    // value spaces stay literal. For example, key "a b" gives "a\ b" and value " x
                    // y" gives "\ x y".
                    case ' ':
                        sb.Append(isKey || i == 0 ? "\\ " : " "); break;
                    default:
                        if (c < 0x20 || c > 0x7e) { sb.Append("\\u").Append(((int)c).ToString("X4")); }
                        else { sb.Append(c); }
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Adds only the tolerance helper on top of the inherited ordered store.
    /// </summary>
    public class ByonicParameterSet : ParameterSet
    {
        // Standalone Byonic's unit numbers, in the order of the node's Subset "Da|ppm"
        public enum ByonicMassToleranceUnitEnum
        {
            Da = 0,
            ppm = 1
        }

        /// <summary>
        /// Splits a framework mass tolerance into its number and the enum. Any unit other than Da
        /// maps to ppm.
        /// </summary>
        public static void ParseMassToleranceParameter(MassToleranceParameter parameter, out double value, out ByonicMassToleranceUnitEnum unit)
        {
            value = parameter.Value.Tolerance;
            unit = parameter.Value.Unit == MassToleranceUnit.Da ? ByonicMassToleranceUnitEnum.Da : ByonicMassToleranceUnitEnum.ppm;
        }
    }

    /// <summary>
    /// Upper-case constants are the property keys and the matching lower-case constants are their
    /// defaults. The constructor sets every pair, so the written file lists all keys even when
    /// nothing else is set.
    /// </summary>
    public class PreviewParameterSet : ParameterSet
    {
        public const string MSFILES = "SpectraFiles";
        public const string msfiles = "";
        public const string DBFILES = "DatabaseFiles";
        public const string dbfiles = "";

        public const string AM = "ArgMod";
        public const string am = "";
        public const string CM = "CysMod";
        public const string cm = "(unknown)";
        public const string LM = "LysMod";
        public const string lm = "";
        public const string CTM = "CTermMod";
        public const string ctm = "";
        public const string NTM = "NTermMod";
        public const string ntm = "";
        public const string ALLCHARGE_CHECKBOX = "AllCharges";
        public const string allcharge_checkbox = "0";
        public const string WILDCARD_CHECKBOX = "Wildcard";
        public const string wildcard_checkbox = "0";
        public const string DIGEST_LETTERS = "DigestLetters";
        public const string digest_letters = "RK";
        public const string DIGEST_TYPE = "DigestType";
        public const string digest_type = "2";
        /// <summary>
        /// The key string is written verbatim, so its casing is exactly what the reader of the file
        /// receives.
        /// </summary>
        public const string DIGEST_SIDE = "digest_side";
        public const string digest_side = "0";

        public const string FIRSTK_EDIT = "FirstK";
        public const string firstk_edit = "";
        public const string FRAG_TYPE = "FragType";
        public const string frag_type = "0";
        public const string OUTPUTFOLDER_TEXT = "OutputFolder";
        public const string outputfolder_text = "";
        public const string RECAL_SPECTRA = "RecalibrateType";
        public const string recal_spectra = "3";
        public const string DEBUG_MODE = "DebugMode";
        public const string debug_checkbox = "0";
        public const string DEBUG_TEXT = "DebugText";
        public const string debug_text = "";

        public const string PHOSPHO_SEARCH = "phospho_search";
        public const string phospho_search = "0";
        public const string PROTEOME_DISCOVERER_VERSION = "ProteomeDiscovererVersion";
        public const string proteome_discoverer_version = "";
        public const string PROTEOME_DISCOVERER_SUGGESTED_BYONIC_WORKFLOW = "ProteomeDiscovererSuggestedByonicWorkflow";
        public const string proteome_discoverer_suggested_byonic_workflow = "";

        /// <summary>
        /// The order of the Set calls fixes the line order in the written file. DIGEST_SIDE comes
        /// last even though it is declared earlier.
        /// </summary>
        public PreviewParameterSet()
        {
            // Default Values should exist for every parameter

            Set(MSFILES, msfiles);
	        Set(DBFILES, dbfiles);
	        Set(AM, am);
	        Set(CM, cm);
	        Set(LM, lm);
	        Set(CTM, ctm);
	        Set(NTM, ntm);
	        Set(ALLCHARGE_CHECKBOX, allcharge_checkbox);
	        Set(WILDCARD_CHECKBOX, wildcard_checkbox);
	        Set(DIGEST_LETTERS, digest_letters);
	        Set(DIGEST_TYPE, digest_type);
	        Set(FIRSTK_EDIT, firstk_edit);
	        Set(FRAG_TYPE, frag_type);
            Set(OUTPUTFOLDER_TEXT, outputfolder_text);
	        Set(RECAL_SPECTRA, recal_spectra); 
	        Set(DEBUG_MODE, debug_checkbox); 
	        Set(DEBUG_TEXT, debug_text);
	        Set(PHOSPHO_SEARCH, phospho_search);
            Set(PROTEOME_DISCOVERER_VERSION, proteome_discoverer_version);
            Set(PROTEOME_DISCOVERER_SUGGESTED_BYONIC_WORKFLOW, proteome_discoverer_suggested_byonic_workflow);
            Set(DIGEST_SIDE, digest_side);
        }
    }
    #endregion
    #region misc classes

    public static class MiscUtils
    {
        /// <summary>
        /// Cap on shortened result-file names, including the three dots that ShortenString appends.
        /// </summary>
        private const int MaxShortenedFileNameLength = 40;

        // Index of the list parameter's value in its Subset
        public static int ConvertToInt(ReadOnlyStringListParameter parameter)
        {
            // Returns -1 when the value is not in PossibleValues. For example, a Subset "Da|ppm"
            // with value "ppm" gives 1.
            return parameter.PossibleValues.IndexOf(parameter.Value);
        }

        public static int ConvertToInt(BooleanParameter parameter)
        {
            return parameter.Value ? 1 : 0;
        }

        public static int ConvertToInt(Enum value)
        {
            // Gives the enum member's underlying number, so ByonicMassToleranceUnitEnum.ppm gives
            // 1. Convert throws if the value does not fit in an int.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInt(string str)
        {
            // Surrounding whitespace is tolerated. Any other non-numeric text throws
            // FormatException, unlike ConvertToDouble.
            return int.Parse(str.Trim(), CultureInfo.InvariantCulture);
        }

        public static double ConvertToDouble(string str, double defaultValue)
        {
            double value;
            // Accepts exponent notation and a '.' decimal point whatever the machine culture.
            // Null, empty or unparsable text returns defaultValue.
            return double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static SQLiteConnection OpenDatabase(string path)
        {
            // The caller owns the returned open connection and must dispose it.
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + path);
            connection.Open();
            return connection;
        }

        public static void ExecuteSQLiteNonQuery(SQLiteConnection connection, string commandText)
        {
            // The command is disposed after it runs, and the connection stays open for further
            // calls.
            using (SQLiteCommand command = new SQLiteCommand(commandText, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public static byte[] GetByteArray(double[] values)
        {
            // Raw memory copy of the array, 8 bytes per value in the machine's byte order, so 3
            // doubles give 24 bytes.
            byte[] bytes = new byte[values.Length * sizeof(double)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static byte[] GetByteArray(float[] values)
        {
            // Same as the double overload, but 4 bytes per value.
            byte[] bytes = new byte[values.Length * sizeof(float)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        // Contents of the file, or "" when no file is given
        public static string ReadTextFile(string path)
        {
            return string.IsNullOrEmpty(path) ? "" : File.ReadAllText(path);
        }

        /// <summary>
        /// Groups values under a key and creates the list on first use. Duplicate values are kept,
        /// in the order they were added.
        /// </summary>
        public static void AddToDictionary<TKey, TValue>(Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
        {
            List<TValue> list;
            if (!dictionary.TryGetValue(key, out list))
            {
                list = new List<TValue>();
                dictionary.Add(key, list);
            }
            list.Add(value);
        }

        // The workflow's result (.msf) file path without its extension
        public static string GetPDResultFileBase(int workflowID, ProcessingServices processingServices)
        {
            // Path.GetFullPath resolves a relative result path against the current directory
            // before the extension is dropped. For example, dir\run.msf becomes the full path of
            // dir\run.
            string resultFilePath = Path.GetFullPath(processingServices.WorkflowRepository.GetWorkflow().ResultFilePath);
            return Path.Combine(Path.GetDirectoryName(resultFilePath), Path.GetFileNameWithoutExtension(resultFilePath));
        }

        public static string GetShortenedPDResultFileNameWithoutExtension(int workflowID, ProcessingServices processingServices)
        {
            // Only the file name part is shortened. A 50-character name becomes its first 37
            // characters plus "...".
            return StringUtils.ShortenString(Path.GetFileName(GetPDResultFileBase(workflowID, processingServices)), MaxShortenedFileNameLength);
        }

        // fileBase + extension, with a counter added while that name is taken
        public static string GetUnusedFilePath(string fileBase, string extension)
        {
            string path = fileBase + extension;
            // Tries fileBase+extension, then fileBase(1)+extension, fileBase(2)+extension and so
            // on, and treats an existing directory as taken too. With run.txt and run(1).txt
            // present it returns run(2).txt. Another process can claim the name between this check
            // and its use.
            for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
            {
                path = fileBase + "(" + i.ToString(CultureInfo.InvariantCulture) + ")" + extension;
            }
            return path;
        }

        // A directory next to the result file, named after it; null when none can be had
        public static string GetUnusedWorkingDirectory(int workflowID, ProcessingServices processingServices, string suffix)
        {
            // The suffix takes the extension's place, so a suffix "_work" gives run_work, then
            // run(1)_work if that is taken.
            string directory = GetUnusedFilePath(GetPDResultFileBase(workflowID, processingServices), suffix);
            // Returns null when the result file's folder is missing. The directory itself is not
            // created here.
            return Directory.Exists(Path.GetDirectoryName(directory)) ? directory : null;
        }

        /// <summary>
        /// Writes one MGF block. Optional fields are left out when their source is absent, and
        /// PEPMASS comes from the first monoisotopic centroid.
        /// </summary>
        public static void WriteSpectrumInMGFFormat(StreamWriter writer, MassSpectrum spectrum, string title)
        {
            writer.WriteLine("BEGIN IONS");
            writer.WriteLine("TITLE=" + title);
            if (spectrum.Precursor != null && spectrum.Precursor.MonoisotopicPeakCentroids != null && spectrum.Precursor.MonoisotopicPeakCentroids.Count > 0)
            {
                // "R" round-trip formatting in the invariant culture keeps full precision and a
                // '.' decimal separator.
                writer.WriteLine("PEPMASS=" + spectrum.Precursor.MonoisotopicPeakCentroids[0].Position.ToString("R", CultureInfo.InvariantCulture));
            }
            if (spectrum.Precursor != null && spectrum.Precursor.Charge > 0)
            {
                // Charge is written as, for example, "2+". A zero or negative charge skips the
                // line.
                writer.WriteLine("CHARGE=" + spectrum.Precursor.Charge.ToString(CultureInfo.InvariantCulture) + "+");
            }
            if (spectrum.Header != null && spectrum.Header.RetentionTimes != null && spectrum.Header.RetentionTimes.Count > 0)
            {
                // The first retention time is multiplied by 60 for RTINSECONDS, so 12.5 becomes
                // 750.
                writer.WriteLine("RTINSECONDS=" + (spectrum.Header.RetentionTimes[0] * 60.0).ToString("R", CultureInfo.InvariantCulture));
            }
            if (spectrum.PeakCentroids != null)
            {
                foreach (MassCentroid peak in spectrum.PeakCentroids)
                {
                    writer.WriteLine(peak.Position.ToString("R", CultureInfo.InvariantCulture) + " " + peak.Intensity.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            writer.WriteLine("END IONS");
            // A blank line separates consecutive blocks.
            writer.WriteLine();
        }
    }

    public static class FastaUtils
    {
        // A protein name as Byonic reports it, made a FASTA description line without its '>'
        public static string AdjustFastaDescriptionLine(string descriptionLine)
        {
            // Null becomes "". Whitespace is trimmed before and after removing every leading '>',
            // so "  >sp|P1 x " gives "sp|P1 x".
            return (descriptionLine ?? "").Trim().TrimStart('>').Trim();
        }
    }

    public static class PDWorkflowCreator
    {
        /// <summary>
        /// Values of a node's ProcessingNodeName attribute that mark the spectrum files and
        /// spectrum selector nodes.
        /// </summary>
        private const string SpectrumFilesNodeName = "SpectrumFilesNode";
        private const string SpectrumSelectorNodeName = "SpectrumSelectorNode";

        // Reads the template workflow, sets the named parameters of its Spectrum Files, Spectrum Selector
        // and JALVEVO-Byonic nodes, and writes the result to outputFilename
        public static void Create(string templateFilename, string outputFilename, Dictionary<string, string> byonicNodeParams, Dictionary<string, string> spectrumSelectorParams, Dictionary<string, string> spectrumFilesParams)
        {
            XDocument workflow = XDocument.Load(templateFilename);
            // ByonicNode is recognised by the Guid in its ProcessingNodeAttribute, compared
            // case-insensitively, rather than by name.
            string byonicNodeGuid = ((ProcessingNodeAttribute)Attribute.GetCustomAttribute(typeof(ByonicNode), typeof(ProcessingNodeAttribute))).Guid.ToString();
            // Every matching node gets the same parameters. Nodes matching none of the three kinds
            // are left untouched.
            foreach (XElement node in workflow.Descendants("WorkflowNode"))
            {
                if (string.Equals((string)node.Attribute("Guid"), byonicNodeGuid, StringComparison.OrdinalIgnoreCase))
                {
                    SetNodeParameters(node, byonicNodeParams);
                }
                else if ((string)node.Attribute("ProcessingNodeName") == SpectrumSelectorNodeName)
                {
                    SetNodeParameters(node, spectrumSelectorParams);
                }
                else if ((string)node.Attribute("ProcessingNodeName") == SpectrumFilesNodeName)
                {
                    SetNodeParameters(node, spectrumFilesParams);
                }
            }
            // An existing file at outputFilename is overwritten.
            workflow.Save(outputFilename);
        }

        private static void SetNodeParameters(XElement node, Dictionary<string, string> parameters)
        {
            // A missing parameters element is created, so new settings always have a parent.
            XElement parametersElement = node.Element("ProcessingNodeParameters");
            if (parametersElement == null)
            {
                parametersElement = new XElement("ProcessingNodeParameters");
                node.Add(parametersElement);
            }
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                // Parameters are matched by exact, case-sensitive Name, and only the first match
                // is updated. An unknown name adds a new element at the end.
                XElement parameterElement = parametersElement.Elements("ProcessingNodeParameter").FirstOrDefault(element => (string)element.Attribute("Name") == parameter.Key);
                if (parameterElement == null)
                {
                    parameterElement = new XElement("ProcessingNodeParameter", new XAttribute("Name", parameter.Key));
                    parametersElement.Add(parameterElement);
                }
                // Setting Value replaces any child content with the text, and LINQ to XML escapes
                // it when saving.
                parameterElement.Value = parameter.Value;
            }
        }

        public static string ConvertToDigestionCleavageSidePD1Point4(int digestCutterType)
        {
            // These converters return the entry at the given position in the Subset of the named
            // ByonicNode field.
            return GetByonicNodeSubsetEntry("DigestCutterType", digestCutterType);
        }

        public static string ConvertToDigestionSpecificityStringPD1Point4(int digestType)
        {
            return GetByonicNodeSubsetEntry("DigestType", digestType);
        }

        // Inverse of ByonicNode.GetMachineTypeAsInt for standalone Byonic 2.9 and later, which numbers
        // every fragmentation type after CID one higher than the node's list
        public static string ConvertToFragmentationTypeStringForByonicNode(int machineType)
        {
            // Codes 0 and 1 both give entry 0, 2 gives entry 1 and 5 gives entry 4.
            return GetByonicNodeSubsetEntry("MachineType", machineType >= 2 ? machineType - 1 : 0);
        }

        public static string ConvertToPPMOrDaString(int unit)
        {
            // Unit 0 or 1 selects the first or second Subset entry, in the order of
            // ByonicMassToleranceUnitEnum.
            return GetByonicNodeSubsetEntry("PrecursorMassTolerance", unit);
        }

        // The activation type that the Spectrum Selector assigns to spectra without a recognized one
        public static string ConvertToFragmentationTypeStringForSpectrumSelectorNode(int machineType)
        {
            // Codes 0 and 1 give CID and 3 to 5 give ETD. Code 2, and any other value, gives HCD.
            switch (machineType)
            {
                case 0:
                case 1:
                    return "CID";
                case 3:
                case 4:
                case 5:
                    return "ETD";
                default:
                    return "HCD";
            }
        }

        private static string GetByonicNodeSubsetEntry(string parameterName, int index)
        {
            // Reads the public field's ParameterInfoAttribute through reflection. A missing field
            // or attribute ends in a NullReferenceException.
            ParameterInfoAttribute parameterInfo = (ParameterInfoAttribute)Attribute.GetCustomAttribute(typeof(ByonicNode).GetField(parameterName), typeof(ParameterInfoAttribute));
            // Both ';' and '|' act as separators, so "Da|ppm" splits into [Da, ppm]. An index
            // outside the entries, including -1, throws IndexOutOfRangeException.
            return parameterInfo.Subset.Split(';', '|')[index];
        }
    }

    public static class StringUtils
    {
        public static string SurroundWithDoubleQuotes(string str)
        {
            // A null str yields just the two quotes.
            return '\"' + str + '\"';
        }

        public static string GetSignedDoubleString(double d)
        {
            String str = "";
            // Adds '+' only for positive values. Negatives already carry '-' and zero gets no
            // sign, so 1.5 gives "+1.5".
            if (d > 0) { str += '+'; }
            str += d.ToString(CultureInfo.InvariantCulture);
            return str;
        }

        public static List<double> ParseListOfDoubles(string str, char separator)
        {
            List<double> list = new List<double>();
            // Entries that fail to parse are skipped, including empty ones between doubled
            // separators. With ',' the text "1,,x,2e3" gives [1, 2000].
            foreach (string s in str.Split(separator))
            {
                double val;
                if (Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                {
                    list.Add(val);
                }
            }
            return list;
        }

        public static string ConvertListToString<T>(IList<T> list, char separator = ',')
        {
            // A null or empty list gives "". A null element would throw on ToString.
            if (list == null || list.Count == 0) { return ""; }

            StringBuilder sb = new StringBuilder();
            sb.Append(list[0].ToString());
            for (int i = 1; i < list.Count; ++i)
            {
                sb.Append(separator).Append(list[i].ToString());
            }
            return sb.ToString();
        }

        public static string ShortenString(string str, int maxLength)
        {
            // maxLength must be at least 3. A shortened result is exactly maxLength long, so 40
            // gives 37 characters plus "...".
            if (str.Length > maxLength) { return str.Substring(0, maxLength - 3) + "..."; }
            return str;
        }

        public static bool IntersectingSets(IList<string> list1, IList<string> list2)
        {
            // True when any string appears in both lists under ordinal equality. A null list gives
            // false.
            bool intersect = false;
            if (list1 != null && list2 != null)
            {
                foreach (string x in list1)
                {
                    foreach (string y in list2)
                    {
                        if (x == y) { intersect = true; break; }
                    }
                }
            }
            return intersect;
        }

        public static string SetTagContents(string xml, string tag, string str)
        {
            string startTag = @"<" + tag + @">";
            string endTag = @"</" + tag + @">";
            // Uses the first occurrence of each tag. Tags carrying attributes, such as <a x="1">,
            // do not match.
            int startIndex = xml.IndexOf(startTag, StringComparison.Ordinal);
            int endIndex = xml.IndexOf(endTag, StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(xml) && startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
            {
                // Keeps both tags and swaps only the text between them, so "<a>old</a>" with "new"
                // gives "<a>new</a>". Without a valid pair the input comes back unchanged.
                return xml.Substring(0, startIndex + startTag.Length) + str + xml.Substring(endIndex);
            }
            return xml;
        }
        public static string FindTagContents(string xml, string tag)
        {
            string startTag = @"<" + tag + @">";
            string endTag = @"</" + tag + @">";
            int startIndex = xml.IndexOf(startTag, StringComparison.Ordinal);
            int endIndex = xml.IndexOf(endTag, StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(xml) && startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
            {
                // Returns the raw, unescaped text between the first pair. Returns "" when the pair
                // is absent or the end tag comes first.
                return xml.Substring(startIndex + startTag.Length, endIndex - (startIndex + startTag.Length));
            }
            else
            {
                return "";
            }
        }

        public static string StripTagFromBeginningAndEnd(string str, string tag)
        {
            string startTag = @"<" + tag + @">";
            string endTag = @"</" + tag + @">";
            // Matching ignores case and surrounding whitespace, so " <B>x</b> " with tag "b" gives
            // "x". Null means the tags are not at both ends.
            str = str.Trim();
            if (str.ToLower().StartsWith(startTag.ToLower()) && str.ToLower().EndsWith(endTag.ToLower()))
            {
                return str.Substring(startTag.Length, str.Length - startTag.Length - endTag.Length);
            }
            else
            {
                return null;
            }
        }

        public static string AddSupplementaryInstructionsIfNoValidLicense(string message, string programName)
        {
            // The greedy .* runs to the last "license" in the message, and .? also consumes one
            // following character, such as a period, which the replacement writes back as '.'.
            // Messages without the phrase come back unchanged.
            var pattern = @"(No valid.*license).?";
            return new Regex(pattern).Replace(message, "$1. To get a license, launch standalone " + programName + " from the Windows Start menu, go to the Help menu, select Register, and follow the instructions.");
        }
    }
    
    public static class SystemUtils
    {
        /// <summary>
        /// Each argument is wrapped in double quotes and followed by a space. UseShellExecute is
        /// off so that redirection is allowed. The caller owns the returned Process and must wait
        /// for it.
        /// </summary>
        public static Process LaunchExe(string exe, IEnumerable<string> arguments, bool redirectStdin = false, DataReceivedEventHandler dataReceivedEventHandler = null)
        {
            StringBuilder argStringSb = new StringBuilder();
            if (arguments != null)
            {
                foreach (string s in arguments)
                {
                    argStringSb.Append(StringUtils.SurroundWithDoubleQuotes(s) + " ");
                }
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(exe, argStringSb.ToString());
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = redirectStdin;
            if (dataReceivedEventHandler != null)
            {
                // Standard output is redirected only when a handler will consume it.
                startInfo.RedirectStandardOutput = true;
            }
            
            var proc = Process.Start(startInfo);
            if (dataReceivedEventHandler != null)
            {
                proc.OutputDataReceived += dataReceivedEventHandler;
                // The handler is attached before BeginOutputReadLine starts the asynchronous line
                // reads, so each line reaches it.
                proc.BeginOutputReadLine();
            }
            return proc;
        }
        public static string LaunchExeAndWaitForExit(string exe, IEnumerable<string> arguments)
        {
            StringBuilder argStringSb = new StringBuilder();
            if (arguments != null)
            {
                foreach (string s in arguments)
                {
                    argStringSb.Append(StringUtils.SurroundWithDoubleQuotes(s) + " ");
                }
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(exe, argStringSb.ToString());
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;

            var proc = Process.Start(startInfo);
            // All of stdout is read before waiting, so a child that fills the pipe buffer cannot
            // stall the wait. Stderr is not redirected.
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output;
        }

        public static string GetRegistryKeyValue(RegistryView registryView, RegistryHive registryHive, string subKeyString, string subKeyValueNameString)
        {
            // registryView picks the 32- or 64-bit view. A missing subkey or value returns null,
            // and any non-string value is converted with ToString.
            var baseRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView);
            var registrySubKey = baseRegistryKey.OpenSubKey(subKeyString);
            if (registrySubKey != null)
            {
                var registrySubKeyValue = registrySubKey.GetValue(subKeyValueNameString);
                if (registrySubKeyValue != null)
                {
                    return registrySubKeyValue.ToString();
                }
            }
            return null;
        }
    }

    // Own copy of the version information, accessed as VersionInfo.Version.
    public class VersionInfo
    {
        /// <summary>
        /// A compile-time constant, so assemblies that reference it embed the value when they are
        /// built.
        /// </summary>
        public const string Version = "1.0.122";
    }
    #endregion
    #endregion
}

namespace IWshRuntimeLibrary
{
    #region Generated code by tlbimp
    /// <summary>
    /// COM interface for shortcut objects. The Guid and the DispIds 1005 and 2001 must match the
    /// type library's interface for calls to bind.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        /// <summary>
        /// TargetPath is marshalled as a BSTR in both directions.
        /// </summary>
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)][DispId(1005)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)][DispId(1005)] set; }
        [DispId(2001)] void Save();
    }

    #endregion
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace LantaRa.Nodes
{
    #region helper classes
    #region parameter sets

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

    public static class StringUtils
    {
        public static string SurroundWithDoubleQuotes(string str)
        {
            return '\"' + str + '\"';
        }

        public static string GetSignedDoubleString(double d)
        {
            String str = "";
            if (d > 0) { str += '+'; }
            str += d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return str;
        }

        public static List<double> ParseListOfDoubles(string str, char separator)
        {
            List<double> list = new List<double>();
            foreach (string s in str.Split(separator))
            {
                double val;
                Double.TryParse(s, out val);
                list.Add(val);
            }
            return list;
        }

        public static string ConvertListToString<T>(IList<T> list, char separator = ',')
        {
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
            if (str.Length > maxLength) { return str.Substring(0, maxLength - 3) + "..."; }
            return str;
        }

        public static bool IntersectingSets(IList<string> list1, IList<string> list2)
        {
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
            int startIndex = xml.IndexOf(startTag, StringComparison.Ordinal);
            int endIndex = xml.IndexOf(endTag, StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(xml) && startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
            {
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
            var pattern = @"(No valid.*license).?";
            return new Regex(pattern).Replace(message, "$1. To get a license, launch standalone " + programName + " from the Windows Start menu, go to the Help menu, select Register, and follow the instructions.");
        }
    }
    
    public static class SystemUtils
    {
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
            ProcessStartInfo startInfo = new ProcessStartInfo(StringUtils.SurroundWithDoubleQuotes(exe), argStringSb.ToString());
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = redirectStdin;
            if (dataReceivedEventHandler != null)
            {
                startInfo.RedirectStandardOutput = true;
            }
            
            var proc = Process.Start(startInfo);
            if (dataReceivedEventHandler != null)
            {
                proc.OutputDataReceived += dataReceivedEventHandler;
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
            ProcessStartInfo startInfo = new ProcessStartInfo(StringUtils.SurroundWithDoubleQuotes(exe), argStringSb.ToString());
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;

            var proc = Process.Start(startInfo);
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output;
        }

        public static string GetRegistryKeyValue(RegistryView registryView, RegistryHive registryHive, string subKeyString, string subKeyValueNameString)
        {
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
        public const string Version = "1.0.122";
    }
    #endregion
    #endregion
}

namespace IWshRuntimeLibrary
{
    #region Generated code by tlbimp
    [ComImport]
    [TypeIdentifier]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)][DispId(1005)] get; [param: In][param: MarshalAs(UnmanagedType.BStr)][DispId(1005)] set; }
        [DispId(2001)] void Save();
    }

    #endregion
}

// Stand-in for standalone Preview (JalveVo-Preview-Console.exe), whose engine is not to be had. "--version" prints
// the build line; "<file.prv> --batchModeLaunch" searches the MGF against the FASTA and reversed decoys with
// PeptideSearch.cs (20 ppm precursor, 30 ppm fragment tolerance) and writes into <OutputFolder>/<name>/ the
// suggested Byonic settings (<name>.byparms), <name>.recal.mgf (unless recalibration is None) and HTML summary and
// detail pages. Modelled: the cysteine modification (0, 45.99, 57.02, 58.01, 71.04 tried when unknown; the most
// confident matches wins, carbamidomethyl on a tie), the static K, R and terminal modifications given, and a
// modification search for Oxidation (M), Deamidated (N, Q) and, when phospho enriched, Phospho (S, T, Y; also in
// the initial search). Confident: a spectrum's best match, a target, PEP <= 0.01. Recalibration: m11 cancels the
// median m/z error (ppm) of the confident precursors, and of their fragments (m00 = m22 = 0). Suggested tolerance:
// |mean| + 3 SD of the errors left after recalibration, at least 5 (precursor) or 10 (fragment) ppm; 10 and 20 ppm
// without confident matches. Ignored: wildcard, all charges, debug, FirstK, specificity (always fully specific),
// ETD/ECD ions (b/y ions are matched; only machine_type follows FragType).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Kajabity.Tools.Java;
using PeptideSearchStandIn;
using static PeptideSearchStandIn.StandInConsole;
using Match = PeptideSearchStandIn.Match;

namespace JalveVoPreviewConsole
{
    /// <summary>
    /// Run loads the settings into _parms, then fills _proteins (targets plus decoys), _spectra and
    /// _titles before any Search; the two lists stay index-aligned, since a spectrum's Id is its
    /// title's index plus one and the detail page relies on that. Each Search builds a new searcher
    /// over this shared state and returns only confident best matches. The cysteine pass is run
    /// first because the modification search and every written file depend on the mass it picks.
    /// Recalibration coefficients and tolerances come from that second search's matches alone.
    /// </summary>
    public class Program
    {
        private static readonly double[] CysteineMasses = { 57.021464, 0.0, 45.987721, 58.005479, 71.037114 };
        private static readonly string[] CysteineNames = { "Carbamidomethyl", "None", "Methylthio", "Carboxymethyl", "Propionamide" };
        private static readonly ModRule Phospho = new ModRule { Name = "Phospho", Mass = 79.966331, Residues = "STY", Kind = ModKind.Common };
        private readonly Hashtable _parms = new Hashtable();
        private readonly List<Spectrum> _spectra = new List<Spectrum>();
        private readonly List<string> _titles = new List<string>();
        private List<Protein> _proteins;

        public static int Main(string[] args)
        {
            return StandInConsole.Run(args, "v2.9.0 (stand-in, mass errors of a b/y ion peptide search)", "Usage: JalveVo-Preview-Console <file.prv> [--batchModeLaunch] | --version", "preview_run_status", path => new Program().Run(path));
        }

        private static string F(double value, string format = "R")
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private string Get(string key, string fallback = "")
        {
            return ((_parms[key] as string) ?? fallback).Trim();
        }

        private int GetInt(string key, int fallback)
        {
            double? value = ParseMass(Get(key));
            return value.HasValue ? (int)Math.Round(value.Value) : fallback;
        }

        // The leading signed number of a setting; null for "(none)", "(unknown)" or ""
        private static double? ParseMass(string text)
        {
            System.Text.RegularExpressions.Match m = Regex.Match(text.Trim(), @"^[-+]?(\d+\.?\d*|\.\d+)");
            return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : (double?)null;
        }

        private void Run(string prvPath)
        {
            Require(File.Exists(prvPath), "Parameter file not found: " + prvPath);
            using (FileStream stream = File.OpenRead(prvPath))
            {
                new JavaPropertyReader(_parms).Parse(stream);
            }
            string mgfPath = Get("SpectraFiles");
            Require(File.Exists(mgfPath), "Spectrum file not found: " + mgfPath);
            List<string> fastaPaths = Get("DatabaseFiles").Split(';', '\n').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            Require(fastaPaths.Count > 0, "No protein database given.");
            fastaPaths.ForEach(p => Require(File.Exists(p), "Protein database not found: " + p));
            _proteins = Fasta.Read(fastaPaths);
            Require(_proteins.Any(p => !p.IsDecoy), "No proteins in the protein database.");
            _proteins = Fasta.AddDecoys(_proteins);
            ReadMgf(mgfPath);
            Require(_spectra.Count > 0, "No spectra in " + mgfPath);

            // Initial search: each cysteine mass to try, with the static modifications given
            List<ModRule> statics = new[] { StaticRule(Get("LysMod"), "K"), StaticRule(Get("ArgMod"), "R"), StaticRule(Get("NTermMod"), "n"), StaticRule(Get("CTermMod"), "c") }
                .Where(r => r != null).ToList();
            List<ModRule> phospho = GetInt("phospho_search", 0) == 1 ? new List<ModRule> { Phospho } : new List<ModRule>();
            string cysText = Get("CysMod", "(unknown)");
            double[] cys = cysText.StartsWith("(unknown)", StringComparison.OrdinalIgnoreCase) ? CysteineMasses : new[] { ParseMass(cysText) ?? 0.0 };
            int[] cysCounts = new int[cys.Length];
            Tag("ProgressTitle", "Running initial search");
            for (int i = 0; i < cys.Length; i++)
            {
                cysCounts[i] = Search(statics.Concat(CysteineRule(cys[i])).Concat(phospho).ToList(), 100 * i / cys.Length, 100 * (i + 1) / cys.Length).Count;
                Console.WriteLine("Cysteine +" + F(cys[i]) + ": " + cysCounts[i] + " confident matches");
            }
            double cysMass = cys[Array.IndexOf(cysCounts, cysCounts.Max())];

            // Modification search: the cysteine mass kept, with common variable modifications
            Tag("ProgressTitle", "Running modification search");
            List<ModRule> variable = new List<ModRule>
            {
                new ModRule { Name = "Oxidation", Mass = 15.994915, Residues = "M", Kind = ModKind.Common },
                new ModRule { Name = "Deamidated", Mass = 0.984016, Residues = "NQ", Kind = ModKind.Common }
            }.Concat(phospho).ToList();
            List<Match> matches = Search(statics.Concat(CysteineRule(cysMass)).Concat(variable).ToList(), 0, 100);
            if (matches.Count == 0)
            {
                Tag("Warning", "No confident matches: no recalibration, default tolerances suggested.");
            }

            // Mass errors (m/z, ppm), the coefficients that cancel their medians, and the tolerances left
            int recalType = GetInt("RecalibrateType", 3);
            List<double> precursorErrors = matches.Select(PrecursorErrorPpm).ToList();
            List<double> fragmentErrors = matches.SelectMany(m => m.Fragments.Select(f => f.ErrorPpm)).ToList();
            double precursorShift = Median(precursorErrors), fragmentShift = Median(fragmentErrors);
            double[] precursorCoeffs = { 0.0, -precursorShift / (1e6 + precursorShift), 0.0 };
            double[] fragmentCoeffs = { 0.0, -fragmentShift / (1e6 + fragmentShift), 0.0 };
            double precursorTolerance = Tolerance(precursorErrors, (recalType & 2) != 0 ? precursorShift : 0.0, 5.0, 10.0);
            double fragmentTolerance = Tolerance(fragmentErrors, (recalType & 1) != 0 ? fragmentShift : 0.0, 10.0, 20.0);
            List<ModRule> found = variable.Where(r => matches.Any(m => m.Mods.Any(s => s.Rule == r))).ToList();
            string modText = string.Join("\n", CysteineRule(cysMass).Concat(statics).Select(r => ModLine(r, "fixed")).Concat(found.Select(r => ModLine(r, "common2"))));
            string coeffs = "<MSMS_data_file></MSMS_data_file>" + string.Concat(new[] { "precursor", "fragment" }.SelectMany((kind, k) => Enumerable.Range(0, 3)
                .Select(j => "<" + kind + "_coeff_m" + j + j + ">" + F((k == 0 ? precursorCoeffs : fragmentCoeffs)[j]) + "</" + kind + "_coeff_m" + j + j + ">")));

            string name = Path.GetFileNameWithoutExtension(prvPath);
            string folder = Path.Combine(Get("OutputFolder", Path.GetDirectoryName(Path.GetFullPath(prvPath))), name);
            Directory.CreateDirectory(folder);
            WriteProperties(Path.Combine(folder, name + ".byparms"), new[]
            {
                "DigestLetters", Get("DigestLetters", "RK"), "DigestCutterType", GetInt("digest_side", 0).ToString(CultureInfo.InvariantCulture),
                "DigestType", GetInt("DigestType", 2).ToString(CultureInfo.InvariantCulture), "machine_type", GetInt("FragType", 0) == 1 ? "3" : "2",
                "precursor_mass_error", F(precursorTolerance, "0.0"), "precursor_unit", "1", "fragment_mass_error", F(fragmentTolerance, "0.0"), "fragment_unit", "1",
                "common_max", "2", "mod_text", modText, "recal_coeffs", coeffs
            });
            if (recalType != 0)
            {
                WriteRecalibratedMgf(mgfPath, Path.Combine(folder, name + ".recal.mgf"), recalType, precursorCoeffs, fragmentCoeffs);
            }

            string summary = Row("Spectrum file", mgfPath) + Row("Protein database", string.Join("; ", fastaPaths)) + Row("Spectra", _spectra.Count)
                + Row("Confident matches (PEP <= 0.01)", matches.Count) + Row("Cysteine masses tried: confident matches", string.Join(", ", cys.Select((c, i) => "+" + F(c) + ": " + cysCounts[i])))
                + Row("Cysteine modification", CysteineName(cysMass) + " +" + F(cysMass))
                + Row("Common modifications found", found.Count == 0 ? "none" : string.Join(", ", found.Select(r => r.Name + " (" + matches.Count(m => m.Mods.Any(s => s.Rule == r)) + " matches)")))
                + Row("Median precursor error [ppm]", F(precursorShift, "0.00")) + Row("Median fragment error [ppm]", F(fragmentShift, "0.00"))
                + Row("Precursor coefficients m00, m11, m22", string.Join(", ", precursorCoeffs.Select(c => F(c))))
                + Row("Fragment coefficients m00, m11, m22", string.Join(", ", fragmentCoeffs.Select(c => F(c))))
                + Row("Recalibrated", new[] { "None", "Fragments", "Precursor", "Fragment & Precursor" }[recalType & 3])
                + Row("Suggested tolerances", "precursor " + F(precursorTolerance, "0.0") + " ppm, fragment " + F(fragmentTolerance, "0.0") + " ppm");
            WriteHtml(Path.Combine(folder, name + "_summary.html"), "Preview summary: " + name, summary);
            string detail = "<tr><th>Spectrum</th><th>z</th><th>Peptide</th><th>Protein</th><th>PEP</th><th>Precursor error [ppm]</th><th>Fragments</th><th>Median fragment error [ppm]</th></tr>\n"
                + string.Concat(matches.Select(m => Row(_titles[m.Spectrum.Id - 1], m.Charge, Sequence(m), m.Peptide.Occurrences.First(o => !o.Protein.IsDecoy).Protein.Name.Split(' ')[0],
                    F(m.PEP, "0.##E+0"), F(PrecursorErrorPpm(m), "0.00"), m.Fragments.Count, F(Median(m.Fragments.Select(f => f.ErrorPpm).ToList()), "0.00"))));
            WriteHtml(Path.Combine(folder, name + "_detail.html"), "Preview detail: " + name, detail);
        }

        // The confident best matches of all spectra, printing progress from one percentage to another
        private List<Match> Search(List<ModRule> mods, int fromPercent, int toPercent)
        {
            Digestion digestion = new Digestion { Letters = Get("DigestLetters", "RK").ToUpperInvariant(), CutterType = GetInt("digest_side", 0), DigestType = GetInt("DigestType", 2) };
            PeptideSearcher searcher = new PeptideSearcher(new SearchSettings { PrecursorTolerance = 20.0, FragmentTolerance = 30.0, Mods = mods, Digestion = digestion }, _proteins);
            List<Match> confident = new List<Match>();
            int percent = -1;
            for (int i = 0; i < _spectra.Count; i++)
            {
                Match best = searcher.Search(_spectra[i]).FirstOrDefault();
                if (best != null && !best.Peptide.IsDecoy && best.PEP <= 0.01)
                {
                    confident.Add(best);
                }
                int now = fromPercent + (toPercent - fromPercent) * (i + 1) / _spectra.Count;
                if (now != percent)
                {
                    Tag("ProgressPercent", percent = now);
                }
            }
            return confident;
        }

        private static double PrecursorErrorPpm(Match m)
        {
            return Mass.Ppm(m.Spectrum.PrecursorMz, m.CalculatedMass / m.Charge + Mass.Proton);
        }

        private static bool IsPeakLine(string line)
        {
            return line.Length > 0 && (char.IsDigit(line[0]) || line[0] == '.');
        }

        // The spectra with a precursor m/z and their titles; charges from CHARGE, else 2 and 3
        private void ReadMgf(string path)
        {
            foreach (string block in Regex.Split(File.ReadAllText(path), @"^\s*BEGIN IONS\s*$", RegexOptions.Multiline).Skip(1))
            {
                List<string> lines = block.Split('\n').Select(l => l.Trim()).TakeWhile(l => l != "END IONS").ToList();
                Func<string, string> value = key => lines.Where(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(key.Length + 1)).FirstOrDefault() ?? "";
                List<double[]> peaks = lines.Where(IsPeakLine).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray()).ToList();
                int[] charges = Regex.Matches(value("CHARGE"), @"\d+").Cast<System.Text.RegularExpressions.Match>().Select(c => int.Parse(c.Value, CultureInfo.InvariantCulture)).Where(z => z > 0).ToArray();
                Spectrum spectrum = new Spectrum
                {
                    Id = _spectra.Count + 1,
                    PrecursorMz = ParseMass(value("PEPMASS")) ?? 0.0,
                    Charges = charges.Length > 0 ? charges : new[] { 2, 3 },
                    Mz = peaks.Select(p => p[0]).ToArray(),
                    Intensity = peaks.Select(p => p.Length > 1 ? (float)p[1] : 1f).ToArray()
                };
                if (spectrum.PrecursorMz > 0)
                {
                    _spectra.Add(spectrum);
                    _titles.Add(value("TITLE").Length > 0 ? value("TITLE") : "index " + spectrum.Id);
                }
            }
        }

        // The input MGF, line for line, with PEPMASS (status 2, 3) and peak m/z (status 1, 3) recalibrated
        private static void WriteRecalibratedMgf(string input, string output, int status, double[] precursor, double[] fragment)
        {
            bool inside = false;
            using (StreamWriter writer = new StreamWriter(output))
            {
                foreach (string line in File.ReadLines(input))
                {
                    string t = line.Trim();
                    inside = t == "BEGIN IONS" || (inside && t != "END IONS");
                    bool pepmass = inside && t.StartsWith("PEPMASS=", StringComparison.OrdinalIgnoreCase) && (status & 2) != 0;
                    bool peak = inside && IsPeakLine(t) && (status & 1) != 0;
                    writer.WriteLine(pepmass ? "PEPMASS=" + RecalibrateFirst(t.Substring(8), precursor) : peak ? RecalibrateFirst(t, fragment) : line);
                }
            }
        }

        // mz' = mz + m00 + m11 mz + m22 mz^2 on the first number of the text
        private static string RecalibrateFirst(string text, double[] c)
        {
            int end = text.IndexOfAny(new[] { ' ', '\t' });
            double mz = double.Parse(end < 0 ? text : text.Substring(0, end), CultureInfo.InvariantCulture);
            return F(mz + c[0] + c[1] * mz + c[2] * mz * mz) + (end < 0 ? "" : text.Substring(end));
        }

        // A static modification named by its label in brackets ("+8.014199 (SILAC)"), else "Custom"
        private static ModRule StaticRule(string text, string residue)
        {
            double mass = ParseMass(text) ?? 0.0;
            string label = Regex.Replace(Regex.Match(text, @"\(([^)]*)\)").Groups[1].Value, @"[/%#@|]", "").Trim();
            return mass == 0.0 ? null : new ModRule { Name = label.Length > 0 ? label : "Custom", Mass = mass, Residues = residue, Kind = ModKind.Fixed };
        }

        private static IEnumerable<ModRule> CysteineRule(double mass)
        {
            return mass == 0.0 ? new ModRule[0] : new[] { new ModRule { Name = CysteineName(mass), Mass = mass, Residues = "C", Kind = ModKind.Fixed } };
        }

        private static string CysteineName(double mass)
        {
            int i = Array.FindIndex(CysteineMasses, m => Math.Abs(m - mass) < 0.001);
            return i >= 0 ? CysteineNames[i] : "Custom";
        }

        // "Name / +mass @ residues | type", the termini as NTerm and CTerm
        private static string ModLine(ModRule rule, string type)
        {
            IEnumerable<string> residues = rule.Residues.Select(r => r == 'n' ? "NTerm" : r == 'c' ? "CTerm" : r.ToString());
            return rule.Name + " / " + (rule.Mass >= 0 ? "+" : "") + F(rule.Mass, "0.######") + " @ " + string.Join(", ", residues) + " | " + type;
        }

        private static double Median(List<double> values)
        {
            List<double> sorted = values.OrderBy(v => v).ToList();
            int n = sorted.Count;
            return n == 0 ? 0.0 : n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        }

        // |mean| + 3 SD of the errors less the shift recalibrated away, rounded up to 0.1, at least the floor; the default without errors
        private static double Tolerance(List<double> errors, double shift, double floor, double fallback)
        {
            if (errors.Count == 0)
            {
                return fallback;
            }
            List<double> left = errors.Select(e => e - shift).ToList();
            double mean = left.Average();
            double sd = left.Count < 2 ? 0.0 : Math.Sqrt(left.Sum(e => (e - mean) * (e - mean)) / (left.Count - 1));
            return Math.Max(floor, Math.Ceiling((Math.Abs(mean) + 3 * sd) * 10) / 10);
        }

        // The peptide with each modification in brackets after its residue (N-terminal ones first)
        private static string Sequence(Match m)
        {
            string s = m.Peptide.Sequence;
            return string.Concat(Enumerable.Range(0, s.Length + 2).Select(pos => (pos >= 1 && pos <= s.Length ? s[pos - 1].ToString() : "")
                + string.Concat(m.Mods.Where(x => x.Position == pos).Select(x => "[" + (x.Rule.Mass >= 0 ? "+" : "") + F(x.Rule.Mass, "0.###") + "]"))));
        }

        // Java .properties from key, value pairs: backslash, line breaks, tab, = : # !, a leading space and non-ASCII escaped
        private static void WriteProperties(string path, string[] pairs)
        {
            StringBuilder sb = new StringBuilder("# Byonic settings suggested by Preview\n");
            for (int k = 0; k < pairs.Length; k += 2)
            {
                sb.Append(pairs[k]).Append('=');
                for (int i = 0; i < pairs[k + 1].Length; i++)
                {
                    char c = pairs[k + 1][i];
                    sb.Append(c == '\\' ? "\\\\" : c == '\n' ? "\\n" : c == '\r' ? "\\r" : c == '\t' ? "\\t" : "=:#!".IndexOf(c) >= 0 || (c == ' ' && i == 0) ? "\\" + c
                        : c < 0x20 || c > 0x7e ? "\\u" + ((int)c).ToString("X4", CultureInfo.InvariantCulture) : c.ToString());
                }
                sb.Append('\n');
            }
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        }

        private static string Row(params object[] cells)
        {
            return "<tr>" + string.Concat(cells.Select(c => "<td>" + WebUtility.HtmlEncode(Convert.ToString(c, CultureInfo.InvariantCulture)) + "</td>")) + "</tr>\n";
        }

        private static void WriteHtml(string path, string title, string rows)
        {
            string t = WebUtility.HtmlEncode(title);
            File.WriteAllText(path, "<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>" + t + "</title></head>\n<body>\n<h1>" + t + "</h1>\n<table border=\"1\">\n" + rows + "</table>\n</body>\n</html>\n");
        }
    }
}

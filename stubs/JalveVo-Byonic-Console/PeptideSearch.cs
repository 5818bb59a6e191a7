// A small peptide search shared by the stand-ins for standalone Byonic and Preview: FASTA, reversed decoys,
// digestion on the C- (0) or N-terminal (1) side of given letters with missed cleavages (-1 = any; a protein's
// first residue is always optional), fixed/common/rare modifications on residues and termini, at most one
// N-glycan on N of N-X-S/T (X not P), precursor tolerance in Da or ppm, b/y ions (1+, and 2+ for 3+
// precursors) within the fragment tolerance. Not modelled: non-, semi- and ragged specificity (all fully
// specific), fragmentation types, neutral losses, isotope errors, wildcards. Score: 10 per matched ion plus
// up to 10 for its intensity; PEP: binomial chance of matching as many ions at random, times the candidates
// tried, in [1e-30, 1].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PeptideSearchStandIn
{
    // What both stand-ins do alike on the console: "--version", one <Error> line and a non-zero exit on
    // failure, and a closing status tag on success
    public static class StandInConsole
    {
        public static int Run(string[] args, string buildInfo, string usage, string statusTag, Action<string> run)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            if (args.Contains("--version"))
            {
                Console.WriteLine("Build info: " + buildInfo);
                return 0;
            }
            try
            {
                string path = args.FirstOrDefault(a => !a.StartsWith("--"));
                Require(path != null, usage);
                run(path);
                Console.WriteLine("<" + statusTag + ">success</" + statusTag + ">");
                return 0;
            }
            catch (Exception e)
            {
                Tag("Error", e.Message);
                return 1;
            }
        }

        public static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static void Tag(string tag, object text)
        {
            Console.WriteLine("<" + tag + ">" + text.ToString().Replace('\r', ' ').Replace('\n', ' ') + "</" + tag + ">");
        }
    }

    public static class Mass
    {
        public const double Proton = 1.007276;
        public const double Water = 18.010565;
        private const string Letters = "GASPVTCLINDQKEMHFRYWUOJ";
        private static readonly double[] Values =
        {
            57.021464, 71.037114, 87.032028, 97.052764, 99.068414, 101.047679, 103.009185, 113.084064,
            113.084064, 114.042927, 115.026943, 128.058578, 128.094963, 129.042593, 131.040485, 137.058912,
            147.068414, 156.101111, 163.063329, 186.079313, 150.953636, 237.147727, 113.084064
        };

        // Monoisotopic residue mass; NaN for X, B, Z
        public static double Residue(char aa)
        {
            int i = Letters.IndexOf(aa);
            return i < 0 ? double.NaN : Values[i];
        }

        // Tolerance in Da at a mass; unit 0 = Da, 1 = ppm
        public static double Tolerance(double mass, double tolerance, int unit)
        {
            return unit == 1 ? Math.Abs(mass) * tolerance * 1e-6 : tolerance;
        }

        public static double Ppm(double observed, double theoretical)
        {
            return (observed - theoretical) / theoretical * 1e6;
        }
    }

    public class Protein
    {
        public int Id;          // 1-based, in reading order
        public string Name;     // FASTA description line without '>'
        public string Sequence;
        public bool IsDecoy;
    }

    public static class Fasta
    {
        public const string DecoyPrefix = "Reverse_";

        // Reads FASTA files; entries named with the decoy prefix are decoys
        public static List<Protein> Read(IEnumerable<string> paths)
        {
            List<Protein> proteins = new List<Protein>();
            foreach (string path in paths)
            {
                StringBuilder sequence = new StringBuilder();
                string name = null;
                foreach (string line in File.ReadLines(path).Concat(new[] { ">" }))
                {
                    if (!line.StartsWith(">"))
                    {
                        sequence.Append(line.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
                        continue;
                    }
                    if (name != null && sequence.Length > 0)
                    {
                        proteins.Add(new Protein { Id = proteins.Count + 1, Name = name, Sequence = sequence.ToString(), IsDecoy = name.StartsWith(DecoyPrefix) });
                    }
                    name = line.Substring(1).Trim();
                    sequence.Clear();
                }
            }
            return proteins;
        }

        // The proteins followed by a reversed decoy of each target
        public static List<Protein> AddDecoys(List<Protein> proteins)
        {
            List<Protein> all = new List<Protein>(proteins);
            all.AddRange(proteins.Where(p => !p.IsDecoy).Select((p, i) => Reverse(p, proteins.Count + i + 1)));
            return all;
        }

        public static Protein Reverse(Protein target, int id)
        {
            return new Protein { Id = id, Name = DecoyPrefix + target.Name, Sequence = new string(target.Sequence.Reverse().ToArray()), IsDecoy = true };
        }
    }

    public enum ModKind
    {
        Fixed,
        Common,
        Rare,
        Glycan
    }

    public class ModRule
    {
        private static readonly Regex ModLine = new Regex(@"^([^/%#]+)/\s*([-+]?[\d.]+)\s*@([^|]*)\|?\s*(\w*)");
        private static readonly Regex GlycanLine = new Regex(@"^([^%#]+)%\s*([-+]?[\d.]+)");
        public string Name;
        public double Mass;
        public string Residues = "";    // one-letter codes; 'n' = peptide N-terminus, 'c' = C-terminus
        public bool ProteinTerminal;    // only at the protein's own terminus
        public ModKind Kind;
        public string Composition = ""; // of a glycan

        // "Name / +mass @ residues | fixed|common...|rare..." lines, e.g. "Oxidation / +15.994915 @ M | common2"
        // and glycan lines "Composition % mass"; other lines are ignored
        public static List<ModRule> Parse(string modText, string glycanText)
        {
            List<ModRule> rules = new List<ModRule>();
            foreach (System.Text.RegularExpressions.Match m in (modText ?? "").Split('\n').Select(l => ModLine.Match(l.Trim())).Where(m => m.Success))
            {
                string type = m.Groups[4].Value.ToLowerInvariant();
                ModRule rule = new ModRule { Name = m.Groups[1].Value.Trim(), Mass = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) };
                rule.Kind = type.StartsWith("common") ? ModKind.Common : type.StartsWith("rare") ? ModKind.Rare : ModKind.Fixed;
                foreach (string token in m.Groups[3].Value.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = token.ToLowerInvariant().Replace("-", "");
                    rule.ProteinTerminal |= t == "protein";
                    rule.Residues += t == "nterm" || t == "cterm" ? t.Substring(0, 1) : new string(token.Where(char.IsUpper).ToArray());
                }
                rules.Add(rule);
            }
            foreach (System.Text.RegularExpressions.Match m in (glycanText ?? "").Split('\n').Select(l => GlycanLine.Match(l.Trim())).Where(m => m.Success))
            {
                string composition = m.Groups[1].Value.Trim();
                rules.Add(new ModRule { Name = composition, Composition = composition, Mass = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), Residues = "N", Kind = ModKind.Glycan });
            }
            return rules.Where(r => r.Residues.Length > 0).ToList();
        }

        // Peptide positions (0 = N-term, 1..n residues, n+1 = C-term) this rule may modify
        public List<int> Sites(Peptide peptide)
        {
            string s = peptide.Sequence;
            List<int> sites = new List<int>();
            if (Residues.Contains('n') && (!ProteinTerminal || peptide.Occurrences.Any(o => o.Start <= 2)))
            {
                sites.Add(0);
            }
            for (int i = 0; i < s.Length; i++)
            {
                bool sequon = i + 2 < s.Length && s[i + 1] != 'P' && (s[i + 2] == 'S' || s[i + 2] == 'T');
                if (Residues.IndexOf(s[i]) >= 0 && (Kind != ModKind.Glycan || sequon))
                {
                    sites.Add(i + 1);
                }
            }
            if (Residues.Contains('c') && (!ProteinTerminal || peptide.Occurrences.Any(o => o.End == o.Protein.Sequence.Length)))
            {
                sites.Add(s.Length + 1);
            }
            return sites;
        }
    }

    public class ModSite
    {
        public ModRule Rule;
        public int Position;    // 0 = N-term, 1..n residues, n+1 = C-term
    }

    public class Occurrence
    {
        public Protein Protein;
        public int Start;       // 1-based, inclusive
        public int End;
    }

    public class Peptide
    {
        public string Sequence;
        public int MissedCleavages;
        public double ResidueMass;
        public List<Occurrence> Occurrences = new List<Occurrence>();

        public bool IsDecoy
        {
            get { return Occurrences.All(o => o.Protein.IsDecoy); }
        }
    }

    public class Digestion
    {
        public string Letters = "RK";
        public int CutterType;          // 0 = C-terminal side, 1 = N-terminal side
        public int DigestType = 2;      // "Non specific;Semi specific;Fully specific;Semi specific N-ragged;Semi specific C-ragged": all fully specific here
        public int MaxMissedCleavages = 2;
        public int MinLength = 4;
        public double MaxMass = 10000;

        // The unique peptides with every place they occur
        public List<Peptide> Digest(IEnumerable<Protein> proteins)
        {
            Dictionary<string, Peptide> peptides = new Dictionary<string, Peptide>();
            foreach (Protein protein in proteins)
            {
                string s = protein.Sequence;
                int[] cuts = Enumerable.Range(0, s.Length + 1).Where(i => i <= 1 || i == s.Length || IsCut(s, i)).ToArray();
                for (int a = 0; a < cuts.Length - 1; a++)
                {
                    for (int b = a + 1; b < cuts.Length; b++)
                    {
                        string sequence = s.Substring(cuts[a], cuts[b] - cuts[a]);
                        int missed = MissedCleavagesOf(sequence);
                        double mass = sequence.Sum(Mass.Residue);
                        if ((MaxMissedCleavages >= 0 && missed > MaxMissedCleavages) || mass > MaxMass)
                        {
                            break;
                        }
                        Peptide peptide;
                        if (sequence.Length >= MinLength && !double.IsNaN(mass) && !peptides.TryGetValue(sequence, out peptide))
                        {
                            peptides.Add(sequence, peptide = new Peptide { Sequence = sequence, MissedCleavages = missed, ResidueMass = mass });
                        }
                        if (peptides.TryGetValue(sequence, out peptide))
                        {
                            peptide.Occurrences.Add(new Occurrence { Protein = protein, Start = cuts[a] + 1, End = cuts[b] });
                        }
                    }
                }
            }
            return peptides.Values.ToList();
        }

        // A cleavage site between s[i - 1] and s[i]
        private bool IsCut(string s, int i)
        {
            return Letters.IndexOf(CutterType == 1 ? s[i] : s[i - 1]) >= 0;
        }

        public int MissedCleavagesOf(string sequence)
        {
            return Enumerable.Range(1, Math.Max(0, sequence.Length - 1)).Count(i => IsCut(sequence, i));
        }
    }

    public class Spectrum
    {
        public int Id;
        public double PrecursorMz;
        public int[] Charges;       // each is tried
        public double[] Mz;
        public float[] Intensity;
    }

    public class FragmentMatch
    {
        public string Ion;          // "b3", "y5", "y7++"
        public double TheoreticalMz;
        public double ObservedMz;
        public double Intensity;
        public double ErrorPpm;
    }

    public class Match
    {
        public Spectrum Spectrum;
        public Peptide Peptide;
        public List<ModSite> Mods;      // fixed and variable, by position
        public int Charge;
        public double CalculatedMass;   // neutral
        public double ObservedMass;     // neutral: (PrecursorMz - proton) * charge
        public double MassErrorPpm;
        public double Score;
        public double DeltaScoreSeq;    // minus the best score of another sequence (the score when none)
        public double DeltaScoreSeqMod; // minus the best score of the same sequence otherwise modified (the score when none)
        public double PEP;
        public int IonsTried;
        public List<FragmentMatch> Fragments;
    }

    public class SearchSettings
    {
        public double PrecursorTolerance = 10;
        public int PrecursorUnit = 1;       // 0 = Da, 1 = ppm
        public double FragmentTolerance = 20;
        public int FragmentUnit = 1;
        public List<ModRule> Mods = new List<ModRule>();
        public int CommonMax = 2;
        public int RareMax = 1;
        public int Top = 5;                 // matches kept per spectrum
        public Digestion Digestion = new Digestion();
    }

    public class PeptideSearcher
    {
        private const int MaxVariantsPerPeptide = 256;
        private readonly SearchSettings _settings;
        private readonly List<Match> _variants = new List<Match>();   // peptides with modifications placed, by mass
        private readonly double[] _masses;

        public PeptideSearcher(SearchSettings settings, IEnumerable<Protein> proteins)
        {
            _settings = settings;
            Peptides = settings.Digestion.Digest(proteins);
            foreach (Peptide peptide in Peptides)
            {
                List<ModSite> fixedMods = new List<ModSite>(), sites = new List<ModSite>();
                foreach (ModRule rule in settings.Mods)
                {
                    (rule.Kind == ModKind.Fixed ? fixedMods : sites).AddRange(rule.Sites(peptide).Select(p => new ModSite { Rule = rule, Position = p }));
                }
                AddVariants(peptide, sites, 0, fixedMods, peptide.ResidueMass + Mass.Water + fixedMods.Sum(m => m.Rule.Mass), _variants.Count);
            }
            _variants.Sort((x, y) => x.CalculatedMass.CompareTo(y.CalculatedMass));
            _masses = _variants.Select(v => v.CalculatedMass).ToArray();
        }

        public List<Peptide> Peptides { get; private set; }

        // Every choice of variable sites on distinct positions within common_max, rare_max and one glycan
        private void AddVariants(Peptide peptide, List<ModSite> sites, int from, List<ModSite> mods, double mass, int firstOfPeptide)
        {
            if (_variants.Count - firstOfPeptide >= MaxVariantsPerPeptide)
            {
                return;
            }
            _variants.Add(new Match { Peptide = peptide, Mods = mods.OrderBy(m => m.Position).ToList(), CalculatedMass = mass });
            for (int i = from; i < sites.Count; i++)
            {
                ModKind kind = sites[i].Rule.Kind;
                int limit = kind == ModKind.Common ? _settings.CommonMax : kind == ModKind.Rare ? _settings.RareMax : 1;
                if (mods.Count(m => m.Rule.Kind == kind) < limit && !mods.Any(m => m.Position == sites[i].Position && m.Rule.Kind != ModKind.Fixed))
                {
                    mods.Add(sites[i]);
                    AddVariants(peptide, sites, i + 1, mods, mass + sites[i].Rule.Mass, firstOfPeptide);
                    mods.RemoveAt(mods.Count - 1);
                }
            }
        }

        public List<List<Match>> Search(IEnumerable<Spectrum> spectra)
        {
            return spectra.Select(Search).ToList();
        }

        // The best matches of one spectrum, best first (none when no candidate is within the precursor tolerance)
        public List<Match> Search(Spectrum spectrum)
        {
            int[] order = Enumerable.Range(0, spectrum.Mz.Length).OrderBy(i => spectrum.Mz[i]).ToArray();
            double[] mz = order.Select(i => spectrum.Mz[i]).ToArray();
            double[] intensity = order.Select(i => (double)spectrum.Intensity[i]).ToArray();
            List<Match> all = new List<Match>();
            foreach (int charge in spectrum.Charges.Where(z => z > 0).Distinct())
            {
                double observed = (spectrum.PrecursorMz - Mass.Proton) * charge;
                double tolerance = Mass.Tolerance(observed, _settings.PrecursorTolerance, _settings.PrecursorUnit);
                int first = Array.BinarySearch(_masses, observed - tolerance);
                for (int v = first < 0 ? ~first : first; v < _variants.Count && _masses[v] <= observed + tolerance; v++)
                {
                    Match match = new Match { Spectrum = spectrum, Peptide = _variants[v].Peptide, Mods = _variants[v].Mods, Charge = charge, CalculatedMass = _masses[v] };
                    match.ObservedMass = observed;
                    match.MassErrorPpm = Mass.Ppm(observed, _masses[v]);
                    ScoreFragments(match, mz, intensity);
                    all.Add(match);
                }
            }
            foreach (Match match in all)
            {
                match.PEP = Math.Max(1e-30, Math.Min(1.0, match.PEP * all.Count));
                double otherSeq = all.Where(m => m.Peptide != match.Peptide).Select(m => m.Score).DefaultIfEmpty(double.NaN).Max();
                double sameSeq = all.Where(m => m != match && m.Peptide == match.Peptide).Select(m => m.Score).DefaultIfEmpty(double.NaN).Max();
                match.DeltaScoreSeq = double.IsNaN(otherSeq) ? match.Score : match.Score - otherSeq;
                match.DeltaScoreSeqMod = double.IsNaN(sameSeq) ? match.Score : match.Score - sameSeq;
            }
            return all.OrderByDescending(m => m.Score).ThenBy(m => m.PEP).Take(_settings.Top).ToList();
        }

        // Matches b and y ions to the sorted peaks; sets the fragments, the score and the chance of a random match
        private void ScoreFragments(Match match, double[] mz, double[] intensity)
        {
            string s = match.Peptide.Sequence;
            int n = s.Length, maxIonCharge = match.Charge >= 3 ? 2 : 1;
            double[] prefix = new double[n + 2];
            foreach (ModSite mod in match.Mods)
            {
                prefix[mod.Position] += mod.Rule.Mass;
            }
            for (int i = 1; i <= n + 1; i++)
            {
                prefix[i] += prefix[i - 1] + (i <= n ? Mass.Residue(s[i - 1]) : Mass.Water);
            }
            double maxIntensity = Math.Max(1e-12, intensity.DefaultIfEmpty(1).Max());
            match.Fragments = new List<FragmentMatch>();
            for (int i = 1; i < n; i++)
            {
                for (int z = 1; z <= maxIonCharge; z++)
                {
                    TryIon("b" + i + (z == 1 ? "" : "++"), (prefix[i] + z * Mass.Proton) / z, match, mz, intensity);
                    TryIon("y" + (n - i) + (z == 1 ? "" : "++"), (prefix[n + 1] - prefix[i] + z * Mass.Proton) / z, match, mz, intensity);
                }
            }
            match.IonsTried = 2 * (n - 1) * maxIonCharge;
            match.Score = match.Fragments.Sum(f => 10.0 + 10.0 * f.Intensity / maxIntensity);
            double range = mz.Length > 1 ? Math.Max(100.0, mz[mz.Length - 1] - mz[0]) : 1000.0;
            double window = 2 * Mass.Tolerance(mz.Length > 0 ? mz.Average() : 500.0, _settings.FragmentTolerance, _settings.FragmentUnit);
            match.PEP = BinomialTail(match.IonsTried, match.Fragments.Count, Math.Min(0.5, Math.Max(1e-9, mz.Length * window / range)));
        }

        // Adds the most intense peak within the fragment tolerance, if any
        private void TryIon(string ion, double theoretical, Match match, double[] mz, double[] intensity)
        {
            double tolerance = Mass.Tolerance(theoretical, _settings.FragmentTolerance, _settings.FragmentUnit);
            int i = Array.BinarySearch(mz, theoretical - tolerance), best = -1;
            for (i = i < 0 ? ~i : i; i < mz.Length && mz[i] <= theoretical + tolerance; i++)
            {
                best = best < 0 || intensity[i] > intensity[best] ? i : best;
            }
            if (best >= 0)
            {
                match.Fragments.Add(new FragmentMatch { Ion = ion, TheoreticalMz = theoretical, ObservedMz = mz[best], Intensity = intensity[best], ErrorPpm = Mass.Ppm(mz[best], theoretical) });
            }
        }

        // P(X >= k) for X ~ Binomial(n, p)
        public static double BinomialTail(int n, int k, double p)
        {
            double sum = 0, logChoose = 0;
            for (int j = 0; j <= n; j++)
            {
                logChoose += j == 0 ? 0 : Math.Log(n - j + 1) - Math.Log(j);
                sum += j < k ? 0 : Math.Exp(logChoose + j * Math.Log(p) + (n - j) * Math.Log(1 - p));
            }
            return Math.Min(1.0, sum);
        }
    }
}

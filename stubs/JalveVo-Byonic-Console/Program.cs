// Stand-in for standalone Byonic (JalveVo-Byonic-Console.exe), whose engine is not to be had: "--version" prints
// the build line; "<file.byparms> --cores=N --batchModeLaunch" searches the .byspec2's MS2 spectra against the
// FASTA with PeptideSearch.cs and writes <OutputFolder>/<name>/<name>.byrslt (and, when asked, the focused
// database and a minimal .mzid). Ignored settings: machine type, second fragment tolerance, specificity (always
// fully specific), wildcard, contaminants, off-by-x (always 0), MS1 precursor reassignment, precursors per scan,
// score and FDR cuts, bad-spectrum skipping, cores. Proteins: a match goes to the protein holding its peptide
// that most spectra support; other proteins holding all of a found protein's peptides are its ambiguous ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kajabity.Tools.Java;
using PeptideSearchStandIn;
using static PeptideSearchStandIn.StandInConsole;

namespace JalveVoByonicConsole
{
    public class Program
    {
        private static readonly XNamespace Ns = "http://psidev.info/psi/pi/mzIdentML/1.1";
        private static readonly Dictionary<string, int> Unimod = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Acetyl", 1 }, { "Carbamidomethyl", 4 }, { "Deamidated", 7 }, { "Phospho", 21 }, { "Oxidation", 35 }
        };
        private readonly Hashtable _parms = new Hashtable();
        private SQLiteConnection _db;

        // A peptide-query match as written: its query and the protein occurrence it is reported on
        private class Pqm
        {
            public int Id;
            public int QueryId;
            public Match Match;
            public Occurrence Primary;
        }

        public static int Main(string[] args)
        {
            return StandInConsole.Run(args, "v2.9.0 (stand-in, b/y ion peptide search)", "Usage: JalveVo-Byonic-Console <file.byparms> [--cores=N] [--batchModeLaunch] | --version", "byonic_run_status", path => new Program().Run(path));
        }

        private string Get(string key, string fallback = "")
        {
            return (_parms[key] as string) ?? fallback;
        }

        private double Get(string key, double fallback)
        {
            double value;
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private int GetInt(string key, int fallback)
        {
            return (int)Math.Round(Get(key, (double)fallback));
        }

        private void Run(string parmsPath)
        {
            Require(File.Exists(parmsPath), "Parameter file not found: " + parmsPath);
            Tag("ProgressTitle", "Reading parameters, proteins and spectra");
            using (FileStream stream = File.OpenRead(parmsPath))
            {
                new JavaPropertyReader(_parms).Parse(stream);
            }
            List<string> fastaPaths = Get("DatabaseFiles").Split(';', '\n').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            Require(fastaPaths.Count > 0, "No protein database given.");
            fastaPaths.ForEach(p => Require(File.Exists(p), "Protein database not found: " + p));
            string spectraPath = Get("SpectraFiles").Trim();
            Require(File.Exists(spectraPath), "Spectrum file not found: " + spectraPath);
            List<Protein> proteins = Fasta.Read(fastaPaths);
            Require(proteins.Any(p => !p.IsDecoy), "No proteins in the protein database.");
            proteins = GetInt("add_decoys", 1) == 1 ? Fasta.AddDecoys(proteins) : proteins;
            List<Spectrum> spectra = ReadSpectra(spectraPath);
            Tag("OverallProgressPercent", 5);

            Tag("ProgressTitle", "Digesting proteins");
            SearchSettings settings = new SearchSettings
            {
                PrecursorTolerance = Get("precursor_mass_error", 10.0),
                PrecursorUnit = GetInt("precursor_unit", 1),
                FragmentTolerance = Get("fragment_mass_error", 20.0),
                FragmentUnit = GetInt("fragment_unit", 1),
                CommonMax = GetInt("common_max", 2),
                RareMax = GetInt("rare_max", 1),
                Mods = ModRule.Parse(Get("mod_text"), Get("glycan_text")),
                Digestion = new Digestion
                {
                    Letters = Get("DigestLetters", "RK").Trim().ToUpperInvariant(),
                    CutterType = GetInt("DigestCutterType", 0),
                    DigestType = GetInt("DigestType", 2),
                    MaxMissedCleavages = GetInt("maximum_missed_cleavages", 2),
                    MaxMass = Get("precursor_mass_max", 10000.0)
                }
            };
            PeptideSearcher searcher = new PeptideSearcher(settings, proteins);
            Tag("OverallProgressPercent", 10);

            Tag("ProgressTitle", "Searching " + spectra.Count + " spectra against " + proteins.Count + " proteins");
            List<List<Match>> queries = new List<List<Match>>();
            for (int i = 0; i < spectra.Count; i++)
            {
                List<Match> matches = searcher.Search(spectra[i]);
                if (matches.Count > 0 && matches[0].Score > 0)
                {
                    // The best match and close runners-up of the same kind (target or decoy)
                    queries.Add(matches.Where((m, r) => r == 0 || (m.Peptide.IsDecoy == matches[0].Peptide.IsDecoy && m.Score >= matches[0].Score / 2)).Take(3).ToList());
                }
                if ((i + 1) % Math.Max(1, spectra.Count / 16) == 0)
                {
                    Tag("OverallProgressPercent", 10 + 80 * (i + 1) / spectra.Count);
                }
            }

            Tag("ProgressTitle", "Writing results for " + queries.Count + " matched spectra");
            List<Pqm> pqms = AssignProteins(queries);
            string name = Path.GetFileNameWithoutExtension(parmsPath);
            string folder = Path.Combine(Get("OutputFolder", Path.GetDirectoryName(Path.GetFullPath(parmsPath))), name);
            Directory.CreateDirectory(folder);
            List<Protein> found = WriteResults(Path.Combine(folder, name + ".byrslt"), pqms);
            if (GetInt("focused_database_checkbox", 0) == 1)
            {
                // The found target proteins, and targets of found decoys, each followed by its decoy
                HashSet<string> names = new HashSet<string>(found.Select(p => p.IsDecoy ? p.Name.Substring(Fasta.DecoyPrefix.Length) : p.Name));
                File.WriteAllLines(Path.Combine(folder, name + ".focused_with_decoys.fasta"), proteins.Where(p => !p.IsDecoy && names.Contains(p.Name))
                    .SelectMany(p => new[] { p, Fasta.Reverse(p, 0) }).SelectMany(p => new[] { ">" + p.Name, p.Sequence }));
            }
            if (GetInt("export_mzIdentML_checkbox", 0) == 1)
            {
                WriteMzIdentML(Path.Combine(folder, name + ".mzid"), name, pqms, fastaPaths[0], spectraPath);
            }
            Tag("OverallProgressPercent", 100);
        }

        private static List<int> Charges(string text)
        {
            int z;
            return text.Split(',', ';', ' ').Where(t => int.TryParse(t, out z) && z > 0).Select(int.Parse).ToList();
        }

        // The MS2 spectra with their charges (or the charges to apply, else 2 and 3)
        private List<Spectrum> ReadSpectra(string path)
        {
            List<int> applied = Charges(Get("apply_charges_text"));
            bool applyToAll = GetInt("apply_charges_index", 1) == 0 && applied.Count > 0;
            List<Spectrum> spectra = new List<Spectrum>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path + ";Read Only=True"))
            {
                connection.Open();
                SQLiteCommand command = new SQLiteCommand("SELECT s.Id, s.ObservedMz, s.ChargeList, p.PeaksMz, p.PeaksIntensity FROM Spectra s LEFT JOIN Peaks p ON s.PeaksId = p.Id WHERE s.MSLevel = 2 AND s.ObservedMz IS NOT NULL ORDER BY s.Id", connection);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        byte[] mz = reader.IsDBNull(3) ? new byte[0] : (byte[])reader.GetValue(3);
                        byte[] intensity = reader.IsDBNull(4) ? new byte[0] : (byte[])reader.GetValue(4);
                        List<int> charges = Charges(Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture));
                        spectra.Add(new Spectrum
                        {
                            Id = Convert.ToInt32(reader.GetValue(0)),
                            PrecursorMz = Convert.ToDouble(reader.GetValue(1)),
                            Charges = (applyToAll || charges.Count == 0 ? (applied.Count > 0 ? applied : new List<int> { 2, 3 }) : charges).ToArray(),
                            Mz = Enumerable.Range(0, Math.Min(mz.Length / 8, intensity.Length / 4)).Select(i => BitConverter.ToDouble(mz, 8 * i)).ToArray(),
                            Intensity = Enumerable.Range(0, Math.Min(mz.Length / 8, intensity.Length / 4)).Select(i => BitConverter.ToSingle(intensity, 4 * i)).ToArray()
                        });
                    }
                }
            }
            return spectra;
        }

        // Each match goes to the protein of its own kind holding its peptide that most queries support
        private static List<Pqm> AssignProteins(List<List<Match>> queries)
        {
            Dictionary<Protein, int> support = queries.SelectMany(q => q.SelectMany(m => m.Peptide.Occurrences).Select(o => o.Protein).Distinct())
                .GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());
            List<Pqm> pqms = new List<Pqm>();
            for (int q = 0; q < queries.Count; q++)
            {
                foreach (Match match in queries[q])
                {
                    Occurrence primary = match.Peptide.Occurrences.Where(o => o.Protein.IsDecoy == match.Peptide.IsDecoy)
                        .OrderByDescending(o => support[o.Protein]).ThenBy(o => o.Protein.Id).ThenBy(o => o.Start).First();
                    pqms.Add(new Pqm { Id = pqms.Count + 1, QueryId = q + 1, Match = match, Primary = primary });
                }
            }
            return pqms;
        }

        private void Execute(string sql, params object[] values)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, _db))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        private void Insert(string table, params object[] values)
        {
            Execute("INSERT INTO " + table + " VALUES(" + string.Join(",", values.Select((v, i) => "@p" + i)) + ")", values);
        }

        // Writes the .byrslt tables; returns the found and ambiguous proteins
        private List<Protein> WriteResults(string path, List<Pqm> pqms)
        {
            File.Delete(path);
            using (_db = new SQLiteConnection("Data Source=" + path))
            {
                _db.Open();
                Execute("CREATE TABLE Proteins(Id INTEGER PRIMARY KEY, ProteinName TEXT, ProteinSequence TEXT, Flags TEXT)");
                Execute("CREATE TABLE ProteinsFound(ProteinsId INT, LogProb REAL, DecoySum INT, FDR REAL)");
                Execute("CREATE TABLE ProteinsFoundAmbiguous(ProteinsId INT, ProteinsFoundId INT)");
                Execute("CREATE TABLE PQMs(Id INTEGER PRIMARY KEY, QueriesId INT, Peptide TEXT, Score REAL, DeltaScoreSeq REAL, DeltaScoreSeqMod REAL, ProteinsId INT, NumberOfMissedCleavages INT, PosteriorErrorProbability2 REAL, ProteinStartPosition INT, ProteinEndPosition INT, IsDecoy INT)");
                Execute("CREATE TABLE QueriesToSpectra(QueriesId INT, SpectraId INT)");
                Execute("CREATE TABLE ProteinsFoundPQMs(PQMsId INT, ProteinsFoundId INT, OffByX INT, MassErrPPM REAL)");
                Execute("CREATE TABLE Modifications(Id INTEGER PRIMARY KEY, UnimodAccessionNumber INT, ShortName TEXT, MonoMassShiftList TEXT, MonoMassShiftTotal REAL, Classification TEXT, Composition TEXT)");
                Execute("CREATE TABLE PQMsPeptideToModifications(PQMsId INT, ModificationsId INT, ModificationsPeptidePosition INT)");
                Execute("BEGIN TRANSACTION");

                // Found proteins, best (lowest summed log10 PEP) first, with cumulative decoys and FDR
                List<Protein> listed = new List<Protein>();
                int decoys = 0, targets = 0;
                foreach (var found in pqms.GroupBy(p => p.Primary.Protein).OrderBy(g => g.Sum(p => Math.Log10(p.Match.PEP))).ThenBy(g => g.Key.Id))
                {
                    Protein protein = found.Key;
                    decoys += protein.IsDecoy ? 1 : 0;
                    targets += protein.IsDecoy ? 0 : 1;
                    Insert("ProteinsFound", protein.Id, found.Sum(p => Math.Log10(p.Match.PEP)), decoys, targets == 0 ? 0.0 : (double)decoys / targets);
                    listed.Add(protein);

                    // Other proteins of the same kind, not found themselves, holding every peptide of this one
                    IEnumerable<Protein> holders = found.Select(p => p.Match.Peptide.Occurrences.Select(o => o.Protein)).Aggregate((a, b) => a.Intersect(b));
                    foreach (Protein other in holders.Distinct().Where(p => p.IsDecoy == protein.IsDecoy && !pqms.Any(q => q.Primary.Protein == p)).OrderBy(p => p.Id))
                    {
                        Insert("ProteinsFoundAmbiguous", other.Id, protein.Id);
                        listed.Add(other);
                    }
                }
                listed = listed.Distinct().OrderBy(p => p.Id).ToList();
                listed.ForEach(p => Insert("Proteins", p.Id, p.Name, p.Sequence, p.IsDecoy ? "decoy" : ""));

                // Matches, best first within each query, with their modifications (0 = N-term, n + 1 = C-term)
                List<string> modKeys = new List<string>();
                foreach (Pqm pqm in pqms)
                {
                    Match m = pqm.Match;
                    if (pqm.Id == 1 || pqms[pqm.Id - 2].QueryId != pqm.QueryId)
                    {
                        Insert("QueriesToSpectra", pqm.QueryId, m.Spectrum.Id);
                    }
                    Insert("PQMs", pqm.Id, pqm.QueryId, m.Peptide.Sequence, m.Score, m.DeltaScoreSeq, m.DeltaScoreSeqMod, pqm.Primary.Protein.Id,
                        m.Peptide.MissedCleavages, m.PEP, pqm.Primary.Start, pqm.Primary.End, m.Peptide.IsDecoy ? 1 : 0);
                    if (!m.Peptide.IsDecoy)
                    {
                        Insert("ProteinsFoundPQMs", pqm.Id, pqm.Primary.Protein.Id, 0, m.MassErrorPpm);
                    }
                    foreach (ModSite site in m.Mods)
                    {
                        ModRule rule = site.Rule;
                        bool glycan = rule.Kind == ModKind.Glycan;
                        string mass = rule.Mass.ToString("R", CultureInfo.InvariantCulture);
                        string key = rule.Name + "|" + mass + "|" + glycan;
                        int unimod;
                        if (!modKeys.Contains(key))
                        {
                            modKeys.Add(key);
                            Insert("Modifications", modKeys.Count, Unimod.TryGetValue(rule.Name, out unimod) ? unimod : 0, rule.Name, mass, rule.Mass, glycan ? "NGlycan" : "", glycan ? rule.Composition : "");
                        }
                        Insert("PQMsPeptideToModifications", pqm.Id, modKeys.IndexOf(key) + 1, site.Position);
                    }
                }
                Execute("COMMIT");
                return listed;
            }
        }

        private static XElement E(string tag, params object[] content)
        {
            return new XElement(Ns + tag, content);
        }

        private static XAttribute A(string name, object value)
        {
            return new XAttribute(name, value);
        }

        // A minimal mzIdentML 1.1 file listing the matches
        private static void WriteMzIdentML(string path, string name, List<Pqm> pqms, string fastaPath, string spectraPath)
        {
            XElement sequences = E("SequenceCollection", pqms.Select(p => p.Primary.Protein).Distinct()
                .Select(p => E("DBSequence", A("id", "DBSeq_" + p.Id), A("accession", p.Name.Split(' ')[0]), A("searchDatabase_ref", "SDB_1"))));
            XElement results = E("SpectrumIdentificationList", A("id", "SIL_1"));
            foreach (IGrouping<int, Pqm> query in pqms.GroupBy(p => p.QueryId))
            {
                XElement result = E("SpectrumIdentificationResult", A("id", "SIR_" + query.Key), A("spectrumID", "index=" + query.First().Match.Spectrum.Id), A("spectraData_ref", "SD_1"));
                foreach (Pqm p in query)
                {
                    Match m = p.Match;
                    // Each match adds its Peptide and then its PeptideEvidence, so the two kinds
                    // alternate inside SequenceCollection. The mzIdentML 1.1 schema instead orders
                    // all DBSequence, then all Peptide, then all PeptideEvidence elements. It also
                    // gives each Modification a cvParam naming the modification, which these lack.
                    sequences.Add(E("Peptide", A("id", "Pep_" + p.Id), E("PeptideSequence", m.Peptide.Sequence),
                        m.Mods.Select(s => E("Modification", A("location", s.Position), A("monoisotopicMassDelta", s.Rule.Mass)))));
                    sequences.Add(E("PeptideEvidence", A("id", "PE_" + p.Id), A("peptide_ref", "Pep_" + p.Id), A("dBSequence_ref", "DBSeq_" + p.Primary.Protein.Id),
                        A("start", p.Primary.Start), A("end", p.Primary.End), A("isDecoy", m.Peptide.IsDecoy)));
                    result.Add(E("SpectrumIdentificationItem", A("id", "SII_" + p.Id), A("rank", result.Elements().Count() + 1), A("chargeState", m.Charge),
                        A("experimentalMassToCharge", m.ObservedMass / m.Charge + Mass.Proton), A("calculatedMassToCharge", m.CalculatedMass / m.Charge + Mass.Proton),
                        A("peptide_ref", "Pep_" + p.Id), A("passThreshold", m.PEP <= 0.05), E("PeptideEvidenceRef", A("peptideEvidence_ref", "PE_" + p.Id)),
                        E("userParam", A("name", "Byonic:Score"), A("value", m.Score)), E("userParam", A("name", "Byonic:PEP2D"), A("value", m.PEP))));
                }
                results.Add(result);
            }
            // SearchDatabase and SpectraData here hold only an id and a location. The mzIdentML
            // 1.1 schema also requires a DatabaseName child on the database and a SpectrumIDFormat
            // child on the spectra, and the latter is what defines the "index=" form used in
            // spectrumID.
            XElement inputs = E("Inputs", E("SearchDatabase", A("id", "SDB_1"), A("location", fastaPath)), E("SpectraData", A("id", "SD_1"), A("location", spectraPath)));
            // The root holds only SequenceCollection and DataCollection, whereas the mzIdentML 1.1
            // schema also requires cvList, AnalysisCollection and AnalysisProtocolCollection. A
            // validating reader may reject this file, while a lenient one can still read the
            // identifications.
            new XDocument(E("MzIdentML", A("id", name), A("version", "1.1.0"), sequences, E("DataCollection", inputs, E("AnalysisData", results)))).Save(path);
        }
    }
}

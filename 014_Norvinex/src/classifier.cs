/*
 * Matches lowercased, space-separated text against two feature sets loaded from files beside the
 * assembly, then turns the matches into a display table. Create reads the comma-separated symbol
 * list and two CSV feature matrices. Predict maps words to symbol indices and asks both matrices,
 * tagged class 0 and 1, for n-gram matches, longest run first. ToTable looks each match up by
 * Index in its class's XML test table, loaded lazily, and copies the columns out. Predict needs
 * Create's loaded data, because the plain constructor leaves every field null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;

namespace Norvinex
{
    public sealed class Classifier
    {
        // datas
        string[] symbols_ = null;
        Matrix befFeatures_ = null;
        Matrix aftFeatures_ = null;
        DataTable befTable_ = null;
        DataTable aftTable_ = null;

        // main
        string dataPath_ = Path.GetDirectoryName(typeof(Classifier).Assembly.Location);

        public Classifier()
        {
        }

        internal Classifier(string[] symbols, Matrix befFeatures, Matrix aftFeatures)
        {
            symbols_ = symbols;
            befFeatures_ = befFeatures;
            aftFeatures_ = aftFeatures;
        }

        /// <summary>
        /// Returns early with empty fields if symbols.txt is missing. Read or parse failures are
        /// swallowed and can leave only some fields set, in which case Predict returns null because
        /// it needs all three.
        /// </summary>
        public static Classifier Create()
        {
            Classifier classifier = new Classifier();

            string target = Path.Combine(classifier.dataPath_, "symbols.txt");
            if (!File.Exists(target)) return classifier;

            string line = "";
            try
            {
                classifier.symbols_ = File.ReadAllText(target).Split(',');

                target = Path.Combine(classifier.dataPath_, "vbef_features.csv");
                List<ushort[]> features = new List<ushort[]>();
                if (File.Exists(target))
                {
                    using (StreamReader reader = File.OpenText(target))
                    {
                        while (!reader.EndOfStream)
                        {
                            line = reader.ReadLine().Trim();
                            if (string.IsNullOrEmpty(line)) continue;
                            string[] tokens = line.Split(',');
                            // Each non-empty line becomes one ushort row. A token outside 0..65535
                            // or not numeric throws and ends loading.
                            features.Add(tokens.Select(t => ushort.Parse(t)).ToArray());
                        }
                    }
                    classifier.befFeatures_ = new Matrix(features.ToArray());
                }

                target = Path.Combine(classifier.dataPath_, "vaft_features.csv");
                features = new List<ushort[]>();
                if (File.Exists(target))
                {
                    using (StreamReader reader = File.OpenText(target))
                    {
                        while (!reader.EndOfStream)
                        {
                            line = reader.ReadLine().Trim();
                            if (string.IsNullOrEmpty(line)) continue;
                            string[] tokens = line.Split(',');
                            features.Add(tokens.Select(t => ushort.Parse(t)).ToArray());
                        }
                    }
                    classifier.aftFeatures_ = new Matrix(features.ToArray());
                }
            }
            catch (Exception) { }
            return classifier;
        }

        /// <summary>
        /// Linear search giving the position of the first exact, case-sensitive match, or -1.
        /// </summary>
        int FindSymbol(string str)
        {
            for (int i = 0; i < symbols_.Length; i++) if (symbols_[i] == str) return i;
            return -1;
        }

        public ResultSet Predict(string text)
        {
            if (symbols_ == null || aftFeatures_ == null || befFeatures_ == null) return null;
            if (string.IsNullOrEmpty(text)) return null;
            // Splitting on single spaces leaves punctuation attached, and empty tokens from
            // repeated spaces fall through FindSymbol like any unknown word.
            string[] tokens = text.ToLower().Split(new char[] { ' ' });

            List<ushort> indices = new List<ushort>();
            for (int i = 0; i < tokens.Length; i++)
            {
                int index = FindSymbol(tokens[i]);
                // Unknown words are dropped, so the remaining indices close up. For "x a y b" with
                // only a and b known, indices is [a, b], as if they were adjacent.
                if (index < 0) continue;
                indices.Add((ushort)index);
            }

            List<ResultInfo> results = new List<ResultInfo>();
            // The longest length is tried first, and the loop stops at the first length with any
            // match. With three known words, lengths 3, 2 and 1 are tried in turn, and with none
            // the loop never runs.
            for (int len = indices.Count; len > 0; len--)
            {
                results = FindNgramMatches(indices.ToArray(), len);
                if (results.Count > 0)
                {
                    break;
                }
            }
            if (results.Count == 0) return (new ResultSet(0));

            // The top match's class labels the whole set. OrderByDescending is stable, so on ties
            // the earliest match wins, and class 0 results precede class 1.
            ResultInfo result = results.OrderByDescending(c => c.Probability).First();
            return (new ResultSet(result.Class, results.ToArray()));
        }

        /// <summary>
        /// Class 0 results come from the bef matrix and class 1 from the aft matrix; that tag
        /// decides which test table ToTable reads.
        /// </summary>
        private List<ResultInfo> FindNgramMatches(ushort[] indices, int sequenceLength)
        {
            List<ResultInfo> results = new List<ResultInfo>();
            results.AddRange(befFeatures_.FindNgramMatches(0, indices, sequenceLength));
            results.AddRange(aftFeatures_.FindNgramMatches(1, indices, sequenceLength));
            return results;
        }

        /// <summary>
        /// Loaded on first access and cached in befTable_; later calls reuse it.
        /// </summary>
        private DataTable BefTable
        {
            get
            {
                if (befTable_ != null) return befTable_;

                string target = Path.Combine(dataPath_, "vbef_tests.xml");
                befTable_ = DataSetFile.LoadSheet(target).DataSet.Tables[0];
                return befTable_;
            }
        }

        private DataTable AftTable
        {
            get
            {
                if (aftTable_ != null) return aftTable_;

                string target = Path.Combine(dataPath_, "vaft_tests.xml");
                aftTable_ = DataSetFile.LoadSheet(target).DataSet.Tables[0];
                return aftTable_;
            }
        }

        public DataTable ToTable(ResultSet rs)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("num");
            dataTable.Columns.Add("Receiver");
            dataTable.Columns.Add("Sender");
            dataTable.Columns.Add("Result");
            dataTable.Columns.Add("Certainly");
            dataTable.Columns.Add("Detail");
            dataTable.Columns.Add("Mode");
            dataTable.Columns.Add("p");

            // A null set or result list yields the empty table with its columns already in place.
            if (rs == null || rs.Results == null) return dataTable;

            int count = 1;
            try
            {
                var sortResults = rs.Results.OrderByDescending(c => c.Probability);
                foreach (var c in sortResults)
                {
                    DataRow row = null;
                    // Each result's Index selects a row in the test table for its class; indices
                    // past the end are skipped rather than failing.
                    if (BefTable != null && c.Class == 0 && c.Index >= BefTable.Rows.Count) continue;
                    if (BefTable != null && c.Class == 0) row = BefTable.Rows[c.Index];

                    if (AftTable != null && c.Class == 1 && c.Index >= AftTable.Rows.Count) continue;
                    if (AftTable != null && c.Class == 1) row = AftTable.Rows[c.Index];

                    // Classes other than 0 and 1 find no row and are left out, so num counts only
                    // added rows, in descending probability order.
                    if (row == null) continue;

                    string type = (c.Class == 0 ? "BET" : "AFT");
                    dataTable.Rows.Add(count++, row["Receiver"], row["Sender"],row["Result"], row["Certainly"], row["Detail"], type, c.Probability);
                }
            }
            catch (Exception) { }

            dataTable.DefaultView.Sort = "p DESC";
            return dataTable;
        }
    }

    /// <summary>
    /// Class tags the source matrix (0 or 1 in Classifier), Index is a row position in that class's
    /// test table, and Probability ranks the matches.
    /// </summary>
    public sealed class ResultInfo
    {
        public ResultInfo(byte classId, int index, float probability)
        {
            Class = classId;
            Index = index;
            Probability = probability;
        }

        public byte Class { get; set; }

        public int Index { get; set; }

        public float Probability { get; set; }
    }
}

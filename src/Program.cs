/*
 * Computes a weight for each row of a delimited data file so that the shares of option
 * combinations match products of target shares, then writes the data back out with a weight
 * column. Main reads <name>.csv, whose header names binary columns, and <name>.txt, whose lines
 * give a question, an option and a target share. Each question_option label must be a header
 * column that holds only 0 or 1. GetOptionCombination turns one row into the ordered list of its
 * selected labels, which Main joins into a key, counts across all rows, and looks up again when
 * weighting. The result goes to <name>_out.csv with the same separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;

namespace FitWeightsApp
{
    class Program
    {
        /// <summary>
        /// Walks questions in the dictionary's key order and each question's options in file order,
        /// keeping the labels whose column is exactly "1". That fixed order lets two rows with the
        /// same selections produce the same joined key. Every label must be in labelIndices, which
        /// Main checks while reading constraints.
        /// </summary>
        static string[] GetOptionCombination(Dictionary<string, List<string>> questionOptions, Dictionary<string,int> labelIndices, string[] row)
        {
            List<string> questionOptionList = new List<string>();
            foreach (string question in questionOptions.Keys)
            {
                foreach (string option in questionOptions[question])
                {
                    string label = question + "_" + option;
                    int index = labelIndices[label];
                    if (row[index] == "1")
                    {
                        questionOptionList.Add(question + "_" + option);
                    }
                }
            }
            return questionOptionList.ToArray();
        }
        static void Main(string[] args)
        {

            // Both the base file name and the column separator are required; with any other
            // argument count the program prints usage and stops before reading files.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage .exe <input name without extension> <separator>");
                return;
            }
            string dataFileName = args[0];
            string sep = args[1];

            string dataFilePath = dataFileName + ".csv";
            if (!File.Exists(dataFilePath))
            {
                throw new System.Exception("You must have file named " + dataFilePath + " in this directory.");
            }
            string[] dataLines = File.ReadAllLines(dataFilePath);
            if (dataLines.Length < 2)
            {
                throw new System.Exception("You must have at least two rows: one for the header and the other for data.");
            }
            // The first line is the header, so there is one data row per remaining line. The check
            // above guarantees at least one data row, so the divisions by rows.Length below never
            // divide by zero.
            string[][] rows = new string[dataLines.Count() - 1][];
            string[] header = dataLines[0].Split(sep);
            Dictionary<string, int> headerIndices = new Dictionary<string, int>();
            for (int i = 0; i < header.Length; i++) {
                // If a header name repeats, the later column's index wins.
                headerIndices[header[i]] = i;
            }

            for (int row_index = 1; row_index < dataLines.Count(); row_index++)
            {
                rows[row_index - 1] = dataLines[row_index].Split(sep);
            }
            Console.WriteLine("Loaded " + rows.Length + " rows.");
            string constraintsFilePath = dataFileName + ".txt";
            if (!File.Exists(constraintsFilePath))
            {
                throw new System.Exception("You must have file named " + constraintsFilePath + " in this directory.");
            }

            dataLines = File.ReadAllLines(constraintsFilePath);
            Dictionary<string, List<string>> questionOptions = new Dictionary<string, List<string>>(); // all labels from file
            Dictionary<string, double> constraints = new Dictionary<string, double>();
            Dictionary<string, double> columnFrequencies = new Dictionary<string, double>();
            foreach (string rowString in dataLines)
            {
                // Fields are split on single spaces, so a line with doubled spaces or a space
                // inside a name fails the three-field check.
                string[] row = rowString.Split(" ");
                if (row.Length != 3)
                {
                    throw new System.Exception("You must have tree values in each row of " + constraintsFilePath + ": <question> <option> <share>.");
                }
                string question = row[0];
                string option = row[1];
                // The share is read with the invariant culture, so "0.5" means one half everywhere.
                double constraint = double.Parse(row[2], CultureInfo.InvariantCulture);
                string label = question + "_" + option;
                constraints[label] = constraint;
                if (!questionOptions.ContainsKey(question))
                {
                    questionOptions[question] = new List<string>();
                }
                questionOptions[question].Add(option);
                // computing column frequencies
                if (!headerIndices.ContainsKey(label))
                {
                    throw new System.Exception("You must have column named " + label + " inside " + dataFilePath);
                }
                int index = headerIndices[label];
                int count = 0;
                // Any value other than exactly "0" or "1" in a constrained column aborts the run,
                // so the later comparisons with "1" can treat everything else as not selected.
                for (int i = 0; i < rows.Length; i++)
                {
                    if (rows[i][index] == "1")
                    {
                        count += 1;
                    } else if (rows[i][index] != "0")
                    {
                        throw new Exception("Column " + label + " should contain binary values 0 or 1.");
                    }
                }
                // For example, 30 ones among 120 rows gives 0.25.
                columnFrequencies[label] = ((double)count) / rows.Length;
            }
            Console.WriteLine("Loaded " + constraints.Count + " constraints for " + questionOptions.Count + " questions.");

            Console.WriteLine("Frequencies of relevant binary columns are as follows:");
            foreach (string label in columnFrequencies.Keys)
            {
                Console.WriteLine(label + "\t" + columnFrequencies[label]);
            }

            // Rows are grouped by their joined label key. Each row counts toward its own key, so
            // every key looked up later has a count of at least 1.
            Dictionary<string, int> combinationCounts = new Dictionary<string, int>();
            for (int row_index =0; row_index < rows.Length; row_index++)
            {
                string[] combination = GetOptionCombination(questionOptions, headerIndices, rows[row_index]);
                string combinationString = string.Join("_", combination);
                if (!combinationCounts.ContainsKey(combinationString))
                {
                    combinationCounts[combinationString] = 0;
                }
                combinationCounts[combinationString] += 1;
            }

            Console.WriteLine("Option combinations counts are as follows");
            int total = 0;
            foreach (string combinationString in combinationCounts.Keys)
            {
                Console.WriteLine(combinationString+"\t"+combinationCounts[combinationString]);
                // Every row lands in exactly one key, so this total equals the number of data
                // rows.
                total += combinationCounts[combinationString];
            }
            Console.WriteLine("Total\t" + total);


            // now ready to do the weighting
            double[] weights = new double[rows.Length];
            for (int row_index = 0; row_index < rows.Length; row_index++)
            {
                string[] combination = GetOptionCombination(questionOptions, headerIndices, rows[row_index]);
                // The key must be built exactly as in the counting loop so that the lookup below
                // finds this row's group.
                string combinationString = string.Join("_", combination);
                // compute proportion for combination
                double actual = ((double)combinationCounts[combinationString])/ rows.Length;
                // Rows that do not have exactly one selected option per question would get no
                // target product, so they keep weight 1. Each question is counted on its own, so a
                // row that picks two options in one question and none in another keeps 1 too.
                if (questionOptions.Keys.Any(question => questionOptions[question].Count(option => combination.Contains(question + "_" + option)) != 1))
                {
                    weights[row_index] = 1.0;
                } else
                {
                    double expected = 1.0;
                    foreach (string optionLabel in combination)
                    {
                        expected *= constraints[optionLabel];
                    }
                    // The target share of the combination is the product of its options' shares,
                    // and dividing it by the observed share gives the weight. With shares 0.5 and
                    // 0.7 the target is 0.35; if 20 of 100 rows have that combination, actual is
                    // 0.2 and the weight is 1.75.
                    weights[row_index] = expected / actual;
                }

            }

            // saving to the output file (adding the weights to the initially transferred file)
            StringBuilder sb = new StringBuilder();
            // The header is rejoined with the input separator and gains a trailing weight column,
            // and rows follow in input order, so each weight lines up with its source row.
            sb.AppendLine(string.Join(sep, header)+sep+"weight");
            for (int row_index = 0; row_index < rows.Length; row_index++)
            {
                // The weight is written with the invariant culture, so a "," separator stays a separator.
                sb.AppendLine(string.Join(sep, rows[row_index]) + sep + weights[row_index].ToString(CultureInfo.InvariantCulture));
            }
            // Any existing <name>_out.csv is replaced.
            File.WriteAllText(dataFileName+"_out.csv", sb.ToString());
        }
    }
}

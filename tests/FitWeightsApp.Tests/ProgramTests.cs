/*
 * Runs the app end to end. Each test writes a temp survey CSV and an optional shares text file,
 * calls the app's entry point with the console redirected, and then checks either the written
 * _out.csv and printed report or the exception message for bad input. The theory runs twice to
 * cover two cultures and separators.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Xunit;

namespace FitWeightsApp.Tests
{
    public class ProgramTests
    {
        // Starts the program through its own entry point, as dotnet does, and returns what it printed.
        static string Run(params string[] args)
        {
            MethodInfo main = Assembly.Load("FitWeightsApp").EntryPoint;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Invoke wraps anything the program throws in TargetInvocationException.
                main.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception lets Assert.Throws<Exception> see the program's
                // own exception and message.
                throw e.InnerException;
            }
            finally
            {
                // Restored even on failure, so later output reaches the real console.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Writes <name>.csv and, when given, <name>.txt to a new temp folder; returns the path without extension.
        static string Write(string csv, string txt)
        {
            // Each call gets its own folder, so files from other runs never mix.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string name = Path.Combine(dir, "survey");
            File.WriteAllText(name + ".csv", csv);
            if (txt != null)
            {
                File.WriteAllText(name + ".txt", txt);
            }
            return name;
        }

        /// <summary>
        /// Each line is question, answer and target share, matched to a column named
        /// question_answer; shares within a question sum to 1.
        /// </summary>
        const string Shares = "sex m 0.5\nsex f 0.5\nage young 0.4\nage old 0.6\n";

        [Theory]
        [InlineData("en-US", ";")]
        [InlineData("de-DE", ",")]
        public void FitsAndWritesWeightsAndPrintsReport(string culture, string sep)
        {
            string[] rows = {
                "id;sex_m;sex_f;age_young;age_old",
                "1;1;0;1;0", "2;1;0;1;0", "3;1;0;0;1", "4;0;1;1;0",
                "5;0;1;0;1", "6;0;1;0;1", "7;0;0;0;0", "8;1;1;0;0",
            };
            string name = Write(string.Join("\n", rows).Replace(";", sep) + "\n", Shares);
            CultureInfo before = CultureInfo.CurrentCulture;
            // The report follows the current culture, so de-DE prints 0,375 for 0.375.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            string report;
            try
            {
                report = Run(name, sep);
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
            }

            // Weights are written with '.' in both cultures. Rows 1–3 (sex_m) sum to 4 = 0.5 × 8
            // and rows 3, 5 and 6 (age_old) sum to 4.8 = 0.6 × 8. Rows 7 and 8 keep weight 1.
            Assert.Equal(new[] {
                "id;sex_m;sex_f;age_young;age_old;weight",
                "1;1;0;1;0;0.8", "2;1;0;1;0;0.8", "3;1;0;0;1;2.4", "4;0;1;1;0;1.6",
                "5;0;1;0;1;1.2", "6;0;1;0;1;1.2", "7;0;0;0;0;1", "8;1;1;0;0;1",
            }, Array.ConvertAll(File.ReadAllLines(name + "_out.csv"), line => line.Replace(sep, ";")));
            Assert.Contains("Loaded 8 rows.", report);
            Assert.Contains("Loaded 4 constraints for 2 questions.", report);
            // 0.375 is the unweighted share, 3 young rows out of 8.
            Assert.Contains("age_young\t" + 0.375.ToString(new CultureInfo(culture)), report);
            // Rows 5 and 6 are the only female and old rows.
            Assert.Contains("sex_f_age_old\t2", report);
            Assert.Contains("Total\t8", report);
        }

        [Fact]
        public void RefusesBadInputWithItsOwnMessages()
        {
            string name = Write("id;q_a\n1;1\n", null);
            // Without a separator the program prints usage and writes no file.
            string usage = Run(name);
            Assert.StartsWith("Usage .exe <input name without extension> <separator>", usage);
            Assert.False(File.Exists(name + "_out.csv"));

            Assert.StartsWith("You must have file named", Assert.Throws<Exception>(() => Run(name + "x", ";")).Message);
            Assert.StartsWith("You must have at least two rows", Assert.Throws<Exception>(() => Run(Write("id;q_a\n", "q a 1"), ";")).Message);
            // The CSV exists but no .txt was written for this name.
            Assert.EndsWith(".txt in this directory.", Assert.Throws<Exception>(() => Run(name, ";")).Message);
            Assert.StartsWith("You must have tree values", Assert.Throws<Exception>(() => Run(Write("id;q_a\n1;1\n", "q a"), ";")).Message);
            Assert.StartsWith("You must have column named q_b", Assert.Throws<Exception>(() => Run(Write("id;q_a\n1;1\n", "q b 1"), ";")).Message);
            Assert.Equal("Column q_a should contain binary values 0 or 1.", Assert.Throws<Exception>(() => Run(Write("id;q_a\n1;2\n", "q a 1"), ";")).Message);
        }
    }
}

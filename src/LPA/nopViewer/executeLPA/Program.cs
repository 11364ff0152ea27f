/*
 * Command-line entry point that either runs a model against tabular data or lists the model's
 * questions. Output goes to results.txt in a fixed folder under the user's Personal folder.
 * "processlpa" reads an XML table file, a file of question IDs and a model path, runs every row
 * through VisiruleAnalyzer.runAgainstTable, and writes the result table as XML with its schema.
 * "getQuestions" loads a model and writes its questions. With fewer than two arguments or an
 * unrecognised command, nothing is written.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Collections.Generic;

namespace executeLPA
{
    class Program
    {
        /// <summary>
        /// Ends with a directory separator so file names can be appended by plain concatenation.
        /// </summary>
        public static string LPADirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EMDS8_Projects", "Server", "LPA") + Path.DirectorySeparatorChar;
        /// <summary>
        /// Main creates this first; LoadFiles uses it, so LoadFiles must not run before Main sets
        /// it.
        /// </summary>
        public static VisiruleAnalyzer vranalyzer;
        
        
        
        
        static void Main(string[] args)
        {
            vranalyzer = new VisiruleAnalyzer();
            if (args.Length >= 2)
            {
                string tableXml;
                // With only two or three arguments, processlpa falls through to the getQuestions
                // check and then exits without output.
                if(args[0] == "processlpa" && args.Length >= 4)
                {
                    tableXml = File.ReadAllText(args[1]);
                    string[] selectedQuestionIDs = File.ReadAllLines(args[2]);
                    string filename = args[3];
                    if (!string.IsNullOrEmpty(tableXml))
                    {
                        DataTable dt = ConvertXmlStringToDataTable(tableXml);
                        // If there are no rows, no model is loaded and nothing is written, so any
                        // earlier results.txt stays in place.
                        if (dt.Rows.Count > 0)
                        {
                            LoadFiles(filename);
                            List<string> schema = new List<string>();
                            foreach (DataColumn dc in dt.Columns)
                            {
                                schema.Add(dc.ColumnName);
                            }

                            // Each line of the IDs file becomes one mapping entry, kept in file
                            // order alongside the column names.
                            List<string> mapping = new List<string>(selectedQuestionIDs);

                            DataTable resTable = vranalyzer.runAgainstTable(dt, schema, mapping);

                            StringWriter sw = new StringWriter();
                            // Writing the schema needs a table name, so an unnamed table gets one
                            // here.
                            if (string.IsNullOrEmpty(resTable.TableName))
                            {
                                resTable.TableName = "rTable";
                            }
                            resTable.WriteXml(sw, XmlWriteMode.WriteSchema, true);
                            if (!Directory.Exists(LPADirectory))
                                Directory.CreateDirectory(LPADirectory);
                            // The old file is deleted before writing in both commands.
                            if (File.Exists(LPADirectory + "results.txt"))
                                File.Delete(LPADirectory + "results.txt");
                            File.WriteAllText(LPADirectory + "results.txt", sw.ToString());
                        }
                    }

                    return;
                }


                if (args[0] == "getQuestions")
                {
                    string codefile = args[1];
                    vranalyzer.loadFiles(codefile);
                    List<string> qlist = vranalyzer.getQuestions();
                    string ret = string.Empty;
                    foreach (string q in qlist)
                    {
                        // Backticks become spaces before trimming, and every question, including
                        // the last, is followed by ";;;". For example, "`Age`" and "Size" give
                        // "Age;;;Size;;;".
                        ret += q.Replace('`',' ').Trim() + ";;;";
                    }

                    

                    if (!Directory.Exists(LPADirectory))
                        Directory.CreateDirectory(LPADirectory);

                    if (File.Exists(LPADirectory + "results.txt"))
                        File.Delete(LPADirectory + "results.txt");
                    File.WriteAllText(LPADirectory + "results.txt", ret);
                    return;
                }
            }
            
        }

        
        /// <summary>
        /// Does the same steps as VisiruleAnalyzer.loadFiles on the shared analyzer: it sets the
        /// model's directory as the file path, loads the model by its full name, and returns the
        /// load reply.
        /// </summary>
        public static string LoadFiles(string filename)
        {
            List<string> args = new List<string>();
            args.Add(prolog.atom(filename));
            string file_path = Path.GetDirectoryName(filename);
            vranalyzer.callOneGoal("setfilepath(" + prolog.atom(file_path) + "). ");
            return vranalyzer.callOneGoal(prolog.term("load_model", args));

        }

        /// <summary>
        /// If the XML defines no primary key, the method tries the first column of the first
        /// constraint, provided that constraint is a UniqueConstraint; otherwise it uses the
        /// table's first column. Every exception is caught, so the table comes back as far as it
        /// was built.
        /// </summary>
        public static DataTable ConvertXmlStringToDataTable(string s)
        {
            if(string.IsNullOrEmpty(s))
                return new DataTable();

            XmlReader reader = XmlReader.Create(new StringReader(s));
            DataTable dt = new DataTable();
            try
            {
                dt.ReadXml(reader);
                bool key_set = false;
                if (dt.PrimaryKey.Length < 1)
                {
                    try
                    {
                        if (dt.Constraints.Count > 0)
                        {
                            dt.PrimaryKey = new DataColumn[] { ((UniqueConstraint)dt.Constraints[0]).Columns[0] };
                            key_set = true;
                        
                        }
                    }
                    catch(Exception e)
                    {
                        key_set = false;
                    }
                    try
                    {
                        if (!key_set)
                            dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
                    }
                    catch(Exception e)
                    {
                    }
                }
            }
            catch(Exception e)
            {
            }
            return dt;
        }
    }
}

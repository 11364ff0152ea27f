using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace executeLPA
{
    public class VisiruleAnalyzer
    {
        /// <summary>
        /// Shared drawing resources; brsh maps the node type sent by get_node to its fill brush.
        /// </summary>
        private static class vr_properties
        {
            public static Dictionary<string, Brush> brsh = new Dictionary<string, Brush>()
            {
                {"start", new SolidBrush(Color.FromArgb(85,255,28))},
                {"end", new SolidBrush(Color.FromArgb(255,0,0))},
                {"expression", new SolidBrush(Color.FromArgb(255,255,255))},
                {"statement", new SolidBrush(Color.FromArgb(153,204,255))},
                {"code", new SolidBrush(Color.FromArgb(0,204,255))},
                {"freetext", new SolidBrush(Color.AliceBlue)},
                {"single_choice", new SolidBrush(Color.FromArgb(255,255,204))},
                {"multiple_choice", new SolidBrush(Color.FromArgb(255,204,153))},
                {"number_input", new SolidBrush(Color.FromArgb(204,255,153))},
                {"integer_input", new SolidBrush(Color.FromArgb(153,204,153))},
                {"name_input", new SolidBrush(Color.FromArgb(255,153,204))},
                {"set_input", new SolidBrush(Color.FromArgb(255,204,204))},
                {"elbow", new SolidBrush(Color.FromArgb(255,  0,  0))},
                {"continue", new SolidBrush(Color.FromArgb(255,204,  0))}
            };
            public static Font font = SystemFonts.DefaultFont;
            public static Brush textBrush = new SolidBrush(Color.Black);
            public static Color canvas = Color.AliceBlue;
            /// <summary>
            /// visiruleImage gives this pen arrowcap as its end cap, so style-1 links end in arrows
            /// while elbow segments do not.
            /// </summary>
            public static Pen link = new Pen(Color.Black, 0.5f);
            public static Pen elbow = new Pen(Color.Black, 0.5f);
            public static AdjustableArrowCap arrowcap = new AdjustableArrowCap(5,5);
        }


        /// <summary>
        /// Color from HSV, returns a C# System.Drawing.Color object containing
        /// an sRGB color derived from the HSV color specified.
        /// </summary>
        /// <param name="h">Hue is a HUE value given as a percentage (0.0 - 1.0) 
        /// (from https://en.wikipedia.org/wiki/Hue)
        /// </param>
        /// <param name="s">Saturation is an SATURATION value given as a percentage (0.0 - 1.0))  
        /// (from https://en.wikipedia.org/wiki/Colorfulness#Saturation)
        /// </param>
        /// <param name="v">Brightness (or Value or BRIGHTNESS_HSV) is an HSV BRIGHTNESS value given as a percentage (0.0 - 1.0)
        /// (from https://en.wikipedia.org/wiki/HSL_and_HSV#Lightness)
        /// </param>
        public static Color ColorFromHSV(double h, double s, double v, int alpha)
        {
            double r = 0;
            double g = 0;
            double b = 0;

            if (s == 0)
            {
                r = v;
                g = v;
                b = v;
            }
            else
            {
                // Hue is scaled to six sectors. h = 1 gives 6, which is folded back to 0 so it
                // lands in sector 0, the same as h = 0.
                double varH = h * 6;
                double varI = (varH == 6 ? 0 : varH); //H must be < 1
                int varI2 = (int)varI;
                double varT1 = v * (1 - s);
                double varT2 = v * (1 - s * (varI - Math.Floor(varI)));
                double varT3 = v * (1 - s * (1 - (varI - Math.Floor(varI))));

                // Worked case: h = 0.5, s = 1, v = 1 gives varI = 3, so sector 3 with varT1 = 0
                // and varT2 = 1. That makes r = 0 and g = b = 1, i.e. RGB (0, 255, 255).
                switch (varI2)
                {
                    case 0:
                        r = v;
                        g = varT3;
                        b = varT1;
                        break;
                    case 1:
                        r = varT2;
                        g = v;
                        b = varT1;
                        break;
                    case 2:
                        r = varT1;
                        g = v;
                        b = varT3;
                        break;
                    case 3:
                        r = varT1;
                        g = varT2;
                        b = v;
                        break;
                    case 4:
                        r = varT3;
                        g = varT1;
                        b = v;
                        break;
                    case 5:
                        r = v;
                        g = varT1;
                        b = varT2;
                        break;
                }
            }

            // Channels are truncated, not rounded, when scaled to 0-255. An h above 1 gives a
            // sector above 5 that no case matches, so the colour stays black.
            return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }
        /// <summary>
        /// q and p bound the channel range, and each channel samples hueToRgb a third of a turn
        /// apart. Example: h = 0, s = 1, l = 0.5 gives q = 1 and p = 0, so r = 1, g = 0 and b ≈ 0,
        /// which is red.
        /// </summary>
        public static Color ColorFromHSL(double h, double s, double l, int alpha)
        {
            double r, g, b;

            if (s == 0)
            {
                r = g = b = l; // achromatic
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;

                r = hueToRgb(p, q, h + 0.33333333f);
                g = hueToRgb(p, q, h);
                b = hueToRgb(p, q, h - 0.33333333f);
            }
            return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
        }
        /// <summary>
        /// Wraps t into 0..1 once, then returns a piecewise-linear level. It rises from p to q up
        /// to 1/6, stays at q until 1/2, falls back to p by 2/3, and stays at p after that.
        /// </summary>
        private static double hueToRgb(double p, double q, double t)
        {
            if (t < 0)
                t += 1;
            if (t > 1)
                t -= 1;
            if (t < 0.16666666f)
                return p + (q - p) * 6 * t;
            if (t < 0.5)
                return q;
            if (t < 0.66666666f)//2/3
                return p + (q - p) * (0.66666666f - t) * 6; // 2/3
            return p;
        }

        /// <summary>
        /// The singleton session, so every analyzer instance works with the same id and loaded
        /// model.
        /// </summary>
        private IntServer vr;
        private DataTable paths;

        public VisiruleAnalyzer()
        {
            vr = IntServer.Instance;
            // Loads the engine only if no session exists yet; later analyzers reuse the running
            // one.
            vr.loadProlog("", 256000);
        }

        ~VisiruleAnalyzer()
        {
            // Halting resets the shared id, which ends the session for every other analyzer
            // holding the singleton as well.
            vr.haltProlog();
        }

        /// <summary>
        /// setfilepath receives the model's directory before load_model receives the quoted file
        /// name; the load_model reply is returned.
        /// </summary>
        public string loadFiles(string filename)
        {
            List<string> args = new List<string>();
            args.Add(prolog.atom(filename));
            string file_path = Path.GetDirectoryName(filename);
            callOneGoal("setfilepath(" + prolog.atom(file_path) + "). ");
            return callOneGoal(prolog.term("load_model", args));
        }

        public List<string> getQuestions()
        {
            string resp = callOneGoal("get_questions");
            
            // Error or failure replies give an empty list instead of an exception.
            if (resp[0] == 'E' || resp[0] == 'F')
                return new List<string>();

            string[] tokens = resp.Substring(8).Split('\u0002');

            List<string> qList = new List<string>();
            foreach (string token in tokens)
            {
                qList.Add(token);
            }

            return qList;
        }

        
        public DataTable runAgainstTable(DataTable input, List<string> schema, List<string> mapping) // mapping is a list of Visirule attributes
        {
            // init_path runs once before all rows, not before each row.
            callOneGoal("init_path");

            // Clone copies columns and constraints but no rows; the added result column holds each
            // row's reply.
            DataTable result = input.Clone();
            result.TableName = "RunAgainstTable";
            result.Columns.Add("result", typeof(string));

            int row_index = 0;
            foreach (DataRow r in input.Rows)
            {
                string ret = runRow(r, schema, mapping);
                // ImportRow appends at the end, so row_index points at the copy just added.
                result.ImportRow(r);
                result.Rows[row_index++].SetField<string>("result", ret);
            }
            // Marks every imported row unchanged, so the returned table carries no pending edits.
            result.AcceptChanges();
            return result;
        }

        /// <summary>
        /// Single-row form: the result column is added after the row is imported, so that row holds
        /// null there until SetField fills it.
        /// </summary>
        public DataTable runAgainstRow(DataRow row, List<string> schema, List<string> mapping) // mapping is a list of Visirule attributes
        {
            callOneGoal("init_path");
            string retval = runRow(row, schema, mapping);

            DataTable result = row.Table.Clone();
            result.TableName = "RunAgainstRow";
            result.ImportRow(row);
            result.Columns.Add("result", typeof(string));
            result.Rows[0].SetField<string>("result", retval);
            result.AcceptChanges();
            return result;
        }

        /// <summary>
        /// Draws on a canvas 15 pixels larger in each direction than get_size reports. Path bands
        /// are drawn first, then links, then nodes, so nodes cover what lies beneath. Each layer is
        /// read with initGoal, then callGoal until a reply does not start with 'T', then exitGoal
        /// to close the query. Returns null if get_size errors or fails.
        /// </summary>
        public Image visiruleImage()
        {
            // The cap stays on the shared static pen after this call.
            vr_properties.link.CustomEndCap = vr_properties.arrowcap;
            string resp = callOneGoal("get_size");

            if (resp[0] == 'E' || resp[0] == 'F')
                return null;

            string[] tokens = resp.Substring(8).Split('\u0002');
            int canvasWidth = 15+int.Parse(tokens[0]);
            int canvasHeight = 15 + int.Parse(tokens[1]);

            Bitmap img = new Bitmap(canvasWidth, canvasHeight);
            using (Graphics gf = Graphics.FromImage(img))
            {
                gf.SmoothingMode = SmoothingMode.HighQuality;
                gf.Clear(vr_properties.canvas);
                vr.initGoal("get_path. ");
                string pathresp = vr.callGoal();
                while (pathresp[0] == 'T')
                {
                    List<Point> points = new List<Point>();
                    string[] ptokens = pathresp.Substring(8).Split('\u0002');
                    // A path reply is a weight followed by x, y pairs.
                    double prob = double.Parse(ptokens[0]);
                    for (int i = 1; i < ptokens.Length; i += 2)
                    {
                        int x = int.Parse(ptokens[i]);
                        int y = int.Parse(ptokens[i + 1]);
                        points.Add(new Point(x, y));
                    }
                    gf.FillRectangle(Brushes.White, 0, 0, 1, 1);
                    try
                    {
                        // The weight sets both width (30 × prob) and hue; prob = 1 gives hue 0,
                        // which is red, drawn at alpha 128. For example, prob = 0.5 draws a
                        // 15-pixel band. Drawing errors, such as fewer than two points, are caught
                        // and that path is skipped.
                        Pen pth = new Pen(ColorFromHSV((1.0-prob)*0.68055555555555555555555555555556, 1.0, 1.0, 128), 30.0f*(float)prob);
                        pth.StartCap = LineCap.Flat;
                        pth.EndCap = LineCap.Flat;
                        gf.DrawLines(pth, points.ToArray());
                    }
                    catch
                    {

                    }
                    pathresp = vr.callGoal();
                }
                vr.exitGoal();

                vr.initGoal("get_link. ");
                string linkresp = vr.callGoal();
                while (linkresp[0] == 'T')
                {
                    string[] ltokens = linkresp.Substring(8).Split('\u0002');
                    int x1 = int.Parse(ltokens[0]);
                    int y1 = int.Parse(ltokens[1]);
                    int x2 = int.Parse(ltokens[2]);
                    int y2 = int.Parse(ltokens[3]);
                    // Style 1 uses the arrow-capped link pen; any other style uses the plain elbow
                    // pen.
                    int style = int.Parse(ltokens[4]);
                    gf.FillRectangle(Brushes.White, 0, 0, 1, 1);
                    try
                    {
                        if (style == 1)
                            gf.DrawLine(vr_properties.link, x1, y1, x2, y2);
                        else
                            gf.DrawLine(vr_properties.elbow, x1, y1, x2, y2);
                    }
                    catch
                    {

                    }
                    linkresp = vr.callGoal();
                }
                vr.exitGoal();

                vr.initGoal("get_node. ");
                string noderesp = vr.callGoal();
                while (noderesp[0] == 'T')
                {
                    string[] ntokens = noderesp.Substring(8).Split('\u0002');
                    int x = int.Parse(ntokens[0]);
                    int y = int.Parse(ntokens[1]);
                    int width = int.Parse(ntokens[2]);
                    int height = int.Parse(ntokens[3]);
                    // A node type missing from brsh throws KeyNotFoundException, which nothing
                    // here catches.
                    Brush bgnd = vr_properties.brsh[ntokens[4]];
                    string txt = ntokens[5];

                    Rectangle rct = new Rectangle(x, y, width, height);
                    // freetext nodes get only centred text, with no fill or border.
                    if (ntokens[4] != "freetext")
                    {
                        gf.FillRectangle(bgnd, rct);
                        gf.DrawRectangle(vr_properties.link, rct);
                    }
                    StringFormat sf = new StringFormat();
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Alignment = StringAlignment.Center;
                    gf.DrawString(txt, vr_properties.font, vr_properties.textBrush, new RectangleF(x, y, width, height), sf);
                    noderesp = vr.callGoal();
                }
                vr.exitGoal();
            }

            return img;
        }

        /// <summary>
        /// Builds runagainstrow(Data, Columns, Mapping, 'run') and sends it. For example, row ("a",
        /// 3) with columns Q1, Q2 and mapping x gives runagainstrow(['a', 3], ['Q1', 'Q2'], [x],
        /// 'run'). Errors return "ERROR " plus the text after the eight-character prefix, failures
        /// return "FAIL", and any other reply returns its text after the prefix.
        /// </summary>
        private string runRow(DataRow row, List<string> schema, List<string> mapping)
        {
            List<string> args = new List<string>();
            List<string> L_args = new List<string>();
            List<string> M_args = new List<string>();
            List<string> D_args = new List<string>();
            string resp, output;

            foreach (string s in schema)
            {
                L_args.Add(prolog.atom(s));
            }
            // Mapping entries go in as written, unquoted, so each must already be valid term text.
            foreach (string s in mapping)
            {
                M_args.Add(s);
            }
            foreach (object item in row.ItemArray)
            {
                // String values are quoted as atoms; other values use their ToString text, so
                // numbers stay unquoted.
                if (item.GetType().Equals(typeof(string)))
                    D_args.Add(prolog.atom(item.ToString()));
                else
                    D_args.Add(item.ToString());
            }


            args.Add(prolog.lst(D_args));
            args.Add(prolog.lst(L_args));
            args.Add(prolog.lst(M_args));
            args.Add(prolog.atom("run"));
            
            resp = prolog.term("runagainstrow", args);
            resp = callOneGoal(resp);
            if (resp[0] == 'E')
            {
                output = "ERROR " + resp.Substring(8);
            }
            else if (resp[0] == 'F')
            {
                output = "FAIL";
            }
            else
            {
                output = resp.Substring(8);
            }
            return output;
        }

        public string getPaths()
        {
            return callOneGoal("get_path . ");
        }
        /// <summary>
        /// Returns only the first solution: it appends " . ", opens the query, takes one callGoal
        /// reply and closes it. If opening errors, it returns that reply with "initGoal Error: "
        /// inserted after eight characters, and callGoal and exitGoal are skipped.
        /// </summary>
        public string callOneGoal(string goal)
        {
            string response = vr.initGoal(goal + " . ");

            if (response[0] == 'E')
            {
                return response.Insert(8, "initGoal Error: ");
            }
            response = vr.callGoal();

            vr.exitGoal();
            return response;
        }
    }
}

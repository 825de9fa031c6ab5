/*
 * Converts a 3DXML mesh, given as a plain XML file or as a zip archive that holds one, into an
 * LDraw .dat part file. convert parses the options and loads the XML stream. It collects, for each
 * face, a kind plus lists of position and normal numbers, and Triangles turns each triangle face
 * into a Part made of Triangle objects and edge lines merged by OptionalLines. Triangles and their
 * edge lines share the same Vertex objects, so the matrix transform and the optional y shift
 * applied to the triangles also move every line before anything is written. The output is a fixed
 * header followed by type 3 triangles, type 2 edges and type 5 optional lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using log4net.Config;
using _3dxml2dat;

namespace _3dxml2datCopy
{
    class Program
    {
        /// <summary>
        /// Logger for the whole run; log4net output is set up by XmlConfigurator.Configure at the
        /// start of convert.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(Program));

        static void Main(string[] args)
        {
            new Program().convert(args);
        }

        /// <summary>
        /// Runs the whole conversion inside one try block, so a bad option value, a missing option
        /// argument, an I/O failure or an unparsable number ends the run through the catch at the
        /// bottom.
        /// </summary>
        void convert(string[] args)
        {
            string inputFileName = "";
            string outputFileName = "";
            // faces, positions and normals are parallel lists: the i-th Face, Positions and
            // Normals elements met in document order are paired by index in the face loop below.
            List<string> faces = new List<string>();
            List<string[]> positions = new List<string[]>();
            List<string[]> normals = new List<string[]>();

            XmlConfigurator.Configure();

            List<Part> partList = new List<Part>();

            double scale = 25;
            bool optionalLines = true;
            bool drawNormals = false;
            bool setYmin = false;
            double minx, maxx, miny, maxy, yMin = 0;
            // miny starts at double.MaxValue so the first transformed vertex always replaces it.
            minx = miny = double.MaxValue;
            maxx = maxy = double.MinValue;
            int triangleCounter = 0;
            int lineCounter = 0;
            int optLineCounter = 0;
            try
            {
                
                log.InfoFormat("3dxml2ldraw started in Version {0}",Assembly.GetExecutingAssembly().GetName().Version.ToString());
                if (args.Count() < 1)
                {
                    usage();
                    return;
                }
                //Parse command line and set config
                for (var i = 0; i < args.Count(); i++)
                {
                    // Each option consumes the following argument as its value, so a trailing
                    // option with no value throws IndexOutOfRangeException into the catch below;
                    // any other argument is taken as the input file, and the last one wins.
                    string opt = args[i];
                    switch (opt)
                    {
                    case "-scale":
                        scale = double.Parse(args[++i]);
                        break;
                    case "-out":
                        outputFileName = args[++i];
                        break;
                    case "-optionalLines":
                        // bool.Parse accepts "true" or "false" in any letter case; any other text
                        // throws.
                        optionalLines = bool.Parse(args[++i]);
                        break;
                    case "-normals":
                        drawNormals = bool.Parse(args[++i]);
                        break;
                    case "-ymin":
                        yMin = double.Parse(args[++i]);
                        setYmin = true;
                        break;
                    default:
                        inputFileName = args[i];
                        break;
                    }
                }

                if (inputFileName == "")
                {
                    log.Error("No input file name!");
                    usage();
                    return;
                }
                if (outputFileName == "")
                {
                    // Example: input "models/brick.3dxml" gives "brick.dat" in the full directory
                    // of the input file.
                    outputFileName =  Path.Combine(Path.GetDirectoryName(Path.GetFullPath(inputFileName)), Path.GetFileNameWithoutExtension(inputFileName)  + ".dat");
                }

                log.InfoFormat("Input File Name: {0}", inputFileName);
                log.InfoFormat("Output File Name: {0}", outputFileName);
                log.InfoFormat("Scale: {0}", scale);
                log.InfoFormat("Draw Optional Lines: {0}", optionalLines);
                log.InfoFormat("Min Y Value: {0}", yMin);

                /*
                 * Convert 3D Model to LDraw Format
                 * 
                 * Test Input File: check if it's a renamed 3dxml-zip-archive
                 */
                log.InfoFormat("Test Input File...");
                // inputStream stays null when a zip archive holds no .3dxml entry; the null check
                // below then stops the run.
                Stream inputStream=null;
                bool isZip = false;
                // If the file is not a zip archive, ZipFile throws ZipException, which leaves
                // isZip false so the file is read as plain XML.
                try { 
                  using ZipFile testZip = new ZipFile(inputFileName);
                  isZip = testZip.TestArchive(true);
                } catch (ZipException) { 
                }
                if (isZip)
                { // Input File is a zip-Archive
                  log.InfoFormat("... Input File is a zip-Archive.");
                  ZipInputStream s = new ZipInputStream(new System.IO.FileStream(inputFileName, FileMode.Open, FileAccess.Read));
                  ZipEntry theEntry;
                  while ((theEntry = s.GetNextEntry()) != null)
                  {
                      if (theEntry.IsFile)
                      {
                        log.Debug("Found "+theEntry.Name);
                        // Case-insensitive suffix match; each matching entry replaces inputStream,
                        // so with several entries the last one read is used.
                        if (theEntry.Name.ToLower().EndsWith(".3dxml"))
                        {
                          inputStream = new MemoryStream();
                          // The entry is copied into memory because the zip stream is closed
                          // below; Position is reset so the XML reader starts at the first byte.
                          ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(s, inputStream, new byte[4096]);
                          inputStream.Position = 0;
                        }
                      }   
                  }
                  s.Close();
                }
                else
                { // Input fie looks like an .xml-File
                  log.InfoFormat("... Input File looks like an .xml-File.");
                  inputStream = new System.IO.FileStream(inputFileName, FileMode.Open, FileAccess.Read);
                }

                if (inputStream == null)
                {
                  log.Error("No 3dxml data found");
                  return;
                }

                using XmlTextReader xtr = new XmlTextReader(inputStream);
                // A null resolver keeps the reader from fetching external DTDs or entities.
                xtr.XmlResolver = null;
                while (xtr.Read())
                {
                    if (xtr.NodeType != XmlNodeType.Element) { 
                       continue;
                    }

                    switch (xtr.Name)
                    {
                    case "Face":
                      // For a Face element the name of its first attribute, not its value, is
                      // recorded as the face kind; <Face triangles="..."> records "triangles".
                      xtr.MoveToFirstAttribute();
                      faces.Add(xtr.Name);
                      break;

                    case "Positions":
                      positions.Add(xtr.ReadString().Trim().Split(' '));
                      break;

                    case "Normals":
                      normals.Add(xtr.ReadString().Trim().Split(' '));
                      break;

                    default:
                      break;
                    }
                }

                xtr.Close();
                inputStream.Close();

                //Check faces
                for (var i = 0; i < positions.Count; i++)
                {
                    // Only faces of kind "triangles" are converted; any other kind is logged and
                    // skipped.
                    switch (faces[i])
                    {
                        case "triangles":
                            Part part = Triangles(positions[i], normals[i]);
                            // A null result means a length check in Triangles failed; that face is
                            // skipped and the rest are still converted.
                            if (part != null) partList.Add(part);
                            break;
                        default:
                            log.Warn("Not supported face: " + faces[i]);
                            break;
                    }
                }

                log.Info("Create: " + outputFileName);
                var outputFile = new FileInfo(outputFileName).CreateText();
                {
                    DateTime time = DateTime.Now;
                    // Zero-padded year-month-day string used in both HISTORY lines.
                    var dateString = String.Format("{0:0000}-{1:00}-{2:00}", time.Year, time.Month, time.Day);

                    //Header with unofficial annotations
                    outputFile.WriteLine("0 <Title> (Needs Work)");
                    outputFile.WriteLine("0 Name: " + Path.GetFileName(outputFileName));
                    outputFile.WriteLine("0 Author: <AuthorRealName> [<AuthorLDrawName>]");
                    outputFile.WriteLine("0 !LDRAW_ORG Unofficial_Part");
                    outputFile.WriteLine("0 !LICENSE Redistributable under CCAL version 2.0 : see CAreadme.txt");
                    outputFile.WriteLine("");
                    // BFC CERTIFY CCW declares counter-clockwise winding, and triangle vertices
                    // are written in the input order v1, v2, v3.
                    outputFile.WriteLine("0 BFC CERTIFY CCW");
                    outputFile.WriteLine("");
                    outputFile.WriteLine("0 !HISTORY " + dateString + " {LEGO Digital Designer} Original part shape");
                    outputFile.WriteLine("0 !HISTORY " + dateString + " [<AuthorLDrawName>] File preparation for LDraw Parts Tracker");
                    outputFile.WriteLine("");
                    outputFile.WriteLine("0 // Needs Work: Clean necessary");
                    outputFile.WriteLine("");

                    //Matrix for 3DXML to LDraw Coordinates
                    Matrix4D matrix = new Matrix4D(scale)
                    {
                        X = 0, Y = 0, Z = 0, A = 0.707107, B = -0.408248, C = 0.577351, D = 0, E = -0.816497,
                        F = -0.57735, G = 0.707107, H = 0.408248, I = -0.577351
                    };

                    // Every triangle is transformed, and moved for -ymin, before any of its lines is
                    // written: the optional lines hold the same vertices.
                    foreach (var tEntry in partList.SelectMany(p => p.triangleList))
                    {
                        // Rewrites vertex positions and normals in place; each triangle owns three
                        // Vertex objects of its own, so no vertex is transformed twice.
                        tEntry.transform(matrix);
                        // miny ends as the smallest transformed Y over all vertices, taken before
                        // any shift.
                        miny = Math.Min(miny, Math.Min(tEntry.V1.V.Y, Math.Min(tEntry.V2.V.Y, tEntry.V3.V.Y)));
                    }
                    if (setYmin)
                    {
                        // The shift yMin - miny moves the lowest point onto yMin; with miny = -12
                        // and -ymin 0, every Y grows by 12.
                        foreach (var tEntry in partList.SelectMany(p => p.triangleList))
                            tEntry.transform(0, yMin - miny, 0);
                    }

                    foreach (var part in partList)
                    {
                        foreach (var tEntry in part.triangleList)
                        {
                            triangleCounter++;
                            // Triangle.ToString yields an LDraw type 3 line in colour 16.
                            outputFile.WriteLine(tEntry);
                            if (drawNormals)
                            {
                                // With -normals, each vertex also gets a type 2 line from its
                                // position to position plus normal.
                                outputFile.WriteLine(tEntry.V1);
                                outputFile.WriteLine(tEntry.V2);
                                outputFile.WriteLine(tEntry.V3);
                            }
                        }
                        foreach (var lEntry in part.optionalLines.List)
                        {
                            // A line whose B is still null was never merged as a smooth shared
                            // edge, so it is written as a plain edge whatever the optionalLines
                            // setting.
                            if (lEntry.B == null)
                            {
                                lineCounter++;
                                outputFile.WriteLine(lEntry);
                            }
                            else
                            {
                                if (optionalLines)
                                {
                                    optLineCounter++;
                                    outputFile.WriteLine(lEntry);
                                }
                            }
                        }
                    }
                }
                // Counts reflect only lines actually written, so optional lines are counted only
                // when enabled.
                log.InfoFormat("Wrote {0} triangles", triangleCounter);
                log.InfoFormat("Wrote {0} lines", lineCounter);
                if (optionalLines) log.InfoFormat("Wrote {0} optional lines", optLineCounter);
                log.Info("Close: " + outputFileName);
                outputFile.Close();
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged and the method returns normally, so
                // the process exit code does not show the failure.
                log.Fatal("Global Exception Handler: " + ex.Message);
                log.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds one Part from flat number lists: nine numbers per triangle, three xyz values per
        /// vertex, with the same layout in normals. For example, 18 positions and 18 normals give
        /// two triangles and up to six edges before merging. Counts that differ or are not a
        /// multiple of 9 log an error and return null.
        /// </summary>
        Part Triangles(string[] positions, string[] normals)
        {
            //Check lenghts      
            if (positions.Count() == normals.Count())
            {
                if (positions.Count() % 9 == 0)
                {
                    Vertex v1, v2, v3;
                    Part part = new Part();

                    List<Triangle> newTriangleList = new List<Triangle>();
                    OptionalLines lines = new OptionalLines();

                    // i advances by 9, so positions[i] to positions[i+8] hold the coordinates of
                    // v1, v2 and v3 in turn.
                    for (int i = 0; i < positions.Count(); i += 9)
                    {
                        v1 = new Vertex
                        {
                            V = new Vector3D { X = ToDouble(positions[i]), Y = ToDouble(positions[i + 1]), Z = ToDouble(positions[i + 2]) },
                            N = new Vector3D { X = ToDouble(normals[i]), Y = ToDouble(normals[i + 1]), Z = ToDouble(normals[i + 2]) }
                        };
                        v2 = new Vertex
                        {
                            V = new Vector3D { X = ToDouble(positions[i + 3]), Y = ToDouble(positions[i + 4]), Z = ToDouble(positions[i + 5]) },
                            N = new Vector3D { X = ToDouble(normals[i + 3]), Y = ToDouble(normals[i + 4]), Z = ToDouble(normals[i + 5]) }
                        };
                        v3 = new Vertex
                        {
                            V = new Vector3D { X = ToDouble(positions[i + 6]), Y = ToDouble(positions[i + 7]), Z = ToDouble(positions[i + 8]) },
                            N = new Vector3D { X = ToDouble(normals[i + 6]), Y = ToDouble(normals[i + 7]), Z = ToDouble(normals[i + 8]) }
                        };

                        // The same Vertex objects go into the triangle and into its three edges,
                        // which is what lets the later transform move both.
                        Triangle newTriangle = new Triangle(v1, v2, v3);
                        newTriangleList.Add(newTriangle);
                        // Each edge stores the triangle's third vertex as A; when an adjacent
                        // triangle adds the same edge, OptionalLines.Add takes that triangle's
                        // third vertex as B.
                        lines.Add(new OptionalLine(v1, v2, v3));
                        lines.Add(new OptionalLine(v2, v3, v1));
                        lines.Add(new OptionalLine(v3, v1, v2));
                        // One progress dot per triangle on the console; the line is ended after
                        // the loop.
                        Console.Write(".");
                    }
                    part.triangleList = newTriangleList;
                    part.optionalLines = lines;
                    Console.WriteLine();
                    return part;
                }
                else
                {
                    log.ErrorFormat("Currupt data: positions.Count()={0} % 9 != 0", positions.Count());
                    return null;
                }
            }
            else
            {
                log.ErrorFormat("Currupt data: positions.Count()={0} != normals.Count()={1}", positions.Count(), normals.Count());
                return null;
            }
        }

        /// <summary>
        /// Prints the options that convert parses, with their defaults.
        /// </summary>
        private static void usage()
        {
            Console.WriteLine("Usage: 3dxml2dat.exe [Options] <inputFileName>");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  [-scale <value>]: scale the mesh with factor <value> (default is 25)");
            Console.WriteLine("  [-out <outputFileName>]: write the result in <outputFileName> (default is <inputFileName>.dat)");
            Console.WriteLine("  [-optionalLines <true|false>]: draw optional lines (default is <true>)");
            Console.WriteLine("  [-normals <true|false>]: draw normals (default is <false>)");
            Console.WriteLine("  [-ymin <value>]: the lowest y will be at <value>");
            Console.WriteLine();
        }

        /// <summary>
        /// Converts one mesh token with the invariant culture; anything that still fails to parse
        /// throws ApplicationException, which aborts the whole conversion through the catch in
        /// convert.
        /// </summary>
        static double ToDouble(string value)
        {
            string temp = value;
            // An empty token, which Split(' ') gives for two spaces in a row, parses as 0.
            // Leading-dot forms get a 0 added so that ".5" becomes "0.5" and "-.5" becomes "-0.5".
            if (temp == "")
            {
                temp = "0";
            }
            else if (temp.StartsWith("."))
            {
                temp = "0" + temp;
            }
            else if (temp.StartsWith("-."))
            {
                temp = "-0" + temp.Substring(1);
            }
            else if (temp.StartsWith("+."))
            {
                // "+.25" becomes "0.25".
                temp = "0" + temp.Substring(1);
            }

            double result;

            if (double.TryParse(temp, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
                return result;
            throw new ApplicationException("Can not parse " + temp + " to number!");
        }
    }

    /// <summary>
    /// Holds the triangles and merged edge lines of one triangle face.
    /// </summary>
    internal class Part
    {
        public List<Triangle> triangleList;
        public OptionalLines optionalLines;
    }

    /// <summary>
    /// Three vertices written by ToString as an LDraw type 3 line; both transform overloads forward
    /// to each vertex, mutating objects that edge lines share.
    /// </summary>
    internal class Triangle
    {
        private Vertex _V1;
        private Vertex _V2;
        private Vertex _V3;
        public Vertex V1
        {
            get { return _V1; }
            set { _V1 = value; }
        }

        public Vertex V2
        {
            get { return _V2; }
            set { _V2 = value; }
        }

        public Vertex V3
        {
            get { return _V3; }
            set { _V3 = value; }
        }

        public Triangle(Vertex v1, Vertex v2, Vertex v3)
        {
            this.V1 = v1;
            this.V2 = v2;
            this.V3 = v3;
        }

        public override string ToString()
        {
            return "3 16 " + this.V1.V + " " + this.V2.V + " " + this.V3.V;
        }

        public void transform(Matrix4D m)
        {
            this.V1.transform(m);
            this.V2.transform(m);
            this.V3.transform(m);
        }
        public void transform(double x, double y, double z)
        {
            this.V1.transform(x, y, z);
            this.V2.transform(x, y, z);
            this.V3.transform(x, y, z);
        }
    }

    /// <summary>
    /// Collects edges and merges repeats of the same edge; a line is stored only when no stored
    /// line matches it, so List never holds two lines that pass the endpoint test.
    /// </summary>
    class OptionalLines
    {
        public List<OptionalLine> List = new List<OptionalLine>();
        protected static readonly ILog log = LogManager.GetLogger(typeof(OptionalLines));
        /// <summary>
        /// Per-instance counter that numbers the log messages of merges and ignored edges.
        /// </summary>
        int lineCounter = 0;
        
        public void Add(OptionalLine newLine)    {
            //Search for duplicate
            foreach (var line in List)
            {

                // The same edge in either direction, with endpoints compared through Vector3D ==.
                if ((line.X.V == newLine.X.V && line.Y.V == newLine.Y.V) || (line.X.V == newLine.Y.V && line.Y.V == newLine.X.V))
                {
                    // Matching normals at both ends mean a smooth join, so the stored edge can
                    // become optional; if the normals differ, the stored plain line is kept and
                    // the new one is dropped.
                    if ((line.X.N == newLine.X.N && line.Y.N == newLine.Y.N) || (line.X.N == newLine.Y.N && line.Y.N == newLine.X.N))
                    {
                        //Found an opensegments - close it!
                        if (line.B != null)
                        {
                            // The edge already has both control points, so a further occurrence is
                            // logged and dropped, and B is never overwritten.
                            if (line.B == newLine.A)
                            {              
                                log.Error(lineCounter++ + " Ignore: line.B = newLine.A. ToDo: Remove triangle!");                                        
                            }  else if (line.A == newLine.A) {
                               log.Error(lineCounter++ + " Ignore: line.A = newLine.A. ToDo: Remove triangle!");
                            } else {
                               log.Error(lineCounter++ + " Ignore: Optional line" + newLine + " with two .B: " + line.B+", " + newLine.A);
                            }
                        }
                        else
                        {
                            // A is compared by reference, so an equal A means the edge came from
                            // the same triangle and nothing is merged.
                            if (line.A != newLine.A)
                            {
                                line.B = newLine.A;
                                log.Debug(lineCounter++ + " Make optional: " + line +" new: " + newLine.A);
                            } else
                            {
                                log.Error(lineCounter++ + " Ignore: line.A = newLine.A. ToDo: Remove triangle!");
                            } 
                        }
                        // In every matched case the new line is not stored.
                        return;
                    }
                    else
                    {
                        log.Debug(lineCounter++ + " Lines are equal!?! <- Draw only one!");
                        return;
                    }
                }
            }
            log.Debug("Add new Line");
            // Reached only when no stored line shares this edge.
            List.Add(newLine);
        }
    }

    /// <summary>
    /// X and Y are the edge ends and A and B the control vertices; B is set only by
    /// OptionalLines.Add.
    /// </summary>
    class OptionalLine : IEquatable<OptionalLine> {
        public Vertex X;
        public Vertex Y;
        public Vertex A;
        public Vertex B = null; //Optional

        public OptionalLine(Vertex x, Vertex y, Vertex z)
        {
            this.X = x;
            this.Y = y;
            this.A = z;
        }

        /// <summary>
        /// Equality compares X and Y with ==, which on Vertex is reference equality, as in
        /// OptionalLines.Add; Vertex.Equals, which looks only at positions, is not used. A null
        /// operand throws.
        /// </summary>
        public static bool operator ==(OptionalLine v1, OptionalLine v2) {
            return v1.Equals(v2);
        }

        public static bool operator !=(OptionalLine v1, OptionalLine v2) {
            return !v1.Equals(v2);
        }

        public bool Equals(OptionalLine other)
        {
            return X == other.X && Y == other.Y;
        }

        public override string ToString()
        {
            if (B != null)
            {
                // LDraw type 5 optional line in colour 24, with A and B as its two control points.
                return "5 24 " + this.X.V + " " + this.Y.V + " " + this.A.V + " " + this.B.V;
            }
            // Without a second control point the edge is written as a plain type 2 line.
            return "2 24 " + this.X.V + " " + this.Y.V;
        }
    }

    /// <summary>
    /// Position V and normal N, both mutated in place by the transform overloads, so changes show
    /// through every Triangle and OptionalLine holding this vertex.
    /// </summary>
    class Vertex : IEquatable<Vertex>
    {
        private Vector3D _V;
        private Vector3D _N;
        public Vector3D V
        {
            get { return this._V; }
            set { this._V = value; }
        }

        public Vector3D N
        {
            get { return this._N; }
            set { this._N = value; }
        }

        public bool Equals(Vertex other)
        {
            return this.V == other.V;
        }

        /// <summary>
        /// Adds the offset to the position only; the normal is untouched.
        /// </summary>
        public void transform(double x, double y, double z)
        {
            V.X += x;
            V.Y += y;
            V.Z += z;
        }
        public void transform(Matrix4D m)
        {
            // Results go into locals first so the y and z rows still read the original V.X, V.Y
            // and V.Z; each output is a row of A to I, each multiplied by S, applied to the old
            // position, plus X, Y or Z.
            double x = m.A * m.S * V.X + m.B * m.S * V.Y + m.C * m.S * V.Z + m.X;
            double y = m.D * m.S * V.X + m.E * m.S * V.Y + m.F * m.S * V.Z + m.Y;
            double z = m.G * m.S * V.X + m.H * m.S * V.Y + m.I * m.S * V.Z + m.Z;
            V.X = x;
            V.Y = y;
            V.Z = z;

            // The normal uses the same rows without S, plus the X, Y and Z terms.
            x = m.A * N.X + m.B * N.Y + m.C * N.Z + m.X;
            y = m.D * N.X + m.E * N.Y + m.F * N.Z + m.Y;
            z = m.G * N.X + m.H * N.Y + m.I * N.Z + m.Z;
            N.X = x;
            N.Y = y;
            N.Z = z;
        }

        public override string ToString()
        {
            // A type 2 line from the position to position plus normal, used when -normals is on.
            return "2 24 " + this.V + " " + (this.V + this.N);
        }
    }
}

/*
 * Converts a 3DXML model, given either as a zip archive or as a bare XML file, into an LDraw .dat
 * text file of coloured triangles with edge and optional lines. Convert runs four steps in order.
 * ParseArgs fills the option fields, and ReadInput walks the XML and fills representationList
 * through a chain of Parse methods that all write into the shared representation field.
 * GenerateLDraw then turns each representation into Parts made of Triangle and OptionalLine
 * objects, and WriteLDraw rotates and scales the vertices in place and prints them. Embedded
 * images can also be written out as .tga files while reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using log4net;
using log4net.Config;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace _3dxml2dat
{
    /// <summary>
    /// Holds the command-line options and the data gathered while reading; Main creates one
    /// instance and calls Convert once on it.
    /// </summary>
    class Program
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// ParseArgs sets these before any other step reads them. An empty inputFileName after
        /// parsing stops the run, and an empty outputFileName is replaced by the input name with a
        /// .dat extension.
        /// </summary>
        private string inputFileName = "";
        private string outputFileName = "";
        private double scale = 25;
        private bool drawOptionalLines = true;
        private bool drawNormals = false;
        private bool extractImages = false;

        /// <summary>
        /// Filled by ParseAssociatedXML in document order, one entry per Rep element. This includes
        /// Rep elements of a type ParseRep does not read, which then have neither triangles nor
        /// strips and yield no Part.
        /// </summary>
        private List<Representation> representationList = new List<Representation>();

        /// <summary>
        /// The Rep being filled right now. ParseAssociatedXML assigns a new one before calling
        /// ParseRep, and ParsePositions, ParseNormals, ParseColor and ParseFace all write into it,
        /// so they may only run beneath that call.
        /// </summary>
        Representation representation;

        /// <summary>
        /// XmlConfigurator.Configure reads the log4net settings from the application configuration
        /// and has to run before any logging, so that the configured appenders receive the messages
        /// of Convert.
        /// </summary>
        static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            Program prg = new Program();

            prg.Convert(args);
        }

        /// <summary> 
        /// Start Conversion 
        /// </summary> 
        /// <param name="args">Input arguments</param>
        private void Convert(string[] args)
        {
            // The steps depend on each other in this order: ParseArgs supplies the file names,
            // ReadInput fills representationList, GenerateLDraw reads that list, and WriteLDraw
            // consumes the Parts it returns. Only ArgumentException is caught, which covers the
            // missing-argument and missing-data cases thrown by ParseArgs and ReadInput; other
            // exceptions, such as a FormatException from an option value, leave Main unhandled.
            try{
                log.InfoFormat("3dxml2ldraw started in Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                //  1. Parse Arguments
                log.Info("ParseArgs...");
                ParseArgs(args);
                //  2. Read inputFile
                log.Info("ReadInput...");
                ReadInput();
                //  3. Generate LDraw
                log.Info("GenerateLDraw...");
                List<Part> partList = GenerateLDraw();
                //  4. Write ldrawFile
                log.Info("WriteLDraw...");
                WriteLDraw(partList);
                 
                log.Info("...Done");
            }
            catch (ArgumentException e){
                // The message is logged at Fatal level and the stack trace at Error level, then
                // the usage text goes to the console, and the program ends without writing output.
                log.Fatal(e.Message);
                log.Error(e.StackTrace);
                usage();
            }
        }

        /// <summary> 
        /// Generate LDraw format
        /// </summary>
        /// <returns>Part with lists of LDraw triangles and LDraw optional lines</returns>
        private List<Part> GenerateLDraw()
        {
            List<Part> partList = new List<Part>();

            // A representation with both a triangles and a strips list yields two Parts, and one
            // with neither yields none; the Parts follow the order of representationList.
            foreach (Representation rep in representationList){
                if (rep.triangles != null){
                    partList.Add(GenerateTriangles(rep));
                }
                if (rep.strips != null)
                {
                    partList.Add(GenerateStrips(rep));
                }
            }
            
            return partList;
        }

        /// <summary> 
        /// Write partList to outputFileName
        /// </summary>
        /// <param name="partList">List of Parts describing an LDraw Part</param>
        private void WriteLDraw(List<Part> partList)
        {
            // Counters for the log summary: triangles, plain edge lines (B unset) and optional
            // lines (B set).
            int triangles = 0;
            int lines = 0;
            int olines = 0;

            //Kopf
            log.Debug("Create: "+outputFileName);
            // CreateText creates the file or overwrites an existing file of that name.
            StreamWriter writer = new FileInfo(outputFileName).CreateText();
            DateTime dat = DateTime.Now;
            // Built from local time as a four-digit year, a two-digit month and a two-digit day
            // joined by hyphens, and used on both history lines.
            String date = string.Format("{0:0000}-{1:00}-{2:00}", dat.Year, dat.Month, dat.Day);

            // The header lines are fixed text with placeholders in angle brackets; only the Name
            // line depends on the input, taking just the file-name part of outputFileName.
            writer.WriteLine("0 <Title> (Needs Work)");
            writer.WriteLine("0 Name: " + Path.GetFileName(outputFileName));
            writer.WriteLine("0 Author: <AuthorRealName> [<AuthorLDrawName>]");
            writer.WriteLine("0 !LDRAW_ORG Unofficial_Part");
            writer.WriteLine("0 !LICENSE Redistributable under CCAL version 2.0 : see CAreadme.txt");
            writer.WriteLine("");
            // Declares counter-clockwise winding for all triangles below, so the corner order
            // built in GenerateTriangles and GenerateStrips decides which side of each face counts
            // as the front.
            writer.WriteLine("0 BFC CERTIFY CCW");
            writer.WriteLine("");
            writer.WriteLine("0 !HISTORY " + date + " {LEGO Digital Designer} Original part shape");
            writer.WriteLine("0 !HISTORY " + date + " [<AuthorLDrawName>] File preparation for LDraw Parts Tracker");
            writer.WriteLine("");
            writer.WriteLine("0 // Needs Work: Clean necessary");

            // The fixed 3x3 rotation maps the model axes onto the LDraw axes. Its columns
            // are unit length, so only the scale factor changes sizes.
            Matrix4D m4d = new Matrix4D(scale)
            {
                X = 0, Y = 0, Z = 0,
                A = 0.707106781186548, B = -0.408248290637639, C = 0.577350269066748,
                D = 0, E = -0.816496580753951, F = -0.577350269435381,
                G = 0.707106781186547, H = 0.408248290637639, I = -0.577350269066748
            };

            // Transforming happens in place while writing, so the Part objects hold LDraw
            // coordinates afterwards. The optional lines of a part hold the same Vertex objects as
            // its triangles, so the triangle loop has to run before the line loop: it also moves
            // the line endpoints and the control points. GenerateTriangles and GenerateStrips
            // create new Vertex objects for each triangle, so each one is transformed once.
            foreach (Part part in partList){
                writer.WriteLine("");
                foreach (Triangle triangle in part.triangleList){
                    triangle.transform(m4d);
                    triangles++;
                    // Each triangle line is "3 0x", the part colour as eight hex digits, then the
                    // three corners; a part with the default colour 16 is written as "3
                    // 0x00000010" followed by the coordinates.
                    writer.WriteLine(triangle.ToString(part.color));
                    // Normals are printed only with -normals true and when V1 has one. Generate
                    // sets N on all three corners or on none, so checking V1 covers the triangle.
                    // Each corner then prints as a line from its position to position plus normal.
                    if (drawNormals && triangle.V1.N != null){
                            writer.WriteLine(triangle.V1);
                            writer.WriteLine(triangle.V2);
                            writer.WriteLine(triangle.V3);
                    }
                }
                // Lines without B, such as edges that only one triangle reached or that two
                // triangles reached with different normals, are always written. Lines with B set
                // are shared edges with matching normals and are written only when -optionalLines
                // is true.
                foreach(OptionalLine line in part.optionalLines.List)
                {
                    if (line.B == null){
                        lines++;
                        writer.WriteLine(line);
                    } else {
                        if(drawOptionalLines){
                            olines++;
                            writer.WriteLine(line);
                        }
                    }
                }
            }
            log.InfoFormat("Wrote {0} triangles", triangles);
            log.InfoFormat("Wrote {0} lines", lines);
            if(drawOptionalLines) log.InfoFormat("Wrote {0} optional lines", olines);
            log.Info("Close: " +outputFileName);
            writer.Close();
        }

        /// <summary> 
        /// Read 3DXML data
        /// </summary>
        /// <returns></returns>
        private void ReadInput()
        {
            // Stays null unless a plain file is opened or a .3dxml entry is found in an archive;
            // null leads to the ArgumentException below.
            Stream input = null;

            log.DebugFormat("Test Input File...");
            bool isZip = false;
            // A file that SharpZipLib cannot open as an archive raises ZipException and is read as
            // plain XML. TestArchive(true) also checks the entry data, so an archive that fails
            // that test returns false and is likewise read as XML.
            try
            {
                using ZipFile zipF = new ZipFile(inputFileName);
                isZip = zipF.TestArchive(true);
            }
            catch (ICSharpCode.SharpZipLib.Zip.ZipException) {}

            if(isZip)
            {
                log.DebugFormat("... Input File is a zip-Archive.");
                /* special handling for zip archive */
                ZipInputStream zis = new ZipInputStream(new FileStream(inputFileName, FileMode.Open, FileAccess.Read));
                ZipEntry entry;
                // Every file entry is checked, and the .3dxml name match ignores letter case. If
                // several entries match, the last one read replaces the stream of the earlier
                // ones.
                while ((entry = zis.GetNextEntry()) != null)
                {
                    if (!entry.IsFile) { /*Skip Directory */ continue; }

                    if (entry.Name.ToLower().EndsWith(".3dxml"))
                    {
                        log.Debug("Found " + entry.Name);
                        input = new MemoryStream();
                        // The entry is copied into memory so the XML can still be loaded after the
                        // zip stream is closed; Position goes back to 0 because the copy leaves it
                        // at the end.
                        StreamUtils.Copy(zis, input, new byte[4096]);
                        input.Position = 0;
                    }
                }
                zis.Close();
            }
            else
            {
                log.DebugFormat("... Input File looks like an .xml-File.");
                input = new FileStream(inputFileName, FileMode.Open, FileAccess.Read);
            }

            if (input == null)
            {
                throw new ArgumentException("No 3dxml data found");
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external DTDs or entities referenced by
            // the document.
            doc.XmlResolver = null;
            using (input) doc.Load(input);

            XmlElement documentRoot = doc.DocumentElement;
            // Only direct children of the root are examined: ImageSet is parsed only with -images
            // true, GeometricRepresentationSet leads down to the geometry, and every other child
            // is ignored.
            if (documentRoot != null)
                foreach (XmlNode currentNode in documentRoot.ChildNodes)
                {
                    switch (currentNode.Name)
                    {
                        case "ImageSet":
                            if(extractImages){
                                ParseImageSet(currentNode);
                            }
                            break;
                        case "GeometricRepresentationSet":
                            ParseGeometricRepresentationSet(currentNode);
                            break;
                        default:
                            break;
                    }

                }
        }
        /// <summary>
        /// Hands each Representation child on to ParseRepresentation and skips all other children.
        /// </summary>
        private void ParseGeometricRepresentationSet(XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Representation":
                        ParseRepresentation(childNode);
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Hands each Pixel child to ParsePixel; nothing is stored in the program state, because
        /// images go straight to files.
        /// </summary>
        private void ParseImageSet(XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Pixel":
                        ParsePixel(childNode);
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Reads id, width, height and format as attributes; int.Parse throws FormatException on
        /// non-numeric text, which Convert does not catch. Each Pixels child then becomes one .tga
        /// file.
        /// </summary>
        private void ParsePixel(XmlNode node)
        {
            if (node == null)
                return;
            // read attributes
            int id = int.Parse(node.Attributes["id"].Value);
            int width = int.Parse(node.Attributes["width"].Value);
            int height = int.Parse(node.Attributes["height"].Value);
            string format = node.Attributes["format"].Value;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Pixels":
                        ParsePixels(childNode, id, width, height, format);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Writes one image per Pixels element next to the output file, named outputFileName plus
        /// the id plus .tga, for example brick.dat3.tga for id 3. The Base64 text has to decode to
        /// width × height × (4 with alpha, else 3) bytes for the row loop to stay within the
        /// buffer.
        /// </summary>
        private void ParsePixels(XmlNode node, int id, int width, int height, string fmt)
        {
            if (node == null)
                return;
            log.InfoFormat("Found Image ({0})", fmt);
            log.Debug("Create: " + outputFileName + id + ".tga");
            FileStream fs = new FileInfo(outputFileName + id + ".tga").Create();
            BinaryWriter writer = new BinaryWriter(fs);

            // construct .tga file
            try
            {
                // The header is 18 bytes: twelve fixed bytes, then width and height as 16-bit
                // values (BinaryWriter writes little-endian), then bits per pixel and the
                // descriptor byte.
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(2));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((Byte)(0));
                writer.Write((UInt16)(width));
                writer.Write((UInt16)(height));

                // An 'A' anywhere in the format string (case-sensitive) selects 32 bits per pixel
                // with 8 alpha bits; otherwise it is 24 bits with 0 alpha bits. The same test sets
                // the pixel size below, so the header and the data agree.
                if (fmt.Contains('A'))
                    writer.Write((Byte)(32));
                else
                    writer.Write((Byte)(24));

                if (fmt.Contains('A'))
                    writer.Write((Byte)(8));
                else
                    writer.Write((Byte)(0));

                byte[] bytes = System.Convert.FromBase64String(node.InnerText);
                // Reversing the whole buffer flips the row order, the pixel order inside each row
                // and the byte order inside each pixel. Reversing each row and then each pixel once
                // more puts the pixels of a row back in order, their bytes still reversed. For RGBA,
                // the last loop then rotates each 4-byte group left by one to get the order TGA
                // expects. That loop needs a length divisible by 4.
                Array.Reverse(bytes);
                // Traced for a pixel stored as bytes R,G,B,A: the whole-buffer reverse makes it
                // A,B,G,R, the row reverse restores R,G,B,A, the pixel reverse gives A,B,G,R, and
                // the rotation below ends at B,G,R,A. An RGB pixel ends at B,G,R after the pixel
                // reverse. The rows keep the flipped order.
                int pixel = fmt.Contains('A') ? 4 : 3;
                for (int i = 0; i < height; i++)
                    Array.Reverse(bytes, i * width * pixel, width * pixel);
                for (int i = 0; i < bytes.Length; i += pixel)
                    Array.Reverse(bytes, i, pixel);
                if (fmt.Contains('A'))
                {
                    byte t;
                    for (int i = 0; i < bytes.Length; i += 4)
                    {
                        t = bytes[i];
                        bytes[i] = bytes[i + 1];
                        bytes[i + 1] = bytes[i + 2];
                        bytes[i + 2] = bytes[i + 3];
                        bytes[i + 3] = t;
                    }
                }
                writer.Write(bytes);
                writer.Close();
            }
            finally
            {
                if (writer != null)
                    writer.Dispose();
            }
        }

        /// <summary>
        /// Only AssociatedXML children matter; any other child of a Representation is skipped.
        /// </summary>
        private void ParseRepresentation(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "AssociatedXML":
                        ParseAssociatedXML(childNode);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Each Rep child starts a fresh Representation in the shared field, fills it through
        /// ParseRep and then adds it to representationList. This order matters, because the Parse
        /// methods below write to whatever the field holds at the time.
        /// </summary>
        private void ParseAssociatedXML(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Rep":
                        representation = new Representation();
                        ParseRep(childNode);
                        representationList.Add(representation);
                        break;
                    default:
                        break;
                }
            }
        }
        private void ParseRep(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            // The attribute is looked up by its qualified name, so the document has to use the xsi
            // prefix. Only PolygonalRepType is read; any other type leaves the representation
            // empty.
            string type = node.Attributes["xsi:type"].Value;

            switch (type)
            {
                case "PolygonalRepType":
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        switch (childNode.Name)
                        {
                            case "Faces":
                                ParseFaces(childNode);
                                break;
                            case "VertexBuffer":
                                ParseVertexBuffer(childNode);
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Collects positions and normals. Both append to the current representation, so entry i of
        /// each list belongs to vertex index i as used by the Face attributes.
        /// </summary>
        private void ParseVertexBuffer(XmlNode node)
        {
            if (node == null){
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Positions":
                        ParsePositions(childNode);
                        break;
                    case "Normals":
                        ParseNormals(childNode);
                        break;
                    default:
                        break;
                }
            }
        }
        private void ParsePositions(XmlNode node)
        {
            if (node == null){
                return;
            }
            // The text is a list separated by single spaces, read in the invariant culture with
            // three numbers per position. For example, "0 0 0 1 0.5 0" gives the two positions
            // (0,0,0) and (1,0.5,0). The count has to be a multiple of three, and a doubled space
            // makes an empty piece that double.Parse rejects.
            string[] positions = node.InnerText.Trim().Split(' ');
            double[] numPositions = positions.Select(x => double.Parse(x, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            int acc = 0;

            while (acc < numPositions.Count())
            {
                representation.positions.Add(new Vector3D
                {
                    X = numPositions[acc++],
                    Y = numPositions[acc++],
                    Z = numPositions[acc++]
                });
            }
        }
        private void ParseNormals(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            // Unlike positions, unreadable normal text does not stop the run. The list is emptied,
            // and because its count then differs from the position count, the Generate methods
            // treat the representation as having no normals and build no edge or optional lines
            // for it.
            try
            {

                string[] normals = node.InnerText.Trim().Split(' ');
                double[] numNormals = normals.Select(x => double.Parse(x, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                int acc = 0;

                while (acc < numNormals.Count())
                {
                    representation.normals.Add(new Vector3D
                    {
                        X = numNormals[acc++],
                        Y = numNormals[acc++],
                        Z = numNormals[acc++]
                    });
                }
            }catch (FormatException)
            {
                log.Error("no normals!");
                representation.normals.Clear();
            }
        }

        /// <summary>
        /// SurfaceAttributes and Face are handled in document order. ParseColor sets one colour for
        /// the whole representation, whichever Face it precedes.
        /// </summary>
        private void ParseFaces(XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "SurfaceAttributes":
                        ParseSurfaceAttributes(childNode);
                        break;
                    case "Face":
                        ParseFace(childNode);
                        break;
                    default:
                        break;
                }
            }
        }
        private void ParseSurfaceAttributes(XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                switch (childNode.Name)
                {
                    case "Color":
                        ParseColor(childNode);
                        break;
                    default:
                        break;
                }
            }
        }
        private void ParseColor(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            // Channel values are read as fractions, multiplied by 255 and truncated toward zero,
            // so 0.5 gives 127. With red 1, green 0.5 and blue 0 the result is 0x02000000 +
            // 255·0x10000 + 127·0x100 = 0x02FF7F00, written later as 0x02ff7f00. Without a Color
            // element the representation keeps its default of 16.
            int red = (int) (double.Parse(node.Attributes["red"].Value, NumberStyles.Float, CultureInfo.InvariantCulture) * 255);
            int green = (int) (double.Parse(node.Attributes["green"].Value, NumberStyles.Float, CultureInfo.InvariantCulture) * 255);
            int blue = (int) (double.Parse(node.Attributes["blue"].Value, NumberStyles.Float, CultureInfo.InvariantCulture) * 255);
            representation.color = (uint)(0x02000000 + red * 0x010000 + green * 0x0100 + blue);
        }

        private void ParseFace(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            // triangles is a flat index list with three indices per triangle. strips is a
            // comma-separated list of strips, each one a list of indices separated by spaces;
            // strips="0 1 2 3,4 5 6" becomes [[0,1,2,3],[4,5,6]]. Both attributes may be present,
            // and a later Face in the same Rep replaces the arrays of an earlier one.
            XmlAttribute triangles = node.Attributes["triangles"];
            if (triangles != null)
                representation.triangles = triangles.Value.Trim().Split(new char[] { ' ' }).Select(x => int.Parse(x)).ToArray();

            XmlAttribute strips = node.Attributes["strips"];

            if (strips != null)
            {
                representation.strips = new List<int[]>();
                string[] tmpStrips = strips.Value.Trim().Split(new char[] { ',' });
                foreach (string tmpStrip in tmpStrips)
                {
                    representation.strips.Add(tmpStrip.Trim().Split(new char[] { ' ' }).Select(x => int.Parse(x)).ToArray());
                }
            }
        }

        /// <summary> 
        /// Extract Parameters from args
        /// </summary>
        /// <param name="args">Input arguments</param>
        private void ParseArgs(string[] args)
        {
            // Any argument that is not one of the five option names is taken as the input file
            // name, so the last such argument wins. Each option consumes the next argument as its
            // value.
            if (args.Count() < 1)
            {
                throw new ArgumentException("No Arguments");
            }

            for (int argc = 0; argc < args.Count(); ++argc)
            {
                switch (args[argc])
                {
                    case "-scale":
                        // double.Parse here uses the current culture, unlike the invariant parsing
                        // of the XML numbers; bool.Parse below accepts true or false in any letter
                        // case.
                        scale = double.Parse(args[argc + 1]);
                        ++argc;
                        break;
                    case "-out":
                        outputFileName = args[argc + 1];
                        ++argc;
                        break;
                    case "-optionalLines":
                        drawOptionalLines = bool.Parse(args[argc + 1]);
                        ++argc;
                        break;
                    case "-normals":
                        drawNormals = bool.Parse(args[argc + 1]);
                        ++argc;
                        break;
                    case "-images":
                        extractImages = bool.Parse(args[argc + 1]);
                        ++argc;
                        break;
                    default:
                        inputFileName = args[argc];
                        break;
                }
            }
            if (inputFileName == ""){
                throw new ArgumentException("No input file name!");
            }
            if (outputFileName == ""){
                // Example: input models/brick.3dxml with no -out gives brick.dat inside the full
                // path of the models directory.
                outputFileName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(inputFileName)), Path.GetFileNameWithoutExtension(inputFileName) + ".dat");
            }
            log.InfoFormat("Input File Name: {0}", inputFileName);
            log.InfoFormat("Output File Name: {0}", outputFileName);
            log.InfoFormat("Scale: {0}", scale);
            log.InfoFormat("Draw Optional Lines: {0}", drawOptionalLines);
        }

        /// <summary>
        /// Turns each strip of n indices into n-2 triangles over the windows (i, i+1, i+2). For
        /// strip [0,1,2,3] that gives (0,1,2), kept as it is, and (1,2,3), written as (1,3,2). A
        /// strip of fewer than three indices gives none. Each strip prints one console line of s
        /// and - marks.
        /// </summary>
        private Part GenerateStrips(Representation representation)
        {
            Part part = new Part();
            List<Triangle> triangleList = new List<Triangle>();
            OptionalLines optionalLines = new OptionalLines();

            foreach(int[] strip in representation.strips){
                for (int i = 0; i < strip.Count()-2; i++)
                {
                    Vertex v1 = new Vertex();
                    Vertex v2 = new Vertex();
                    Vertex v3 = new Vertex();
                    v1.V = representation.positions[strip[i]].Clone();
                    v2.V = representation.positions[strip[i + 1]].Clone();
                    v3.V = representation.positions[strip[i + 2]].Clone(); 
                    // Triangles with two equal corners are skipped, because strips use them as
                    // joins. Their edges are not offered as optional lines.
                    if (v1.V.Equals(v2.V) || v2.V.Equals(v3.V) || v3.V.Equals(v1.V)){
                        Console.Write("-");
                        continue;
                    }
                    // Normals are used only when there is exactly one per position. In that case
                    // each edge of the triangle goes to OptionalLines, with the third corner as
                    // control point A; without matching normals the part gets no edge lines and no
                    // optional lines.
                    if (representation.positions.Count() == representation.normals.Count()){
                        v1.N = representation.normals[strip[i]].Clone();
                        v2.N = representation.normals[strip[i + 1]].Clone();
                        v3.N = representation.normals[strip[i + 2]].Clone();

                        optionalLines.Add(new OptionalLine(v1, v2, v3));
                        optionalLines.Add(new OptionalLine(v2, v3, v1));
                        optionalLines.Add(new OptionalLine(v3, v1, v2));
                    }
                    // In a strip, the winding alternates from one triangle to the next.
                    // Odd-indexed triangles are flipped so that all faces keep the same
                    // orientation under BFC CERTIFY CCW.
                    Triangle t = i % 2 == 1 ? new Triangle(v1, v3, v2) : new Triangle(v1, v2, v3); //Flip triangle direction
                    triangleList.Add(t);
                    Console.Write("s");
                }
                Console.WriteLine();
            }
            part.triangleList = triangleList;
            part.optionalLines = optionalLines;
            part.color = representation.color;

            return part;
        }

        /// <summary>
        /// Reads the flat triangles array three indices at a time and keeps the file's corner
        /// order. Unlike GenerateStrips, it neither skips triangles with repeated corners nor flips
        /// any, and the array length has to be a multiple of three.
        /// </summary>
        private Part GenerateTriangles(Representation representation)
        {
            Part part = new Part();
            List<Triangle> triangleList = new List<Triangle>();
            OptionalLines optionalLines = new OptionalLines();

            for (int i = 0; i < representation.triangles.Count(); i += 3){
                Vertex v1 = new Vertex();
                Vertex v2 = new Vertex();
                Vertex v3 = new Vertex();
                v1.V = representation.positions[representation.triangles[i]].Clone();
                v2.V = representation.positions[representation.triangles[i + 1]].Clone();
                v3.V = representation.positions[representation.triangles[i + 2]].Clone();
                if (representation.positions.Count() == representation.normals.Count()){
                    v1.N = representation.normals[representation.triangles[i]].Clone();
                    v2.N = representation.normals[representation.triangles[i + 1]].Clone();
                    v3.N = representation.normals[representation.triangles[i + 2]].Clone();

                    optionalLines.Add(new OptionalLine(v1, v2, v3));
                    optionalLines.Add(new OptionalLine(v2, v3, v1));
                    optionalLines.Add(new OptionalLine(v3, v1, v2));
                }
                Triangle t = new Triangle(v1, v2, v3);
                triangleList.Add(t);
                Console.Write("t");
            }
            Console.WriteLine();
            part.triangleList = triangleList;
            part.optionalLines = optionalLines;
            part.color = representation.color;

            return part;
        }

        /// <summary>
        /// Printed after an ArgumentException in Convert; the defaults it lists match the field
        /// initialisers.
        /// </summary>
        static private void usage()
        {
            Console.WriteLine("Usage: 3dxml2dat.exe [Options] <inputFileName>");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  [-scale <value>]: scale the mesh with factor <value> (default is 25)");
            Console.WriteLine("  [-out <outputFileName>]: write the result in <outputFileName> (default is <inputFileName>.dat)");
            Console.WriteLine("  [-optionalLines <true|false>]: draw optional lines (default is <true>)");
            Console.WriteLine("  [-normals <true|false>]: draw normals (default is <false>)");
            Console.WriteLine("  [-images <true|false>]: extract the contained images (default is <false>)");
            Console.WriteLine();
        }

        static private double ToDouble(string value)
        {
            string v = (value == "") ? "0"
                       : value.StartsWith(".") ? "0" + value
                       : value.StartsWith("-.") ? "-0" + value.Substring(1)
                       : value.StartsWith("+.") ? "0" + value.Substring(1)
                       : value;

            double res;

            if (double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out res))
                return res;

            throw new ApplicationException("Can not parse " + v + " to number!");
        }
    }
    /// <summary>
    /// The data of one Rep element: positions and normals indexed by the vertex numbers in
    /// triangles and strips, plus one colour. triangles and strips stay null when the Face has no
    /// such attribute, and GenerateLDraw uses that to decide which Parts to build.
    /// </summary>
    class Representation
    {
        public int[] triangles;
        public List<int[]> strips;
        public int[] fans;
        public uint color = 16;
        public List<Vector3D> positions;
        public List<Vector3D> normals;

        public Representation()
        {
            this.positions = new List<Vector3D>();
            this.normals = new List<Vector3D>();
        }
    }
    
    /// <summary>
    /// One output block: the triangles built from one representation's triangles or strips list,
    /// the edges collected from them, and the colour used on every triangle line.
    /// </summary>
    class Part
    {
        public List<Triangle> triangleList;
        public OptionalLines optionalLines;
        public uint color;
        
        public Part()
        {}
    }

    class Triangle
    {
        Vertex v1;
        Vertex v2;
        Vertex v3;

        public Vertex V1 {get { return v1; }set{ v1 = value; }}
        public Vertex V2 {get { return v2; } set{ v2 = value; }}
        public Vertex V3 { get { return v3; } set { v3 = value; } }

        public Triangle(Vertex v1, Vertex v2, Vertex v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        /// <summary>
        /// Writes colour 16 in place of the stored colour; WriteLDraw calls the overload below with
        /// the part colour instead.
        /// </summary>
        public override string ToString()
        {
            return "3 16 " + V1.V + " " + V2.V + " " + V3.V;
        }

        /// <summary>
        /// The x8 format gives eight lowercase hex digits, so a colour keeps its high byte, for
        /// example 0x02ff7f00.
        /// </summary>
        public string ToString(uint color)
        {
            return "3 0x" + string.Format("{0:x8}", color) + " " + V1.V + " " + V2.V + " " + V3.V;
        }

        /// <summary>
        /// Moves the three corners in place. Vertex.transform updates the Vector3D held by each
        /// Vertex, so any OptionalLine holding these Vertex objects moves with them.
        /// </summary>
        public void transform(Matrix4D m)
        {
            V1.transform(m);
            V2.transform(m);
            V3.transform(m);
        }

        //Methode "verschiebt" alle Vertices um die übergebenen Werte 
        public void transform(double x, double y, double z)
        {
            V1.transform(x, y, z);
            V2.transform(x, y, z);
            V3.transform(x, y, z);
        }
    }

    /// <summary>
    /// Collects the edges of one part and merges duplicates. The first time an edge appears it is
    /// stored as a plain line. When a second triangle brings the same edge with the same normals at
    /// both ends, that triangle's opposite corner becomes control point B and the line turns
    /// optional; an edge whose normals differ stays a plain line.
    /// </summary>
    class OptionalLines
    {
        public List<OptionalLine> List = new List<OptionalLine>();

        protected static readonly ILog log = LogManager.GetLogger(typeof(OptionalLines));
        
        private int lineCounter = 0;//Only for debug on log messages

        /// <summary>
        /// Each call scans the whole list, so n edges take on the order of n² comparisons.
        /// Endpoints match in either direction, so edge P-Q equals Q-P, and the endpoint normals
        /// are accepted in either order as well.
        /// </summary>
        public void Add(OptionalLine newLine)
        {
            // Ignore same lines
            foreach (OptionalLine line in List){
                if((line.X.V.Equals(newLine.X.V) && line.Y.V.Equals(newLine.Y.V)) ||
                    (line.X.V.Equals(newLine.Y.V) && line.Y.V.Equals(newLine.X.V))){//2 Points equal?
                        if((line.X.N.Equals(newLine.X.N) && line.Y.N.Equals(newLine.Y.N)) ||
                            (line.X.N.Equals(newLine.Y.N) && line.Y.N.Equals(newLine.X.N))){//2 normals equal?
                            // A third triangle on an edge that already has B is only logged; the
                            // line keeps the control points from its first two triangles.
                            if (line.B != null){
                                if(line.B.Equals(newLine.A))
                                    log.Error(lineCounter++ +" Ignore: line.B = newLine.A. ToDo: Remove triangle!");
                                else if(line.A.Equals(newLine.A))
                                    log.Error(lineCounter++ +" Ignore: line.A = newLine.A. ToDo: Remove triangle!");
                                else
                                    log.Error(lineCounter++ + " Ignore: Optional line" + newLine + " with two .B: " + line.B + ", " + newLine.A);
                            }else{
                                // If the new triangle's opposite corner lies on the same position
                                // as the stored A, the two triangles coincide and no control point
                                // is added; otherwise that corner becomes B.
                                if (!line.A.Equals(newLine.A)){
                                   line.B = newLine.A;
                                   log.Debug(lineCounter++ + " Make optional: " + line + " new: "+newLine.A);
                                }else{
                                    log.Error(lineCounter++ + " Ignore: line.A = newLine.A. ToDo: Remove triangle!");
                                }
                            }
                            return;
                        }else{
                            // The positions match but the normals differ, so the stored plain line
                            // stays and the new one is dropped, which writes the edge once.
                            log.Debug(lineCounter++ + " Lines are equal!?! <- Draw only one!");
                            return;
                        }
                }
            }
            log.Debug("Add new Line");
            List.Add(newLine);
        }
    }

    /// <summary>
    /// An edge X-Y with control points: A is the opposite corner of the first triangle, and B is
    /// that of a second triangle sharing the edge, or null while only one triangle has it.
    /// </summary>
    class OptionalLine: IEquatable<OptionalLine>
    {
        public Vertex X;
        public Vertex Y;
        public Vertex A;
        public Vertex B = null;

        public OptionalLine(Vertex x, Vertex y, Vertex z)
        {
            X = x;
            Y = y;
            A = z;
        }

        public bool Equals(OptionalLine other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y);
        }

        /// <summary>
        /// Gives a type 2 line in colour 24 while B is null, and a type 5 line with both control
        /// points once B is set.
        /// </summary>
        public override string ToString()
        {
            if (B == null)
                return "2 24 " + X.V + " " + Y.V;
            else
                return "5 24 " + X.V + " " + Y.V + " " + A.V + " " + B.V;
        }
    }

    /// <summary>
    /// A corner made of position V and an optional normal N. Equals compares positions only, so two
    /// corners at the same place with different normals count as equal; OptionalLines.Add compares
    /// the normals itself.
    /// </summary>
    class Vertex: IEquatable<Vertex>
    {
        Vector3D v;
        Vector3D n;

        public Vector3D V { get { return v; } set { v = value; } }
        public Vector3D N { get { return n; } set { n = value; } }

        public bool Equals(Vertex other)
        {
            return (V.Equals(other.V));
        }

        public void transform(double x, double y, double z)
        {
            V.X += x;
            V.Y += y;
            V.Z += z;
        }

        public void transform(Matrix4D m)
        {
            // Positions are scaled by S before the rotation; with the default scale of 25 a unit
            // step along X becomes about 17.68 in X and Z (25 * 0.7071). Normals below use the
            // same rotation without S, so they keep their length.
            double x = m.A * m.S * V.X + m.B * m.S * V.Y + m.C * m.S * V.Z + m.X;
            double y = m.D * m.S * V.X + m.E * m.S * V.Y + m.F * m.S * V.Z + m.Y;
            double z = m.G * m.S * V.X + m.H * m.S * V.Y + m.I * m.S * V.Z + m.Z;
            V.X = x;
            V.Y = y;
            V.Z = z;

            // N is set only for representations with one normal per position, so corners of all
            // other representations skip this step.
            if (N != null)
            {
                x = m.A * N.X  + m.B * N.Y + m.C * N.Z + m.X;
                y = m.D * N.X  + m.E * N.Y + m.F * N.Z + m.Y;
                z = m.G * N.X  + m.H * N.Y + m.I * N.Z + m.Z;
                N.X = x;
                N.Y = y;
                N.Z = z;
            }
        }

        /// <summary>
        /// Used only for the -normals output: a line from the position to position plus normal,
        /// which needs N to be set.
        /// </summary>
        public override string ToString()
        {
            return "2 24 " + V + " " + (V + N);
        }
    }
}

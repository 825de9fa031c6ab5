using System;
using System.Diagnostics;
using System.IO;

namespace _3dxml2dat.Tests
{
    /// <summary>
    /// Starts the converters as a user does, each with its own config beside it, and writes
    /// small 3DXML inputs.
    /// </summary>
    static class Runner
    {
        public static string Run(string program, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static string Folder()
        {
            return Directory.CreateTempSubdirectory("3dxml2dat").FullName;
        }

        public static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        public static string Write(string folder, string name, string body)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "<Model_3dxml xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" + body + "</Model_3dxml>");
            return path;
        }

        public static string Rep(string face, string positions, string normals)
        {
            return "<GeometricRepresentationSet><Representation><AssociatedXML><Rep xsi:type=\"PolygonalRepType\"><Faces>" + face
                + "</Faces><VertexBuffer><Positions>" + positions + "</Positions><Normals>" + normals
                + "</Normals></VertexBuffer></Rep></AssociatedXML></Representation></GeometricRepresentationSet>";
        }
    }
}

/*
 * Drives the built program end to end: each test writes a request file, runs the program as a
 * child process, and parses its standard output. Hydraulics answers are parsed as XML TrayData
 * elements, and geometry answers as comma-separated lines of numbers. Optional arguments swap the
 * registry folder or set the child's locale, so one helper covers the missing-registry and
 * decimal-comma cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace AttpsrMan.Tests
{
    // Each test starts the program as a user does, through stubs/run, on a request file it writes.
    public class AttpsrManTests
    {
        /// <summary>
        /// CallerFilePath gives this source file's path at build time, so two folders up from
        /// tests/AttpsrMan.Tests is the repository root, whatever the working directory is.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));

        private static string SourceFolder([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        private static string Run(string request, string registry = null, string culture = null)
        {
            string file = Path.GetTempFileName();
            // The program expects one root element, so the request fragments are wrapped in
            // Request.
            File.WriteAllText(file, "<Request>" + request + "</Request>");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), "\"" + file + "\"");
            if (registry != null)
            {
                // stubs/run's environment, with the given registry folder in place of the install's.
                info = new ProcessStartInfo("mono", "src/bin/Debug/net48/AttpsrMan.exe \"" + file + "\"");
                info.WorkingDirectory = Root;
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "install", "AprSystem V10.0", "Engine", "Xeq");
            }
            if (culture != null)
            {
                info.EnvironmentVariables["LC_ALL"] = culture;
            }
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe. A nonzero exit code fails the test, even in cases where no output
                // is expected.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static XmlNodeList TrayData(string output)
        {
            XmlDocument doc = new XmlDocument();
            // Each exported record may carry its own XML declaration. Removing them and wrapping
            // the whole output in one Output element lets it load as a single document.
            doc.LoadXml("<Output>" + Regex.Replace(output, @"<\?xml[^>]*\?>", "") + "</Output>");
            return doc.SelectNodes("/Output/TrayData");
        }

        private static double[][] GeometryLines(string output)
        {
            // Each non-empty line is one tray's values, in the order the trays were requested.
            return output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(',').Select(double.Parse).ToArray()).ToArray();
        }

        private static string Geometry(double diameter, int passes)
        {
            // Geometry(2, 1) gives IntInput "1", RealInput "2,0.1" and ArrayInt "0".
            return "<TrayGeometry><IntInput>" + passes + "</IntInput><RealInput>" + diameter
                + ",0.1</RealInput><ArrayInt>0</ArrayInt></TrayGeometry>";
        }

        private const string Tray = "<TrayData><ID>3</ID><IntTrayPrm>2</IntTrayPrm><RealTrayPrm>50,80,800,3</RealTrayPrm></TrayData>";

        [Fact]
        public void StartsOnlyWithTheEnginesRegistryKey()
        {
            Assert.Single(TrayData(Run(Tray)));

            string emptyRegistry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(emptyRegistry);
            // With an empty registry folder, the program still exits with 0 but writes nothing at
            // all.
            Assert.Equal("", Run(Tray, emptyRegistry));
        }

        [Fact]
        public void TrayHydraulicsFollowTheInput()
        {
            XmlNodeList trays = TrayData(Run(
                "<TrayData><ID>7</ID><IntTrayPrm>3</IntTrayPrm><RealTrayPrm>100,120,800,3</RealTrayPrm></TrayData>"
                + "<TrayData><ID>8</ID><IntTrayPrm>0</IntTrayPrm><RealTrayPrm>100,120,800,3</RealTrayPrm></TrayData>"));

            Assert.Equal(2, trays.Count);
            Assert.Equal("7", trays[0]["ID"].InnerText);
            Assert.Equal("3", trays[0]["Dimension"].InnerText);
            // With 3 points and a first real value of 100, the expected points step by 100 from 0:
            // "0,100,200". With 0 points, the list is empty.
            Assert.Equal("0,100,200", trays[0]["JetFloodCurveLiquidFlowPoints"].InnerText);
            Assert.Equal("8", trays[1]["ID"].InnerText);
            Assert.Equal("0", trays[1]["Dimension"].InnerText);
            Assert.Equal("", trays[1]["JetFloodCurveLiquidFlowPoints"].InnerText.Trim());

            // A culture that writes decimal commas still reads and writes decimal points.
            XmlNodeList german = TrayData(Run("<TrayData><ID>9</ID><IntTrayPrm>3</IntTrayPrm><RealTrayPrm>2.5,3,800,3</RealTrayPrm></TrayData>", null, "de_DE.UTF-8"));
            // The same rule with 2.5 gives "0,2.5,5", read and written with decimal points under
            // de_DE.
            Assert.Equal("0,2.5,5", german[0]["JetFloodCurveLiquidFlowPoints"].InnerText);
        }

        [Fact]
        public void OneTraysGeometry()
        {
            double[][] lines = GeometryLines(Run(Geometry(2, 1)));

            Assert.Single(lines);
            Assert.Equal(25, lines[0].Length);
            // The first value is expected to be the area of the diameter, pi times d squared over
            // 4, so diameter 2 gives pi. Checked to 10 decimal places.
            Assert.Equal(Math.PI, lines[0][0], 10);

            double[][] german = GeometryLines(Run(Geometry(1.25, 1), null, "de_DE.UTF-8"));
            Assert.Equal(25, german[0].Length);
            // Diameter 1.25 gives pi times 1.5625 over 4, about 1.2272.
            Assert.Equal(Math.PI * 1.25 * 1.25 / 4, german[0][0], 10);
        }

        [Fact]
        public void SeveralTraysGeometryInOrder()
        {
            double[][] lines = GeometryLines(Run("<UpdateTrayGeometry>" + Geometry(1, 1) + Geometry(3, 2) + Geometry(2, 4) + "</UpdateTrayGeometry>"));

            // Each diameter is recovered from its area as the square root of 4A over pi. Getting
            // 1, 3, 2 back proves the lines come out in request order.
            Assert.Equal(new[] { 1.0, 3.0, 2.0 }, lines.Select(line => Math.Round(Math.Sqrt(4 * line[0] / Math.PI), 10)));
            // Index 3 is expected to repeat each tray's IntInput value, here 1, 2 and 4.
            Assert.Equal(new[] { 1.0, 2.0, 4.0 }, lines.Select(line => line[3]));
        }
    }
}

/*
 * Tests the tool end to end: each test writes a DDT file and a checker report into a fresh
 * temporary folder, runs the built program through dotnet with their names as arguments, then
 * reads back the exit code and the DDT file. RunOnReport covers success, where the report's counts
 * must end up in one Checks element placed first under Target; the last theory maps bad inputs to
 * negative exit codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CheckResultOnDdtFile.Tests
{
    /// <summary>
    /// Runs the built program as a process, the way its users do, on files written into a
    /// temporary folder that is also its working directory.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private static readonly XNamespace Ddt = "http://www-diag.renault.com/2002/ECU";
        /// <summary>
        /// The two Checks elements around Data let a passing run show the program collapses them
        /// into one and moves it before Data.
        /// </summary>
        private const String DdtText = "<xml><Target xmlns=\"http://www-diag.renault.com/2002/ECU\"><Checks/><Data/><Checks/></Target></xml>";
        private const String ReportText = "<check><CheckerVersion>2.1.5</CheckerVersion><warning type=\"DDT2000\"/></check>";
        // Stands for a folder in place of the DDT file.
        private const String Folder = "<folder>";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder, removed
        /// recursively in Dispose.
        /// </summary>
        private readonly String folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Int32 Run(params String[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder };
            // Arguments after the dll stay relative and resolve against the temporary working
            // directory.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CheckResultOnDdtFile.dll"));
            foreach (String arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Narrowing to SByte turns an exit code reported as one byte, such as 255, back
                // into -1, matching the negative codes the tests expect.
                return (SByte)process.ExitCode;
            }
        }

        private XElement RunOnReport(String report)
        {
            File.WriteAllText(Path.Combine(folder, "ecu.xml"), DdtText);
            File.WriteAllText(Path.Combine(folder, "ecu.xml_report.xml"), report);
            Assert.Equal(0, Run("ecu.xml", "ecu.xml_report.xml"));
            // Lookups use the ECU namespace, so a Checks element written without it would fail the
            // Single assertion.
            XElement target = XDocument.Load(Path.Combine(folder, "ecu.xml")).Root.Element(Ddt + "Target");
            Assert.Single(target.Elements(Ddt + "Checks"));
            Assert.Equal(Ddt + "Checks", target.Elements().First().Name);
            Assert.NotNull(target.Element(Ddt + "Data"));
            return target.Element(Ddt + "Checks");
        }

        [Fact]
        public void RecordsCountsVersionDateAndBuild()
        {
            XElement checks = RunOnReport(
                "<check><CheckerVersion>2.1.5</CheckerVersion>" +
                "<warning type=\"DDT2000\"/><error type=\"DDT2000\"/><g><error type=\"DDT2000\"/></g>" +
                "<g><h><warning type=\"CPDD\"/><warning type=\"CPDD\"/></h></g><warning type=\"CPDD\"/><error type=\"CPDD\"/>" +
                "<warning type=\"DAIMLER\"/><warning type=\"DAIMLER\"/><g><error type=\"DAIMLER\"/><error type=\"DAIMLER\"/><error type=\"DAIMLER\"/></g>" +
                "<warning type=\"ALLIANCE\"/><g><error type=\"ALLIANCE\"/></g>" +
                "<warning type=\"OTHER\"/><error type=\"OTHER\"/></check>");

            // Counting reaches nested elements at any depth, adds -ODX to DAIMLER and ALLIANCE and
            // drops OTHER; CPDD's two warnings under g/h plus one top-level give 3.
            Assert.Equal(
                new[] { "DDT2000 1 2", "CPDD 3 1", "DAIMLER-ODX 2 3", "ALLIANCE-ODX 1 1" },
                checks.Elements(Ddt + "Ctrl").Select(c => $"{c.Attribute("Type").Value} {c.Attribute("Warning").Value} {c.Attribute("Error").Value}"));
            Assert.Equal("2.1.5", checks.Attribute("Version").Value);
            String date = checks.Attribute("Date").Value;
            Assert.Matches(@"^\d{8}T\d{6}$", date);
            // Build joins the version digits (2.1.5 gives 215), adds Date's date and time parts as
            // numbers, then the counts weighted 2 to 9 in type order, warning before error: 8 + 17
            // + 33 + 17 = 75 here.
            Int32 expected = 215 + Int32.Parse(date.Substring(0, 8)) + Int32.Parse(date.Substring(9))
                + (2 * 1 + 3 * 2) + (4 * 3 + 5 * 1) + (6 * 2 + 7 * 3) + (8 * 1 + 9 * 1);
            Assert.Equal(expected.ToString(), checks.Attribute("Build").Value);
        }

        [Theory]
        [InlineData("", "N/A")]
        [InlineData("<CheckerVersion>beta</CheckerVersion>", "beta")]
        public void WithoutVersionDigitsWritesNoBuild(String versionElement, String version)
        {
            // The one warning sits inside g, so Warning equal to 1 shows nested counting still
            // works without version digits.
            XElement checks = RunOnReport("<check>" + versionElement + "<g><warning type=\"DDT2000\"/></g></check>");

            Assert.Equal(version, checks.Attribute("Version").Value);
            Assert.Null(checks.Attribute("Build"));
            Assert.Equal("1", checks.Element(Ddt + "Ctrl").Attribute("Warning").Value);
        }

        [Theory]
        [InlineData(-1, DdtText, null, "ecu.xml")]
        [InlineData(-1, DdtText, ReportText, "ecu.xml", "ecu.xml_report.xml", "extra")]
        [InlineData(-3, DdtText, ReportText, "http_ecu.xml", "http_ecu.xml_report.xml")]
        [InlineData(-3, DdtText, ReportText, "file:ecu.xml", "file:ecu.xml_report.xml")]
        [InlineData(-5, DdtText, ReportText, "ecu.xml", "report.xml")]
        [InlineData(-2, null, ReportText, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-2, "not xml", ReportText, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-2, "<ecu><Target xmlns=\"http://www-diag.renault.com/2002/ECU\"/></ecu>", ReportText, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-2, "<xml><Other xmlns=\"http://www-diag.renault.com/2002/ECU\"/></xml>", ReportText, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-2, "<xml><Target><Checks/></Target></xml>", ReportText, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-4, DdtText, null, "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-4, DdtText, "not xml", "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-4, DdtText, "<report><warning type=\"DDT2000\"/></report>", "ecu.xml", "ecu.xml_report.xml")]
        [InlineData(-6, Folder, ReportText, "ecu.xml", "ecu.xml_report.xml")]
        public void RefusesAndLeavesTheDdtFileAsItWas(Int32 exitCode, String ddt, String report, params String[] args)
        {
            String ddtPath = Path.Combine(folder, args[0]);
            if (ddt == Folder)
            {
                Directory.CreateDirectory(ddtPath);
            }
            else if (ddt != null)
            {
                File.WriteAllText(ddtPath, ddt);
            }
            if (report != null)
            {
                File.WriteAllText(Path.Combine(folder, args[1]), report);
            }

            Assert.Equal(exitCode, Run(args));
            // Text is compared only where a DDT file was written, so each refusal must leave that
            // text unchanged.
            if (ddt != null && ddt != Folder)
            {
                Assert.Equal(ddt, File.ReadAllText(ddtPath));
            }
        }
    }
}

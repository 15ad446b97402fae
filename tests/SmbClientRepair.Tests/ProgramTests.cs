/*
 * Runs the built SmbClientRepair.exe as a child process against a throwaway Mono registry folder
 * and checks both its console text and the values.xml it leaves behind. WriteParameters seeds the
 * Parameters key before a run. Run starts the program, requires exit code 0 and returns its
 * standard output. AssertAllZeroDwords then parses values.xml to confirm the three cache-lifetime
 * values are stored as int 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SelroLor.Tools.SmbClientRepair.Tests
{
    /// <summary>
    /// Starts the built SmbClientRepair.exe under mono, with a fresh Mono registry folder
    /// (MONO_REGISTRY_PATH) standing in for HKLM and no standard input, so no key press is awaited.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Folder path, relative to the registry root, where this registry keeps the Parameters
        /// key's values.xml.
        /// </summary>
        private const string ParametersPath = "LocalMachine/system/currentcontrolset/services/lanmanworkstation/parameters";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own empty
        /// folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string registry = Directory.CreateTempSubdirectory("smbclientrepair-").FullName;

        public void Dispose() => Directory.Delete(registry, true);

        private string ValuesFile => Path.Combine(registry, ParametersPath, "values.xml");

        private void WriteParameters(string values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile)!);
            // Callers pass only the value elements; this wraps them in the values root element.
            File.WriteAllText(ValuesFile, $"<values>{values}</values>");
        }

        private string Run()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "SmbClientRepair.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            // Makes the program emit UTF-8, matching StandardOutputEncoding, so the Slovak
            // diacritics in the asserted strings compare equal.
            start.Environment["LANG"] = "C.UTF-8";
            using var process = Process.Start(start)!;
            // Closing stdin gives the program end-of-input at once.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        private void AssertAllZeroDwords()
        {
            // A missing name makes values[name] throw, so an absent value fails the test.
            var values = XDocument.Load(ValuesFile).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!);
            foreach (var name in new[] { "FileInfoCacheLifetime", "FileNotFoundCacheLifetime", "DirectoryCacheLifetime" })
            {
                Assert.Equal("int", (string?)values[name].Attribute("type"));
                Assert.Equal("0", values[name].Value);
            }
        }

        [Fact]
        public void ReportsOldValuesAndZeroesAllThree()
        {
            WriteParameters("<value name=\"FileInfoCacheLifetime\" type=\"int\">10</value>"
                + "<value name=\"FileNotFoundCacheLifetime\" type=\"int\">0</value>");

            // FileNotFoundCacheLifetime starts at 0 and DirectoryCacheLifetime is absent, so each
            // reporting case is covered.
            var output = Run();

            Assert.Contains("Stará hodnota kľúča \"FileInfoCacheLifetime\"=10.", output);
            Assert.Contains("Hodnota kľúča je rovnaká \"FileNotFoundCacheLifetime\"=0.", output);
            Assert.Contains("Stará hodnota kľúča \"DirectoryCacheLifetime\"=Žiadna.", output);
            Assert.DoesNotContain("nepodarilo", output);
            AssertAllZeroDwords();
        }

        [Fact]
        public void MissingKeyIsReportedAndNothingIsCreated()
        {
            var output = Run();

            Assert.Contains("V registroch sa nenašla požadovaná položka.", output);
            // The key was never seeded, so its folder must still not exist after the run.
            Assert.False(Directory.Exists(Path.Combine(registry, "LocalMachine/system")));
        }

        [Fact]
        public void ValueOfAnotherKindIsNotReadableButStillZeroed()
        {
            // A string value is unreadable as a number, yet the run must still overwrite it with
            // int 0.
            WriteParameters("<value name=\"DirectoryCacheLifetime\" type=\"string\">abc</value>");

            var output = Run();

            Assert.Contains("Hodnotu kľúča \"DirectoryCacheLifetime\" sa nepodarilo prečítať.", output);
            Assert.DoesNotContain("sa nepodarilo zapísať", output);
            AssertAllZeroDwords();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace UpSelf.Tests
{
    // Each test runs the built UpSelf.exe under Mono in a fresh program folder, as upgrade.exe
    // starts it, with the update folder beside it.
    public class UpdateTests : IDisposable
    {
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string[] Shipped = { "UpSelf.exe", "upSelfdaily.xml", "upgrade.exe" };
        readonly string root = Path.Combine(Path.GetTempPath(), "upself-" + Guid.NewGuid().ToString("N"));
        readonly string app;
        readonly string up;

        public UpdateTests()
        {
            app = Path.Combine(root, "app");
            up = Path.Combine(root, "up");
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(Path.Combine(up, "temp"));
            Directory.CreateDirectory(Path.Combine(up, "temprar"));
            foreach (string name in Shipped)
            {
                File.Copy(Path.Combine(Built, name), Path.Combine(app, name));
            }
            File.WriteAllText(Path.Combine(up, "temp", "a.bin"), "new a");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        // Writes the list unless entries is null, runs UpSelf, presses Return on any message box and
        // checks that temp and temprar are gone, as they must be on every path.
        void Run(string entries)
        {
            if (entries != null)
            {
                File.WriteAllText(Path.Combine(up, "list.xml"), "<Upfile>" + entries + "</Upfile>");
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono", "UpSelf.exe \"" + up + "/list.xml\" \"" + up + "\" \"2026-12-13 10:00\"");
            psi.WorkingDirectory = app;
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
                {
                    Process.Start("xdotool", "key Return").WaitForExit();
                }
                Assert.True(p.HasExited, "UpSelf did not finish");
            }
            Assert.Empty(Directory.GetDirectories(up));
        }

        static string[] Names(string folder)
        {
            string[] names = Array.ConvertAll(Directory.GetFileSystemEntries(folder), Path.GetFileName);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        [Fact]
        public void AppliesPackage()
        {
            File.WriteAllText(Path.Combine(app, "a.txt"), "old");
            File.WriteAllText(Path.Combine(up, "temp", "b.bin"), "new b");
            Run("<File FileName='a.txt' FilePath='' TempName='a.bin'/><File FileName='b.txt' FilePath='lib\\sub' TempName='b.bin'/>");

            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(app, "lib", "sub", "b.txt")));
            XmlDocument history = new XmlDocument();
            history.Load(Path.Combine(app, "upSelfdaily.xml"));
            Assert.Equal("<UpDaily><UpDate dateTime=\"2026-12-13 10:00\"><UpdateFile FileName=\"a.txt\" FilePath=\"\" />"
                + "<UpdateFile FileName=\"b.txt\" FilePath=\"lib\\sub\" /></UpDate></UpDaily>", history.DocumentElement.OuterXml);
            string log = Path.Combine(app, "upgrade.log");
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log) != ""); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("/u", File.ReadAllText(log).Trim());
        }

        // Without the checks the first copies a.bin to <root>\outside, the second list.xml over
        // upgrade.exe; the second and third, a source out of temp or missing, must leave it in place.
        [Theory]
        [InlineData("<File FileName='x.txt' FilePath='..\\outside' TempName='a.bin'/>")]
        [InlineData("<File FileName='upgrade.exe' FilePath='' TempName='..\\list.xml'/>")]
        [InlineData("<File FileName='upgrade.exe' FilePath='' TempName='none.bin'/>")]
        public void RefusesBadEntries(string entry)
        {
            Run(entry);
            AssertProgramUntouched();
        }

        [Fact]
        public void MissingListChangesNothingButTemp()
        {
            Run(null);
            AssertProgramUntouched();
        }

        // No file written, no history entry and no upgrade.log, which upgrade.exe would leave.
        void AssertProgramUntouched()
        {
            Assert.Equal(new[] { "app", "up" }, Names(root));
            Assert.Equal(Shipped, Names(app));
            Assert.Equal(File.ReadAllText(Path.Combine(Built, "upSelfdaily.xml")), File.ReadAllText(Path.Combine(app, "upSelfdaily.xml")));
        }
    }
}

/*
 * Runs the Deploy.Client program as a child process against zip packages built in a temporary
 * folder. One test replaces a running program: the deploy must wait for that program to end,
 * unpack the package into its folder, keep an entry that climbs out of the folder from being
 * written, and start the new program. The other test passes only two arguments and expects no
 * output and no files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Xunit;

namespace ERP.Tests.Deploy
{
    public class DeployClientTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "deploy-" + Guid.NewGuid().ToString("N"));

        public DeployClientTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "app"));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static Process RunDeploy(params string[] args)
        {
            // Standard input is closed right after the start, so any read from it ends at once
            // instead of waiting on the test.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Deploy.Client.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            Process process = Process.Start(info);
            process.StandardInput.Close();
            return process;
        }

        private static void AddEntry(ZipArchive zip, string name, string text, int unixMode)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            // The upper 16 bits of ExternalAttributes carry the Unix mode, so unpacked files can
            // keep their execute bit. UTF-8 without a byte order mark keeps #! as the script's
            // first bytes.
            entry.ExternalAttributes = unixMode << 16;
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                writer.Write(text);
            }
        }

        [Fact]
        public void WaitsForTheProgramThenUnpacksAndStartsItAgain()
        {
            string program = Path.Combine(_folder, "app", "myapp");
            File.Copy("/bin/sleep", program);
            File.SetUnixFileMode(program, (UnixFileMode)Convert.ToInt32("755", 8));
            string zipPath = Path.Combine(_folder, "package.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The new version of the program marks that it was started.
                AddEntry(zip, "myapp", "#!/bin/sh\necho started > \"$(dirname \"$0\")/started.txt\"\n", Convert.ToInt32("100755", 8));
                // In octal, 100755 and 100644 mean a regular file with mode 755 or 644, so only
                // the script unpacks as executable. The next entry's name climbs out of the target
                // folder.
                AddEntry(zip, "data/readme.txt", "new data", Convert.ToInt32("100644", 8));
                AddEntry(zip, "../outside.txt", "must not land", Convert.ToInt32("100644", 8));
            }
            // sleep 2 keeps the old program running while the deploy starts, so the deploy has to
            // wait for it to end.
            Process running = Process.Start(program, "2");

            Process deploy = RunDeploy(zipPath, program, "myapp");
            Assert.True(deploy.WaitForExit(30000));

            Assert.True(running.HasExited);
            Assert.Equal("new data", File.ReadAllText(Path.Combine(_folder, "app", "data", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(_folder, "outside.txt")));
            string started = Path.Combine(_folder, "app", "started.txt");
            // The new program is started without being waited for, and polling up to 100 times 100
            // ms gives it 10 s to write its mark.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void FewerThanThreeArgumentsDoNothing()
        {
            string zipPath = Path.Combine(_folder, "package.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                AddEntry(zip, "readme.txt", "x", Convert.ToInt32("100644", 8));
            }

            Process deploy = RunDeploy(zipPath, Path.Combine(_folder, "app", "myapp"));
            Assert.True(deploy.WaitForExit(30000));

            Assert.Equal(string.Empty, deploy.StandardOutput.ReadToEnd());
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_folder, "app")));
        }
    }
}

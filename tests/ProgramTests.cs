using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace makeTextureSets.Tests
{
    // Runs the built program as a user does, on packs made in a temp folder.
    public class ProgramTests : IDisposable
    {
        private readonly string mPack = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(mPack))
                Directory.Delete(mPack, true);
        }

        // Creates the given files (and their folders) under the pack root.
        private void Make(params string[] files)
        {
            foreach (string file in files)
            {
                string path = Path.Combine(mPack, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "x");
            }
        }

        private void AssertNothingWritten()
        {
            Assert.Empty(Directory.GetFiles(mPack, "*.texture_set.json", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(mPack, "textures_list.json", SearchOption.AllDirectories));
        }

        // Starts makeTextureSets on the pack with standard input closed; returns exit code and output.
        private (int, string) Run(params string[] options)
        {
            Directory.CreateDirectory(mPack);
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add("makeTextureSets.dll");
            start.ArgumentList.Add("--root");
            start.ArgumentList.Add(mPack);
            foreach (string option in options)
                start.ArgumentList.Add(option);

            using Process process = Process.Start(start);
            process.StandardInput.Close();
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + stderr.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void PackErrorsAreReportedAndNothingIsWritten()
        {
            var (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("No manifest.json found", output);

            Make("manifest.json");
            (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("No /textures folder exists", output);

            Make("textures/blocks/stone_mer.png", "textures/blocks/wall.png");
            (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("Missing color texture: blocks/stone", output);
            Assert.Contains("Failed due to errors", output);
            AssertNothingWritten();

            // an error in a subpack stops the writing of the main pack as well
            File.Delete(Path.Combine(mPack, "textures/blocks/stone_mer.png"));
            Make("subpacks/hi/textures/blocks/stone_normal.png", "subpacks/hi/textures/blocks/stone_mer.png");
            (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("Missing color texture: blocks/stone", output);
            AssertNothingWritten();
        }
    }
}

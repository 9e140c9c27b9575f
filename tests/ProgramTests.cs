/*
 * Runs the built makeTextureSets.dll as a separate dotnet process against a pack folder made under
 * the temp path, then checks its exit code, its combined output text and the JSON files it leaves
 * behind. Make fills the pack with placeholder files, Run starts the program with --root set to
 * that folder, and AssertJson compares written files as parsed JSON. The tests cover pack errors,
 * output for the main pack and a subpack, keeping an existing texture set, and the --clean and
 * --verbose options.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace makeTextureSets.Tests
{
    // Runs the built program as a user does, on packs made in a temp folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so each test class
        /// instance gets its own folder name.
        /// </summary>
        private readonly string mPack = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded because a test can fail before Run creates the folder; the recursive delete
            // also removes subpacks.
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
                // The content is only a placeholder; these tests assert on file names and paths,
                // not on image data.
                File.WriteAllText(path, "x");
            }
        }

        private void AssertNothingWritten()
        {
            // Searches all subfolders, so anything written under subpacks counts too.
            Assert.Empty(Directory.GetFiles(mPack, "*.texture_set.json", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(mPack, "textures_list.json", SearchOption.AllDirectories));
        }

        private string Read(string file) => File.ReadAllText(Path.Combine(mPack, file));

        private void AssertJson(string expected, string file)
        {
            // Both sides are parsed and compared with DeepEquals, so whitespace and object
            // property order do not matter, while array order still does.
            JToken written = JToken.Parse(Read(file));
            Assert.True(JToken.DeepEquals(JToken.Parse(expected), written), file + " holds " + written);
        }

        /// <summary>
        /// Expected JSON uses single quotes, which JToken.Parse accepts; for example
        /// TextureSet("'color': 'dirt'") wraps that layer in the minecraft:texture_set object with
        /// format_version 1.16.100.
        /// </summary>
        private static string TextureSet(string layers) =>
            "{'format_version': '1.16.100', 'minecraft:texture_set': {" + layers + "}}";

        // Starts makeTextureSets on the pack with standard input closed; returns exit code and output.
        private (int, string) Run(params string[] options)
        {
            // The folder is created even when no files were made, so the first run in
            // PackErrorsAreReportedAndNothingIsWritten sees an empty root and reports the missing
            // manifest.
            Directory.CreateDirectory(mPack);
            // The dll is named relatively and found in the test output folder given as
            // WorkingDirectory.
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
            // Closing standard input at once means any read of it by the program gets end of input
            // instead of waiting.
            process.StandardInput.Close();
            // Standard error is read asynchronously while standard output is read to its end, so
            // neither pipe can fill and block the child process.
            var stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + stderr.Result;
            // Waiting after both streams are drained makes ExitCode available.
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void PackErrorsAreReportedAndNothingIsWritten()
        {
            // Each later step adds what the previous run lacked, exposing the next check in turn.
            var (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("No manifest.json found", output);

            Make("manifest.json");
            (code, output) = Run();
            Assert.NotEqual(0, code);
            Assert.Contains("No /textures folder exists", output);

            // stone_mer.png has no stone.png beside it, so blocks/stone lacks a color texture.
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

        [Fact]
        public void WritesTextureSetsAndListsForPackAndSubpacks()
        {
            // dirt has both a .png and a .tga file, and top.jpg sits directly under textures.
            Make("manifest.json", "textures/blocks/stone.png", "textures/blocks/stone_mer.png",
                 "textures/blocks/stone_normal.tga", "textures/blocks/dirt.png", "textures/blocks/dirt.tga",
                 "textures/top.jpg", "subpacks/hi/textures/blocks/stone.png");

            var (code, output) = Run();
            Assert.Equal(0, code);
            // Environment.NewLine keeps the expected text matching the platform's line ending.
            Assert.Contains("will be ignored:" + Environment.NewLine + "       - blocks/dirt.png", output);

            AssertJson(TextureSet("'color': 'stone', 'metalness_emissive_roughness': 'stone_mer', 'normal': 'stone_normal'"),
                       "textures/blocks/stone.texture_set.json");
            AssertJson(TextureSet("'color': 'dirt'"), "textures/blocks/dirt.texture_set.json");
            AssertJson(TextureSet("'color': 'top'"), "textures/top.texture_set.json");
            // Entries carry the textures/ prefix without an extension.
            AssertJson("['textures/blocks/dirt', 'textures/blocks/stone', 'textures/top']", "textures/textures_list.json");

            AssertJson(TextureSet("'color': 'stone'"), "subpacks/hi/textures/blocks/stone.texture_set.json");
            AssertJson("['textures/blocks/stone']", "subpacks/hi/textures/textures_list.json");
        }

        [Fact]
        public void SecondRunLeavesAnExistingTextureSetAsItIs()
        {
            Make("manifest.json", "textures/blocks/stone.png", "textures/blocks/stone_normal.png");
            Assert.Equal(0, Run().Item1);
            // Non-JSON text marks the file, so the next assertion can detect any overwrite.
            File.WriteAllText(Path.Combine(mPack, "textures/blocks/stone.texture_set.json"), "by hand");

            var (code, output) = Run();
            Assert.Equal(0, code);
            Assert.Contains("texture_set for blocks/stone already exists. Leaving it as is!", output);
            Assert.Equal("by hand", Read("textures/blocks/stone.texture_set.json"));
        }

        [Fact]
        public void CleanWritesTextureSetsAnewAndVerbosePrintsTheDetails()
        {
            Make("manifest.json", "textures/blocks/stone.png", "textures/blocks/stone_normal.png");
            var (code, output) = Run();
            Assert.Equal(0, code);
            // Without --verbose, these detail lines do not appear.
            Assert.DoesNotContain("found 'manifest.json'", output);
            Assert.DoesNotContain("Discovering image files in", output);
            File.WriteAllText(Path.Combine(mPack, "textures/blocks/stone.texture_set.json"), "by hand");

            (code, output) = Run("--clean", "--verbose");
            Assert.Equal(0, code);
            // The one removed file is the hand-written texture set.
            Assert.Contains("Removed 1 files, failed 0", output);
            Assert.Contains("found 'manifest.json'", output);
            Assert.Contains("Discovering image files in", output);
            AssertJson(TextureSet("'color': 'stone', 'normal': 'stone_normal'"), "textures/blocks/stone.texture_set.json");
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RaldeLor.Tests
{
    public class BatchTests
    {
        /// <summary>
        /// Starts the built program under mono with the arguments, waits for it, and returns its
        /// exit code with the result file's lines, the Base64 columns decoded.
        /// </summary>
        private static int RunBatch(Sandbox box, out string[][] rows, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaldeLor.exe");
            string result = Path.Combine(box.Root, "result", "result.txt");
            // --result is always added last, so callers never pass it.
            string arguments = Sandbox.Quote(exe) + " " + string.Join(" ", args.Concat(new[] { "--result", result }).Select(Sandbox.Quote));
            using (Process p = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false }))
            {
                // Two minutes, in milliseconds.
                Assert.True(p.WaitForExit(120000), "the batch did not end");
                rows = File.ReadAllLines(result, Encoding.UTF8).Select(line => line.Split('\t')).ToArray();
                // The first row is the summary and stays plain; in the rest every column after the
                // status is Base64 of UTF-8.
                foreach (string[] row in rows.Skip(1))
                    for (int i = 1; i < row.Length; i++) row[i] = Encoding.UTF8.GetString(Convert.FromBase64String(row[i]));
                return p.ExitCode;
            }
        }

        [Fact]
        public void Batch_ExtractsNestedArchives_ForcesItsOptions_SavesNone()
        {
            // These settings differ from what the batch forces, and none of them may be written
            // back.
            using (Sandbox box = new Sandbox("DeleteAfterSuccess=0", "OutputBeside=0", "ShowCompletionPopup=1", "UseOrderAttachmentNumber=1"))
            {
                string archive = box.Nested("in/sub/订单商品附件-1-2.7z");
                string folder = Path.Combine(box.Root, "in");
                string settings = File.ReadAllText(box.SettingsFile);
                string[][] rows;
                // --parallel 40 is clamped to 16.
                Assert.Equal(0, RunBatch(box, out rows, "--auto-batch", folder, "--parallel", "40"));

                // The full name is kept although UseOrderAttachmentNumber=1 and both parts are
                // numbers, so the batch ignores that option.
                string output = Path.Combine(folder, "sub", "订单商品附件-1-2");
                Assert.Equal(new[] { "SUMMARY", "SUCCESS", "2", "0" }, rows[0]);
                Assert.Equal(new[] { "SUCCESS", archive, output, "" }, rows[1]);
                Assert.Equal(new[] { "SUCCESS", Path.Combine(output, "inner.zip"), Path.Combine(output, "inner"), "" }, rows[2]);
                Assert.True(File.Exists(Path.Combine(output, "inner", "a.txt")));
                // Both archives are gone although DeleteAfterSuccess=0: the batch deletes after
                // success regardless.
                Assert.False(File.Exists(archive) || File.Exists(Path.Combine(output, "inner.zip")));
                Assert.Equal(settings, File.ReadAllText(box.SettingsFile));
            }
        }

        [Fact]
        public void Batch_Fails_OnMissingFolderNoSevenZipOrBrokenArchive_ManifestWins()
        {
            using (Sandbox box = new Sandbox())
            {
                string[][] rows;
                string missing = Path.Combine(box.Root, "missing");
                // A failed batch exits with 2, and a missing folder with no manifest gives a
                // single failure row.
                Assert.Equal(2, RunBatch(box, out rows, "--auto-batch", missing, "--manifest", Path.Combine(box.Root, "none.txt")));
                Assert.Equal(new[] { "SUMMARY", "FAILED", "0", "0" }, rows[0]);
                Assert.Equal(new[] { "FAILED", missing, "", "待解压目录或清单不存在" }, rows[1]);

                // A manifest's existing files are the inputs, even when the folder is missing.
                string listed = box.Nested("listed/outer.7z");
                // The missing entry and the blank line are skipped and the padded path is trimmed;
                // outer and inner make 2 successes.
                string manifest = box.File("manifest.txt", missing + "/x.zip\n\n " + listed + " \n");
                Assert.Equal(0, RunBatch(box, out rows, "--auto-batch", missing, "--manifest", manifest));
                Assert.Equal(new[] { "SUMMARY", "SUCCESS", "2", "0" }, rows[0]);

                string broken = box.File("broken/bad.zip", "not an archive");
                Assert.Equal(2, RunBatch(box, out rows, "--auto-batch", Path.GetDirectoryName(broken)));
                Assert.Equal(new[] { "SUMMARY", "FAILED", "0", "1" }, rows[0]);
                // A failure still names the output folder it would have used, and 7-Zip's exit
                // code.
                Assert.Equal(new[] { "FAILED", broken, Path.Combine(box.Root, "broken", "bad"), "7-Zip ExitCode=2" }, rows[1]);

                // This replaces the whole file, so the sandbox's 7zz is no longer set.
                File.WriteAllText(box.SettingsFile, "SevenZip=/nowhere/7z.exe");
                Assert.Equal(2, RunBatch(box, out rows, "--auto-batch", Path.GetDirectoryName(broken)));
                Assert.Equal("没有找到 7z.exe", rows[1][3]);
            }
        }

        [Fact]
        public void TryParse_NeedsLeadingFlagSourceAndResult_ClampsParallel()
        {
            Assert.Null(AutomaticBatchOptions.TryParse(new string[0]));
            // The flag counts only as the first argument.
            Assert.Null(AutomaticBatchOptions.TryParse(new[] { "/in", "--auto-batch", "/in", "--result", "/r" }));
            // --result with no value after it gives null.
            Assert.Null(AutomaticBatchOptions.TryParse(new[] { "--auto-batch", "/in", "--result" }));
            // The flag's case is ignored, a relative source becomes a full path, and only the
            // first --parallel counts, its 0 raised to 1.
            AutomaticBatchOptions options = AutomaticBatchOptions.TryParse(new[] { "--AUTO-BATCH", "in", "--result", "/r", "--parallel", "0", "--parallel", "9" });
            Assert.Equal(Path.GetFullPath("in"), options.SourceFolder);
            Assert.Equal("", options.ManifestFile);
            Assert.Equal(1, options.ParallelCount);
            // 40 is clamped to 16.
            Assert.Equal(16, AutomaticBatchOptions.TryParse(new[] { "--auto-batch", "/in", "--result", "/r", "--parallel", "40" }).ParallelCount);
            // A value that is not a number gives 6.
            Assert.Equal(6, AutomaticBatchOptions.TryParse(new[] { "--auto-batch", "/in", "--result", "/r", "--parallel", "x" }).ParallelCount);
        }
    }
}

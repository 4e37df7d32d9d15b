using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RaldeLor.Tests
{
    public class ExtractTests
    {
        [Fact]
        public void Start_RefusesWithoutSevenZipInputsOrOutputFolder_EndsOnOneItCannotMake()
        {
            using (Sandbox box = new Sandbox("SevenZip=/nowhere/7z.exe"))
            using (MainForm form = FormDriver.Open())
            using (Dialogs dialogs = new Dialogs(form))
            {
                string archive = box.Nested("in/outer.7z");
                FormDriver.Drop(form, archive);
                // Refused: the saved 7-Zip path does not exist.
                FormDriver.Click(form, "开始解压");
                FormDriver.Field<TextBox>(form, "txtSevenZip").Text = Sandbox.SevenZip;
                FormDriver.Click(form, "清空列表");
                // Refused: the list was just cleared.
                FormDriver.Click(form, "开始解压");
                FormDriver.Drop(form, archive);
                FormDriver.Find<CheckBox>(form, "解压到原位置").Checked = false;
                // Refused: output beside the archive is off and no output folder is set.
                FormDriver.Click(form, "开始解压");
                Assert.Equal(new[] { "缺少 7-Zip", "没有任务", "缺少输出目录" }, dialogs.Seen.Select(x => x.Split('|')[0]));
                // None of the refused starts extracted anything.
                Assert.False(Directory.Exists(Path.Combine(box.Root, "in", "outer")));

                // A folder inside a file cannot be created, so the run ends with 程序异常 in the log.
                FormDriver.Field<TextBox>(form, "txtOutputRoot").Text = Path.Combine(archive, "out");
                FormDriver.Extract(form);
                Assert.Contains("程序异常", FormDriver.Field<TextBox>(form, "txtLog").Text);
            }
        }

        [Fact]
        public void Start_ExtractsNestedArchivesBeside_LogsAndCounts()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                box.Nested("in/outer.7z");
                string folder = Path.Combine(box.Root, "in");
                FormDriver.Drop(form, folder);
                FormDriver.Extract(form);

                Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "outer", "inner", "a.txt")));
                // The sandbox leaves DeleteAfterSuccess unset, and the archive stays.
                Assert.True(File.Exists(Path.Combine(folder, "outer.7z")));
                // Two tasks: outer.7z and the inner.zip found in its output, which also counts as
                // one sub-archive.
                Assert.StartsWith("总任务 2 | 成功 2 | 失败 0 | 子包 1", FormDriver.Stats(form));
                string log = Directory.GetFiles(folder, "递归解压日志_*.txt").Single();
                string text = File.ReadAllText(log);
                Assert.Contains("[发现子压缩包] " + Path.Combine(folder, "outer", "inner.zip"), text);
                Assert.Contains("输出文件数: 2", text);
                Assert.Contains("完成。日志：" + log, FormDriver.Field<TextBox>(form, "txtLog").Text);
                Assert.True(FormDriver.Find<Button>(form, "打开日志").Enabled);
            }
        }

        [Fact]
        public void Start_PicksArchivesByExtension_FirstRarPartOnly_NoOldVolumes()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                // Only set.part1.rar and deep.ZIP qualify: later rar parts, .r00 volumes and other
                // extensions are skipped, and extension case is ignored. Both hold text, so both
                // fail.
                box.File("in/set.part1.rar", "not an archive");
                box.File("in/set.part2.rar");
                box.File("in/old.r00");
                box.File("in/notes.txt");
                box.File("in/sub/deep.ZIP", "not an archive");
                FormDriver.Drop(form, Path.Combine(box.Root, "in"));
                FormDriver.Extract(form);
                Assert.StartsWith("总任务 2 | 成功 0 | 失败 2", FormDriver.Stats(form));

                // Without 扫描子目录 only the folder's own files are scanned.
                FormDriver.Field<CheckBox>(form, "chkScanSubfolders").Checked = false;
                // Only set.part1.rar remains, since deep.ZIP is in a subfolder.
                FormDriver.Extract(form);
                Assert.StartsWith("总任务 1 |", FormDriver.Stats(form));

                FormDriver.Click(form, "清空列表");
                // A dropped file that is not an archive leaves nothing to do.
                FormDriver.Drop(form, box.File("in2/readme.txt"));
                FormDriver.Extract(form);
                Assert.Contains("没有发现可解压的压缩包", FormDriver.Field<TextBox>(form, "txtLog").Text);
            }
        }

        [Fact]
        public void Start_OutputFolderGetsPathSuffix_ExistingFoldersGetNumbers()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                box.File("make/p.txt");
                string first = box.Pack("one/photos.zip", "make", "p.txt");
                string second = box.Pack("two/photos.zip", "make", "p.txt");
                // photos and photos_2 already exist, so the output beside the archive takes the
                // next free number.
                Directory.CreateDirectory(Path.Combine(box.Root, "one", "photos"));
                Directory.CreateDirectory(Path.Combine(box.Root, "one", "photos_2"));
                FormDriver.Drop(form, first);
                FormDriver.Extract(form);
                Assert.True(File.Exists(Path.Combine(box.Root, "one", "photos_3", "p.txt")));

                string output = Path.Combine(box.Root, "out");
                FormDriver.Find<CheckBox>(form, "解压到原位置").Checked = false;
                FormDriver.Field<TextBox>(form, "txtOutputRoot").Text = output;
                // first is still listed, so both same-named archives go to one output root and get
                // different hex suffixes.
                FormDriver.Drop(form, second);
                FormDriver.Extract(form);
                string[] folders = Directory.GetDirectories(output).Select(Path.GetFileName).ToArray();
                Assert.Equal(2, folders.Length);
                Assert.All(folders, name => Assert.Matches("^photos_[0-9A-F]+$", name));
                // One log for the whole run, written to the output root.
                Assert.Single(Directory.GetFiles(output, "递归解压日志_*.txt"));
            }
        }

        [Fact]
        public void Start_OrderAttachmentNamesUseTheLastNumber()
        {
            using (Sandbox box = new Sandbox("UseOrderAttachmentNumber=1"))
            using (MainForm form = FormDriver.Open())
            {
                // Folders named 1-2-3-4 and 5-6-7-8 become 4 and 8, while 12-34-56 keeps its name.
                box.File("make/1-2-3-4/5-6-7-8/a.txt");
                box.File("make/12-34-56/b.txt");
                string archive = box.Pack("in/订单商品附件-12-3456.zip", "make", "1-2-3-4", "12-34-56");
                // x is not a number, so this archive keeps its full name.
                string other = box.Pack("in/订单商品附件-x-1.zip", "make", "12-34-56");
                FormDriver.Drop(form, archive, other);
                FormDriver.Extract(form);
                string folder = Path.Combine(box.Root, "in");
                Assert.True(File.Exists(Path.Combine(folder, "3456", "4", "8", "a.txt")));
                Assert.True(File.Exists(Path.Combine(folder, "3456", "12-34-56", "b.txt")));
                Assert.True(File.Exists(Path.Combine(folder, "订单商品附件-x-1", "12-34-56", "b.txt")));
            }
        }

        [Fact]
        public void Start_DateFolderTakesTopArchivesAndTodaysExcel_DeletesAfterSuccess()
        {
            using (Sandbox box = new Sandbox("ExtractInitialToDateFolder=1", "DeleteAfterSuccess=1", "Parallel=2"))
            using (MainForm form = FormDriver.Open())
            {
                string archive = box.Nested("in/outer.7z");
                box.File("in/today.xlsx");
                // The second archive is still writing its large nested zip into the shared dated
                // folder when the first one's output is scanned.
                File.WriteAllBytes(Path.Combine(box.Root, "make", "zeros.bin"), new byte[300000000]);
                box.Pack("make/big.zip", "make", "-mx0", "zeros.bin");
                string slow = box.Pack("in/slow.7z", "make", "-m0=PPMd", "big.zip");
                FormDriver.Drop(form, archive, slow);
                FormDriver.Extract(form);
                // outer, inner, slow and big each count as a task.
                Assert.StartsWith("总任务 4 | 成功 4 | 失败 0", FormDriver.Stats(form));
                // The folder is named after the local date when the test checks it.
                string dated = Path.Combine(box.Root, "in", DateTime.Now.ToString("yyyy-MM-dd"));
                // today.xlsx was just written, so it counts as today's Excel and goes to the dated
                // folder too.
                Assert.True(File.Exists(Path.Combine(dated, "today.xlsx")));
                Assert.True(File.Exists(Path.Combine(dated, "inner", "a.txt")));
                // The top archive is deleted after success, and so is inner.zip below.
                Assert.False(File.Exists(archive));
                Assert.False(File.Exists(Path.Combine(dated, "inner.zip")));
            }
        }
    }
}

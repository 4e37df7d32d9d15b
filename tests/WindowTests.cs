using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RaldeLor.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Open_ShowsHeaderFieldsButtonsAndEmbeddedArt()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                Assert.StartsWith("超级解压 FlashUnzip", form.Text);
                foreach (string text in new[] { "超级解压", "vendor-home.example", "7z.exe：", "输出目录：", "把压缩包 / 文件夹拖到这里" })
                    FormDriver.Find<Control>(form, text);
                foreach (string text in new[] { "选择7z", "选择目录", "添加压缩包", "添加文件夹", "清空列表", "开始解压", "停止", "打开日志" })
                    FormDriver.Find<Button>(form, text);
                Assert.Equal(Sandbox.SevenZip, FormDriver.Field<TextBox>(form, "txtSevenZip").Text);
                // The logo is embedded at 150 by 39 pixels.
                Assert.Equal(new Size(150, 39), FormDriver.Field<PictureBox>(form, "logoBox").Image.Size);
                // The embedded icon is the blank one, so its centre is transparent.
                Assert.Equal(0, form.Icon.ToBitmap().GetPixel(16, 16).A);
            }
        }

        [Fact]
        public void Open_DetectsSevenZip_SavedPathThenRegistryThenPath()
        {
            using (Sandbox box = new Sandbox("SevenZip=/nowhere/7z.exe"))
            {
                string onPath = box.File("path/7z.exe");
                string inRegistry = box.File("registry/7z.exe");
                // PATH is split on ';', as on Windows.
                Environment.SetEnvironmentVariable("PATH", "/nowhere;" + Path.GetDirectoryName(onPath));
                using (MainForm form = FormDriver.Open())
                    Assert.Equal(onPath, FormDriver.Field<TextBox>(form, "txtSevenZip").Text);
                try
                {
                    foreach (string name in new[] { "Path", "InstallPath" })
                    {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\7-Zip"))
                        {
                            // Clears the Path value left by the first pass, so InstallPath is
                            // tested alone.
                            key.DeleteValue("Path", false);
                            // The value is the folder; the program adds 7z.exe to it.
                            key.SetValue(name, Path.GetDirectoryName(inRegistry));
                        }
                        using (MainForm form = FormDriver.Open())
                            Assert.Equal(inRegistry, FormDriver.Field<TextBox>(form, "txtSevenZip").Text);
                    }
                }
                finally
                {
                    // The registry lives outside the sandbox, so the key is removed even when an
                    // assertion fails.
                    Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\7-Zip", false);
                }
                // This gives inRegistry's path; a saved path that exists wins over PATH. The file
                // also loses its other lines.
                File.WriteAllText(box.SettingsFile, "SevenZip=" + onPath.Replace("path", "registry"));
                using (MainForm form = FormDriver.Open())
                    Assert.Equal(inRegistry, FormDriver.Field<TextBox>(form, "txtSevenZip").Text);
            }
        }

        [Fact]
        public void InputList_TakesDropsAndDialogs_SkipsMissingAndRepeats_Clears()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                string a = box.File("in/a.zip");
                string b = box.File("in/b.7z");
                string folder = Path.Combine(box.Root, "in");
                ListBox list = FormDriver.Field<ListBox>(form, "lstInputs");
                Label tip = FormDriver.Field<Label>(form, "dropTip");
                // The missing path and the repeat of a are skipped; the folder is kept as one
                // entry.
                FormDriver.Drop(form, a, "/nowhere/c.zip", a, folder);
                Assert.Equal(new object[] { a, folder }, list.Items.Cast<object>());
                Assert.False(tip.Visible);

                // Two quoted names in one box pick both files; a is already listed, so only b is
                // added.
                using (new Dialogs(form, dialog => FormDriver.ChooseFile(dialog, "\"" + b + "\" \"" + a + "\"")))
                    FormDriver.Click(form, "添加压缩包");
                Assert.Equal(new object[] { a, folder, b }, list.Items.Cast<object>());

                string other = Directory.CreateDirectory(Path.Combine(box.Root, "other")).FullName;
                using (new Dialogs(form, dialog => FormDriver.ChooseFolder(dialog, other)))
                    FormDriver.Click(form, "添加文件夹");
                Assert.Equal(other, list.Items[3]);

                FormDriver.Click(form, "清空列表");
                Assert.Empty(list.Items);
                Assert.True(tip.Visible);
            }
        }
   
        [Fact]
        public void Choices_SevenZipDialog_OutputFolderOnlyWhenNotBeside()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                string chosen = box.File("tools/7z.exe");
                using (new Dialogs(form, dialog => FormDriver.ChooseFile(dialog, chosen)))
                    FormDriver.Click(form, "选择7z");
                Assert.Equal(chosen, FormDriver.Field<TextBox>(form, "txtSevenZip").Text);

                TextBox output = FormDriver.Field<TextBox>(form, "txtOutputRoot");
                Button browse = FormDriver.Find<Button>(form, "选择目录");
                CheckBox beside = FormDriver.Find<CheckBox>(form, "解压到原位置");
                // Output beside the archive is on by default, so these start disabled.
                Assert.False(output.Enabled || browse.Enabled);
                beside.Checked = false;
                Assert.True(output.Enabled && browse.Enabled);
                using (new Dialogs(form, dialog => FormDriver.ChooseFolder(dialog, box.Root)))
                    FormDriver.Click(form, "选择目录");
                Assert.Equal(box.Root, output.Text);
                beside.Checked = true;
                Assert.False(output.Enabled || browse.Enabled);
            }
        }

        [Fact]
        public void Settings_SaveAppliesAndWrites_CancelLeavesAll_CloseWrites()
        {
            using (Sandbox box = new Sandbox())
            using (MainForm form = FormDriver.Open())
            {
                CheckBox delete = FormDriver.Field<CheckBox>(form, "chkDeleteArchiveAfterSuccess");
                Control gear = FormDriver.Field<Control>(form, "btnSettings");
                string before = File.ReadAllText(box.SettingsFile);
                // Cancel runs first, so its check is against the untouched settings.
                foreach (string button in new[] { "取消", "保存" })
                {
                    using (Dialogs dialogs = new Dialogs(form, dialog =>
                    {
                        // The settings dialog holds seven checkboxes.
                        Assert.Equal(7, FormDriver.All(dialog).OfType<CheckBox>().Count());
                        FormDriver.Find<CheckBox>(dialog, "成功后删除原压缩包").Checked = true;
                        FormDriver.Click(dialog, button);
                    }))
                    {
                        FormDriver.Call(gear, "OnClick", EventArgs.Empty);
                        // It is not a message box, so the caption is recorded with nothing after
                        // the bar.
                        Assert.Equal("复杂设置|", dialogs.Seen.Single());
                    }
                    Assert.Equal(button == "保存", delete.Checked);
                    // Cancel leaves the file as it was; Save rewrites it.
                    Assert.Equal(button == "保存", File.ReadAllText(box.SettingsFile) != before);
                }
                Assert.Contains("DeleteAfterSuccess=1", File.ReadAllLines(box.SettingsFile));

                FormDriver.Field<NumericUpDown>(form, "numParallel").Value = 9;
                // Closing saves the current values, here Parallel.
                form.Close();
                Assert.Contains("Parallel=9", File.ReadAllLines(box.SettingsFile));
            }
        }

        [Fact]
        public void Settings_LoadClampsAndIgnoresOutOfRange_MigratesOldFileOnce()
        {
            // 40 is clamped to 16, width 500 is ignored while height 700 is kept, the line without
            // '=' is skipped, and a value splits at its first '='.
            using (Sandbox box = new Sandbox("Parallel=40", "WindowWidth=500", "WindowHeight=700", "OutputBeside=0", "no key here", "OutputRoot=/a=b"))
            {
                // The older settings folder, named RaldeLor.
                string old = Path.Combine(box.Root, "config", "RaldeLor", "settings.ini");
                Directory.CreateDirectory(Path.GetDirectoryName(old));
                File.WriteAllText(old, "Parallel=7\n");
                using (MainForm form = FormDriver.Open())
                {
                    // While the new file exists the old one is not read: 16, not 7.
                    Assert.Equal(16, FormDriver.Field<NumericUpDown>(form, "numParallel").Value);
                    Assert.Equal(1060, form.Width);
                    Assert.Equal(700, form.Height);
                    Assert.True(FormDriver.Field<TextBox>(form, "txtOutputRoot").Enabled);
                    Assert.Equal("/a=b", FormDriver.Field<TextBox>(form, "txtOutputRoot").Text);
                }

                File.Delete(box.SettingsFile);
                // With the new file gone, the old file's values are taken.
                using (MainForm form = FormDriver.Open())
                    Assert.Equal(7, FormDriver.Field<NumericUpDown>(form, "numParallel").Value);
            }
        }
    }
}

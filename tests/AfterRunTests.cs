using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RaldeLor.Tests
{
    public class AfterRunTests
    {
        [Fact]
        public void Stop_AndClose_AskFirst_ThenEndTheRunAndKillSevenZip()
        {
            using (Sandbox box = new Sandbox("VoiceNotify=1"))
            using (MainForm form = FormDriver.Open())
            {
                // The recording script shadows espeak-ng on PATH, so the stub's speech lands in
                // this log instead of being heard.
                string spoken = box.Record("espeak-ng");
                string pids = Path.Combine(box.Root, "pids");
                // A 7-Zip that never ends on its own, so the run is still going when it is stopped.
                string slow = box.Script(Path.Combine(box.Root, "slow", "7z"), "echo $$ >> " + Sandbox.Quote(pids) + "\nexec sleep 60");
                FormDriver.Field<TextBox>(form, "txtSevenZip").Text = slow;
                ListBox list = FormDriver.Field<ListBox>(form, "lstInputs");
                FormDriver.Drop(form, box.File("in/a.zip"));
                Button start = FormDriver.Find<Button>(form, "开始解压");
                // exec keeps the shell's pid, so the last pid written is the sleeping process each
                // run starts; 0 before any has.
                Func<int> lastPid = () => File.Exists(pids) ? int.Parse(File.ReadAllLines(pids).Last()) : 0;
                // GetProcessById throws ArgumentException when no process has the id, which is
                // read as killed.
                Func<bool> killed = () => { try { Process.GetProcessById(lastPid()); return false; } catch (ArgumentException) { return true; } };

                start.PerformClick();
                FormDriver.PumpUntil(() => lastPid() != 0);
                // While a run is going, clearing leaves the list as it was.
                FormDriver.Click(form, "清空列表");
                Assert.Single(list.Items);
                // Both questions are answered No: closing asks 确认退出 first, then the stop button
                // asks 确认停止, and neither ends the run.
                using (Dialogs dialogs = new Dialogs(form, "No"))
                {
                    form.Close();
                    FormDriver.Click(form, "停止");
                    Assert.Equal(new[] { "确认退出", "确认停止" }, dialogs.Seen.Select(x => x.Split('|')[0]));
                }
                Assert.False(form.IsDisposed || start.Enabled);
                using (new Dialogs(form, "Yes"))
                    FormDriver.Click(form, "停止");
                // Stopping kills 7-Zip, so the run should end well inside 20 seconds although the
                // script sleeps 60.
                FormDriver.PumpUntil(() => start.Enabled, 20);
                Assert.Equal("状态：已停止 / 未完成", FormDriver.Field<Label>(form, "lblStatus").Text);
                FormDriver.PumpUntil(() => File.Exists(spoken));
                // -s 175 is Rate 0, and -a 170 is Volume 85, which the stub doubles.
                Assert.Equal("-v cmn -s 175 -a 170 超级解压任务结束", File.ReadAllText(spoken).Trim());
                Assert.True(killed());
                Assert.Contains("[已停止] ", File.ReadAllText(Directory.GetFiles(Path.Combine(box.Root, "in"), "递归解压日志_*.txt").Single()));

                int firstPid = lastPid();
                // A second run checks that a confirmed close also kills the 7-Zip still running.
                start.PerformClick();
                FormDriver.PumpUntil(() => lastPid() != firstPid);
                using (new Dialogs(form, "Yes"))
                    form.Close();
                Assert.True(form.IsDisposed);
                FormDriver.PumpUntil(killed, 20);
            }
        }

        [Fact]
        public void AfterRun_PopupOpensOutputSpeaksAndOpensLog()
        {
            using (Sandbox box = new Sandbox("ShowCompletionPopup=1", "OpenOutputAfterFinish=1", "VoiceNotify=1"))
            {
                string opened = box.Record("xdg-open");
                string spoken = box.Record("espeak-ng");
                using (MainForm form = FormDriver.Open())
                using (Dialogs dialogs = new Dialogs(form))
                {
                    string folder = Path.GetDirectoryName(box.Nested("in/outer.7z"));
                    FormDriver.Drop(form, folder);
                    FormDriver.Extract(form);
                    // Single proves the completion popup is the only dialog.
                    string popup = dialogs.Seen.Single();
                    Assert.StartsWith("解压完成|", popup);
                    Assert.Contains("成功解压：2 个", popup);
                    Assert.Contains("发现子压缩包：1 个", popup);
                    FormDriver.PumpUntil(() => File.Exists(spoken) && File.Exists(opened));
                    Assert.Equal("-v cmn -s 175 -a 170 超级解压处理完成", File.ReadAllText(spoken).Trim());
                    Assert.Equal(Path.Combine(folder, "outer"), File.ReadAllText(opened).Trim());

                    File.Delete(opened);
                    FormDriver.Click(form, "打开日志");
                    FormDriver.PumpUntil(() => File.Exists(opened));
                    Assert.Equal(Directory.GetFiles(folder, "递归解压日志_*.txt").Single(), File.ReadAllText(opened).Trim());
                }
            }
        }

        [Fact]
        public void HomePage_OpensTheAddress_ElseCopiesIt()
        {
            using (Sandbox box = new Sandbox())
            {
                string opened = box.Record("xdg-open");
                using (MainForm form = FormDriver.Open())
                {
                    LinkLabel link = FormDriver.Field<LinkLabel>(form, "linkHome");
                    FormDriver.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                    FormDriver.PumpUntil(() => File.Exists(opened));
                    Assert.Equal("https://vendor-home.example", File.ReadAllText(opened).Trim());

                    // With nothing on PATH, xdg-open cannot start, so the logo click copies the
                    // address and says so.
                    Environment.SetEnvironmentVariable("PATH", Path.Combine(box.Root, "nothing"));
                    using (Dialogs dialogs = new Dialogs(form))
                    {
                        FormDriver.Call(FormDriver.Field<PictureBox>(form, "logoBox"), "OnClick", EventArgs.Empty);
                        Assert.Equal("打开官网|官网地址已复制：https://vendor-home.example", dialogs.Seen.Single());
                    }
                    Assert.Equal("https://vendor-home.example", Clipboard.GetText());
                }
            }
        }
    }
}

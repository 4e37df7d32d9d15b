using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldeLor.Tests
{
    /// <summary>
    /// A temporary folder for one test. XDG_CONFIG_HOME points into it, so the program reads and
    /// writes settings.ini there; PATH is restored when the test ends.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string SevenZip = "/usr/bin/7zz";
        private readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

        /// <summary>
        /// Writes settings.ini with 7-Zip and with the after-run notices off, then the given lines,
        /// which win over those because later duplicates win.
        /// </summary>
        public Sandbox(params string[] settings)
        {
            Root = Path.Combine(Path.GetTempPath(), "raldelor-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            string[] quiet = { "SevenZip=" + SevenZip, "ShowCompletionPopup=0", "OpenOutputAfterFinish=0", "VoiceNotify=0" };
            System.IO.File.WriteAllLines(SettingsFile, quiet.Concat(settings));
        }

        public string Root { get; private set; }

        public string SettingsFile
        {
            get { return Path.Combine(Root, "config", "FlashUnzip", "settings.ini"); }
        }

        public string File(string relative, string content = "data")
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Packs the sources, given relative to the folder of the archive's sources, with 7zz.
        /// </summary>
        public string Pack(string archive, string sourceFolder, params string[] sources)
        {
            string path = Path.Combine(Root, archive);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Run(SevenZip, "a -bd " + Quote(path) + " " + string.Join(" ", sources.Select(Quote)), Path.Combine(Root, sourceFolder));
            return path;
        }

        /// <summary>
        /// An archive holding inner.zip, which holds a.txt: the nested case.
        /// </summary>
        public string Nested(string archive)
        {
            File("make/a.txt", "hello");
            Pack("make/inner.zip", "make", "a.txt");
            return Pack(archive, "make", "inner.zip");
        }

        /// <summary>
        /// Puts a script of the given name first on PATH. It appends its arguments, one line a
        /// call, to the file it returns.
        /// </summary>
        public string Record(string command)
        {
            string bin = Path.Combine(Root, "bin");
            string log = Path.Combine(Root, command + ".log");
            Script(Path.Combine(bin, command), "echo \"$@\" >> " + Quote(log));
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            return log;
        }

        public string Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Run("chmod", "+x " + Quote(path), Root);
            return path;
        }

        public static int Run(string file, string arguments, string folder)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Drives the real window: finds its controls, pumps its messages and answers its dialogs.
    /// </summary>
    internal static class FormDriver
    {
        public static MainForm Open()
        {
            MainForm form = new MainForm(AutomaticBatchOptions.TryParse(new string[0]));
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Drops the paths on the input list, as the desktop does.
        /// </summary>
        public static void Drop(MainForm form, params string[] paths)
        {
            DataObject data = new DataObject(DataFormats.FileDrop, paths);
            Call(Field<ListBox>(form, "lstInputs"), "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Call(object owner, string method, params object[] args)
        {
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(owner, args);
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            T found = All(root).OfType<T>().FirstOrDefault(c => c.Text == text);
            Assert.True(found != null, "no control " + text);
            return found;
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, text).PerformClick();
        }

        public static void PumpUntil(Func<bool> done, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Clicks 开始解压 and pumps until the run has ended and the button is enabled again.
        /// </summary>
        public static void Extract(MainForm form)
        {
            Button start = Find<Button>(form, "开始解压");
            start.PerformClick();
            PumpUntil(() => start.Enabled && !Field<bool>(form, "isRunning"));
            Application.DoEvents();
        }

        public static string Stats(MainForm form)
        {
            return Field<Label>(form, "lblStats").Text;
        }

        /// <summary>
        /// Types a path into Mono's file dialog and presses its Open button.
        /// </summary>
        public static void ChooseFile(Form dialog, string fileNameText)
        {
            All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList && c.GetType() == typeof(ComboBox)).Text = fileNameText;
            Click(dialog, "Open");
        }

        /// <summary>
        /// Selects a folder in Mono's folder dialog and presses OK.
        /// </summary>
        public static void ChooseFolder(Form dialog, string folder)
        {
            Field<FolderBrowserDialog>(All(dialog).OfType<TreeView>().First(), "parentDialog").SelectedPath = folder;
            Click(dialog, "OK");
        }
    }

    /// <summary>
    /// While it lives, every dialog that opens over the main window is recorded as "caption|text"
    /// and handed to the answer, which must close it.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly HashSet<Form> handled = new HashSet<Form>();

        public Dialogs(Form main, Action<Form> answer)
        {
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible && handled.Add(f)).ToArray())
                {
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Seen.Add(dialog.Text + "|" + (text == null ? "" : text.GetValue(dialog)));
                    answer(dialog);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Answers every message box with the given button.
        /// </summary>
        public Dialogs(Form main, string button = "OK") : this(main, dialog => FormDriver.Click(dialog, button))
        {
        }

        public List<string> Seen { get; } = new List<string>();

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}

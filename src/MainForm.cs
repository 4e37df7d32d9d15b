/*
 * Extracts archives in batches by running an external 7z.exe, and repeats the extraction for any
 * archives that turn up inside the output. A run starts by copying the UI settings into fields and
 * queuing the chosen archives. It then starts a fixed number of worker tasks that share one
 * concurrent queue: each runs 7-Zip as a child process, scans the output folder and queues nested
 * archives as child jobs. Workers share counters, the dedupe set, the output list and the process
 * list through locks or Interlocked calls, and a UI timer reads them every half second. When the
 * queue drains, output files are counted and the run ends with a summary. With automatic batch
 * options, it ends instead by writing a Base64-encoded result file, setting the process exit code
 * and closing the hidden window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldeLor
{
    /// <summary>
    /// Serves both the interactive window and the hidden automatic batch. Every branch between the
    /// two modes tests whether automaticBatchOptions is non-null.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Used only in the window title built by InitUi.
        /// </summary>
        private const string DisplayVersion = "V1.0.1-1";

        /// <summary>
        /// IsSupportedArchive compares these against the lower-cased last extension only. For
        /// "a.tar.gz" only ".gz" counts. For split sets only the ".001" volume qualifies, because
        /// ".002" and later volumes have no listed extension.
        /// </summary>
        private readonly string[] ArchiveExtensions = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".cab", ".iso", ".001" };
        /// <summary>
        /// Opened by both the header link and the logo. When the desktop handler fails,
        /// OpenHomePage copies it to the clipboard instead.
        /// </summary>
        private readonly string HomeUrl = "https://vendor-home.example";

        /// <summary>
        /// The palette is static so that the nested GearButton can read these colors in OnPaint
        /// without holding a reference to the form.
        /// </summary>
        private static readonly Color PageBackColor = Color.FromArgb(246, 248, 247);
        private static readonly Color PanelBackColor = Color.FromArgb(255, 253, 247);
        private static readonly Color HeaderBackColor = Color.FromArgb(255, 244, 224);
        private static readonly Color InkColor = Color.FromArgb(25, 45, 48);
        private static readonly Color MutedColor = Color.FromArgb(91, 112, 114);
        private static readonly Color BrandColor = Color.FromArgb(17, 124, 118);
        private static readonly Color AccentColor = Color.FromArgb(246, 128, 88);
        private static readonly Color BorderColor = Color.FromArgb(201, 216, 214);

        private readonly object knownLock = new object();
        /// <summary>
        /// Holds the full path of every archive accepted in the current run, compared
        /// case-insensitively. EnqueueArchive checks and adds under knownLock, so an archive found
        /// by two scans is extracted only once. Two output scans of the shared dated folder are one
        /// such case. PrepareRun clears it at the start of each run.
        /// </summary>
        private readonly HashSet<string> knownArchives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object outputLock = new object();
        /// <summary>
        /// Output folders of successful extractions, in the order they finished, guarded by
        /// outputLock. CountFinalOutput sums file sizes over them, and OpenFinishedOutputDirectory
        /// picks the first one that still exists.
        /// </summary>
        private readonly List<string> outputDirs = new List<string>();

        private readonly object activeProcessLock = new object();
        /// <summary>
        /// The 7-Zip processes currently running, guarded by activeProcessLock. Run7ZipExtract adds
        /// each process after Start and removes it in its finally block. Stop and form closing kill
        /// every entry.
        /// </summary>
        private readonly List<Process> activeProcesses = new List<Process>();

        /// <summary>
        /// Serializes appends to the log file, which come from several workers and from the UI
        /// thread.
        /// </summary>
        private readonly object logLock = new object();
        // Every 7-Zip run holds the read side. A scan of the shared dated folder takes the write
        // side, so it never queues a nested archive that another 7-Zip is still writing there.
        private readonly ReaderWriterLockSlim extractLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Per-archive outcomes. They are added from any worker thread only in automatic mode, and
        /// CompleteAutomaticBatch writes them out sorted by path.
        /// </summary>
        private readonly ConcurrentBag<AutomaticBatchResult> automaticBatchResults = new ConcurrentBag<AutomaticBatchResult>();

        private TextBox txtSevenZip;
        private TextBox txtOutputRoot;
        private ListBox lstInputs;
        private NumericUpDown numParallel;
        private CheckBox chkOutputBeside;
        private CheckBox chkScanSubfolders;
        private CheckBox chkDeleteArchiveAfterSuccess;
        private CheckBox chkUseOrderAttachmentNumber;
        private CheckBox chkShowCompletionPopup;
        private CheckBox chkOpenOutputAfterFinish;
        private CheckBox chkVoiceNotify;
        private CheckBox chkExtractInitialToDateFolder;
        private Button btnStart;
        private Button btnStop;
        private Button btnClear;
        private Button btnOpenLog;
        private GearButton btnSettings;
        private ToolTip toolTip;
        private Label lblStatus;
        private Label lblStats;
        private TextBox txtLog;
        private ProgressBar progressBar;
        private System.Windows.Forms.Timer uiTimer;
        private Label dropTip;
        private PictureBox logoBox;
        private LinkLabel linkHome;
        /// <summary>
        /// The status phrase shown by UpdateUiStats. Workers and the UI thread both overwrite it
        /// and the last write wins, so with parallel workers it usually names the archive that
        /// started most recently.
        /// </summary>
        private string currentText = "等待拖入压缩包或文件夹";
        private string settingsPath;

        /// <summary>
        /// Replaced by PrepareRun on every run. Workers exit once it is empty and no worker is
        /// still inside a job.
        /// </summary>
        private ConcurrentQueue<ArchiveJob> jobQueue;

        private readonly AutomaticBatchOptions automaticBatchOptions;
        private CancellationTokenSource cts;
        private Stopwatch stopwatch;
        private string logPath;

        /// <summary>
        /// PrepareRun copies these from the controls at start. Worker threads read plain fields
        /// instead of touching WinForms controls, and control changes made during a run do not
        /// affect that run.
        /// </summary>
        private string sevenZipPath;
        private bool outputBeside;
        private string outputRoot;
        private bool deleteAfterSuccess;
        private bool useOrderAttachmentNumber;
        private bool showCompletionPopup;
        private bool openOutputAfterFinish;
        private bool voiceNotify;
        private bool extractInitialToDateFolder;
        private bool scanInitialSubfolders;
        /// <summary>
        /// True from PrepareRun until FinishRun. Every handler that changes inputs or settings
        /// returns early while it is set.
        /// </summary>
        private volatile bool isRunning;

        /// <summary>
        /// Run counters, changed with Interlocked by workers. activeWorkers counts workers
        /// currently inside ProcessArchive. totalQueued counts every accepted enqueue and
        /// childQueued the part of it found inside outputs. initialQueued is set from totalQueued
        /// before any worker starts. A warning result increments both warningCount and
        /// successCount.
        /// </summary>
        private int activeWorkers;
        private int totalQueued;
        private int initialQueued;
        private int childQueued;
        private int successCount;
        private int failCount;
        private int warningCount;
        /// <summary>
        /// Written once by CountFinalOutput after all workers have finished, then read by the
        /// summary message.
        /// </summary>
        private long finalFileCount;
        private long finalOutputBytes;

        /// <summary>
        /// The interactive window: passing null keeps automatic mode off.
        /// </summary>
        public MainForm() : this(null)
        {
        }

        internal MainForm(AutomaticBatchOptions options)
        {
            automaticBatchOptions = options;
            // The settings file lives under the roaming application data folder, inside a
            // "FlashUnzip" subfolder.
            settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FlashUnzip", "settings.ini");
            // Has to run before LoadSettings, so that on first start a file copied from the older
            // folder is the one that gets read.
            TryMigrateOldSettings();
            InitUi();
            // Settings load before auto-detection, so a saved 7z.exe path wins whenever that file
            // still exists. Detection only fills in an empty or stale path.
            LoadSettings();
            ApplySevenZipAutoDetect();
            UpdateDropTip();
            if (automaticBatchOptions != null)
            {
                // In automatic mode the window is fully transparent and left out of the taskbar,
                // but it is still shown, because the Shown event is what starts the batch.
                // BeginInvoke delays the start until the Shown handler has returned to the message
                // loop.
                ShowInTaskbar = false;
                Opacity = 0;
                Shown += (s, e) => BeginInvoke(new MethodInvoker(StartAutomaticBatch));
            }
        }

        /// <summary>
        /// Turns the automatic options into an ordinary run. Inputs come from the manifest when it
        /// names any existing files, otherwise from the source folder. Fixed check-box values are
        /// then forced and the Start handler is called directly. Each early exit records one failed
        /// result and ends the batch through CompleteAutomaticBatch.
        /// </summary>
        private void StartAutomaticBatch()
        {
            if (automaticBatchOptions == null)
                return;

            var listedInputs = new List<string>();
            // Each manifest line is trimmed and kept only if the trimmed text is an existing file.
            // Blank lines and missing files are dropped and get no result entry.
            if (!string.IsNullOrWhiteSpace(automaticBatchOptions.ManifestFile) && File.Exists(automaticBatchOptions.ManifestFile))
                listedInputs.AddRange(File.ReadAllLines(automaticBatchOptions.ManifestFile, Encoding.UTF8).Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x.Trim())).Select(x => x.Trim()));

            // The source folder matters only when the manifest yields nothing. A usable manifest
            // with a missing source folder still runs.
            if (listedInputs.Count == 0 && !Directory.Exists(automaticBatchOptions.SourceFolder))
            {
                automaticBatchResults.Add(new AutomaticBatchResult(false, automaticBatchOptions.SourceFolder, string.Empty, "待解压目录或清单不存在"));
                CompleteAutomaticBatch(false);
                return;
            }
            // Checked here, ahead of BtnStart_Click, because that handler's own check would show a
            // message box instead of writing a result.
            if (!File.Exists(txtSevenZip.Text))
            {
                automaticBatchResults.Add(new AutomaticBatchResult(false, automaticBatchOptions.SourceFolder, string.Empty, "没有找到 7z.exe"));
                CompleteAutomaticBatch(false);
                return;
            }

            lstInputs.Items.Clear();
            if (listedInputs.Count > 0)
                foreach (var path in listedInputs) lstInputs.Items.Add(path);
            else
                lstInputs.Items.Add(automaticBatchOptions.SourceFolder);
            // These values go into the check boxes, but MainForm_FormClosing skips SaveSettings in
            // automatic mode, so the user's saved settings are not overwritten. The forced values
            // extract beside the source, scan subfolders and delete archives after success, and
            // turn off order-number naming, all notifications and dated-folder mode.
            chkOutputBeside.Checked = true;
            chkScanSubfolders.Checked = true;
            chkDeleteArchiveAfterSuccess.Checked = true;
            chkUseOrderAttachmentNumber.Checked = false;
            chkShowCompletionPopup.Checked = false;
            chkOpenOutputAfterFinish.Checked = false;
            chkVoiceNotify.Checked = false;
            chkExtractInitialToDateFolder.Checked = false;
            // Clamped to the control's range of 1 to 16: a ParallelCount of 32 becomes 16 and 0
            // becomes 1.
            numParallel.Value = Math.Max(numParallel.Minimum, Math.Min(numParallel.Maximum, automaticBatchOptions.ParallelCount));
            // The async handler is called without awaiting it. The batch ends later when FinishRun
            // calls CompleteAutomaticBatch, and that includes the case where no archive was found.
            BtnStart_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the whole layout in code. An eight-row TableLayoutPanel stacks the header, the
        /// path settings, the input list, a spacer, the button row, the progress bar, the log box
        /// and the status line. The two percent rows split whatever height the absolute rows leave,
        /// 38 to 62, between the input list and the log.
        /// </summary>
        private void InitUi()
        {
            Text = "超级解压 FlashUnzip  " + DisplayVersion;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(960, 680);
            Size = new Size(1060, 790);
            Font = new Font("Microsoft YaHei UI", 9F);
            // The drop handlers are also attached to the drop panel and the list below, because
            // each of those controls receives drops over its own area.
            AllowDrop = true;
            BackColor = PageBackColor;
            DragEnter += MainForm_DragEnter;
            DragDrop += MainForm_DragDrop;
            FormClosing += MainForm_FormClosing;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 8;
            root.Padding = new Padding(18);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            Controls.Add(root);

            var titlePanel = new Panel();
            titlePanel.Dock = DockStyle.Fill;
            titlePanel.BackColor = HeaderBackColor;
            titlePanel.Padding = new Padding(24, 14, 24, 14);
            root.Controls.Add(titlePanel, 0, 0);

            var title = new Label();
            title.Text = "超级解压";
            title.ForeColor = BrandColor;
            title.Font = new Font("Microsoft YaHei UI", 23F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(22, 12);
            titlePanel.Controls.Add(title);

            var subtitle = new Label();
            subtitle.Text = "FlashUnzip";
            subtitle.ForeColor = AccentColor;
            subtitle.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
            subtitle.AutoSize = true;
            subtitle.Location = new Point(166, 12);
            titlePanel.Controls.Add(subtitle);

            var desc = new Label();
            desc.Text = "拖入压缩包或文件夹，自动递归解压子压缩包，并生成失败日志。";
            desc.ForeColor = InkColor;
            desc.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular);
            desc.AutoSize = true;
            desc.Location = new Point(25, 58);
            titlePanel.Controls.Add(desc);

            // The link and the logo are both positioned by PositionHeaderRightItems instead of
            // fixed locations, so they follow the right edge when the header resizes.
            linkHome = new LinkLabel();
            linkHome.Text = "vendor-home.example";
            linkHome.LinkColor = BrandColor;
            linkHome.ActiveLinkColor = AccentColor;
            linkHome.VisitedLinkColor = BrandColor;
            linkHome.AutoSize = true;
            linkHome.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            linkHome.LinkClicked += delegate { OpenHomePage(); };
            titlePanel.Controls.Add(linkHome);

            logoBox = new PictureBox();
            logoBox.SizeMode = PictureBoxSizeMode.Zoom;
            logoBox.Cursor = Cursors.Hand;
            logoBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            logoBox.Size = new Size(150, 39);
            logoBox.Click += delegate { OpenHomePage(); };
            // Hovering shrinks the logo by a few pixels and re-runs positioning, which keeps its
            // right margin and keeps the link centered under it.
            logoBox.MouseEnter += delegate { logoBox.Size = new Size(146, 38); PositionHeaderRightItems(titlePanel); };
            logoBox.MouseLeave += delegate { logoBox.Size = new Size(150, 39); PositionHeaderRightItems(titlePanel); };
            titlePanel.Resize += delegate { PositionHeaderRightItems(titlePanel); };
            // The image is loaded before the first positioning call. BringToFront keeps the logo
            // above the header labels where they overlap in a narrow window.
            TryLoadLogo();
            titlePanel.Controls.Add(logoBox);
            logoBox.BringToFront();
            PositionHeaderRightItems(titlePanel);

            var pathPanel = new TableLayoutPanel();
            pathPanel.Dock = DockStyle.Fill;
            pathPanel.ColumnCount = 5;
            pathPanel.RowCount = 2;
            pathPanel.Padding = new Padding(0, 9, 0, 5);
            pathPanel.BackColor = PageBackColor;
            pathPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            pathPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            root.Controls.Add(pathPanel, 0, 1);

            pathPanel.Controls.Add(MakeLabel("7z.exe："), 0, 0);
            txtSevenZip = new TextBox();
            txtSevenZip.Dock = DockStyle.Fill;
            txtSevenZip.Margin = new Padding(0, 4, 8, 4);
            StyleTextBox(txtSevenZip);
            pathPanel.Controls.Add(txtSevenZip, 1, 0);

            Button btnBrowse7z = new Button();
            btnBrowse7z.Text = "选择7z";
            btnBrowse7z.Dock = DockStyle.Fill;
            StyleButton(btnBrowse7z, false);
            btnBrowse7z.Click += BtnBrowse7z_Click;
            pathPanel.Controls.Add(btnBrowse7z, 2, 0);

            pathPanel.Controls.Add(MakeLabel("并发数量："), 3, 0);
            numParallel = new NumericUpDown();
            numParallel.Minimum = 1;
            numParallel.Maximum = 16;
            numParallel.Value = 4;
            numParallel.Dock = DockStyle.Fill;
            numParallel.Margin = new Padding(0, 4, 0, 4);
            numParallel.BackColor = PanelBackColor;
            numParallel.ForeColor = InkColor;
            pathPanel.Controls.Add(numParallel, 4, 0);

            pathPanel.Controls.Add(MakeLabel("输出目录："), 0, 1);
            txtOutputRoot = new TextBox();
            txtOutputRoot.Dock = DockStyle.Fill;
            txtOutputRoot.Margin = new Padding(0, 4, 8, 4);
            StyleTextBox(txtOutputRoot);
            pathPanel.Controls.Add(txtOutputRoot, 1, 1);

            Button btnBrowseOut = new Button();
            btnBrowseOut.Text = "选择目录";
            btnBrowseOut.Dock = DockStyle.Fill;
            StyleButton(btnBrowseOut, false);
            btnBrowseOut.Click += BtnBrowseOut_Click;
            pathPanel.Controls.Add(btnBrowseOut, 2, 1);

            chkOutputBeside = new CheckBox();
            chkOutputBeside.Text = "解压到原位置";
            chkOutputBeside.Checked = true;
            StyleCheckBox(chkOutputBeside);
            chkOutputBeside.Size = new Size(116, 26);
            chkOutputBeside.Anchor = AnchorStyles.Right;
            chkOutputBeside.Margin = new Padding(0, 4, 0, 4);
            // Enables the output root box and its browse button only when extraction beside the
            // archive is off. Checked was set before this handler was attached, so no event fired
            // for the default. That is why InitUi later disables both controls by hand.
            chkOutputBeside.CheckedChanged += delegate
            {
                txtOutputRoot.Enabled = !chkOutputBeside.Checked;
                btnBrowseOut.Enabled = !chkOutputBeside.Checked;
            };
            pathPanel.Controls.Add(chkOutputBeside, 3, 1);

            // These check boxes are never added to the main form. They only hold the current
            // values, which the settings dialog edits through copies.
            InitSettingControls();

            toolTip = new ToolTip();
            toolTip.AutoPopDelay = 4500;
            toolTip.InitialDelay = 350;
            toolTip.ReshowDelay = 100;

            btnSettings = new GearButton();
            btnSettings.Size = new Size(34, 34);
            btnSettings.Anchor = AnchorStyles.Right;
            btnSettings.Margin = new Padding(0, 1, 6, 1);
            btnSettings.Click += BtnSettings_Click;
            toolTip.SetToolTip(btnSettings, "配置复杂设置");
            pathPanel.Controls.Add(btnSettings, 4, 1);

            var dropWrapper = new Panel();
            dropWrapper.Dock = DockStyle.Fill;
            dropWrapper.Padding = new Padding(0, 8, 0, 0);
            dropWrapper.BackColor = PageBackColor;
            root.Controls.Add(dropWrapper, 0, 2);

            var dropPanel = new Panel();
            dropPanel.Dock = DockStyle.Fill;
            dropPanel.BackColor = PanelBackColor;
            dropPanel.BorderStyle = BorderStyle.FixedSingle;
            dropPanel.AllowDrop = true;
            dropPanel.DragEnter += MainForm_DragEnter;
            dropPanel.DragDrop += MainForm_DragDrop;
            dropWrapper.Controls.Add(dropPanel);

            lstInputs = new ListBox();
            lstInputs.Dock = DockStyle.Fill;
            lstInputs.AllowDrop = true;
            lstInputs.Font = new Font("Consolas", 9F);
            lstInputs.BackColor = PanelBackColor;
            lstInputs.ForeColor = InkColor;
            lstInputs.BorderStyle = BorderStyle.None;
            lstInputs.DragEnter += MainForm_DragEnter;
            lstInputs.DragDrop += MainForm_DragDrop;
            dropPanel.Controls.Add(lstInputs);

            // A docked label layered over the list. UpdateDropTip hides it once the list has any
            // item, so it never covers entries.
            dropTip = new Label();
            dropTip.Text = "把压缩包 / 文件夹拖到这里";
            dropTip.ForeColor = Color.FromArgb(94, 128, 126);
            dropTip.BackColor = Color.Transparent;
            dropTip.AutoSize = false;
            dropTip.Dock = DockStyle.Fill;
            dropTip.TextAlign = ContentAlignment.MiddleCenter;
            dropTip.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
            dropPanel.Controls.Add(dropTip);
            dropTip.BringToFront();

            var spacer = new Panel();
            spacer.Dock = DockStyle.Fill;
            spacer.BackColor = PageBackColor;
            root.Controls.Add(spacer, 0, 3);

            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.Padding = new Padding(0, 8, 0, 0);
            buttonPanel.BackColor = PageBackColor;
            root.Controls.Add(buttonPanel, 0, 4);

            Button btnAddFile = MakeButton("添加压缩包", 110);
            btnAddFile.Click += BtnAddFile_Click;
            buttonPanel.Controls.Add(btnAddFile);

            Button btnAddFolder = MakeButton("添加文件夹", 110);
            btnAddFolder.Click += BtnAddFolder_Click;
            buttonPanel.Controls.Add(btnAddFolder);

            btnClear = MakeButton("清空列表", 90);
            // Clearing is refused while running, on top of PrepareRun disabling the button.
            btnClear.Click += delegate { if (!isRunning) { lstInputs.Items.Clear(); UpdateDropTip(); } };
            buttonPanel.Controls.Add(btnClear);

            btnStart = MakeButton("开始解压", 120);
            StyleButton(btnStart, true);
            btnStart.Click += BtnStart_Click;
            buttonPanel.Controls.Add(btnStart);

            // Enabled only during a run, by PrepareRun, and disabled again by FinishRun.
            btnStop = MakeButton("停止", 90);
            btnStop.Enabled = false;
            btnStop.BackColor = AccentColor;
            btnStop.ForeColor = Color.White;
            btnStop.FlatAppearance.BorderColor = AccentColor;
            btnStop.Click += BtnStop_Click;
            buttonPanel.Controls.Add(btnStop);

            btnOpenLog = MakeButton("打开日志", 100);
            btnOpenLog.Enabled = false;
            btnOpenLog.Click += BtnOpenLog_Click;
            buttonPanel.Controls.Add(btnOpenLog);

            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Fill;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Margin = new Padding(0, 6, 0, 4);
            root.Controls.Add(progressBar, 0, 5);

            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.Font = new Font("Consolas", 9F);
            txtLog.BackColor = PanelBackColor;
            txtLog.ForeColor = InkColor;
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(txtLog, 0, 6);

            var bottomPanel = new TableLayoutPanel();
            bottomPanel.Dock = DockStyle.Fill;
            bottomPanel.ColumnCount = 2;
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            bottomPanel.BackColor = PageBackColor;
            root.Controls.Add(bottomPanel, 0, 7);

            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.Text = "状态：等待开始";
            lblStatus.ForeColor = MutedColor;
            bottomPanel.Controls.Add(lblStatus, 0, 0);

            lblStats = new Label();
            lblStats.Dock = DockStyle.Fill;
            lblStats.TextAlign = ContentAlignment.MiddleRight;
            lblStats.Text = "成功 0 | 失败 0 | 子包 0 | 耗时 00:00:00";
            lblStats.ForeColor = MutedColor;
            bottomPanel.Controls.Add(lblStats, 1, 0);

            // Matches the default checked state of chkOutputBeside, since no CheckedChanged event
            // has fired yet.
            txtOutputRoot.Enabled = false;
            btnBrowseOut.Enabled = false;

            // Refreshes the status labels every 500 ms for the life of the window. Workers never
            // push updates, so the display can lag by up to one tick.
            uiTimer = new System.Windows.Forms.Timer();
            uiTimer.Interval = 500;
            uiTimer.Tick += delegate { UpdateUiStats(); };
            uiTimer.Start();
        }

        /// <summary>
        /// Tries the embedded logo resource first, then an Assets file under the base directory,
        /// then under the startup path. The window icon tries its resource first, then one Assets
        /// file. Every exception is swallowed, so any failure leaves the default image or icon.
        /// </summary>
        private void TryLoadLogo()
        {
            try
            {
                Image embeddedLogo = LoadEmbeddedImage("SELTETIX.Resources.seltetix_logo.png");
                if (embeddedLogo != null)
                {
                    logoBox.Image = embeddedLogo;
                }
                else
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "seltetix_logo.png");
                    if (!File.Exists(path)) path = Path.Combine(Application.StartupPath, "Assets", "seltetix_logo.png");
                    if (File.Exists(path)) logoBox.Image = Image.FromFile(path);
                }
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SELTETIX.Resources.app.ico"))
                {
                    if (iconStream != null) Icon = new Icon(iconStream);
                    else
                    {
                        string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
                        if (File.Exists(icon)) Icon = new Icon(icon);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the resource is absent or is not an image. The stream is not disposed,
        /// since Image.FromStream requires its stream to stay open for the image's lifetime.
        /// </summary>
        private Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                return Image.FromStream(stream);
            }
            catch { return null; }
        }

        /// <summary>
        /// If the desktop handler cannot be started, the address is copied to the clipboard. The
        /// message box is shown even if that copy also fails.
        /// </summary>
        private void OpenHomePage()
        {
            try { OpenWithDesktop(HomeUrl); }
            catch
            {
                try { Clipboard.SetText(HomeUrl); } catch { }
                MessageBox.Show(this, "官网地址已复制：" + HomeUrl, "打开官网", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// This opens a folder, file or address with the desktop's handler. Mono's shell execute
        /// never reaches xdg-open, so on Unix xdg-open is started directly; when it is missing,
        /// starting it throws like a failed shell execute.
        /// </summary>
        private void OpenWithDesktop(string target)
        {
            // The Unix branch passes the target as a single quoted argument built by Quote.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start(new ProcessStartInfo("xdg-open", Quote(target)) { UseShellExecute = false });
            else
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        private void UpdateDropTip()
        {
            if (dropTip == null) return;
            // The hint shows only while the list is empty. It stays hidden if the list control
            // does not exist yet.
            dropTip.Visible = lstInputs != null && lstInputs.Items.Count == 0;
        }

        /// <summary>
        /// Places the logo 24 px from the right edge and centers the link under it. With a 1000 px
        /// header and a 150 px logo, the logo's x is 826. If the link is wider than the logo, it
        /// starts at the logo's left edge instead of centering. A header narrower than the logo
        /// clamps x to 0.
        /// </summary>
        private void PositionHeaderRightItems(Control titlePanel)
        {
            if (titlePanel == null || logoBox == null || linkHome == null) return;
            int x = titlePanel.Width - logoBox.Width - 24;
            logoBox.Location = new Point(Math.Max(x, 0), 18);
            linkHome.Location = new Point(logoBox.Left + Math.Max(0, (logoBox.Width - linkHome.Width) / 2), logoBox.Bottom + 3);
        }

        /// <summary>
        /// These defaults apply when the settings file supplies no value. Popup, opening the output
        /// folder, voice, order-number naming and subfolder scanning start on. Archive deletion and
        /// dated-folder mode start off.
        /// </summary>
        private void InitSettingControls()
        {
            chkShowCompletionPopup = MakeSettingCheckBox("处理完成后自动弹窗告知", true);
            chkOpenOutputAfterFinish = MakeSettingCheckBox("处理完成后自动打开解压目录", true);
            chkVoiceNotify = MakeSettingCheckBox("处理完成后语音播报", true);
            chkDeleteArchiveAfterSuccess = MakeSettingCheckBox("成功后删除原压缩包", false);
            chkUseOrderAttachmentNumber = MakeSettingCheckBox("订单商品附件仅用末尾单号命名", true);
            chkScanSubfolders = MakeSettingCheckBox("扫描子目录", true);
            chkExtractInitialToDateFolder = MakeSettingCheckBox("总压缩包解压到当前日期文件夹里(图跃系统专用)", false);
        }

        private CheckBox MakeSettingCheckBox(string text, bool checkedByDefault)
        {
            CheckBox chk = new CheckBox();
            chk.Text = text;
            chk.Checked = checkedByDefault;
            chk.AutoSize = true;
            chk.Margin = new Padding(0, 8, 0, 8);
            StyleCheckBox(chk);
            return chk;
        }

        /// <summary>
        /// Opens a modal dialog of check boxes copied from the hidden originals. Nothing changes
        /// unless the user saves, and the dialog cannot open during a run.
        /// </summary>
        private void BtnSettings_Click(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (Form settingsForm = new Form())
            {
                settingsForm.Text = "复杂设置";
                settingsForm.StartPosition = FormStartPosition.CenterParent;
                settingsForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                settingsForm.MaximizeBox = false;
                settingsForm.MinimizeBox = false;
                settingsForm.ClientSize = new Size(390, 360);
                settingsForm.BackColor = PageBackColor;
                settingsForm.Font = this.Font;
                settingsForm.ShowIcon = false;

                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.ColumnCount = 1;
                root.RowCount = 3;
                root.Padding = new Padding(24, 20, 24, 18);
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                settingsForm.Controls.Add(root);

                Label title = new Label();
                title.Text = "配置";
                title.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
                title.ForeColor = BrandColor;
                title.Dock = DockStyle.Fill;
                title.TextAlign = ContentAlignment.MiddleLeft;
                root.Controls.Add(title, 0, 0);

                FlowLayoutPanel list = new FlowLayoutPanel();
                list.Dock = DockStyle.Fill;
                list.FlowDirection = FlowDirection.TopDown;
                list.WrapContents = false;
                list.BackColor = PageBackColor;
                list.Controls.Add(CloneSettingCheckBox(chkShowCompletionPopup));
                list.Controls.Add(CloneSettingCheckBox(chkOpenOutputAfterFinish));
                list.Controls.Add(CloneSettingCheckBox(chkVoiceNotify));
                list.Controls.Add(CloneSettingCheckBox(chkDeleteArchiveAfterSuccess));
                list.Controls.Add(CloneSettingCheckBox(chkUseOrderAttachmentNumber));
                list.Controls.Add(CloneSettingCheckBox(chkScanSubfolders));
                list.Controls.Add(CloneSettingCheckBox(chkExtractInitialToDateFolder));
                root.Controls.Add(list, 0, 1);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.BackColor = PageBackColor;
                root.Controls.Add(buttons, 0, 2);

                Button ok = MakeButton("保存", 86);
                ok.DialogResult = DialogResult.OK;
                StyleButton(ok, true);
                Button cancel = MakeButton("取消", 86);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);

                settingsForm.AcceptButton = ok;
                settingsForm.CancelButton = cancel;
                // Values are copied back by position, so the order of the Controls.Add calls above
                // must match these indexes. Cancel discards the copies and leaves the originals
                // untouched.
                if (settingsForm.ShowDialog(this) == DialogResult.OK)
                {
                    chkShowCompletionPopup.Checked = ((CheckBox)list.Controls[0]).Checked;
                    chkOpenOutputAfterFinish.Checked = ((CheckBox)list.Controls[1]).Checked;
                    chkVoiceNotify.Checked = ((CheckBox)list.Controls[2]).Checked;
                    chkDeleteArchiveAfterSuccess.Checked = ((CheckBox)list.Controls[3]).Checked;
                    chkUseOrderAttachmentNumber.Checked = ((CheckBox)list.Controls[4]).Checked;
                    chkScanSubfolders.Checked = ((CheckBox)list.Controls[5]).Checked;
                    chkExtractInitialToDateFolder.Checked = ((CheckBox)list.Controls[6]).Checked;
                    // Persists immediately. Closing the window saves again.
                    SaveSettings();
                }
            }
        }

        private CheckBox CloneSettingCheckBox(CheckBox source)
        {
            CheckBox chk = MakeSettingCheckBox(source.Text, source.Checked);
            chk.Width = 320;
            return chk;
        }

        /// <summary>
        /// Reads key=value lines with case-insensitive keys. A missing file leaves the InitUi
        /// defaults, and any exception leaves whatever was applied before it.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingsPath)) return;
                string[] lines = File.ReadAllLines(settingsPath, Encoding.UTF8);
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines)
                {
                    int pos = line.IndexOf('=');
                    // Splits at the first '=', so a value may itself contain '='. Lines with no
                    // '=', or that start with one, are ignored, and a repeated key keeps its last
                    // value.
                    if (pos > 0) values[line.Substring(0, pos)] = line.Substring(pos + 1);
                }
                string value;
                // An empty saved path is skipped, which leaves the box empty for auto-detection to
                // fill.
                if (values.TryGetValue("SevenZip", out value) && !string.IsNullOrWhiteSpace(value)) txtSevenZip.Text = value;
                if (values.TryGetValue("OutputRoot", out value)) txtOutputRoot.Text = value;
                decimal dec;
                // Parsed as a decimal and clamped, so "Parallel=20" loads as 16. Unparsable text
                // is ignored.
                if (values.TryGetValue("Parallel", out value) && decimal.TryParse(value, out dec)) numParallel.Value = Math.Max(numParallel.Minimum, Math.Min(numParallel.Maximum, dec));
                // Booleans are true only for "1" or "true" in any case. Anything else, "yes"
                // included, sets the box to false.
                if (values.TryGetValue("OutputBeside", out value)) chkOutputBeside.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("ScanSubfolders", out value)) chkScanSubfolders.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("DeleteAfterSuccess", out value)) chkDeleteArchiveAfterSuccess.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("UseOrderAttachmentNumber", out value)) chkUseOrderAttachmentNumber.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("ShowCompletionPopup", out value)) chkShowCompletionPopup.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("OpenOutputAfterFinish", out value)) chkOpenOutputAfterFinish.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("VoiceNotify", out value)) chkVoiceNotify.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (values.TryGetValue("ExtractInitialToDateFolder", out value)) chkExtractInitialToDateFolder.Checked = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                int width, height;
                // Saved sizes below 900 by 650 are ignored and the sizes from InitUi stay.
                if (values.TryGetValue("WindowWidth", out value) && int.TryParse(value, out width) && width >= 900) Width = width;
                if (values.TryGetValue("WindowHeight", out value) && int.TryParse(value, out height) && height >= 650) Height = height;
                // Sets the text box's state directly, because a loaded value equal to the default
                // raises no CheckedChanged. This line does not touch the browse button.
                txtOutputRoot.Enabled = !chkOutputBeside.Checked;
            }
            catch { }
        }

        /// <summary>
        /// Copies a settings file from the older folder name only when the new file is absent and
        /// the old one exists. An existing new file is never overwritten.
        /// </summary>
        private void TryMigrateOldSettings()
        {
            try
            {
                string oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeLor", "settings.ini");
                if (File.Exists(settingsPath) || !File.Exists(oldPath)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                File.Copy(oldPath, settingsPath, false);
            }
            catch { }
        }

        /// <summary>
        /// Writes every key each time, in the format LoadSettings reads, with the current window
        /// size. Failures are ignored, so settings can silently fail to persist.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SevenZip=" + txtSevenZip.Text);
                sb.AppendLine("OutputRoot=" + txtOutputRoot.Text);
                sb.AppendLine("Parallel=" + numParallel.Value.ToString());
                sb.AppendLine("OutputBeside=" + (chkOutputBeside.Checked ? "1" : "0"));
                sb.AppendLine("ScanSubfolders=" + (chkScanSubfolders.Checked ? "1" : "0"));
                sb.AppendLine("DeleteAfterSuccess=" + (chkDeleteArchiveAfterSuccess.Checked ? "1" : "0"));
                sb.AppendLine("UseOrderAttachmentNumber=" + (chkUseOrderAttachmentNumber.Checked ? "1" : "0"));
                sb.AppendLine("ShowCompletionPopup=" + (chkShowCompletionPopup.Checked ? "1" : "0"));
                sb.AppendLine("OpenOutputAfterFinish=" + (chkOpenOutputAfterFinish.Checked ? "1" : "0"));
                sb.AppendLine("VoiceNotify=" + (chkVoiceNotify.Checked ? "1" : "0"));
                sb.AppendLine("ExtractInitialToDateFolder=" + (chkExtractInitialToDateFolder.Checked ? "1" : "0"));
                sb.AppendLine("WindowWidth=" + this.Width.ToString());
                sb.AppendLine("WindowHeight=" + this.Height.ToString());
                File.WriteAllText(settingsPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private Label MakeLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), ForeColor = InkColor, Margin = new Padding(0, 3, 8, 3) };
        }

        private Button MakeButton(string text, int width)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Width = width;
            btn.Height = 36;
            btn.Margin = new Padding(0, 4, 8, 4);
            StyleButton(btn, false);
            return btn;
        }

        /// <summary>
        /// The primary style is a filled brand-color button with white text, used for Start and
        /// Save. Every other button gets the light bordered style.
        /// </summary>
        private void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? BrandColor : BorderColor;
            button.BackColor = primary ? BrandColor : PanelBackColor;
            button.ForeColor = primary ? Color.White : InkColor;
            button.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(0, 3, 8, 3);
        }

        private void StyleTextBox(TextBox textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = PanelBackColor;
            textBox.ForeColor = InkColor;
            textBox.Font = new Font("Microsoft YaHei UI", 9F);
        }

        private void StyleCheckBox(CheckBox checkBox)
        {
            checkBox.ForeColor = InkColor;
            checkBox.Font = new Font("Microsoft YaHei UI", 9F);
            checkBox.Margin = new Padding(2, 4, 8, 4);
        }

        private void ApplySevenZipAutoDetect()
        {
            // Keeps a path typed by the user or loaded from settings as long as the file exists.
            if (!string.IsNullOrWhiteSpace(txtSevenZip.Text) && File.Exists(txtSevenZip.Text)) return;
            txtSevenZip.Text = DetectSevenZip();
        }

        /// <summary>
        /// Returns the first candidate that exists as a file, or an empty string. BtnStart_Click
        /// rejects an empty path.
        /// </summary>
        private string DetectSevenZip()
        {
            foreach (string candidate in GetSevenZipCandidates())
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) return candidate;
            }
            return "";
        }

        /// <summary>
        /// Yields candidates in priority order. First come registry install paths, then the
        /// standard Program Files folders, then each PATH entry, then folders next to the
        /// application, and last the embedded copy. The method is an iterator, so later candidates
        /// are only computed when every earlier one failed the existence check.
        /// </summary>
        private IEnumerable<string> GetSevenZipCandidates()
        {
            foreach (string registryPath in GetSevenZipRegistryCandidates()) yield return registryPath;
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(programFiles, "7-Zip", "7z.exe");
            yield return Path.Combine(programFilesX86, "7-Zip", "7z.exe");
            yield return Path.Combine(localAppData, "Programs", "7-Zip", "7z.exe");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH is split on ';' only, and surrounding spaces and quotes are stripped. An entry
            // written as "C:\Tools" in quotes becomes C:\Tools\7z.exe.
            foreach (string part in path.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string clean = part.Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(clean)) yield return Path.Combine(clean, "7z.exe");
            }
            yield return Path.Combine(baseDir, "Tools", "7zip", "7z.exe");
            yield return Path.Combine(baseDir, "7z.exe");
            // Reached only when every earlier candidate is missing, because DetectSevenZip stops
            // at the first hit. Only then are the embedded files written to disk.
            string internalSevenZip = EnsureInternalSevenZip();
            if (!string.IsNullOrWhiteSpace(internalSevenZip)) yield return internalSevenZip;
        }

        /// <summary>
        /// Checks the native key and then the WOW6432Node key, each in the current-user hive before
        /// the local-machine hive, and yields every non-empty path found.
        /// </summary>
        private IEnumerable<string> GetSevenZipRegistryCandidates()
        {
            string[] keys = new[] { @"SOFTWARE\7-Zip", @"SOFTWARE\WOW6432Node\7-Zip" };
            foreach (string key in keys)
            {
                foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                {
                    string path = ReadSevenZipRegistryPath(hive, key);
                    if (!string.IsNullOrWhiteSpace(path)) yield return path;
                }
            }
        }

        /// <summary>
        /// Reads the 64-bit registry view first and falls back to the 32-bit view. An exception in
        /// the first attempt is swallowed so the second still runs. An exception in the second
        /// gives an empty string.
        /// </summary>
        private string ReadSevenZipRegistryPath(RegistryHive hive, string keyName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(keyName))
                {
                    string fromKey = BuildSevenZipPathFromRegistryKey(key);
                    if (!string.IsNullOrWhiteSpace(fromKey)) return fromKey;
                }
            }
            catch { }
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(keyName))
                {
                    return BuildSevenZipPathFromRegistryKey(key);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Prefers a "Path" value and then "InstallPath", and appends 7z.exe to the folder after
        /// trimming spaces and quotes. A missing key or value gives an empty string.
        /// </summary>
        private string BuildSevenZipPathFromRegistryKey(RegistryKey key)
        {
            if (key == null) return "";
            object value = key.GetValue("Path");
            if (value == null) value = key.GetValue("InstallPath");
            if (value == null) return "";
            string folder = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(folder)) return "";
            return Path.Combine(folder.Trim().Trim('"'), "7z.exe");
        }

        /// <summary>
        /// Writes the embedded 7z.exe and its two DLLs into an application data folder each time it
        /// runs. The executable path is returned whenever it exists afterwards, even if this copy
        /// failed but an earlier one remains.
        /// </summary>
        private string EnsureInternalSevenZip()
        {
            try
            {
                string baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FlashUnzip", "Internal7zip");
                Directory.CreateDirectory(baseFolder);
                string target7z = Path.Combine(baseFolder, "7z.exe");
                ExtractEmbeddedFile("SELTETIX.Resources.7z.exe", target7z);
                ExtractEmbeddedFile("SELTETIX.Resources.7z.dll", Path.Combine(baseFolder, "7z.dll"));
                ExtractEmbeddedFile("SELTETIX.Resources.7-zip.dll", Path.Combine(baseFolder, "7-zip.dll"));
                if (File.Exists(target7z)) return target7z;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. The method returns false when the resource
        /// is missing or writing fails, for example when the target is locked by a running 7-Zip.
        /// </summary>
        private bool ExtractEmbeddedFile(string resourceName, string targetPath)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return false;
                    using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Any other data keeps the default effect, so it
            // cannot be dropped.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            // Drops are ignored during a run.
            if (isRunning) return;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            AddInputPaths(paths);
        }

        /// <summary>
        /// Skips null, blank and nonexistent paths, as well as exact duplicates already in the
        /// list. Files are not checked for a supported extension here; AddInitialJobs does that at
        /// start.
        /// </summary>
        private void AddInputPaths(IEnumerable<string> paths)
        {
            if (paths == null) return;
            foreach (string p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                if (!File.Exists(p) && !Directory.Exists(p)) continue;
                if (!lstInputs.Items.Contains(p)) lstInputs.Items.Add(p);
            }
            UpdateDropTip();
        }

        private void BtnAddFile_Click(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择压缩包";
                ofd.Multiselect = true;
                // Lists the same extensions as ArchiveExtensions, plus an all-files option.
                ofd.Filter = "压缩包|*.zip;*.rar;*.7z;*.tar;*.gz;*.tgz;*.bz2;*.xz;*.cab;*.iso;*.001|所有文件|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK) AddInputPaths(ofd.FileNames);
            }
        }

        private void BtnAddFolder_Click(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择要扫描的文件夹";
                if (fbd.ShowDialog(this) == DialogResult.OK) AddInputPaths(new[] { fbd.SelectedPath });
            }
        }

        private void BtnBrowse7z_Click(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择 7z.exe";
                ofd.Filter = "7z.exe|7z.exe|EXE 文件|*.exe|所有文件|*.*";
                if (File.Exists(txtSevenZip.Text)) ofd.FileName = txtSevenZip.Text;
                if (ofd.ShowDialog(this) == DialogResult.OK) txtSevenZip.Text = ofd.FileName;
            }
        }

        private void BtnBrowseOut_Click(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择统一输出目录";
                if (fbd.ShowDialog(this) == DialogResult.OK) txtOutputRoot.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// Validates the 7z.exe path, the input list and the output root, then prepares the run,
        /// queues the initial archives and starts the workers. Awaiting keeps the UI responsive.
        /// The same path runs in automatic mode, where none of the validation message boxes can
        /// appear because StartAutomaticBatch fills the inputs, checks 7z.exe and turns extraction
        /// beside the source on.
        /// </summary>
        private async void BtnStart_Click(object sender, EventArgs e)
        {
            if (isRunning) return;

            if (!File.Exists(txtSevenZip.Text))
            {
                MessageBox.Show(this, "没有找到 7z.exe。请先安装 7-Zip，或手动选择 7z.exe。", "缺少 7-Zip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (lstInputs.Items.Count == 0)
            {
                MessageBox.Show(this, "请先拖入压缩包或文件夹。", "没有任务", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!chkOutputBeside.Checked && string.IsNullOrWhiteSpace(txtOutputRoot.Text))
            {
                MessageBox.Show(this, "你关闭了“解压到原位置”，需要指定统一输出目录。", "缺少输出目录", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                PrepareRun();
                AddInitialJobs();
                // Nothing supported was found. The run still ends through FinishRun, which
                // re-enables the buttons and, in automatic mode, reports failure.
                if (totalQueued <= 0)
                {
                    AppendUiLog("没有发现可解压的压缩包。支持：zip / rar / 7z / tar / gz / tgz / bz2 / xz / cab / iso / 001");
                    FinishRun(false);
                    return;
                }

                // Fixed before workers start, so it excludes every child archive queued later.
                initialQueued = totalQueued;
                AppendLog("========== 开始 ==========");
                AppendLog("7z.exe: " + txtSevenZip.Text);
                AppendLog("并发数量: " + numParallel.Value.ToString());
                AppendLog("初始压缩包: " + initialQueued.ToString());
                AppendUiLog("开始解压，初始压缩包：" + initialQueued.ToString() + " 个");

                List<Task> workers = new List<Task>();
                // Every worker receives the same token and pulls from the shared queue. No job
                // belongs to a particular worker.
                int workerCount = (int)numParallel.Value;
                for (int i = 0; i < workerCount; i++)
                {
                    workers.Add(Task.Run(() => WorkerLoop(cts.Token)));
                }

                // After each await the method resumes on the UI thread, so FinishRun can touch
                // controls. The output count itself runs on a pool thread. After Stop, normal is
                // false even if every archive had already finished.
                await Task.WhenAll(workers.ToArray());
                await Task.Run(() => CountFinalOutput(cts.Token));
                FinishRun(!cts.IsCancellationRequested);
            }
            catch (Exception ex)
            {
                AppendLog("[程序异常] " + ex);
                AppendUiLog("程序异常：" + ex.Message);
                FinishRun(false);
            }
        }

        /// <summary>
        /// Resets all per-run state on the UI thread before any worker exists, so the plain
        /// assignments need no locking. It also switches the progress bar to marquee, because the
        /// total is unknown while nested archives keep being found.
        /// </summary>
        private void PrepareRun()
        {
            isRunning = true;
            cts = new CancellationTokenSource();
            stopwatch = Stopwatch.StartNew();
            jobQueue = new ConcurrentQueue<ArchiveJob>();
            sevenZipPath = txtSevenZip.Text;
            outputBeside = chkOutputBeside.Checked;
            outputRoot = txtOutputRoot.Text;
            deleteAfterSuccess = chkDeleteArchiveAfterSuccess.Checked;
            useOrderAttachmentNumber = chkUseOrderAttachmentNumber.Checked;
            showCompletionPopup = chkShowCompletionPopup.Checked;
            openOutputAfterFinish = chkOpenOutputAfterFinish.Checked;
            voiceNotify = chkVoiceNotify.Checked;
            extractInitialToDateFolder = chkExtractInitialToDateFolder.Checked;
            scanInitialSubfolders = chkScanSubfolders.Checked;
            knownArchives.Clear();
            outputDirs.Clear();
            activeWorkers = 0;
            totalQueued = 0;
            initialQueued = 0;
            childQueued = 0;
            successCount = 0;
            failCount = 0;
            warningCount = 0;
            finalFileCount = 0;
            finalOutputBytes = 0;
            currentText = "准备中";

            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 35;
            txtLog.Clear();
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            btnClear.Enabled = false;
            btnSettings.Enabled = false;
            btnOpenLog.Enabled = false;

            // The log name carries a timestamp down to the second, so runs started in different
            // seconds write to separate logs.
            logPath = Path.Combine(GetLogFolder(), "递归解压日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
        }

        /// <summary>
        /// Puts the log beside the first input when extracting in place, or in the output root
        /// otherwise. It falls back to the application folder when the first input is gone or
        /// anything throws.
        /// </summary>
        private string GetLogFolder()
        {
            try
            {
                if (chkOutputBeside.Checked)
                {
                    string first = lstInputs.Items[0].ToString();
                    if (File.Exists(first)) return Path.GetDirectoryName(first);
                    if (Directory.Exists(first)) return first;
                }
                else if (!string.IsNullOrWhiteSpace(txtOutputRoot.Text))
                {
                    return txtOutputRoot.Text;
                }
            }
            catch { }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Queues input files that are supported archives and scans input folders, recursing only
        /// when subfolder scanning is on. Everything queued here is marked as an initial job, not a
        /// child.
        /// </summary>
        private void AddInitialJobs()
        {
            foreach (object item in lstInputs.Items)
            {
                string input = item.ToString();
                if (File.Exists(input))
                {
                    if (IsSupportedArchive(input)) EnqueueArchive(input, false);
                }
                else if (Directory.Exists(input))
                {
                    ScanFolderForArchives(input, false, scanInitialSubfolders);
                }
            }
        }

        /// <summary>
        /// Queues every supported archive under the folder. An enumeration error, such as a denied
        /// subfolder, stops the rest of this scan, but archives already queued stay queued. The
        /// scan also stops as soon as cancellation is requested.
        /// </summary>
        private void ScanFolderForArchives(string folder, bool isChild, bool recursive)
        {
            try
            {
                SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (string file in Directory.EnumerateFiles(folder, "*", option))
                {
                    if (cts != null && cts.IsCancellationRequested) return;
                    if (IsSupportedArchive(file)) EnqueueArchive(file, isChild);
                }
            }
            catch (Exception ex)
            {
                AppendLog("[扫描失败] " + folder + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the path and queues it only the first time it is seen in this run, returning
        /// false for a repeat or an invalid path. The check and the add are done together under the
        /// lock, so two workers cannot both accept the same archive.
        /// </summary>
        private bool EnqueueArchive(string archivePath, bool isChild)
        {
            try { archivePath = Path.GetFullPath(archivePath); }
            catch { return false; }

            lock (knownLock)
            {
                if (knownArchives.Contains(archivePath)) return false;
                knownArchives.Add(archivePath);
            }

            jobQueue.Enqueue(new ArchiveJob { ArchivePath = archivePath, IsChild = isChild });
            Interlocked.Increment(ref totalQueued);
            if (isChild) Interlocked.Increment(ref childQueued);
            if (isChild) AppendLog("[发现子压缩包] " + archivePath);
            return true;
        }

        /// <summary>
        /// Each worker loops until cancelled or until there is no work left anywhere.
        /// </summary>
        private void WorkerLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                ArchiveJob job;
                if (jobQueue.TryDequeue(out job))
                {
                    Interlocked.Increment(ref activeWorkers);
                    try { ProcessArchive(job, token); }
                    finally { Interlocked.Decrement(ref activeWorkers); }
                }
                else
                {
                    // An empty queue alone is not enough to stop. A worker still inside
                    // ProcessArchive may be about to queue child archives from its output scan.
                    // Idle workers therefore poll every 250 ms until no job is in flight.
                    if (Volatile.Read(ref activeWorkers) == 0 && jobQueue.IsEmpty) break;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Extracts one archive and records the outcome. On success it applies the optional
        /// renaming and spreadsheet move, scans the output for nested archives, optionally deletes
        /// the source archive and records the output folder.
        /// </summary>
        private void ProcessArchive(ArchiveJob job, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            string archive = job.ArchivePath;
            // An archive that disappeared between scanning and processing counts as a failure.
            if (!File.Exists(archive))
            {
                Interlocked.Increment(ref failCount);
                AppendLog("[失败] 文件不存在: " + archive);
                if (automaticBatchOptions != null) automaticBatchResults.Add(new AutomaticBatchResult(false, archive, string.Empty, "文件不存在"));
                return;
            }

            currentText = "正在解压：" + Path.GetFileName(archive);
            AppendUiLog("开始：" + archive);

            // The folder is created before extraction, so it remains on disk even if 7-Zip then
            // fails.
            string outDir = MakeOutputDirectory(job);
            Directory.CreateDirectory(outDir);

            // The read side is held for the whole 7-Zip run, and any number of extractions can
            // share it. It is released before the output scan, which may need the write side.
            extractLock.EnterReadLock();
            Stopwatch sw = Stopwatch.StartNew();
            string output;
            int code = Run7ZipExtract(archive, outDir, token, out output);
            extractLock.ExitReadLock();
            sw.Stop();

            // A stopped archive is counted as neither success nor failure, and its output may be
            // partial.
            if (token.IsCancellationRequested)
            {
                AppendLog("[已停止] " + archive);
                return;
            }

            // 7-Zip exit code 0 means success and 1 means a warning, such as a file that could not
            // be opened. Both count as success here. Every other code, including -998 and -999
            // from Run7ZipExtract, is a failure.
            if (code == 0 || code == 1)
            {
                if (code == 1) Interlocked.Increment(ref warningCount);
                Interlocked.Increment(ref successCount);
                // Renaming happens before the folder is recorded, so outputDirs and the logs hold
                // the renamed root.
                if (useOrderAttachmentNumber)
                    outDir = RenameOrderAttachmentFolders(outDir);

                // Only initial archives in dated-folder mode move the same-day spreadsheets.
                // Children never do.
                if (extractInitialToDateFolder && !job.IsChild)
                    MoveTodayExcelFilesBesideArchive(archive, outDir);

                lock (outputLock) outputDirs.Add(outDir);
                AppendLog((code == 0 ? "[成功] " : "[警告成功] ") + archive + " -> " + outDir + " | " + FormatTime(sw.Elapsed));
                if (!string.IsNullOrWhiteSpace(output)) AppendLog(TrimLong(output, 3000));

                // The output folder is scanned recursively for nested archives, and they are
                // queued as children. This is what makes the unpacking recursive. The dedupe set
                // stops an archive from being queued twice. The dated folder is shared, so its scan
                // waits until no other 7-Zip is writing.
                bool sharedOutput = extractInitialToDateFolder && !job.IsChild;
                if (sharedOutput) extractLock.EnterWriteLock();
                ScanFolderForArchives(outDir, true, true);
                if (sharedOutput) extractLock.ExitWriteLock();
                // Deletion happens after the scan. Nested archives queued from the output are
                // unaffected, because only the source archive is removed.
                if (deleteAfterSuccess) TryDeleteArchive(archive);
                if (automaticBatchOptions != null) automaticBatchResults.Add(new AutomaticBatchResult(true, archive, outDir, string.Empty));
            }
            else
            {
                Interlocked.Increment(ref failCount);
                AppendLog("[失败] " + archive + " | ExitCode=" + code.ToString() + " | " + FormatTime(sw.Elapsed));
                if (!string.IsNullOrWhiteSpace(output)) AppendLog(TrimLong(output, 6000));
                AppendUiLog("失败：" + archive);
                if (automaticBatchOptions != null) automaticBatchResults.Add(new AutomaticBatchResult(false, archive, outDir, "7-Zip ExitCode=" + code.ToString()));
            }
        }

        /// <summary>
        /// Runs 7z.exe on one archive, captures stdout and stderr into one text, and returns the
        /// exit code. It returns -999 if the process is still running after a kill attempt, and
        /// -998 if starting or waiting threw.
        /// </summary>
        private int Run7ZipExtract(string archive, string outDir, CancellationToken token, out string outputText)
        {
            StringBuilder sb = new StringBuilder();
            Process p = null;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = sevenZipPath;
                // Builds a command such as x "C:\in\a.zip" -o"C:\in\a" -y -aoa -bb1. The x command
                // keeps folder paths and -o is joined to its folder with no space. -y answers
                // every prompt with yes, -aoa overwrites existing files and -bb1 lists the
                // processed files.
                psi.Arguments = "x " + Quote(archive) + " -o" + Quote(outDir) + " -y -aoa -bb1";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.Default;
                psi.StandardErrorEncoding = Encoding.Default;

                p = new Process();
                p.StartInfo = psi;
                // Output events arrive on pool threads, so both handlers lock the shared builder.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start();

                // Registered after Start. If Stop runs before this line, the cancellation check in
                // the wait loop below still kills the process within one poll.
                lock (activeProcessLock) activeProcesses.Add(p);

                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Polls every 300 ms so cancellation is noticed promptly while 7-Zip is running.
                while (!p.WaitForExit(300))
                {
                    if (token.IsCancellationRequested)
                    {
                        TryKillProcess(p);
                        break;
                    }
                }

                // The parameterless WaitForExit also waits for the redirected streams to finish,
                // so the builder is complete before it is read.
                try { p.WaitForExit(); }
                catch { }

                outputText = sb.ToString();
                return p.HasExited ? p.ExitCode : -999;
            }
            catch (Exception ex)
            {
                outputText = sb + Environment.NewLine + ex;
                return -998;
            }
            finally
            {
                // The process is always removed from the shared list and disposed, whether the run
                // succeeded, failed or threw.
                if (p != null)
                {
                    lock (activeProcessLock) activeProcesses.Remove(p);
                    try { p.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Picks the extraction folder. The parent is the archive's folder when extracting in
        /// place, otherwise the output root, and the application folder when that is empty. Names
        /// get a unique suffix when the folder already exists, except for the dated folder.
        /// </summary>
        private string MakeOutputDirectory(ArchiveJob job)
        {
            string archive = job.ArchivePath;
            string parent;
            if (outputBeside) parent = Path.GetDirectoryName(archive);
            else parent = outputRoot;
            if (string.IsNullOrWhiteSpace(parent)) parent = AppDomain.CurrentDomain.BaseDirectory;

            // Initial archives in dated-folder mode all extract into the same folder named for the
            // current day, with no unique suffix. That sharing is the reason for the write lock
            // around its scans.
            if (extractInitialToDateFolder && !job.IsChild)
                return Path.Combine(parent, DateTime.Now.ToString("yyyy-MM-dd"));

            string name = Path.GetFileNameWithoutExtension(archive);
            // Strips a second extension for compressed tarballs: "a.tar.gz" gives "a.tar" and then
            // "a".
            if (name.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) name = Path.GetFileNameWithoutExtension(name);

            // The order-number rename applies only when extracting in place.
            if (outputBeside && useOrderAttachmentNumber)
            {
                string orderNumber = GetOrderAttachmentNumber(name);
                if (!string.IsNullOrWhiteSpace(orderNumber)) name = orderNumber;
            }

            name = MakeSafeFileName(name);
            // With a shared output root, a hash of the full archive path keeps same-named archives
            // from different folders apart, for example "a_6278".
            if (!outputBeside) name = name + "_" + ShortHash(archive);

            string outDir = Path.Combine(parent, name);
            // Extracting "a.zip" in place when folder "a" already exists gives "a_2".
            return GetUniqueDirectory(outDir);
        }

        /// <summary>
        /// Returns the last digit group when the whole name is a fixed prefix followed by two
        /// hyphen-separated digit groups. A name ending in "-17-4052" returns "4052". Any other
        /// name gives an empty string.
        /// </summary>
        private string GetOrderAttachmentNumber(string archiveName)
        {
            if (string.IsNullOrWhiteSpace(archiveName)) return string.Empty;
            Match m = Regex.Match(archiveName, @"^订单商品附件-\d+-(\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return string.Empty;
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Moves the .xlsx files that sit directly beside the archive and were created today into
        /// the output folder. Each file keeps its name, with a numeric suffix when that name is
        /// taken. One file's failure is logged and does not stop the others.
        /// </summary>
        private void MoveTodayExcelFilesBesideArchive(string archivePath, string outDir)
        {
            try
            {
                string sourceDir = Path.GetDirectoryName(archivePath);
                if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir) || !Directory.Exists(outDir)) return;

                // The list is built completely before any file is moved, so moving does not
                // disturb the enumeration.
                List<string> files = Directory.EnumerateFiles(sourceDir, "*.xlsx", SearchOption.TopDirectoryOnly).Where(IsTodayCreatedExcelFile).ToList();
                foreach (string source in files)
                {
                    try
                    {
                        string target = GetUniqueFilePath(Path.Combine(outDir, Path.GetFileName(source)));
                        File.Move(source, target);
                        AppendLog("[已移动当日表格] " + source + " -> " + target);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("[移动当日表格失败] " + source + " | " + ex.Message);
                    }
                }
                if (files.Count == 0) AppendLog("[当日表格] 未发现创建日期为今天的 .xlsx 文件: " + sourceDir);
            }
            catch (Exception ex)
            {
                AppendLog("[当日表格扫描失败] " + archivePath + " | " + ex.Message);
            }
        }

        private bool IsTodayCreatedExcelFile(string filePath)
        {
            try
            {
                FileInfo info = new FileInfo(filePath);
                return info.Exists && info.CreationTime.Date == DateTime.Today;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds _2, _3 and so on before the extension until a name is free, so "report.xlsx"
        /// becomes "report_2.xlsx". After 9998 tries it falls back to a time-of-day suffix.
        /// </summary>
        private string GetUniqueFilePath(string filePath)
        {
            if (!File.Exists(filePath)) return filePath;
            string folder = Path.GetDirectoryName(filePath);
            string name = Path.GetFileNameWithoutExtension(filePath);
            string ext = Path.GetExtension(filePath);
            for (int i = 2; i < 9999; i++)
            {
                string candidate = Path.Combine(folder, name + "_" + i.ToString() + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return Path.Combine(folder, name + "_" + DateTime.Now.ToString("HHmmssfff") + ext);
        }

        /// <summary>
        /// Renames every folder in the output tree, the root included, whose name is digits joined
        /// by at least four hyphen-separated groups, to its last group. "1-2-3-4567" becomes
        /// "4567", with a unique suffix when that name exists. It returns the root's path after any
        /// rename, so the caller keeps a valid folder.
        /// </summary>
        private string RenameOrderAttachmentFolders(string rootDir)
        {
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return rootDir;
            string currentRoot = rootDir;
            List<string> directories = new List<string>();
            try
            {
                directories.Add(rootDir);
                directories.AddRange(Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                AppendLog("[目录单号命名扫描失败] " + rootDir + " | " + ex.Message);
                return currentRoot;
            }

            // Longest paths come first, so children are renamed before their parents. Renaming a
            // parent first would make the stored paths of its children invalid.
            foreach (string old in directories.OrderByDescending(x => x.Length))
            {
                try
                {
                    if (!Directory.Exists(old)) continue;
                    string folderName = Path.GetFileName(old);
                    string orderNumber = GetHyphenTailFolderNumber(folderName);
                    if (string.IsNullOrWhiteSpace(orderNumber)) continue;
                    string parent = Path.GetDirectoryName(old);
                    if (string.IsNullOrWhiteSpace(parent)) continue;
                    string target = Path.Combine(parent, orderNumber);
                    // A folder that already carries its target name is left alone. The comparison
                    // ignores case.
                    if (string.Equals(old, target, StringComparison.OrdinalIgnoreCase)) continue;
                    string finalTarget = GetUniqueDirectory(target);
                    Directory.Move(old, finalTarget);
                    AppendLog("[目录单号命名] " + old + " -> " + finalTarget);
                    // The root itself can be renamed. The caller must use the returned path
                    // instead of the one it passed in.
                    if (string.Equals(currentRoot, old, StringComparison.OrdinalIgnoreCase)) currentRoot = finalTarget;
                }
                catch (Exception ex)
                {
                    AppendLog("[目录单号命名失败] " + old + " | " + ex.Message);
                }
            }
            return currentRoot;
        }

        /// <summary>
        /// Needs at least four digit groups: "12-34-56-789" gives "789", while "12-34-56" and any
        /// name with letters give an empty string.
        /// </summary>
        private string GetHyphenTailFolderNumber(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return string.Empty;
            if (!Regex.Match(folderName, @"^\d+(?:-\d+){3,}$", RegexOptions.IgnoreCase).Success) return string.Empty;
            int pos = folderName.LastIndexOf('-');
            if (pos < 0 || pos >= folderName.Length - 1) return string.Empty;
            return folderName.Substring(pos + 1);
        }

        /// <summary>
        /// Adds _2, _3 and so on to the folder name until the path is free. After 9998 tries it
        /// falls back to a time-of-day suffix. Nothing is created here, so the name is only known
        /// to be free at the moment it is checked.
        /// </summary>
        private string GetUniqueDirectory(string dir)
        {
            if (!Directory.Exists(dir)) return dir;
            for (int i = 2; i < 9999; i++)
            {
                string candidate = dir + "_" + i.ToString();
                if (!Directory.Exists(candidate)) return candidate;
            }
            return dir + "_" + DateTime.Now.ToString("HHmmssfff");
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', and replaces an empty or blank
        /// result with a fixed placeholder name.
        /// </summary>
        private string MakeSafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (string.IsNullOrWhiteSpace(name)) name = "未命名";
            return name;
        }

        /// <summary>
        /// Computes a hash that starts at 23 and multiplies by 31 for each character, wrapping on
        /// overflow, then prints its absolute value in hex. For "ab": 23*31+97 = 810, then
        /// 810*31+98 = 25208, which is "6278".
        /// </summary>
        private string ShortHash(string text)
        {
            unchecked
            {
                int hash = 23;
                for (int i = 0; i < text.Length; i++) hash = hash * 31 + text[i];
                return Math.Abs(hash).ToString("X");
            }
        }

        /// <summary>
        /// Accepts listed extensions, but for RAR volume sets only the first part. "a.part1.rar"
        /// and "a.part01.rar" pass and "a.part2.rar" is rejected, since 7-Zip reaches later parts
        /// through the first one.
        /// </summary>
        private bool IsSupportedArchive(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (!ArchiveExtensions.Contains(ext)) return false;

            string name = Path.GetFileName(path).ToLowerInvariant();
            Match rarPart = Regex.Match(name, @"\.part(\d+)\.rar$");
            int partNo;
            if (rarPart.Success && int.TryParse(rarPart.Groups[1].Value, out partNo)) return partNo == 1;
            if (Regex.IsMatch(name, @"\.r\d\d$")) return false;
            return true;
        }

        /// <summary>
        /// Failure to delete, such as a locked file, is only logged and does not change the
        /// archive's success status.
        /// </summary>
        private void TryDeleteArchive(string archive)
        {
            try { File.Delete(archive); AppendLog("[已删除原压缩包] " + archive); }
            catch (Exception ex) { AppendLog("[删除失败] " + archive + " | " + ex.Message); }
        }

        /// <summary>
        /// Sums the size and count of every file under the recorded output folders and writes the
        /// totals to the log and the counters. It stops early when cancelled.
        /// </summary>
        private void CountFinalOutput(CancellationToken token)
        {
            currentText = "正在统计输出体积...";
            List<string> dirs = new List<string>();
            // Works on a copy, so the lock is not held during the slow file enumeration.
            lock (outputLock) dirs.AddRange(outputDirs);

            // Output folders can nest: a child archive extracted in place lands inside its
            // parent's output, and dated-mode archives share one folder. The set makes each file
            // count once.
            HashSet<string> counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            long files = 0;

            foreach (string dir in dirs)
            {
                if (token.IsCancellationRequested) break;
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        if (token.IsCancellationRequested) break;
                        if (counted.Add(file))
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(file);
                                bytes += fi.Length;
                                files++;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("[统计失败] " + dir + " | " + ex.Message);
                }
            }

            AppendLog("========== 统计 ==========");
            finalFileCount = files;
            finalOutputBytes = bytes;
            AppendLog("输出文件数: " + files.ToString("N0"));
            AppendLog("输出总体积: " + FormatBytes(bytes));
            AppendLog("总耗时: " + FormatTime(stopwatch == null ? TimeSpan.Zero : stopwatch.Elapsed));
            currentText = "统计完成：" + files.ToString("N0") + " 个文件，" + FormatBytes(bytes);
        }

        /// <summary>
        /// Runs on the UI thread. It restores the idle UI state and writes the closing log lines.
        /// In automatic mode it writes the result file and returns. Otherwise it runs the enabled
        /// notifications.
        /// </summary>
        private void FinishRun(bool normal)
        {
            if (stopwatch != null) stopwatch.Stop();
            isRunning = false;

            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.MarqueeAnimationSpeed = 0;
            progressBar.Value = 0;
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            btnClear.Enabled = true;
            btnSettings.Enabled = true;
            // The Open Log button is enabled only if the log was actually written.
            btnOpenLog.Enabled = File.Exists(logPath);
            currentText = normal ? "完成" : "已停止 / 未完成";

            AppendLog("========== 结束 ==========");
            AppendUiLog("完成。日志：" + logPath);
            UpdateUiStats();

            if (automaticBatchOptions != null)
            {
                // The batch counts as successful only if it was not stopped, nothing failed and at
                // least one archive was extracted.
                CompleteAutomaticBatch(normal && failCount == 0 && successCount > 0);
                return;
            }

            string msg = BuildSummaryMessage();
            if (voiceNotify) PlayFinishVoice(normal);
            // The output folder opens only after a normal finish. Voice and the popup also run
            // after a stop.
            if (normal && openOutputAfterFinish) OpenFinishedOutputDirectory();
            if (showCompletionPopup)
                MessageBox.Show(this, msg, normal ? "解压完成" : "任务结束", MessageBoxButtons.OK, normal ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Writes a tab-separated result file. The first line is a summary with the status, success
        /// count and failure count, followed by one line per archive sorted by path. It then sets
        /// exit code 0 or 2 and closes the form. A failed write turns the outcome into failure.
        /// </summary>
        private void CompleteAutomaticBatch(bool success)
        {
            try
            {
                string resultFolder = Path.GetDirectoryName(automaticBatchOptions.ResultFile);
                if (!string.IsNullOrWhiteSpace(resultFolder)) Directory.CreateDirectory(resultFolder);
                List<string> lines = new List<string>();
                lines.Add("SUMMARY\t" + (success ? "SUCCESS" : "FAILED") + "\t" + successCount.ToString() + "\t" + failCount.ToString());
                foreach (AutomaticBatchResult result in automaticBatchResults.OrderBy(x => x.ArchivePath, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add((result.Success ? "SUCCESS" : "FAILED") + "\t" + EncodeResultValue(result.ArchivePath) + "\t" + EncodeResultValue(result.OutputPath) + "\t" + EncodeResultValue(result.ErrorMessage));
                }
                // Written as UTF-8 with a byte order mark.
                File.WriteAllLines(automaticBatchOptions.ResultFile, lines, new UTF8Encoding(true));
            }
            catch
            {
                success = false;
            }
            Environment.ExitCode = success ? 0 : 2;
            // Closing is posted instead of called directly, so it runs after the current handler
            // returns. Form closing then sees no running job and needs no confirmation.
            BeginInvoke(new MethodInvoker(Close));
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes, so tabs or line breaks in a path cannot break the result
        /// format. "a" becomes "YQ==" and null becomes an empty string.
        /// </summary>
        private string EncodeResultValue(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// With a shared output root, the root itself is opened. Otherwise it opens the earliest
        /// finished output folder that still exists. A missing target is skipped without logging.
        /// </summary>
        private void OpenFinishedOutputDirectory()
        {
            string target = "";
            try
            {
                if (!outputBeside && Directory.Exists(outputRoot))
                {
                    target = outputRoot;
                }
                else
                {
                    lock (outputLock)
                    {
                        target = outputDirs.FirstOrDefault(Directory.Exists);
                    }
                }
                if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target)) return;
                OpenWithDesktop(target);
            }
            catch (Exception ex)
            {
                AppendLog("[打开解压目录失败] " + target + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Speaks on a pool thread so the blocking Speak call does not freeze the window. Any
        /// speech failure falls back to the system asterisk sound.
        /// </summary>
        private void PlayFinishVoice(bool normal)
        {
            Task.Run(() =>
            {
                try
                {
                    using (System.Speech.Synthesis.SpeechSynthesizer synth = new System.Speech.Synthesis.SpeechSynthesizer())
                    {
                        synth.Rate = 0;
                        synth.Volume = 85;
                        synth.Speak(normal ? "超级解压处理完成" : "超级解压任务结束");
                    }
                }
                catch
                {
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                }
            });
        }

        private string BuildSummaryMessage()
        {
            TimeSpan t = stopwatch == null ? TimeSpan.Zero : stopwatch.Elapsed;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("总耗时：" + FormatTime(t));
            sb.AppendLine("初始压缩包：" + initialQueued.ToString() + " 个");
            sb.AppendLine("发现子压缩包：" + childQueued.ToString() + " 个");
            sb.AppendLine("成功解压：" + successCount.ToString() + " 个");
            sb.AppendLine("警告成功：" + warningCount.ToString() + " 个");
            sb.AppendLine("失败：" + failCount.ToString() + " 个");
            sb.AppendLine("输出文件数：" + finalFileCount.ToString("N0") + " 个");
            sb.AppendLine("输出总体积：" + FormatBytes(finalOutputBytes));
            sb.AppendLine("日志：" + logPath);
            return sb.ToString();
        }

        /// <summary>
        /// Asks for confirmation, cancels the token and kills every running 7-Zip. Workers then see
        /// cancellation and return, and BtnStart_Click finishes the run as stopped.
        /// </summary>
        private void BtnStop_Click(object sender, EventArgs e)
        {
            if (!isRunning) return;
            DialogResult r = MessageBox.Show(this, "确定停止？正在运行的 7z 进程会被终止。", "确认停止", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            currentText = "正在停止...";
            try { cts.Cancel(); } catch { }
            lock (activeProcessLock)
            {
                // Kills processes from a snapshot of the list.
                foreach (Process p in activeProcesses.ToArray()) TryKillProcess(p);
            }
        }

        /// <summary>
        /// Ignores processes that have already exited and any error while killing, because a
        /// process can exit between the check and the kill.
        /// </summary>
        private void TryKillProcess(Process p)
        {
            try { if (p != null && !p.HasExited) p.Kill(); }
            catch { }
        }

        private void BtnOpenLog_Click(object sender, EventArgs e)
        {
            if (File.Exists(logPath))
            {
                try { OpenWithDesktop(logPath); }
                catch { }
            }
        }

        /// <summary>
        /// Saves settings first, even if closing is then cancelled, but never in automatic mode.
        /// While a run is active, closing needs confirmation and then stops the run the same way
        /// Stop does.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (automaticBatchOptions == null)
                SaveSettings();
            if (!isRunning) return;
            DialogResult r = MessageBox.Show(this, "任务正在运行，确定退出并停止解压？", "确认退出", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            try { cts.Cancel(); } catch { }
            lock (activeProcessLock)
            {
                foreach (Process p in activeProcesses.ToArray()) TryKillProcess(p);
            }
        }

        /// <summary>
        /// Called by the UI timer and by FinishRun. It reads the counters and status text without
        /// locks, so values may be a tick old.
        /// </summary>
        private void UpdateUiStats()
        {
            TimeSpan t = stopwatch == null ? TimeSpan.Zero : stopwatch.Elapsed;
            lblStatus.Text = "状态：" + currentText;
            lblStats.Text = string.Format("总任务 {0} | 成功 {1} | 失败 {2} | 子包 {3} | 耗时 {4}",
                totalQueued, successCount, failCount, childQueued, FormatTime(t));
        }

        /// <summary>
        /// Appends one time-stamped line to the log file under logLock. Write errors are ignored,
        /// so logging can never abort a job.
        /// </summary>
        private void AppendLog(string text)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
            lock (logLock)
            {
                try { File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
        }

        /// <summary>
        /// Posts the line to the log box on the UI thread from any thread, and also writes it to
        /// the log file.
        /// </summary>
        private void AppendUiLog(string text)
        {
            if (this.IsDisposed) return;
            try
            {
                this.BeginInvoke((Action)(() =>
                {
                    txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
                    // Once the box passes 80,000 characters it keeps only the last 50,000 and
                    // moves the caret to the end.
                    if (txtLog.TextLength > 80000)
                    {
                        txtLog.Text = txtLog.Text.Substring(txtLog.TextLength - 50000);
                        txtLog.SelectionStart = txtLog.TextLength;
                    }
                }));
            }
            catch { }
            AppendLog(text);
        }

        /// <summary>
        /// Wraps the text in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        private string Quote(string s)
        {
            return "\"" + s.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Cuts text longer than max and appends a truncation marker. Success output is limited to
        /// 3000 characters and failure output to 6000.
        /// </summary>
        private string TrimLong(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length <= max) return s;
            return s.Substring(0, max) + Environment.NewLine + "……内容过长，已截断……";
        }

        /// <summary>
        /// Under a minute it shows seconds with up to three decimals: 12.3456 gives "12.346". Under
        /// an hour 90.4 s rounds to 90 and gives 1 minute 30 seconds. Beyond that, 3725 s gives 1
        /// hour 2 minutes 5 seconds.
        /// </summary>
        private string FormatTime(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return t.TotalSeconds.ToString("0.###") + " 秒";
            if (t.TotalHours < 1)
            {
                int sec = (int)Math.Round(t.TotalSeconds);
                return (sec / 60).ToString() + " 分钟 " + (sec % 60).ToString() + " 秒";
            }
            int whole = (int)Math.Round(t.TotalSeconds);
            int h = whole / 3600;
            int m = (whole % 3600) / 60;
            int s = whole % 60;
            return h.ToString() + " 小时 " + m.ToString() + " 分 " + s.ToString() + " 秒";
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB. 500 gives "500 B"
        /// and 1536 gives "1.50 KB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            double value = bytes;
            string[] units = new[] { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return value.ToString(i == 0 ? "N0" : "N2") + " " + units[i];
        }

        /// <summary>
        /// A round owner-drawn settings button whose gear glyph spins while the pointer is over it.
        /// </summary>
        private class GearButton : Control
        {
            private readonly System.Windows.Forms.Timer spinTimer;
            private float angle;
            private bool hovering;

            public GearButton()
            {
                // Owner painting with double buffering avoids flicker while the timer repaints
                // during the spin.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
                TabStop = true;
                spinTimer = new System.Windows.Forms.Timer();
                spinTimer.Interval = 28;
                spinTimer.Tick += delegate
                {
                    // Advances 12 degrees every 28 ms, so one turn takes 30 ticks, about 0.84 s.
                    // The angle wraps to stay below 360.
                    angle += 12F;
                    if (angle >= 360F) angle -= 360F;
                    Invalidate();
                };
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                hovering = true;
                spinTimer.Start();
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                hovering = false;
                spinTimer.Stop();
                angle = 0;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing to the parent's background color gives the corners outside the circle a
                // transparent look.
                e.Graphics.Clear(Parent == null ? Color.Transparent : Parent.BackColor);
                Color ring = hovering ? HeaderBackColor : PanelBackColor;
                Color border = hovering ? AccentColor : BorderColor;
                Color symbol = hovering ? AccentColor : BrandColor;
                using (SolidBrush brush = new SolidBrush(ring))
                using (Pen pen = new Pen(border, 1.4F))
                {
                    Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
                    e.Graphics.FillEllipse(brush, r);
                    e.Graphics.DrawEllipse(pen, r);
                }
                // Moves the origin to the center and rotates there, so the glyph turns in place.
                // Drawing is offset by half the measured size, and the transform is reset at the
                // end.
                e.Graphics.TranslateTransform(Width / 2F, Height / 2F);
                e.Graphics.RotateTransform(angle);
                using (Font font = new Font("Segoe UI Symbol", 15F, FontStyle.Regular))
                using (SolidBrush brush = new SolidBrush(symbol))
                {
                    SizeF size = e.Graphics.MeasureString("⚙", font);
                    e.Graphics.DrawString("⚙", font, brush, -size.Width / 2F, -size.Height / 2F - 1F);
                }
                e.Graphics.ResetTransform();
            }
        }

        /// <summary>
        /// One line of the automatic result file: the archive path, the output folder and an error
        /// message. The output folder and message can be empty.
        /// </summary>
        private class AutomaticBatchResult
        {
            public AutomaticBatchResult(bool success, string archivePath, string outputPath, string errorMessage)
            {
                Success = success;
                ArchivePath = archivePath;
                OutputPath = outputPath;
                ErrorMessage = errorMessage;
            }

            public bool Success { get; private set; }
            public string ArchivePath { get; private set; }
            public string OutputPath { get; private set; }
            public string ErrorMessage { get; private set; }
        }

        /// <summary>
        /// A queued extraction. IsChild marks archives found inside an output. Those skip
        /// dated-folder handling and the spreadsheet move.
        /// </summary>
        private class ArchiveJob
        {
            public string ArchivePath;
            public bool IsChild;
        }
    }
}

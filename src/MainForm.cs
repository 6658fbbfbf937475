/*
 * A Windows Forms front end that runs a backup-to-account-set migration as a chain of external
 * processes and shows their progress. A chosen backup file, or the name of an already restored
 * database, is handed to PowerShell scripts under lib. These optionally unpack a .SDB file and
 * then restore and export the data. Node then runs migrate.js on the exported JSON. Each child's
 * standard output is read line by line and routed by prefix to the status label, the log or result
 * variables. The last output is parsed into six KPI boxes. The work runs on a background task that
 * reads only values captured beforehand, and it reaches the controls only through BeginInvoke
 * wrappers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SuluMigrate
{
    public class MainForm : Form
    {
        /// <summary>
        /// Base directory without its trailing backslash. It is the root for lib, runtime and out,
        /// the working folder of every child process, and the parent from which the sibling
        /// sd-migrate folder is found.
        /// </summary>
        string appDir;
        /// <summary>
        /// An empty string means no backup has been chosen yet. Only SetFile assigns it, and only
        /// for a file that exists.
        /// </summary>
        string bakPath = "";
        /// <summary>
        /// Blocks a second run while one is active. It is set on the UI thread in StartRun and
        /// cleared by the finally block through InvokeSafe.
        /// </summary>
        bool running = false;

        TextBox txtInstance, txtUser, txtPassword, txtCompany;
        Label lblFile, lblStatus;
        ProgressBar bar;
        RichTextBox log;
        Button btnPick, btnRun, btnOpen;
        Button btnDbMode;
        /// <summary>
        /// False means backup-file mode and true means the name in txtDbName is used directly,
        /// skipping unpack and restore.
        /// </summary>
        bool useDb = false;
        TextBox txtDbName;
        /// <summary>
        /// Indexes 0 to 5 follow the order of the names array in the constructor; SetKpiSafe writes
        /// by these fixed indexes.
        /// </summary>
        Label[] kpiValue;
        Label[] kpiTitle;
        /// <summary>
        /// Timestamped output folder of the latest run. It stays empty before the first run, and
        /// the open-folder button checks that.
        /// </summary>
        string outDir = "";

        public MainForm()
        {
            appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            Text = "速达账套 → 速录账套  一键迁移";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 700);
            MinimumSize = new Size(820, 620);
            BackColor = Color.FromArgb(245, 247, 250);
            Font = new Font("Microsoft YaHei UI", 9f);

            // 顶栏
            var top = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.White };
            // The panel is 66 pixels high, so y = 65 is its last pixel row and draws a bottom
            // border.
            top.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(227, 232, 239))) e.Graphics.DrawLine(pen, 0, 65, Width, 65); };
            Controls.Add(top);
            var logo = new Label
            {
                Text = "迁", Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Color.FromArgb(15, 111, 143),
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 14, 38, 38)
            };
            top.Controls.Add(logo);
            var ttl = new Label { Text = "速达账套 → 速录账套  一键迁移", Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), Bounds = new Rectangle(72, 12, 500, 26) };
            top.Controls.Add(ttl);
            var sub = new Label { Text = "选择速达备份文件，自动还原、取数、生成速录账套", ForeColor = Color.FromArgb(107, 114, 128), Bounds = new Rectangle(74, 38, 620, 20) };
            top.Controls.Add(sub);

            // 卡片1 备份文件
            var card1 = new Panel { Bounds = new Rectangle(20, 82, 840, 150), BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Width - 1 and Height - 1 keep the one-pixel border inside the panel; drawing at
            // Width would fall outside the client area.
            card1.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(227, 232, 239))) e.Graphics.DrawRectangle(pen, 0, 0, card1.Width - 1, card1.Height - 1); };
            Controls.Add(card1);
            var h1 = new Label { Text = "① 选择备份", Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Bounds = new Rectangle(18, 12, 200, 24) };
            card1.Controls.Add(h1);
            btnPick = new Button
            {
                Text = "选择速达备份文件（.SDB / .bak）", Bounds = new Rectangle(18, 44, 220, 38),
                BackColor = Color.FromArgb(15, 111, 143), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }
            };
            btnPick.Click += (s, e) => PickFile();
            card1.Controls.Add(btnPick);
            lblFile = new Label { Text = "尚未选择", ForeColor = Color.FromArgb(107, 114, 128), Bounds = new Rectangle(252, 54, 560, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            card1.Controls.Add(lblFile);

            // 二次模式：改用已有数据库
            btnDbMode = new Button
            {
                Text = "改用已还原的数据库", Bounds = new Rectangle(18, 96, 200, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(248, 250, 252)
            };
            // Each click flips the mode. The file picker is disabled in database mode, and the
            // finally block in StartRun re-applies the same rule when a run ends.
            btnDbMode.Click += (s, e) =>
            {
                useDb = !useDb;
                btnDbMode.Text = useDb ? "改用备份文件" : "改用已还原的数据库";
                txtDbName.Visible = useDb;
                lblFile.Visible = !useDb;
                btnPick.Enabled = !useDb;
            };
            card1.Controls.Add(btnDbMode);
            txtDbName = new TextBox { Bounds = new Rectangle(232, 98, 300, 26), Visible = false, Text = "SD11831N_Sample" };
            card1.Controls.Add(txtDbName);

            // 卡片2 连接设置
            var card2 = new Panel { Bounds = new Rectangle(20, 244, 840, 92), BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            card2.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(227, 232, 239))) e.Graphics.DrawRectangle(pen, 0, 0, card2.Width - 1, card2.Height - 1); };
            Controls.Add(card2);
            var h2 = new Label { Text = "② 连接设置（一般不用改）", Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Bounds = new Rectangle(18, 8, 300, 22) };
            card2.Controls.Add(h2);
            card2.Controls.Add(MakeLabel("SQL Server", 18, 40));
            txtInstance = MakeBox("localhost", 18, 60, 150); card2.Controls.Add(txtInstance);
            card2.Controls.Add(MakeLabel("账号", 182, 40));
            txtUser = MakeBox("sa", 182, 60, 110); card2.Controls.Add(txtUser);
            card2.Controls.Add(MakeLabel("密码", 306, 40));
            txtPassword = MakeBox("123456", 306, 60, 120); txtPassword.UseSystemPasswordChar = true; card2.Controls.Add(txtPassword);
            card2.Controls.Add(MakeLabel("速录账套名称", 440, 40));
            // Left empty, the migration step names the account set from a fixed prefix plus the
            // restored database name.
            txtCompany = MakeBox("", 440, 60, 250); card2.Controls.Add(txtCompany);

            // 开始按钮
            btnRun = new Button
            {
                Text = "开始迁移", Bounds = new Rectangle(20, 352, 150, 42),
                BackColor = Color.FromArgb(15, 111, 143), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold)
            };
            btnRun.Click += (s, e) => StartRun();
            Controls.Add(btnRun);
            lblStatus = new Label { Text = "请先选择备份文件", Bounds = new Rectangle(186, 364, 400, 22), ForeColor = Color.FromArgb(107, 114, 128) };
            Controls.Add(lblStatus);

            // 进度 + 日志
            bar = new ProgressBar { Bounds = new Rectangle(20, 400, 840, 6), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(bar);
            log = new RichTextBox
            {
                Bounds = new Rectangle(20, 416, 840, 150), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(219, 231, 243),
                Font = new Font("Consolas", 9f), ReadOnly = true, BorderStyle = BorderStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(log);

            // 结果 KPI
            string[] names = { "商品", "往来单位", "单据", "库存不一致", "应收差额", "应付差额" };
            kpiTitle = new Label[names.Length];
            kpiValue = new Label[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Boxes step 140 pixels apart; for i = 5 the box starts at x = 720 and ends at
                // 850, inside the 880-pixel client width.
                var box = new Panel { Bounds = new Rectangle(20 + i * 140, 614, 130, 54), BackColor = Color.White, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
                box.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(227, 232, 239))) e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1); };
                Controls.Add(box);
                var v = new Label { Text = "—", Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), Bounds = new Rectangle(12, 4, 110, 26) };
                box.Controls.Add(v);
                kpiValue[i] = v;
                var t = new Label { Text = names[i], ForeColor = Color.FromArgb(107, 114, 128), Bounds = new Rectangle(12, 30, 110, 18) };
                box.Controls.Add(t);
                kpiTitle[i] = t;
            }
            btnOpen = new Button { Text = "打开输出文件夹", Bounds = new Rectangle(700, 574, 160, 32), Visible = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Does nothing before the first run or if the folder is gone; the path is quoted so
            // Explorer gets folders with spaces as one argument.
            btnOpen.Click += (s, e) => { if (outDir != "" && Directory.Exists(outDir)) Process.Start("explorer.exe", "\"" + outDir + "\""); };
            Controls.Add(btnOpen);

            // 拖放
            AllowDrop = true;
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first dropped item is used. A dropped folder fails File.Exists inside
            // SetFile and is ignored.
            DragDrop += (s, e) => { var fs = (string[])e.Data.GetData(DataFormats.FileDrop); if (fs != null && fs.Length > 0) SetFile(fs[0]); };
        }

        Label MakeLabel(string text, int x, int y)
        {
            return new Label { Text = text, ForeColor = Color.FromArgb(107, 114, 128), Bounds = new Rectangle(x, y, 108, 18) };
        }
        TextBox MakeBox(string text, int x, int y, int w)
        {
            return new TextBox { Text = text, Bounds = new Rectangle(x, y, w, 26) };
        }

        void PickFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "速达备份 (*.sdb;*.bak)|*.sdb;*.bak|速达 3000 备份 (*.sdb)|*.sdb|SQL Server 备份 (*.bak)|*.bak|所有文件 (*.*)|*.*"
            };
            if (dlg.ShowDialog() == DialogResult.OK) SetFile(dlg.FileName);
        }

        public void SetFile(string path)
        {
            // A missing path is ignored silently and any previous selection stays in place.
            if (!File.Exists(path)) return;
            // Kept as a full path: the steps run with appDir as their working folder.
            bakPath = Path.GetFullPath(path);
            var fi = new FileInfo(path);
            // Whole megabytes by integer division: 1,572,864 bytes gives 1536 KB and then 1 MB,
            // and files under 1 MB show 0 MB.
            lblFile.Text = fi.Name + "   " + (fi.Length / 1024 / 1024) + " MB";
            lblFile.ForeColor = Color.FromArgb(31, 41, 55);
            lblStatus.Text = "备份已就绪，点「开始迁移」";
        }

        static string FindNode(string appDir)
        {
            // A node.exe bundled under runtime wins over any installed copy.
            string runtime = Path.Combine(appDir, "runtime", "node.exe");
            if (File.Exists(runtime)) return runtime;
            // 系统里有 node 就用（开发/测试时）
            string envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Searches each PATH entry in order. Blank entries are skipped, and any exception from
            // a malformed entry is swallowed so the search moves on.
            foreach (string dir in envPath.Split(';'))
            {
                if (dir.Trim() == "") continue;
                try { string p = Path.Combine(dir.Trim(), "node.exe"); if (File.Exists(p)) return p; } catch { }
            }
            // Last fallback is the usual install folders; null is returned when none exists, and
            // StartRun turns that into an error.
            string[] common = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"nodejs\node.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\nodejs\node.exe")
            };
            foreach (string p in common) if (File.Exists(p)) return p;
            return null;
        }

        /// <summary>
        /// Reads up to 16 bytes and checks for the SuperData signature. Failing that, it falls back
        /// to the .sdb extension. Any I/O error returns false, so the file then goes to the restore
        /// step as a plain backup.
        /// </summary>
        static bool IsSdb(string path)
        {
            try
            {
                if (path == null || !File.Exists(path)) return false;
                using (var fs = File.OpenRead(path))
                {
                    byte[] head = new byte[16];
                    int n = fs.Read(head, 0, head.Length);
                    string magic = Encoding.ASCII.GetString(head, 0, n);
                    if (magic.StartsWith("SuperData")) return true;
                }
                return path.EndsWith(".sdb", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Quotes a value so a Windows command-line parser reads it back as one argument.
        /// Backslashes are doubled only before a quote or at the end, and a quote gets one extra
        /// backslash. For a\"b the single slash before the quote becomes 3 backslashes, giving
        /// "a\\\"b". C:\d\ becomes "C:\d\\", and null becomes "".
        /// </summary>
        static string Arg(string value)
        {
            if (value == null) value = "";
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                sb.Append(c);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// A separator is added only between entries, so the first line has no leading blank and an
        /// empty string adds a blank line. The caret is then moved to the end so the view follows
        /// new output.
        /// </summary>
        void AppendLog(string text)
        {
            if (log.TextLength > 0) log.AppendText("\r\n");
            log.AppendText(text);
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
        }

        void SetStatus(string text)
        {
            lblStatus.Text = text;
        }

        void StartRun()
        {
            // Validation runs on the UI thread before anything changes, so a rejected click leaves
            // the form untouched.
            if (running) return;
            if (!useDb && bakPath == "")
            {
                MessageBox.Show("请先选择速达备份文件（.bak）", "提示"); return;
            }
            if (useDb && txtDbName.Text.Trim() == "")
            {
                MessageBox.Show("请填写数据库名", "提示"); return;
            }
            running = true;
            btnRun.Enabled = false; btnPick.Enabled = false; btnOpen.Visible = false;
            log.Clear();
            // Clears the previous run's KPIs first, so values that later fail to parse show a dash
            // instead of stale numbers.
            for (int i = 0; i < kpiValue.Length; i++) { kpiValue[i].Text = "—"; kpiValue[i].ForeColor = Color.Black; }
            bar.MarqueeAnimationSpeed = 30;

            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            outDir = Path.Combine(appDir, "out", stamp);

            // Control values are copied into locals here because the background task must not read
            // controls off the UI thread.
            string instance = txtInstance.Text.Trim();
            string user = txtUser.Text.Trim();
            string pwd = txtPassword.Text;
            string company = txtCompany.Text.Trim();
            string dbName = txtDbName.Text.Trim();
            // Mode and file are captured now, so toggling the mode during a run does not affect
            // it.
            bool bakMode = !useDb;
            string bakFile = bakPath;

            Task.Run(() =>
            {
                try
                {
                    // Created inside the try, so a folder that cannot be written ends the run as a failure.
                    Directory.CreateDirectory(outDir);
                    // 若本地就是 .SDB 格式，先用内置解包器提取出标准 SQL 备份。
                    string bakToUse = bakFile;
                    if (bakMode && IsSdb(bakFile))
                    {
                        SetStatusSafe("① 正在解包速达备份（.SDB）…");
                        AppendLogSafe("检测到速达自有备份格式 .SDB，先解包为标准 SQL 备份…");
                        string extract = Path.Combine(appDir, "lib", "sdb-extract.ps1");
                        if (!File.Exists(extract)) throw new Exception("缺少解包组件：" + extract);
                        string extracted = null;
                        // Script output protocol: LOG| lines go to the log, BAK| carries the
                        // extracted backup path (a later BAK| line overwrites an earlier one),
                        // ERR| is logged as an unpack failure, and other lines are ignored.
                        int extractExit = RunProc("powershell.exe",
                            "-NoProfile -ExecutionPolicy Bypass -File \"" + extract + "\" -SdbFile \"" + bakFile + "\" -OutDir \"" + outDir + "\"",
                            delegate (string line)
                            {
                                if (line.StartsWith("LOG|")) AppendLogSafe(line.Substring(4));
                                else if (line.StartsWith("BAK|")) { extracted = line.Substring(4); }
                                else if (line.StartsWith("ERR|")) AppendLogSafe("解包失败：" + line.Substring(4));
                            }, Encoding.UTF8);
                        // A zero exit code is not enough; the script must also have reported a
                        // BAK| path.
                        if (extractExit != 0 || extracted == null) throw new Exception("解包 .SDB 失败，详见日志");
                        bakToUse = extracted;
                        AppendLogSafe("解包完成，已得到标准 SQL 备份");
                    }

                    SetStatusSafe("② 正在还原备份账套…");
                    string restore = Path.Combine(appDir, "lib", "restore-export.ps1");
                    string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + restore + "\""
                        + " -OutDir \"" + outDir + "\""
                        + " -SqlInstance " + Arg(instance) + " -User " + Arg(user) + " -Password " + Arg(pwd);
                    if (company != "") args += " -CompanyName " + Arg(company);
                    if (bakMode) args += " -BakFile \"" + bakToUse + "\"";
                    else args += " -DbName " + Arg(dbName);
                    string resultJson = null;
                    // Lines are routed by prefix: STEP| updates the status and LOG| is logged.
                    // TABLE| is split on '|' and needs at least four fields. __RESULT__ (10
                    // characters) carries the JSON that marks success. Any other non-blank line,
                    // including stderr, goes to the log.
                    int restoreExit = RunProc("powershell.exe", args, delegate (string line)
                    {
                        if (line.StartsWith("STEP|")) SetStatusSafe(line.Substring(5));
                        else if (line.StartsWith("LOG|")) AppendLogSafe(line.Substring(4));
                        else if (line.StartsWith("TABLE|"))
                        {
                            string[] p = line.Split('|');
                            // For TABLE|x|goods|120 the log shows "  goods → 120 行"; the second
                            // field is not used.
                            AppendLogSafe("  " + p[2] + " → " + p[3] + " 行");
                        }
                        else if (line.StartsWith("__RESULT__")) resultJson = line.Substring(10);
                        else if (line.Trim() != "") AppendLogSafe(line);
                    }, Encoding.UTF8);
                    if (restoreExit != 0 || resultJson == null) throw new Exception("还原/取数失败，详见日志");

                    // 从 resultJson 里拿到 db 名： {"ok":true,"db":"SD...."}
                    string database = Regex.Match(resultJson, "\"db\":\"([^\"]+)\"").Groups[1].Value;
                    AppendLogSafe("");

                    SetStatusSafe("③ 正在生成速录账套…");
                    // The conversion core is looked for beside the application folder, in
                    // ..\sd-migrate relative to appDir.
                    string coreDir = Path.GetFullPath(Path.Combine(appDir, "..", "sd-migrate"));
                    string migrate = Path.Combine(coreDir, "migrate.js");
                    if (!File.Exists(migrate)) throw new Exception("找不到转换核心：" + migrate);
                    // The restore step is expected to have written suda-raw.json into the same run
                    // folder.
                    string inJson = Path.Combine(outDir, "suda-raw.json");
                    string migrateCompany = company != "" ? company : "速达迁移-" + database;
                    string migrateArgs = "\"" + migrate + "\" --in \"" + inJson + "\" --out \"" + outDir + "\" --company " + Arg(migrateCompany);

                    // Every output line is kept here so the summary can be regex-parsed after the
                    // process exits.
                    var migSb = new StringBuilder();
                    string nodeExe = FindNode(appDir);
                    if (nodeExe == null) throw new Exception("缺少 Node 运行时：runtime\\node.exe 不存在，系统里也没找到 node.exe");
                    int migrateExit = RunProc(nodeExe, migrateArgs,
                        delegate (string line)
                        {
                            migSb.AppendLine(line);
                            if (line.Trim() != "") AppendLogSafe(line);
                        }, Encoding.UTF8);
                    if (migrateExit != 0) throw new Exception("生成账套失败，详见日志");

                    // 解析一致性结果 → 显示 KPI
                    string msg = migSb.ToString();
                    // Expects a summary like 商品 120 / 往来 35 / 单据 900 / 库存不一致 0. That example fills
                    // the KPIs with 120, 35, 900 and "0 行". If no line matches, those boxes keep
                    // their dash.
                    var mCounts = Regex.Match(msg, @"商品\s+(\d+)\s*/\s*往来\s+(\d+)\s*/\s*单据\s+(\d+)\s*/\s*库存不一致\s+(\d+)");
                    // Accepts a full-width or an ASCII semicolon between the receivable and
                    // payable parts, and optional minus signs on the amounts.
                    var mBal = Regex.Match(msg, @"应收\s+速达\s+(-?[\d.]+)\s*→\s*速录\s+(-?[\d.]+)[；;]\s*应付\s+速达\s+(-?[\d.]+)\s*→\s*速录\s+(-?[\d.]+)");
                    if (mCounts.Success)
                    {
                        SetKpiSafe(0, mCounts.Groups[1].Value, false);
                        SetKpiSafe(1, mCounts.Groups[2].Value, false);
                        SetKpiSafe(2, mCounts.Groups[3].Value, false);
                        // The inconsistency count turns red for any value other than "0".
                        SetKpiSafe(3, mCounts.Groups[4].Value + " 行", mCounts.Groups[4].Value != "0");
                    }
                    if (mBal.Success)
                    {
                        double arSuda = double.Parse(mBal.Groups[1].Value), arSulu = double.Parse(mBal.Groups[2].Value);
                        double apSuda = double.Parse(mBal.Groups[3].Value), apSulu = double.Parse(mBal.Groups[4].Value);
                        // Difference is new minus old, rounded to cents. A receivable of 1000.50 →
                        // 1000.45 gives -0.05, shown as "-0.05" in red. Equal amounts give 0,
                        // shown as "0" in green. The 0.004 threshold treats leftover
                        // floating-point noise as zero.
                        double diffAr = Math.Round(arSulu - arSuda, 2), diffAp = Math.Round(apSulu - apSuda, 2);
                        SetKpiSafe(4, diffAr.ToString("0.##"), Math.Abs(diffAr) > 0.004);
                        SetKpiSafe(5, diffAp.ToString("0.##"), Math.Abs(diffAp) > 0.004);
                    }

                    SetStatusSafe("④ 完成");
                    AppendLogSafe("");
                    AppendLogSafe("账套文件：" + outDir);
                    ShowOpenSafe();

                    // 备份模式下迁移完尝试清理还原出的临时库
                    if (bakMode && database != "")
                    {
                        try
                        {
                            string drop = Path.Combine(appDir, "lib", "drop-db.ps1");
                            RunProc("powershell.exe",
                                "-NoProfile -ExecutionPolicy Bypass -File \"" + drop + "\""
                                + " -DbName " + Arg(database)
                                + " -SqlInstance " + Arg(instance) + " -User " + Arg(user) + " -Password " + Arg(pwd),
                                delegate (string line) {}, Encoding.UTF8);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the steps above ends the run here. Its message goes to
                    // both the status label and the log.
                    SetStatusSafe("失败：" + ex.Message);
                    AppendLogSafe("❌ " + ex.Message);
                }
                finally
                {
                    // Resets the controls on the UI thread whether the run succeeded or failed;
                    // the picker follows the mode current at that moment.
                    InvokeSafe(delegate
                    {
                        running = false; btnRun.Enabled = true; btnPick.Enabled = !useDb; bar.MarqueeAnimationSpeed = 0;
                    });
                }
            });
        }

        void SetStatusSafe(string s) { InvokeSafe(() => SetStatus(s)); }
        void AppendLogSafe(string s) { InvokeSafe(() => AppendLog(s)); }
        void ShowOpenSafe() { InvokeSafe(() => btnOpen.Visible = true); }
        void SetKpiSafe(int i, string text, bool bad)
        {
            InvokeSafe(() => { kpiValue[i].Text = text; kpiValue[i].ForeColor = bad ? Color.FromArgb(192, 57, 43) : Color.FromArgb(15, 157, 88); });
        }
        /// <summary>
        /// BeginInvoke queues the action on the UI thread without waiting, and posted updates keep
        /// their order. When the form has no window handle, for example after it is closed, the
        /// update is dropped.
        /// </summary>
        void InvokeSafe(Action a)
        {
            if (IsHandleCreated) BeginInvoke(a);
        }

        /// <summary>
        /// Runs a hidden child process with both output streams redirected and read asynchronously.
        /// Blank stderr lines are dropped and every other line is passed to onLine. The
        /// parameterless WaitForExit also waits for the asynchronous reads to finish, so all
        /// callbacks have run before ExitCode is returned.
        /// </summary>
        int RunProc(string file, string args, Action<string> onLine, Encoding enc)
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = enc;
            psi.StandardErrorEncoding = enc;
            psi.WorkingDirectory = appDir;
            using (var p = new Process())
            {
                p.StartInfo = psi;
                p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) onLine(e.Data); };
                p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null && e.Data.Trim() != "") onLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// WinForms and the file dialog need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // A file given as the first command-line argument is preselected, as if picked in the
            // dialog.
            if (args.Length > 0 && File.Exists(args[0])) form.SetFile(args[0]);
            Application.Run(form);
        }
    }
}

/*
 * Drives the migration window end to end from xunit tests. Each test starts a FormHost, which runs
 * the form's message loop on its own STA thread and reads and clicks private controls through
 * reflection on that thread. A test feeds a backup path through SetFile or switches to
 * restored-database mode. It then calls Run, which clicks the start button and polls until the
 * button is enabled again, and compares the status label, the KPI labels, the log and files on
 * disk. Paths are resolved from the folder above the test binaries, and the tests share on-disk
 * databases, so they run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One window at a time, and the stand-in server's databases are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuluMigrate.Tests
{
    /// <summary>Runs a MainForm on an STA thread of its own and reaches it through Invoke, since the
    /// worker's results arrive through BeginInvoke.</summary>
    sealed class FormHost : IDisposable
    {
        public readonly MainForm Form;
        readonly Thread thread;

        public FormHost()
        {
            var shown = new ManualResetEventSlim();
            MainForm form = null;
            // The form must be built on the thread that runs its loop, because a control belongs
            // to the thread that created it. Shown fires only once the loop is pumping, so after
            // the wait below Invoke can reach the form.
            thread = new Thread(() => { form = new MainForm(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the window did not show");
            Form = form;
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the form's thread and passes its result
        /// back, so each read sees the UI state at that moment.
        /// </summary>
        public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public void On(Action a) { Form.Invoke(a); }
        public T Field<T>(string name)
        {
            // Reads a private instance field by name, and a wrong name makes GetField return null
            // so the call throws. When Text and Kpis nest On calls, they already run on the form's
            // thread, where Invoke runs the delegate directly.
            return On(() => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }
        public string Text(string control) { return On(() => Field<Control>(control).Text); }
        public string[] Kpis() { return On(() => Field<Label[]>("kpiValue").Select(l => l.Text).ToArray()); }
        public void Click(string button) { On(() => Field<Button>(button).PerformClick()); }

        /// <summary>Clicks 开始迁移 and waits until the worker gives the idle window back, which is
        /// after the clean-up of the temporary database.</summary>
        public void Run()
        {
            Click("btnRun");
            var clock = Stopwatch.StartNew();
            // Polls every 200 ms. The run counts as over once btnRun is enabled again, and after
            // three minutes the test fails with the current status text.
            while (!On(() => Field<Button>("btnRun").Enabled))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromMinutes(3), "the run did not end: " + Text("lblStatus"));
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Closing the main form ends Application.Run, so Join returns once the thread has
            // finished.
            On(() => Form.Close());
            thread.Join();
        }
    }

    public class MainFormTests
    {
        /// <summary>
        /// The folder above the test binaries, which the tests use as the root holding tests, stubs
        /// and app.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        static readonly string Sample = Path.Combine(Root, "tests", "data", "SD11831N_Sample.bak");

        static string Database(string name) { return Path.Combine(Root, "stubs", "sqlserver", name + ".sqlite"); }

        static string TempFile(string name, byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, content);
            return path;
        }

        static void AssertSampleMigrated(FormHost host)
        {
            Assert.Equal("④ 完成", host.Text("lblStatus"));
            Assert.Equal(new[] { "3", "3", "2", "1 行", "-0.01", "0" }, host.Kpis());
            Assert.True(File.Exists(Path.Combine(host.Field<string>("outDir"), "account-set.json")));
        }

        [Fact]
        public void SetFile_shows_an_existing_backup_and_ignores_a_missing_path()
        {
            // The file is 2 MB plus 900 KB, which is 3,018,752 bytes, and the label is expected to
            // show it as 2 MB with the fraction dropped.
            string file = TempFile("SetFile_Sample.bak", new byte[2 * 1024 * 1024 + 900 * 1024]);
            using (var host = new FormHost())
            {
                host.On(() => host.Form.SetFile(file));
                // A path that does not exist must leave the label and status of the first file in
                // place.
                host.On(() => host.Form.SetFile(file + ".missing"));
                Assert.Equal("SetFile_Sample.bak   2 MB", host.Text("lblFile"));
                Assert.Equal("备份已就绪，点「开始迁移」", host.Text("lblStatus"));
            }
        }

        [Fact]
        public void Backup_mode_migrates_the_bak_and_drops_the_temporary_database()
        {
            // A relative path, as the start command may be given one; the steps run in app/.
            Environment.CurrentDirectory = Root;
            using (var host = new FormHost())
            {
                host.On(() => host.Form.SetFile(Path.Combine("tests", "data", "SD11831N_Sample.bak")));

                // A file where app/out should be: the output folder cannot be made, as in an application
                // folder that is not writable. The run fails and gives the window back.
                string outRoot = Path.Combine(Root, "app", "out"), kept = outRoot + ".kept";
                // Moves any existing output folder aside and puts an empty file at its path. The
                // finally block removes the file and moves the folder back, even if an assertion
                // fails.
                if (Directory.Exists(outRoot)) Directory.Move(outRoot, kept);
                File.WriteAllText(outRoot, "");
                try
                {
                    host.Run();
                    Assert.StartsWith("失败：", host.Text("lblStatus"));
                }
                finally
                {
                    File.Delete(outRoot);
                    if (Directory.Exists(kept)) Directory.Move(kept, outRoot);
                }

                // The second run, with the folder path free again, shows that the window is still
                // usable after a failure.
                host.Run();
                AssertSampleMigrated(host);
            }
            // The temporary database with the _MIG suffix must be gone once the run has ended and
            // the window is closed.
            Assert.False(File.Exists(Database("SD11831N_Sample_MIG")));
        }

        [Fact]
        public void Restored_database_mode_keeps_the_database_and_fails_on_an_unknown_one()
        {
            // Restores the sample backup onto the server first. The -b option makes sqlcmd exit
            // with a nonzero code on an error, and -v passes the path in as the bak variable that
            // the query reads as $(bak).
            var restore = Process.Start(new ProcessStartInfo("sqlcmd",
                "-S localhost -U sa -P 123456 -b -v \"bak=" + Sample + "\" -Q \"RESTORE DATABASE [SD11831N_Sample] FROM DISK = N'$(bak)'\"")
                { UseShellExecute = false });
            restore.WaitForExit();
            Assert.Equal(0, restore.ExitCode);
            using (var host = new FormHost())
            {
                host.Click("btnDbMode");
                host.Run();
                AssertSampleMigrated(host);
                Assert.True(File.Exists(Database("SD11831N_Sample")));

                // A name with no database behind it must end in the restore/fetch failure status.
                host.On(() => host.Field<TextBox>("txtDbName").Text = "SD_NO_SUCH_DB");
                host.Run();
                Assert.Equal("失败：还原/取数失败，详见日志", host.Text("lblStatus"));
            }
        }

        [Fact]
        public void Sdb_backup_is_unpacked_and_migrated()
        {
            // Puts a short header with NUL and control bytes in front of the whole sample backup,
            // so unpacking has to find the backup after a prefix rather than at offset zero.
            byte[] header = Encoding.ASCII.GetBytes("SuperData 3000\0\u0001\u0002 header ");
            string sdb = TempFile("SD11831N_Packed.sdb", header.Concat(File.ReadAllBytes(Sample)).ToArray());
            using (var host = new FormHost())
            {
                host.On(() => host.Form.SetFile(sdb));
                host.Run();
                AssertSampleMigrated(host);
            }
        }

        [Fact]
        public void Sdb_without_a_backup_inside_fails_with_the_reason_in_the_log()
        {
            // The file holds only header text and no backup data, so unpacking must fail and write
            // its reason to the log.
            string sdb = TempFile("SD_Broken.sdb", Encoding.ASCII.GetBytes("SuperData 3000 header, no backup"));
            using (var host = new FormHost())
            {
                host.On(() => host.Form.SetFile(sdb));
                host.Run();
                Assert.Equal("失败：解包 .SDB 失败，详见日志", host.Text("lblStatus"));
                Assert.Contains("解包失败：文件中没有 SQL Server 备份", host.Text("log"));
            }
        }
    }
}

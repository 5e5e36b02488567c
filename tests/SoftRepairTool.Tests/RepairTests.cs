/*
 * End-to-end tests that run a copy of the program under mono against an UpdateServer and check
 * both its console output and the files it leaves. They cover a full repair, an up-to-date rerun
 * and a one-file update; a repair through a backup host; a file name that climbs out of the
 * folder; and an empty list and an unknown key.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
namespace SoftRepairTool.Tests
{
    /// <summary>The program as it starts: repair, update check and first-setup check.</summary>
    public class RepairTests
    {
        [Fact]
        public void RepairsAllFilesThenFindsThemUpToDateThenFetchesOnlyAChangedOne()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // Files under box are expected in the installation root and router files under
                // save/Routers; the |MainNF| entry must land as the executable named in the
                // assertion below.
                server.Write("box/|MainNF|", "main");
                server.Write("box/sub/b.txt", "b");
                server.Write("router/r.txt", "r");
                string install = server.NewInstall();

                // The first run must report three files to repair and then finish; the last
                // percentage it prints, found by cutting the output at its final '%', must be
                // 100%.
                string output = server.Run(install, "0");
                Assert.Contains("检测出需要修复的文件数量：3个", output);
                Assert.Contains("修复完成", output);
                Assert.EndsWith("100%", output.Substring(0, output.LastIndexOf('%') + 1));
                Assert.Equal("main", File.ReadAllText(Path.Combine(install, "启动程序.exe")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(install, "sub/b.txt")));
                Assert.Equal("r", File.ReadAllText(Path.Combine(install, "save/Routers/r.txt")));
                // Version files are expected in both the root and save/Routers, along with a log
                // under SyncLog that names the first of the three files.
                Assert.True(File.Exists(Path.Combine(install, "VersionConfig.cfg")));
                Assert.True(File.Exists(Path.Combine(install, "save/Routers/VersionConfig.cfg")));
                Assert.Contains("正在修复第个1/3个文件", File.ReadAllText(Directory.GetFiles(Path.Combine(install, "SyncLog"))[0]));

                // A second run with nothing changed on the server must print the up-to-date
                // message instead of downloading.
                Assert.Contains("文件已是最新版本", server.Run(install, "0"));

                // After one served file changes, the third run must list only that file, printed
                // with a backslash separator, and replace its content.
                server.Write("box/sub/b.txt", "changed");
                output = server.Run(install, "0");
                Assert.Contains("检测出需要修复的文件数量：1个", output);
                Assert.Contains(@"sub\b.txt", output);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(install, "sub/b.txt")));
            }
        }

        [Fact]
        public void RepairsThroughTheBackupHostWhenTheMainHostFails()
        {
            // The server starts with --down and a host name; the repair must still finish and
            // deliver both the box file and the router file.
            using (UpdateServer server = new UpdateServer("--down", "upgrade.example"))
            {
                server.Write("box/a.txt", "a");
                server.Write("router/r.txt", "r");
                string install = server.NewInstall();

                Assert.Contains("修复完成", server.Run(install, "0"));
                Assert.Equal("a", File.ReadAllText(Path.Combine(install, "a.txt")));
                Assert.Equal("r", File.ReadAllText(Path.Combine(install, "save/Routers/r.txt")));
            }
        }

        [Fact]
        public void KeepsDownloadsInsideTheFolderAndWritesNoVersionWhenOneFails()
        {
            using (UpdateServer server = new UpdateServer())
            {
                server.Write("box/a.txt", "a");
                server.Write("router/r.txt", "r");
                string name = Path.GetRandomFileName();
                // MONO_IOMAP would turn the backslash of this name into a separator here; touch keeps it
                Process.Start("touch", "\"" + Path.Combine(server.Data, "box", "..\\" + name) + "\"").WaitForExit();
                string install = server.NewInstall();

                string output = server.Run(install, "0");
                // That entry must be reported as failed, with nothing written beside the
                // installation, while a.txt is still fetched and no VersionConfig.cfg is written.
                Assert.Contains("..\\" + name + "下载失败！", output);
                Assert.False(File.Exists(Path.Combine(install, "..", name)));
                Assert.Equal("a", File.ReadAllText(Path.Combine(install, "a.txt")));
                Assert.False(File.Exists(Path.Combine(install, "VersionConfig.cfg")));
            }
        }

        [Fact]
        public void ReportsAnEmptyFileListAndAnUnknownProduct()
        {
            using (UpdateServer server = new UpdateServer())
            {
                // Key "1" runs with an empty taobao folder and one router file; the test expects a
                // format-error message, yet still a one-file repair that completes.
                Directory.CreateDirectory(Path.Combine(server.Data, "taobao"));
                server.Write("router/r.txt", "r");

                string output = server.Run(server.NewInstall(), "1");
                Assert.Contains("获取的基础数据格式错误", output);
                Assert.Contains("检测出需要修复的文件数量：1个", output);
                Assert.Contains("修复完成", output);

                // For key "4" the test expects a failure message that carries NotFound and the 404
                // text.
                output = server.Run(server.NewInstall(), "4");
                Assert.Contains("获取基础数据失败，http错误码=NotFound", output);
                Assert.Contains("(404)", output);
            }
        }
    }
}

/*
 * Calls downLoadFile members directly in this process: the file hash helper, DownloadFile and
 * DownloadFileWithBreakPoint against an UpdateServer, and GetUrlText and GetUrlText2 on its check
 * URL. Each server test disposes the server, which kills it and deletes its folders.
 */
using System.IO;
using System.Net;
using Xunit;
namespace SoftRepairTool.Tests
{
    /// <summary>The file MD5, one download and the URL text, called in this process.</summary>
    public class DirectCallTests
    {
        [Fact]
        public void GetsLowercaseMd5OfAFileAndEmptyForAMissingOne()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The expected value is a fixed lowercase hex digest for the three bytes written.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", downLoadFile.GetMD5HashFromFile(path));
            File.Delete(path);
            // Once the file is deleted, the helper must give an empty string rather than throw.
            Assert.Equal("", downLoadFile.GetMD5HashFromFile(path));
        }

        [Fact]
        public void DownloadsAServedFileAndReportsAMissingOne()
        {
            using (UpdateServer server = new UpdateServer())
            {
                server.Write("box/a.txt", "hello");
                string info = "";
                downLoadFile down = new downLoadFile(null, "0");
                down.ShowPercent += Precent => { };
                // OutInfo text is collected so that the failure message can be checked at the end.
                down.OutInfo += text => info += text;
                // The target sits in a fresh folder, which the server deletes on Dispose.
                string target = Path.Combine(server.NewFolder(), "a.txt");
                string files = "http://127.0.0.1:" + server.Port + "/files/";

                // A result of 1 marks success; the file is deleted before the second call, so
                // DownloadFileWithBreakPoint must create it again with the same content.
                Assert.Equal(1, down.DownloadFile(target, files + "5d41402abc4b2a76b9719d911017c592.file"));
                Assert.Equal("hello", File.ReadAllText(target));
                File.Delete(target);
                Assert.Equal(1, down.DownloadFileWithBreakPoint(target, files + "5d41402abc4b2a76b9719d911017c592.file"));
                Assert.Equal("hello", File.ReadAllText(target));

                // For a name the test expects the server not to serve, the result must be 0, a 404
                // must appear in OutInfo, and the existing target must keep its content.
                Assert.Equal(0, down.DownloadFile(target, files + "00000000000000000000000000000000.file"));
                Assert.Contains("404", info);
                Assert.Equal("hello", File.ReadAllText(target));
            }
        }

        [Fact]
        public void GetsTheTextAndStatusOfAnAnswer()
        {
            using (UpdateServer server = new UpdateServer())
            {
                server.Write("box/a.txt", "hello");
                string check = "http://127.0.0.1:" + server.Port + "/CheckUpdate.php?skey=";

                // The folder name goes in skey; the test expects 32 characters and OK for a folder
                // that exists, and NotFound for one that does not.
                Rwx.Comp.ResponseResult result = downLoadFile.GetUrlText(check + "box");
                Assert.Equal(HttpStatusCode.OK, result.CurrHttpStatuCode);
                Assert.Equal(32, result.ResponseData.Length);
                Assert.Equal(HttpStatusCode.NotFound, downLoadFile.GetUrlText(check + "nobox").CurrHttpStatuCode);

                // GetUrlText2 gives the same body as a plain string, and null once isFull=True is
                // added to the query.
                Assert.Equal(result.ResponseData, downLoadFile.GetUrlText2(new System.Uri(check + "box")));
                Assert.Null(downLoadFile.GetUrlText2(new System.Uri(check + "box&isFull=True")));
            }
        }
    }
}

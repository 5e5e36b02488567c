using System.IO;
using Xunit;
namespace SoftRepairTool.Tests
{
    public class FileHashTests
    {
        [Fact]
        public void GetsLowercaseMd5OfAFileAndEmptyForAMissingOne()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", downLoadFile.GetMD5HashFromFile(path));
            File.Delete(path);
            Assert.Equal("", downLoadFile.GetMD5HashFromFile(path));
        }
    }
}

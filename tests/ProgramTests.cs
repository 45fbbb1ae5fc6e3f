using System.IO;
using Xunit;

namespace Tests
{
    public class CheckModelCodeTests
    {
        [Fact]
        public void ModelKeyIsCertifiedOffAPi()
        {
            var (code, output) = Run.Program("CheckModelCode.exe", StartUpSwitcher.ProductInfo.camera04Model);
            Assert.Equal(0, code);
            Assert.Equal("OK", output.Trim());
        }

        [Fact]
        public void NoArgumentPrintsErrorWord()
        {
            var (code, output) = Run.Program("CheckModelCode.exe", "");
            Assert.Equal(1, code);
            Assert.Equal("unknowun", output.Trim());
        }
    }

    public class StartUpMessageTests
    {
        [Fact]
        public void DefaultLineWithoutArgument()
        {
            var (_, output) = Run.Program("StartUpMessage.exe", "");
            Assert.Contains("ｷﾄﾞｳﾁｭｳ         \n", output);
            Assert.EndsWith("StartUp...\n", output);
        }

        [Theory]
        [InlineData("Hello line one that is long\r\nSecond\n", "Hello line one t\nSecond          \n")]
        [InlineData("Only\n", "Only            \n                \n")]
        [InlineData(null, "ｷﾄﾞｳﾁｭｳ         \n                \n")]
        public void FileLinesArePaddedOrCut(string text, string shown)
        {
            var file = Run.TempDir() + "message.txt";
            if (text != null)
            {
                File.WriteAllText(file, text);
            }
            var (_, output) = Run.Program("StartUpMessage.exe", file);
            Assert.Contains(shown, output);
        }
    }
}

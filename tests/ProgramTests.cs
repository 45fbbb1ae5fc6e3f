/*
 * Runs the built console programs under Mono through Run and checks their exit codes and printed
 * text. CheckModelCode is given a known model key and an empty argument. StartUpSwitcher and
 * CyteTra are started after one entry is removed from FileList.xml in a unit's config folder.
 * StartUpMessage is checked for padding or cutting its message lines.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class CheckModelCodeTests
    {
        [Fact]
        public void ModelKeyIsCertifiedOffAPi()
        {
            // With the camera04Model key the program prints "OK" and exits 0 when not on a Pi.
            var (code, output) = Run.Program("CheckModelCode.exe", StartUpSwitcher.ProductInfo.camera04Model);
            Assert.Equal(0, code);
            Assert.Equal("OK", output.Trim());
        }

        [Fact]
        public void NoArgumentPrintsErrorWord()
        {
            var (code, output) = Run.Program("CheckModelCode.exe", "");
            // An empty argument gives exit code 1 and this exact word.
            Assert.Equal(1, code);
            Assert.Equal("unknowun", output.Trim());
        }
    }

    public class ConfigListTests
    {
        [Theory]
        [InlineData("StartUpSwitcher", "StartUpSwitcher.exe", "CameraCustom")]
        [InlineData("CyteTra", "CyteTra.exe", "DeviceLog")]
        public void ListWithoutAnEntryStopsTheProgramWithAnError(string folder, string exe, string entry)
        {
            using (var unit = new Unit(folder, false))
            {
                var list = unit.Config + "FileList.xml";
                var lines = File.ReadAllLines(list);
                // Drops every line containing the entry's opening tag, so the list no longer names
                // that file.
                File.WriteAllLines(list, System.Array.FindAll(lines, line => !line.Contains("<" + entry + ">")));
                unit.Start(exe);
                // The program must end within 30 s, with code 1 and a NullReferenceException in
                // its output.
                Assert.True(unit.Exited(30000));
                Assert.Equal(1, unit.ExitCode);
                unit.WaitFor("NullReferenceException");
            }
        }
    }

    public class StartUpMessageTests
    {
        [Fact]
        public void DefaultLineWithoutArgument()
        {
            var (_, output) = Run.Program("StartUpMessage.exe", "");
            // The default first line is padded to 16 columns, and the output ends with
            // "StartUp...".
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
            // For null no file is written, so the program gets a path that does not exist and
            // falls back to the default line.
            if (text != null)
            {
                File.WriteAllText(file, text);
            }
            var (_, output) = Run.Program("StartUpMessage.exe", file);
            Assert.Contains(shown, output);
        }
    }
}

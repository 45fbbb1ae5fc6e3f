/*
 * Drives the switcher program through its keypad to check the custom-command numbers: camera
 * entries up to 80, switcher entries 81 to 84, information pages 91 and 92, model change 96 and
 * 97, and macro 00. Each test starts the program through StartUpSwitcherTests.Started with a
 * chosen camera, enters a number with Custom, and waits for display text or state-change lines. It
 * then checks the request paths the stub devices received or the XML logs in the config folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class CustomKeyTests
    {
        /// <summary>
        /// Writes the selected camera number to dev/shm/camera.txt under the unit root before
        /// start. Ports 8091 and 8092 are opened unless an extra option for the same port replaces
        /// them, so "8091:status=500" takes the place of plain 8091.
        /// </summary>
        static Unit Started(string camera, params string[] extraPorts)
        {
            return StartUpSwitcherTests.Started(u => File.WriteAllText(u.Root + "dev/shm/camera.txt", camera),
                new[] { "8091", "8092" }.Where(p => !extraPorts.Any(e => e.StartsWith(p))).Concat(extraPorts).ToArray());
        }

        /// <summary>
        /// Entering the digits first and then the custom key selects and runs that entry.
        /// </summary>
        static void Custom(Unit unit, string number)
        {
            unit.Keys(Key.Number(number));
            unit.Keys(Key.Custom);
        }

        [Fact]
        public void CameraCommandsRunTheirEntry()
        {
            using (var unit = Started("2"))
            {
                Custom(unit, "01");
                unit.WaitFor("ｶｽﾀﾑｺﾏﾝﾄﾞ01");
                Custom(unit, "02");
                unit.WaitFor("ｶｽﾀﾑｺﾏﾝﾄﾞ02");
                // Paths reports only requests made since the previous read of that port, so the
                // empty checks below see only what the later keys caused.
                Assert.Equal(new[] { "/cgi-bin/custom?light=on", "/axis-cgi/io/port.cgi?action=1:/" }, unit.Devices.Paths(unit.Port(8082)));

                // a group command on a model without macros, and an empty entry, have no command
                Custom(unit, "03");
                unit.WaitFor("ｺﾏﾝﾄﾞﾅｼ");
                Custom(unit, "80");
                unit.WaitFor("ｺﾏﾝﾄﾞﾅｼ");
                Assert.Empty(unit.Devices.Paths(unit.Port(8082)));

                // the menu entry is for another maker's camera
                Unit.Send("camera_select=1");
                // The camera display confirms that camera 1 is now selected before the key is
                // entered.
                unit.WaitFor("ｶﾒﾗ01");
                Custom(unit, "02");
                unit.WaitFor("ｺﾏﾝﾄﾞﾅｼ");
                Assert.Empty(unit.Devices.Paths(unit.Port(8081)));
            }
        }

        [Fact]
        public void SwitcherCommandsUpTo84AndSettingErrorAbove()
        {
            using (var unit = Started("1"))
            {
                // Each switcher entry sends one key to the switcher on port 8090: 81 to 84 send
                // Enter, Left, Split 5 and Split 4, in that order.
                foreach (var number in new[] { "81", "82", "83", "84" })
                {
                    Custom(unit, number);
                    unit.WaitFor("ｶｽﾀﾑｺﾏﾝﾄﾞ" + number);
                }
                // 85 lies past the last switcher entry, so it shows the setting-error text and
                // sends nothing.
                Custom(unit, "85");
                unit.WaitFor("ｾｯﾃｲｴﾗｰ");
                const string cgi = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=";
                Assert.Equal(new[] { cgi + "Enter", cgi + "Left", cgi + "Split&value=5", cgi + "Split&value=4" }, unit.Devices.Paths(unit.Port(8090)));
                // repeats of one unit and result share one log entry
                var log = System.Xml.Linq.XDocument.Load(unit.Config + "AileunLog.xml").Root.Elements("Log").Single();
                Assert.Equal("200", log.Element("ErrorNo").Value);
            }
        }

        [Fact]
        public void UnitInformationPages()
        {
            using (var unit = Started("1"))
            {
                Custom(unit, "91");
                unit.WaitFor("ｿﾌﾄﾊﾞｰｼﾞｮﾝ");
                unit.WaitFor("Ver,1.0.0");
                // Each custom key press moves to the next page, and the third press returns to the
                // normal state.
                unit.Keys(Key.Custom);
                unit.WaitFor("ﾓﾃﾞﾙ");
                // Since(300) gives the recent output lines, and the model text shown must not be
                // blank.
                Assert.NotEqual("", unit.Since(300)[0].Trim());
                unit.Keys(Key.Custom);
                unit.WaitFor("StateNetInfoAction -> StateNormalAction");

                Custom(unit, "92");
                unit.WaitFor("ﾘﾝｸｿｸﾄﾞ");
                // The pages step through the unit's network values, and the last page shows the
                // port mapped for 8080.
                var shown = new[] { "MACｱﾄﾞﾚｽ", "IPｱﾄﾞﾚｽ", "192.168.1.20", "255.255.255.0", "192.168.1.1", "192.168.1.1", unit.Port(8080).ToString() };
                foreach (var text in shown)
                {
                    unit.Keys(Key.Custom);
                    unit.WaitFor(text);
                }
                // Clear leaves the pages from any page.
                unit.Keys(Key.Clear);
                unit.WaitFor("StateNetInfoAction -> StateNormalAction");
            }
        }

        [Fact]
        public void ModelChangeRunsTheCertificationScriptAndExits()
        {
            using (var unit = StartUpSwitcherTests.Switcher())
            {
                // The script sits on the USB mount under the unit root and writes its arguments to
                // ran.txt, so the test can check that it was called with the mount path.
                var mount = unit.Root + "media/usb0/";
                var script = mount + StartUpSwitcherTests.CertificationScript;
                Directory.CreateDirectory(Path.GetDirectoryName(script));
                File.WriteAllText(script, $"echo \"$@\" > \"{unit.Root}ran.txt\"\n");
                unit.Start("StartUpSwitcher.exe", ownCopy: true);
                unit.WaitFor("LoadCalibration");
                Unit.Send("");

                // no script for the 16-camera model
                Custom(unit, "97");
                unit.WaitFor("ｾｯﾃｲｴﾗｰ");
                // 96 finds the script, runs it and exits with code 1 within 15 s, leaving
                // reboot.txt in the program folder.
                Custom(unit, "96");
                unit.WaitFor("ｻｲｷﾄﾞｳﾁｭｳ");
                Assert.True(unit.Exited(15000));
                Assert.Equal(1, unit.ExitCode);
                Assert.Equal(mount, File.ReadAllText(unit.Root + "ran.txt").Trim());
                Assert.True(File.Exists(unit.ProgramDir + "reboot.txt"));
            }
        }

        [Fact]
        public void MacroRunsItsStepsInOrder()
        {
            using (var unit = Started("1"))
            {
                // Macro 00 sends exactly one request to each of the four devices and adds a
                // DeviceLog entry for unit 2. The return to the normal state needs the longer 20 s
                // wait.
                Custom(unit, "00");
                unit.WaitFor("StateNormalAction -> StateCustom00Action");
                unit.WaitFor("StateCustom00Action -> StateNormalAction", 20000);
                Assert.Equal(new[] { "/cgi-bin/camctrl?preset=1" }, unit.Devices.Paths(unit.Port(8081)));
                Assert.Equal(new[] { "/axis-cgi/com/ptz.cgi?gotoserverpresetno=1&speed=100" }, unit.Devices.Paths(unit.Port(8082)));
                Assert.Equal(new[] { "/io?light=on" }, unit.Devices.Paths(unit.Port(8091)));
                Assert.Equal(new[] { "/io?light=on" }, unit.Devices.Paths(unit.Port(8092)));
                Assert.Contains("<Unit>2</Unit>", File.ReadAllText(unit.Config + "DeviceLog.xml"));
            }
        }

        [Fact]
        public void ClearCancelsTheMacroWithinASecond()
        {
            using (var unit = Started("1"))
            {
                Custom(unit, "00");
                // Clear during the wait step ends the macro within 1.5 s, and the later camera
                // step on 8082 never runs.
                unit.WaitFor("Macro(Wait):2sec");
                unit.Keys(Key.Clear);
                unit.WaitFor("Macro 0:Cancell", 1500);
                unit.WaitFor("StateCustom00Action -> StateNormalAction");
                Assert.Empty(unit.Devices.Paths(unit.Port(8082), 2500));
            }
        }

        [Fact]
        public void FailingStepStopsTheMacroAndIsLogged()
        {
            // 8091 answers 500, so the failing step halts the macro before the 8082 step, the
            // display shows the status, and the first DeviceLog entry records 500.
            using (var unit = Started("1", "8091:status=500"))
            {
                Custom(unit, "00");
                unit.WaitFor("Macro 0:StatusCode 500");
                unit.WaitFor("StateCustom00Action -> StateNormalAction");
                unit.WaitFor("ｶﾒﾗ01    500 ｴﾗｰ");
                Assert.Empty(unit.Devices.Paths(unit.Port(8082), 2500));
                var log = System.Xml.Linq.XDocument.Load(unit.Config + "DeviceLog.xml").Root.Element("Log");
                Assert.Equal("500", log.Element("ErrorNo").Value);
            }
        }
    }
}

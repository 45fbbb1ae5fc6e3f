/*
 * Tests drive the StartUpSwitcher program through the Unit harness. Each test gets a fake root and
 * a config copy whose device ports are served by stubs, starts the exe, presses keys by writing
 * key ids to the keypad file and sends requests to the local command port. It then checks printed
 * lines, written files and the request paths each stub port received. KeyMatrixTests scans
 * KeyMatrix directly against the fake GPIO root, and SwitcherFileTests call the log and interlock
 * helpers on temporary files. WaitFor only moves forward through the output, so the waits in each
 * test must follow the order the program prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PiLib.Accessor;
using StartUpSwitcher;
using Xunit;

namespace Tests
{
    /// <summary>Key ids of the key matrix (selector index * 4 + scan index).</summary>
    static class Key
    {
        /// <summary>
        /// Indexed by digit value, so Digit[3] is 8, which is selector 2, scan 0 under the id rule
        /// above.
        /// </summary>
        public static readonly int[] Digit = { 7, 0, 4, 8, 1, 5, 9, 2, 6, 10 };
        public const int AutoFocus = 3, Clear = 11, Custom = 14, Camera = 15, Move = 16, Set = 17, Far = 18, Near = 19;
        /// <summary>
        /// Number("91") gives Digit[9], Digit[1], which is { 10, 0 }. Any character other than a
        /// digit falls outside Digit and throws.
        /// </summary>
        public static int[] Number(string digits) => digits.Select(c => Digit[c - '0']).ToArray();
    }

    public class StartUpSwitcherTests
    {
        /// <summary>The 4-camera model's certification script, under a USB mount, as ProductInfo names it.</summary>
        internal static string CertificationScript
        {
            get
            {
                // Reads the private static "products" table by reflection, so renaming that field
                // makes GetField return null and this line throw.
                var products = (Dictionary<string, ProductInfo>)typeof(ProductInfo)
                    .GetField("products", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                return products[ProductInfo.camera04Model].certificationFile;
            }
        }

        internal static Unit Switcher(params string[] extraPorts)
        {
            // "8085:closed" leaves that config port pointing at a free port that nothing serves.
            // The tests read the switcher's requests at 8090 and camera 3's requests at 8083.
            var ports = new[] { "8080", "8081", "8082", "8083", "8084", "8085:closed", "8090" };
            // An extra entry replaces the default with the same number before the colon and is
            // appended at the end. For example, "8090:body=status=1" drops "8090".
            return new Unit("StartUpSwitcher", true, ports.Where(p => !extraPorts.Any(e => e.Split(':')[0] == p.Split(':')[0])).Concat(extraPorts).ToArray());
        }

        /// <summary>
        /// before runs once the fake root exists but before the exe starts, so files it writes,
        /// such as camera.txt, are there at start-up.
        /// </summary>
        internal static Unit Started(Action<Unit> before = null, params string[] extraPorts)
        {
            var unit = Switcher(extraPorts);
            before?.Invoke(unit);
            unit.Start("StartUpSwitcher.exe");
            // NormalMode has to be printed before LoadCalibration, because the second wait only
            // searches after the first match.
            unit.WaitFor("NormalMode");
            unit.WaitFor("LoadCalibration");
            Unit.Send("");   // the command server is up: keys and events are taken from here on
            return unit;
        }

        [Fact]
        public void VersionOption()
        {
            var (code, output) = Run.Program("StartUpSwitcher.exe", "-v");
            Assert.Equal(0, code);
            Assert.Equal("1.0.0", output.Trim());
        }

        [Fact]
        public void StartCertifiesWritesTheModelAndShowsTheSavedCamera()
        {
            // The saved camera "2" written before start-up is what the display is expected to show
            // as ｶﾒﾗ02.
            using (var unit = Started(u => File.WriteAllText(u.Root + "dev/shm/camera.txt", "2")))
            {
                Assert.Contains("Pass Certification", unit.Printed);
                Assert.Contains("Start UnitSettingServer.", unit.Printed);
                Assert.Equal("99", File.ReadAllText(unit.Root + "dev/shm/cameras.txt").Trim());
                // Single() fails unless opt holds exactly one directory after start-up.
                var settings = Directory.GetDirectories(unit.Root + "opt").Single() + "/";
                Assert.Equal("jp", File.ReadAllText(settings + "lang.txt").Trim());
                Assert.Equal("0", File.ReadAllText(settings + "group.txt").Trim());
                Assert.Equal("false", File.ReadAllText(settings + "macro.txt").Trim());
                Assert.Contains("ｶﾒﾗ02", unit.Printed);
            }
        }

        [Fact]
        public void RemoteCameraChangeSelectsTheInterlockedChannel()
        {
            using (var unit = Started())
            {
                // a client gone before its reply leaves the server answering
                Unit.Drop();
                // After the dropped client, the server still answers the next request with OK.
                Assert.Equal("OK", Unit.Send("camera_select=2"));
                unit.WaitFor("ｶﾒﾗ02");
                Assert.Equal("2", File.ReadAllText(unit.Root + "dev/shm/camera.txt"));
                // Selecting camera 2 sends exactly one request, carrying value=2, to the stub
                // behind config port 8090.
                Assert.Equal(new[] { "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=CamNum&value=2" }, unit.Devices.Paths(unit.Port(8090)));
                Assert.Contains("<ErrorNo>200</ErrorNo>", File.ReadAllText(unit.Config + "AileunLog.xml"));
                // A value that is not a number is answered with "Error".
                Assert.Equal("Error", Unit.Send("camera_select=x"));

                // unit information pages are a busy state
                unit.Keys(Key.Number("91"));
                // Key 9, then 1, then Custom enters the Custom9x state, and camera_select is
                // refused while the program is in it.
                unit.Keys(Key.Custom);
                unit.WaitFor("StateNormalAction -> StateCustom9xAction");
                Assert.Equal("Busy", Unit.Send("camera_select=3"));
            }
        }

        [Fact]
        public void CameraKeyChangesCameraOrShowsSettingError()
        {
            using (var unit = Started())
            {
                // four keys of a column held together make a multi-key event, which this mode passes over
                unit.Press(300, Key.AutoFocus, Key.Digit[0], Key.Clear, Key.Camera);
                // Digits shift into a two-place field: "12" followed by "3" shows 23, dropping the
                // oldest digit.
                unit.Keys(Key.Number("12"));
                unit.WaitFor("              12");
                unit.Keys(Key.Number("3"));
                unit.WaitFor("              23");
                unit.Keys(Key.Camera);
                unit.WaitFor("Current CameraNo: 23");
                unit.WaitFor("ｶﾒﾗ23");
                // Camera 0 is rejected with a setting error, and camera 23 stays shown.
                unit.Keys(Key.Number("0"));
                unit.Keys(Key.Camera);
                unit.WaitFor("ｶﾒﾗ23    ｾｯﾃｲｴﾗｰ");
            }
        }

        [Fact]
        public void MoveKeySendsThePreset()
        {
            using (var unit = Started(u => File.WriteAllText(u.Root + "dev/shm/camera.txt", "3")))
            {
                // "06" then Move calls preset 6 on the current camera 3, so the request reaches
                // the stub behind 8083.
                unit.Keys(Key.Number("06"));
                unit.Keys(Key.Move);
                unit.WaitFor("ﾌﾟﾘｾｯﾄｲﾄﾞｳ06");
                Assert.Equal(new[] { "/command/presetposition.cgi?PresetCall=6" }, unit.Devices.Paths(unit.Port(8083)));
            }
        }

        [Fact]
        public void SetKeyAsksForThePassword()
        {
            using (var unit = Started(u => File.WriteAllText(u.Root + "dev/shm/camera.txt", "3")))
            {
                unit.Keys(Key.Number("05"));
                unit.Keys(Key.Set);
                unit.WaitFor("ﾊﾟｽﾜｰﾄﾞ?");
                // Password 12345 is accepted, and preset 05 is registered as PresetSet=5,Preset5.
                unit.Keys(Key.Number("12345"));
                unit.WaitFor("ﾌﾟﾘｾｯﾄﾄｳﾛｸ05");
                Assert.Equal(new[] { "/command/presetposition.cgi?PresetSet=5,Preset5" }, unit.Devices.Paths(unit.Port(8083)));

                unit.Keys(Key.Number("07"));
                unit.Keys(Key.Set);
                // 12344 is refused, shows the password error and returns to the normal state.
                unit.Keys(Key.Number("12344"));
                unit.WaitFor("ﾊﾟｽﾜｰﾄﾞｴﾗｰ");
                unit.WaitFor("StatePasswordErrorAction -> StateNormalAction");

                unit.Keys(Key.Number("07"));
                unit.Keys(Key.Set);
                unit.Keys(Key.Number("1"));
                // Two Clear presses leave password entry without sending a preset.
                unit.Keys(Key.Clear, Key.Clear);
                unit.WaitFor("StatePasswordAction -> StateNormalAction");
                Assert.Empty(unit.Devices.Paths(unit.Port(8083)));
            }
        }

        [Fact]
        public void FocusKeysRepeatWhileHeldAndStopOnRelease()
        {
            using (var unit = Started(u => File.WriteAllText(u.Root + "dev/shm/camera.txt", "3")))
            {
                // Far is held for 1000 ms. The far,8 request is expected between 3 and 12 times,
                // then two stop requests after release.
                unit.Press(1000, Key.Far);
                unit.WaitFor("StateFocusAction -> StateNormalAction");
                unit.Keys(Key.AutoFocus);
                unit.WaitFor("KeyEventAutoFocus(released)");
                var paths = unit.Devices.Paths(unit.Port(8083), 500);
                int far = paths.Count(p => p == "/command/ptzf.cgi?Move=far,8");
                Assert.InRange(far, 3, 12);
                // Skip(far) assumes all far,8 requests come first. After them come exactly two
                // stop,focus requests and then the FocusMode=auto request from the AutoFocus key.
                Assert.Equal(new[] { "/command/ptzf.cgi?Move=stop,focus", "/command/ptzf.cgi?Move=stop,focus", "/command/camera.cgi?FocusMode=auto" }, paths.Skip(far));
            }
        }

        [Fact]
        public void UnreachableCameraAndFailingSwitcherAreLogged()
        {
            // The switcher stub on 8090 is given the body=status=1 option in place of the default.
            using (var unit = Started(null, "8090:body=status=1"))
            {
                // a switcher answering a status error is logged as a connection failure is
                Assert.Equal("OK", Unit.Send("camera_select=2"));
                unit.WaitFor("ｶﾒﾗ02");
                unit.Keys(Key.Number("81"));
                unit.Keys(Key.Custom);
                unit.WaitFor("ｶｽﾀﾑｺﾏﾝﾄﾞ81");
                // The switcher's status answer is logged for unit 1 with ErrorNo 8.
                LoggedAs(unit, "AileunLog.xml", "1", "8");

                unit.Keys(Key.Number("5"));
                // Move on camera 5 shows the connection error and is logged for unit 5 with
                // ErrorNo 2.
                unit.Keys(Key.Camera);
                unit.WaitFor("ｶﾒﾗ05");
                unit.Keys(Key.Number("1"));
                unit.Keys(Key.Move);
                unit.WaitFor("ｶﾒﾗ05   ｾﾂｿﾞｸｴﾗｰ");
                LoggedAs(unit, "CameraLog.xml", "5", "2");
            }
        }

        static void LoggedAs(Unit unit, string logFile, string unitNo, string errorNo)
        {
            // Checks only the first Log element. A missing element gives null, and the next line
            // then throws.
            var log = System.Xml.Linq.XDocument.Load(unit.Config + logFile).Root.Element("Log");
            Assert.Equal(unitNo, log.Element("Unit").Value);
            Assert.Equal(errorNo, log.Element("ErrorNo").Value);
        }
    }

    public class KeyMatrixTests
    {
        [Fact]
        public void KeypadGivesPressReleaseLongPressAndMultiKey()
        {
            // The keypad is emulated but no program is started; KeyMatrix is scanned in this
            // process.
            using (var unit = new Unit("StartUpSwitcher", true))
            {
                // PiGpioHelper's path is static, so the finally block resets it to "/" to keep
                // other tests from reading this root.
                PiGpioHelper.SetSystemPath(unit.Root);
                try
                {
                    var keys = new KeyMatrix();
                    // One event is taken per matrix scan, so the number of Scan calls sets the
                    // timing of each event.
                    KeyMatrix.KeyEvent Scan()
                    {
                        keys.GetKeyMatrix();
                        return keys.GetKeyEvent();
                    }
                    Assert.Equal(KeyMatrix.KeyState.invalid, Scan().State);

                    unit.Hold(9);
                    var pressed = Scan();
                    Assert.Equal((9, KeyMatrix.KeyState.pressed), (pressed.KeyId, pressed.State));
                    // A held key reads 0 in the matrix. This extra GetKeyMatrix call also counts
                    // as a scan.
                    Assert.Equal(0, keys.GetKeyMatrix()[9]);
                    Assert.Equal(KeyMatrix.KeyState.invalid, Scan().State);
                    // Held past 2 seconds, the key reports longPress once, and the next scan is
                    // invalid again.
                    Thread.Sleep(2100);
                    Assert.Equal(KeyMatrix.KeyState.longPress, Scan().State);
                    Assert.Equal(KeyMatrix.KeyState.invalid, Scan().State);
                    unit.Hold();
                    var released = Scan();
                    Assert.Equal((9, KeyMatrix.KeyState.released), (released.KeyId, released.State));

                    // Keys 0, 4, 8 and 12 all have scan index 0, and their multi-key id is 100.
                    // Below, keys 14, 2, 6 and 10 share scan index 2 and give 102.
                    unit.Hold(0, 4, 8, 12);
                    var multi = Scan();
                    Assert.Equal((100, KeyMatrix.KeyState.multiKey), (multi.KeyId, multi.State));
                    unit.Hold();
                    // Letting go after a multi-key event gives invalid, not released.
                    Assert.Equal(KeyMatrix.KeyState.invalid, Scan().State);

                    // a column's keys pressed one by one in any order
                    unit.Hold(14);
                    var single = Scan();
                    Assert.Equal((14, KeyMatrix.KeyState.pressed), (single.KeyId, single.State));
                    unit.Hold(14, 2);
                    Scan();
                    unit.Hold(14, 2, 6);
                    Scan();
                    unit.Hold(14, 2, 6, 10);
                    multi = Scan();
                    Assert.Equal((102, KeyMatrix.KeyState.multiKey), (multi.KeyId, multi.State));
                    unit.Hold();
                    // The last scan takes the release so the matrix ends with every key up.
                    Scan();
                }
                finally
                {
                    PiGpioHelper.SetSystemPath("/");
                }
            }
        }
    }

    public class SwitcherFileTests
    {
        [Fact]
        public void ConnectionLogMergesRepeatsTrimsAndReloads()
        {
            var file = Run.TempDir() + "CameraLog.xml";
            var log = ConnectionLog.CreateLogList(file);
            Assert.Empty(log);
            // Adding unit 1 three times, including with a different error number, is expected to
            // leave one entry.
            ConnectionLog.AddLogList(ref log, 1, 2);
            ConnectionLog.AddLogList(ref log, 1, 2);
            ConnectionLog.AddLogList(ref log, 1, 7);
            Assert.Single(log);
            for (int i = 0; i < 120; i++)
            {
                // Error numbers alternate between 200 for even i and 201 for odd i. The newest
                // entry, 119, is odd, so it carries 201 after reload.
                ConnectionLog.AddLogList(ref log, i, 200 + i % 2);
            }
            // The list is capped at 100 entries, newest first.
            Assert.Equal(100, log.Count);
            Assert.Equal("119", log[0].UnitNo);
            ConnectionLog.SaveLogFile(file, ref log, "カメラ");
            Assert.Contains("<Message>カメラ応答正常（HTTPステータス：201）</Message>", File.ReadAllText(file));
            var loaded = ConnectionLog.CreateLogList(file);
            Assert.Equal(100, loaded.Count);
            Assert.Equal(201, loaded[0].ErrorNo);
            // Reloading keeps the saved order, down to the last entry.
            Assert.Equal(log[99].UnitNo, loaded[99].UnitNo);
        }

        [Fact]
        public void InterlockDictionaryIsPaddedAndDropsUnknownSwitchers()
        {
            var file = Run.TempDir() + "Interlock.xml";
            File.WriteAllText(file, "<CameraList><Camera id=\"1\"><AileunID>2</AileunID><Ch>4</Ch></Camera>"
                + "<Camera id=\"2\"><AileunID>9</AileunID><Ch>1</Ch></Camera></CameraList>");
            // For this product, AileunID 2 counts as a known switcher and 9 does not, so camera 2
            // ends up disabled.
            var product = new ProductInfo("M", 4, 2, "en", 0, false, false, "");
            var links = Interlocking.CreateInterlockingDictionary(file, product);
            // Ids 3 and 4, absent from the file, are added so that every one of the product's four
            // cameras has an entry.
            Assert.Equal(new[] { "1", "2", "3", "4" }, links.Keys);
            Assert.True(links["1"].IsEnable());
            Assert.False(links["2"].IsEnable());
            Assert.False(links["4"].IsEnable());
        }
    }
}

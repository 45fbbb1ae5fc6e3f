/*
 * Checks the camera, switcher, device, group and external-command controllers against local HTTP
 * stubs by comparing the exact requests each one sends. Each test writes a small XML setting file
 * into a temp folder, loads it with the matching Create…Dictionary call, builds a controller from
 * one entry and drives it. Devices supplies the listening ports and afterwards reports the paths
 * or raw requests each port received. CameraFile and CameraXml are shared with other test classes
 * that need a camera list. ExecHttpCommandTests maps each kind of transport failure to its
 * ConnectionException.ErrorType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CameraController;
using Xunit;

namespace Tests
{
    public class CameraMakerTests
    {
        /// <summary>
        /// Wraps each camera body in a Camera element numbered from 1 in argument order, so the
        /// first argument becomes key "1" after loading. Every call writes to the same file name in
        /// the folder Run.TempDir returns.
        /// </summary>
        internal static string CameraFile(params string[] cameras)
        {
            var file = Run.TempDir() + "CameraSetting.xml";
            File.WriteAllText(file, "<CameraList>" + string.Concat(cameras.Select((c, i) => $"<Camera id=\"{i + 1}\">{c}</Camera>")) + "</CameraList>");
            return file;
        }

        /// <summary>
        /// Builds the inner elements of one camera at the loopback address with both inversions
        /// off, so any sign flips in the expected paths come from each maker's own handling.
        /// </summary>
        internal static string CameraXml(string maker, int port, string user = "admin", string password = "pw")
        {
            return $"<IpAddr>127.0.0.1</IpAddr><HttpPort>{port}</HttpPort><UserID>{user}</UserID><Password>{password}</Password><Maker>{maker}</Maker><PanInversion>false</PanInversion><TiltInversion>false</TiltInversion>";
        }

        /// <summary>
        /// Expected Panasonic paths in call order, separated by '|'. {0} takes the channel suffix,
        /// which is empty for iPRO and Panasonic1, and the last entry is the SetAux request that
        /// only these makers are asked for.
        /// </summary>
        const string Panasonic = "/cgi-bin/directctrl?rpan=128&rtilt=-64&rzoom=2{0}|/cgi-bin/directctrl?rpan=0&rtilt=0&rzoom=0{0}|/cgi-bin/directctrl?rpan=0&rtilt=0&rzoom=0{0}|"
            + "/cgi-bin/camctrl?preset=5{0}|/cgi-bin/camposiset?presetset=5{0}|/cgi-bin/camctrl?af=on{0}|/cgi-bin/camctrl?focus=3{0}|/cgi-bin/camctrl?focus=-3{0}|/custom|/cgi-bin/pioctrl?almtrm=no{0}";

        /// <summary>
        /// A null channel means the maker's expected paths come from the dictionary below. A
        /// non-null channel selects the Panasonic template and also makes the test call SetAux.
        /// </summary>
        [Theory]
        [InlineData("iPRO", "")]
        [InlineData("Panasonic1", "")]
        [InlineData("Panasonic2", "&ch=2")]
        [InlineData("Panasonic3", "&ch=3")]
        [InlineData("Panasonic4", "&ch=4")]
        [InlineData("PanasonicIntegrated", null)]
        [InlineData("PanasonicIntegratedAw", null)]
        [InlineData("Axis", null)]
        [InlineData("Sony", null)]
        [InlineData("Jvc", null)]
        [InlineData("Mikami", null)]
        [InlineData("Toa", null)]
        [InlineData("Other", null)]
        public async Task EachMakerSendsItsCommandSet(string maker, string channel)
        {
            // Worked example for the move (128, 64, 128): Axis and Sony scale it to 50, 25, 50,
            // Mikami sends RIGHTUP=63, and the Panasonic template sends rpan=128, rtilt=-64,
            // rzoom=2, while PanasonicIntegrated flips both signs. The lists show two stop
            // requests before the preset call, or four for AW, where pan/tilt and zoom are
            // separate commands. AW addresses preset 5 as 04.
            var expected = new Dictionary<string, string>
            {
                ["PanasonicIntegrated"] = "/cgi-bin/directctrl?rpan=-128&rtilt=64&rzoom=2|/cgi-bin/directctrl?rpan=0&rtilt=0&rzoom=0|/cgi-bin/directctrl?rpan=0&rtilt=0&rzoom=0|"
                    + "/cgi-bin/camctrl?preset=5|/cgi-bin/camposiset?presetset=5|/cgi-bin/camctrl?af=on|/cgi-bin/camctrl?focus=3|/cgi-bin/camctrl?focus=-3|/custom",
                ["PanasonicIntegratedAw"] = "/cgi-bin/aw_ptz?cmd=%23PTS7462&res=1|/cgi-bin/aw_ptz?cmd=%23Z74&res=1|/cgi-bin/aw_ptz?cmd=%23PTS5050&res=1|/cgi-bin/aw_ptz?cmd=%23PTS5050&res=1|"
                    + "/cgi-bin/aw_ptz?cmd=%23Z50&res=1|/cgi-bin/aw_ptz?cmd=%23Z50&res=1|/cgi-bin/aw_ptz?cmd=%23R04&res=1|/cgi-bin/aw_ptz?cmd=%23M04&res=1|/cgi-bin/aw_cam?cmd=OAF:1&res=1|"
                    + "/cgi-bin/aw_ptz?cmd=%23F55&res=1|/cgi-bin/aw_ptz?cmd=%23F45&res=1|/cgi-bin/aw_ptz?cmd=%23F50&res=1|/cgi-bin/aw_ptz?cmd=%23F50&res=1|/custom",
                ["Axis"] = "/axis-cgi/com/ptz.cgi?continuouspantiltmove=50,25&continuouszoommove=50|/axis-cgi/com/ptz.cgi?continuouspantiltmove=0,0&continuouszoommove=0|/axis-cgi/com/ptz.cgi?continuouspantiltmove=0,0&continuouszoommove=0|"
                    + "/axis-cgi/com/ptz.cgi?gotoserverpresetno=5&speed=100|/axis-cgi/com/ptzconfig.cgi?setserverpresetno=5|/axis-cgi/com/ptz.cgi?autofocus=on|/axis-cgi/com/ptz.cgi?rfocus=500|/axis-cgi/com/ptz.cgi?rfocus=-500|/custom",
                ["Sony"] = "/command/ptzf.cgi?ContinuousPanTiltZoom=50,25,50|/command/ptzf.cgi?ContinuousPanTiltZoom=0,0,0|/command/ptzf.cgi?ContinuousPanTiltZoom=0,0,0|"
                    + "/command/presetposition.cgi?PresetCall=5|/command/presetposition.cgi?PresetSet=5,Preset5|/command/camera.cgi?FocusMode=auto|/command/ptzf.cgi?Move=far,8|/command/ptzf.cgi?Move=near,8|"
                    + "/command/ptzf.cgi?Move=stop,focus|/command/ptzf.cgi?Move=stop,focus|/custom",
                ["Jvc"] = "/api/param?camera.motion.pan.mode=right&camera.motion.pan.speed=50&camera.motion.pan.status=start&camera.motion.tilt.mode=up&camera.motion.tilt.speed=25&camera.motion.tilt.status=start&camera.motion.zoom.mode=in&camera.motion.zoom.speed=50&camera.motion.zoom.status=start|"
                    + "/api/param?camera.motion.pan.status=stop&camera.motion.tilt.status=stop&camera.motion.zoom.status=stop|/api/param?camera.motion.pan.status=stop&camera.motion.tilt.status=stop&camera.motion.zoom.status=stop|"
                    + "/api/param?camera.position(5).status=goto|/api/param?camera.position(5).status=save|/api/param?camera.focus=op_auto|/api/param?camera.focus=manual&camera.focus.mode=far&camera.focus.status=start|"
                    + "/api/param?camera.focus=manual&camera.focus.mode=near&camera.focus.status=start|/api/param?camera.focus.status=stop|/api/param?camera.focus.status=stop|/custom",
                ["Mikami"] = "/cgi-bin/camctrl.cgi?RIGHTUP=63&TIMEOUT=0|/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0|/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0|/cgi-bin/presetctrl.cgi?GO&POSITION=5&SPEED=255&DZ=0|"
                    + "/cgi-bin/presetctrl.cgi?SET&POSITION=5|/cgi-bin/camctrl.cgi?AUTO=1|/cgi-bin/camctrl.cgi?FAR=4&TIMEOUT=0|/cgi-bin/camctrl.cgi?NEAR=4&TIMEOUT=0|/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0|/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0|/custom",
                // no known command set: every path is empty, so the bare address is asked
                ["Toa"] = "/|/|/|/|/|/|/|/|/custom",
                ["Other"] = "/|/|/|/|/|/|/|/|/custom",
            };
            // Devices("") opens one port that answers normally and records the request paths it
            // receives in arrival order.
            using (var devices = new Devices(""))
            {
                int port = devices.Ports[0];
                // Only entry "1" exists, because CameraFile numbers from 1 and the dictionary size
                // is 1.
                var camera = CameraController.Camera.CreateCameraDictionary(CameraFile(CameraXml(maker, port)), 1)["1"].CreateCameraController();
                await camera.MovePTZ(128, 64, 128);
                await camera.MovePTZ(0, 0, 0);
                await camera.MovePresetPosition(5);
                await camera.SetPresetPosition(5);
                await camera.SetAutoFocus();
                await camera.FocusFarStart();
                await camera.FocusNearStart();
                // FocusStop either sends stop requests (the makers whose lists end their focus
                // steps with two stops) or throws UnnecessaryCommand. Any other error type fails
                // the test.
                try
                {
                    await camera.FocusStop();
                }
                catch (ConnectionException e)
                {
                    Assert.Equal(ConnectionException.ErrorType.UnnecessaryCommand, e.Type);
                }
                // The custom path is sent unchanged for every maker, so /custom appears in every
                // expected list.
                Assert.Equal(HttpStatusCode.OK, await camera.ExecCustomCommand(new CustomCommand(CustomCommand.ActionType.ActionCustom, "", "", "/custom")));
                if (channel != null)
                {
                    await camera.SetAux(1, true);
                }
                var want = channel != null ? string.Format(Panasonic, channel) : expected[maker];
                // Comparing the full list checks order and count as well, so an extra or missing
                // request from any call fails the test.
                Assert.Equal(want.Split('|'), devices.Paths(port));
            }
        }

        /// <summary>
        /// Port 8083 is written to the source file, but the reloaded entry reports "80", while
        /// user, password and maker come back unchanged.
        /// </summary>
        [Fact]
        public void SavedListKeepsTheCredentialsWithoutAPort()
        {
            var camera = CameraController.Camera.CreateCameraDictionary(CameraFile(CameraXml("Sony", 8083)), 1)["1"];
            var saved = new System.Xml.XmlDocument();
            saved.AppendChild(saved.CreateElement("CameraList")).AppendChild(camera.getXmlElement(saved));
            var file = Run.TempDir() + "Saved.xml";
            saved.Save(file);
            var loaded = CameraController.Camera.CreateCameraDictionary(file, 1)["1"];
            Assert.Equal(("80", "admin", "pw", "Sony"), (loaded.HttpPort, loaded.UserID, loaded.Password, loaded.Maker));
        }

        /// <summary>
        /// Returns the local name of the first element inside the SOAP Body, with any namespace
        /// prefix dropped. For "&lt;s:Body&gt;&lt;tptz:ContinuousMove&gt;" it yields
        /// "ContinuousMove"; a request with no Body yields an empty string.
        /// </summary>
        static string Op(string request)
        {
            return Regex.Match(request, @"Body>\s*<(?:[\w-]+:)?(\w+)").Groups[1].Value;
        }

        [Fact]
        public async Task OnvifFindsItsTokensRetriesWithCredentialsAndMovesByPresetName()
        {
            // ":auth=pw" has the stub demand the password pw. That is why the first
            // GetCapabilities goes out without a UsernameToken and is repeated with one.
            using (var devices = new Devices(":auth=pw"))
            {
                // a culture with a decimal comma leaves the XML numbers as they are
                var culture = CultureInfo.CurrentCulture;
                // CurrentCulture is per-thread state, so it is restored in finally to keep the
                // German culture from leaking into later code on this thread.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    int port = devices.Ports[0];
                    var camera = CameraController.Camera.CreateCameraDictionary(CameraFile(CameraXml("Onvif", port)), 1)["1"].CreateCameraController();
                    Assert.Equal(HttpStatusCode.OK, await camera.MovePTZ(128, 0, 0));
                    // Take returns the raw requests received since the previous Take, so each
                    // later block sees only its own traffic. GetSystemDateAndTime requests are
                    // filtered out so that only the discovery order is compared.
                    var discovery = devices.Take(port).Where(r => Op(r) != "GetSystemDateAndTime").ToList();
                    Assert.Equal(new[] { "GetDeviceInformation", "GetCapabilities", "GetCapabilities", "GetProfiles", "GetImagingSettings", "GetMoveOptions", "ContinuousMove" },
                        discovery.Select(Op));
                    Assert.DoesNotContain("UsernameToken", discovery[1]);
                    Assert.Contains("UsernameToken", discovery[2]);
                    Assert.StartsWith("POST /onvif/ptz_service", discovery[6]);
                    Assert.Contains("<ProfileToken>Profile_1</ProfileToken>", discovery[6]);
                    // A pan of 128 must be sent with a decimal point, not with the comma the
                    // current culture would use.
                    Assert.Contains("x=\"0.5\"", discovery[6]);

                    // Each preset call asks GetPresets first and matches presets by name.
                    // SetPreset(5) therefore creates a preset that MovePresetPosition(5) finds,
                    // while preset 6 has none and throws UnregisteredCmd instead of sending
                    // GotoPreset.
                    Assert.Equal(HttpStatusCode.OK, await camera.SetPresetPosition(5));
                    Assert.Equal(HttpStatusCode.OK, await camera.MovePresetPosition(5));
                    var presets = devices.Take(port).Select(Op).Where(op => op != "GetSystemDateAndTime").ToList();
                    Assert.Equal(new[] { "GetPresets", "SetPreset", "GetPresets", "GotoPreset" }, presets);
                    var missing = await Assert.ThrowsAsync<ConnectionException>(() => camera.MovePresetPosition(6));
                    Assert.Equal(ConnectionException.ErrorType.UnregisteredCmd, missing.Type);

                    Assert.Equal(HttpStatusCode.OK, await camera.FocusFarStart());
                    // Far focus is sent as a relative move of -0.02.
                    Assert.Contains("<Distance>-0.02</Distance>", devices.Take(port).Last());
                    Assert.Equal(HttpStatusCode.OK, await camera.SetAutoFocus());
                    Assert.Contains("<tt:AutoFocusMode>AUTO</tt:AutoFocusMode>", devices.Take(port).Last());
                    Assert.Equal(HttpStatusCode.OK, await camera.ExecCustomCommand(new CustomCommand(CustomCommand.ActionType.ActionCustom, "", "", "/custom")));
                    Assert.StartsWith("GET /custom", devices.Take(port).Last());

                    // A wrong password comes back as a BadRequest result rather than as an
                    // exception.
                    var wrong = CameraController.Camera.CreateCameraDictionary(CameraFile(CameraXml("Onvif", port, password: "bad")), 1)["1"].CreateCameraController();
                    Assert.Equal(HttpStatusCode.BadRequest, await wrong.MovePTZ(128, 0, 0));
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void MikamiKeepsItsModeUntilAStop()
        {
            // Speeds traced from the calls below: pan or tilt 250 gives 124 and 200 gives 99; zoom
            // 200 gives TELE 6 and 240 gives 7. The axis chosen after a stop stays the mode, so
            // (250, 0, 240) keeps TELE and (-250, 10, 255) keeps pan, now as LEFT.
            var mikami = new CameraControllerMikami("", false, false, 1);
            Assert.Equal("/cgi-bin/camctrl.cgi?TELE=6&TIMEOUT=0", mikami.GetUri_MovePtz(0, 0, 200));
            // pan now leads, but zoom was chosen first
            Assert.Equal("/cgi-bin/camctrl.cgi?TELE=7&TIMEOUT=0", mikami.GetUri_MovePtz(250, 0, 240));
            Assert.Equal("/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0", mikami.GetUri_MovePtz(0, 0, 0));
            Assert.Equal("/cgi-bin/camctrl.cgi?RIGHT=124&TIMEOUT=0", mikami.GetUri_MovePtz(250, 10, 250));
            Assert.Equal("/cgi-bin/camctrl.cgi?LEFT=124&TIMEOUT=0", mikami.GetUri_MovePtz(-250, 10, 255));
            // ties go to pan/tilt; a mode whose axis drops to zero stops
            mikami.GetUri_MovePtz(0, 0, 0);
            Assert.Equal("/cgi-bin/camctrl.cgi?DOWN=99&TIMEOUT=0", mikami.GetUri_MovePtz(0, -200, 200));
            Assert.Equal("/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0", mikami.GetUri_MovePtz(0, 0, 200));
            // After the stop, zoom can lead again. A negative zoom maps to WIDE at the same speed,
            // 6.
            Assert.Equal("/cgi-bin/camctrl.cgi?WIDE=6&TIMEOUT=0", mikami.GetUri_MovePtz(0, 0, -200));
        }

        [Fact]
        public async Task PanasonicAwSendsOnlyTheAxesThatChanged()
        {
            // The second port answers 500 to every request, for the resend check below.
            using (var devices = new Devices("", ":status=500"))
            {
                int port = devices.Ports[0];
                var aw = new CameraControllerPanasonicIntegratedAw("127.0.0.1", port.ToString(), "", "", "", true, false, 1);
                // Repeating the same speeds sends nothing, and the third call changes only zoom,
                // so a single Z request follows the first PTS.
                await aw.MovePTZ(256, -256, 0);
                await aw.MovePTZ(256, -256, 0);
                await aw.MovePTZ(256, -256, -256);
                Assert.Equal(new[] { "/cgi-bin/aw_ptz?cmd=%23PTS0101&res=1", "/cgi-bin/aw_ptz?cmd=%23Z01&res=1" }, devices.Paths(port));
                // Full scale ±256 maps to ±49, and zero stays zero.
                Assert.Equal(new[] { 49, -49, 0 }, aw.GetPtzSpeed(new[] { 256, -256, 0 }));

                // a request that failed is sent again
                var failing = new CameraControllerPanasonicIntegratedAw("127.0.0.1", devices.Ports[1].ToString(), "", "", "", false, false, 1);
                // The failed speeds are not kept as the last sent, so the identical second call
                // goes out again instead of being skipped.
                Assert.Equal(HttpStatusCode.InternalServerError, await failing.MovePTZ(256, 0, 0));
                Assert.Equal(HttpStatusCode.InternalServerError, await failing.MovePTZ(256, 0, 0));
                Assert.Equal(2, devices.Paths(devices.Ports[1]).Count);
            }
        }
    }

    public class SwitcherAndDeviceTests
    {
        [Fact]
        public void SwitcherSelectsAndChangesItsDisplay()
        {
            // Port 0 answers normally. Port 1 answers with the body status=1, which the switcher
            // reports as AileunStatusCodeError.
            using (var devices = new Devices("", ":body=status=1"))
            {
                var file = Run.TempDir() + "AileunSetting.xml";
                File.WriteAllText(file, "<AileunList>"
                    + $"<Aileun id=\"1\"><IpAddr>127.0.0.1</IpAddr><UserID>u</UserID><Password>p</Password><HttpPort>{devices.Ports[0]}</HttpPort></Aileun>"
                    + $"<Aileun id=\"2\"><IpAddr>127.0.0.1</IpAddr><UserID>u</UserID><Password>p</Password><HttpPort>{devices.Ports[1]}</HttpPort></Aileun>"
                    + "</AileunList>");
                // A size of 3 fills in ids the file lacks, so unit 3 exists but is not enabled.
                var units = Aileun.CreateAileunDictionary(file, 3);
                Assert.False(units["3"].IsEnable());
                var switcher = units["1"].CreateAileunController();
                Assert.Equal(1, switcher.UnitId);
                Assert.Equal(HttpStatusCode.OK, switcher.SelectCamera(3));
                // The display actions map to send keys: MultiDisplay to Enter, Sequence to Left,
                // DisplayDivUp to Split 4 and DisplayDivDown to Split 5.
                switcher.MultiDisplay();
                switcher.Sequence();
                switcher.DisplayDivUp();
                switcher.DisplayDivDown();
                const string cgi = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=";
                Assert.Equal(new[] { cgi + "CamNum&value=3", cgi + "Enter", cgi + "Left", cgi + "Split&value=4", cgi + "Split&value=5" },
                    devices.Paths(devices.Ports[0]));

                var failing = units["2"].CreateAileunController();
                // The synchronous call raises the ConnectionException wrapped in an
                // AggregateException, so the type is read from the inner exception.
                var error = Assert.Throws<AggregateException>(() => failing.SelectCamera(1));
                Assert.Equal(ConnectionException.ErrorType.AileunStatusCodeError, ((ConnectionException)error.InnerException).Type);
            }
        }

        [Fact]
        public async Task DeviceCommandReturnsStatusAndBody()
        {
            using (var devices = new Devices(""))
            {
                var file = Run.TempDir() + "Device.xml";
                File.WriteAllText(file, "<DeviceList><Device id=\"1\"><Name>Gate</Name><IpAddr>127.0.0.1</IpAddr>"
                    + $"<HttpPort>{devices.Ports[0]}</HttpPort><UserID></UserID><Password></Password></Device></DeviceList>");
                // A size of 3 pads the list with ids 2 and 3 even though the file defines only 1,
                // and the padded entries have no address.
                var list = Device.CreateDeviceDictionary(file, 3);
                Assert.Equal(new[] { "1", "2", "3" }, list.Keys);
                Assert.Equal(3, list["3"].UnitId);
                var gate = list["1"].CreateDeviceController();
                Assert.Equal("Gate", gate.Name);
                // The out-parameter overload also returns the response body, which is OK from the
                // stub.
                Assert.Equal(HttpStatusCode.OK, gate.ExecCommand("/io?out=1", out string body));
                Assert.Equal("OK", body);
                Assert.Equal(HttpStatusCode.OK, await gate.ExecCommand("/io?out=0"));
                Assert.Equal(new[] { "/io?out=1", "/io?out=0" }, devices.Paths(devices.Ports[0]));

                // Entry 2 has no address, so the request fails with UnregisteredUnit before any
                // connection is made.
                var blank = Assert.Throws<AggregateException>(() => list["2"].CreateDeviceController().ExecCommand("/io", out body));
                Assert.Equal(ConnectionException.ErrorType.UnregisteredUnit, ((ConnectionException)blank.InnerException).Type);
            }
        }

        [Fact]
        public async Task GroupRunsMenuActionsOnEveryMember()
        {
            using (var devices = new Devices("", ""))
            {
                // Camera 1 is Axis on the first port and camera 2 is Jvc on the second.
                var cameras = CameraController.Camera.CreateCameraDictionary(CameraMakerTests.CameraFile(
                    CameraMakerTests.CameraXml("Axis", devices.Ports[0]), CameraMakerTests.CameraXml("Jvc", devices.Ports[1])), 2);
                var file = Run.TempDir() + "CameraGroup.xml";
                File.WriteAllText(file, "<CameraGroupList><CameraGroup id=\"1\"><Camera>1</Camera><Camera>2</Camera></CameraGroup></CameraGroupList>");
                var groups = CameraGroup.CreateGroupDictionary(file, 2);
                // Group 2 exists only as padding from the size argument and has no members.
                Assert.Empty(groups["2"].Members);
                // GetGroupNumber reads the "1". The comma-separated actions run on every member in
                // order, and Axis sends Port1Deactive as action 1:\ with the backslash URL-encoded
                // to %5C.
                var command = new CustomCommand(CustomCommand.ActionType.Marcro, "1", "Port1Active, Port1Deactive", "");
                Assert.Equal(1, command.GetGroupNumber());
                await groups["1"].ExecCustomCommand(cameras, command);
                Assert.Equal(new[] { "/axis-cgi/io/port.cgi?action=1:/", "/axis-cgi/io/port.cgi?action=1:%5C" }, devices.Paths(devices.Ports[0]));
                Assert.Equal(new[] { "/api/param?peripheral.output_pin.pin(1).duration=0&peripheral.output_pin.pin(1).status=make",
                    "/api/param?peripheral.output_pin.pin(1).duration=0&peripheral.output_pin.pin(1).status=break" }, devices.Paths(devices.Ports[1]));
            }
        }

        [Fact]
        public void ExternalCommandSendsItsUrlWithCredentials()
        {
            // ":auth=secret" has the stub demand the password secret. Take's last entry shows the
            // path together with the user name op that was sent with it.
            using (var devices = new Devices(":auth=secret"))
            {
                var file = Run.TempDir() + "ExtCommand.xml";
                File.WriteAllText(file, "<ExtCommandList><ExtCommand id=\"1\">"
                    + $"<URL>http://127.0.0.1:{devices.Ports[0]}/ext?run=1</URL><UserID>op</UserID><Password>secret</Password></ExtCommand></ExtCommandList>");
                // Id 2 exists only as padding and is disabled.
                var commands = ExternalCommand.CreateExtCommandDictionary(file, 2);
                Assert.False(commands["2"].IsEnable());
                Assert.Equal(HttpStatusCode.OK, commands["1"].ExecCommand());
                Assert.Equal("GET /ext?run=1  (user op)", devices.Take(devices.Ports[0]).Last());
            }
        }
    }

    public class ExecHttpCommandTests
    {
        /// <summary>
        /// Waits on the task synchronously, so a failure arrives as an AggregateException, then
        /// returns the type of the inner ConnectionException. A task that succeeds, or fails in
        /// another way, fails the assertion.
        /// </summary>
        static ConnectionException.ErrorType Failure(Func<Task> command)
        {
            var error = Assert.Throws<AggregateException>(() => command().Wait());
            return ((ConnectionException)error.InnerException).Type;
        }

        [Fact]
        public void FailuresMapToErrorTypes()
        {
            var blank = new DeviceController("", "", "", "80", 1);
            Assert.Equal(ConnectionException.ErrorType.UnregisteredUnit, Failure(() => blank.ExecCommand("/x")));
            // Nothing is expected to listen on the port from FreePort, so the refused connection
            // maps to ConnectionError.
            var closed = new DeviceController("127.0.0.1", "", "", Devices.FreePort().ToString(), 1);
            Assert.Equal(ConnectionException.ErrorType.ConnectionError, Failure(() => closed.ExecCommand("/x")));
            // A string that is not a URL fails before any network step and maps to OtherError.
            Assert.Equal(ConnectionException.ErrorType.OtherError, Failure(() => ExecHttpCommand.ExecCommand("not a url", "", "")));

            // The reserved .invalid top-level name never resolves, which gives
            // AddressNotFoundByDns.
            var named = new DeviceController("camera.invalid", "", "", "80", 1);
            Assert.Equal(ConnectionException.ErrorType.AddressNotFoundByDns, Failure(() => named.ExecCommand("/x")));
            // isEnableDnsServer is static, so it is reset in finally to keep other tests from
            // seeing it switched off.
            ExecHttpCommand.isEnableDnsServer = false;
            try
            {
                Assert.Equal(ConnectionException.ErrorType.NotSetDnsServer, Failure(() => named.ExecCommand("/x")));
            }
            finally
            {
                ExecHttpCommand.isEnableDnsServer = true;
            }

            // a device that takes the connection and never answers
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts. The OS still completes the TCP handshake
            // into its backlog, so the request waits for a reply until it times out.
            silent.Start();
            try
            {
                var mute = new DeviceController("127.0.0.1", "", "", ((IPEndPoint)silent.LocalEndpoint).Port.ToString(), 1);
                Assert.Equal(ConnectionException.ErrorType.ConnectionTimeOut, Failure(() => mute.ExecCommand("/x")));
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}

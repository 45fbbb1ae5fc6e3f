/*
 * Tests the sensor program in two ways. Started as a process, it is driven through GPIO value
 * files under the unit root and through its command port, and checked by its printed output, the
 * GPIO 19 error LED, the requests stub devices receive and its XML logs. CyteTraRuleTests instead
 * builds GpioPiport and NormalMode in-process: it points PiGpioHelper at the unit root and swaps
 * NormalMode's private fields by reflection to test edge detection, event queuing, exclusion
 * retries and log files directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CameraController;
using CyteTra;
using PiLib.Accessor;
using Xunit;

namespace Tests
{
    public class CyteTraTests
    {
        /// <summary>
        /// Opens the command port 8080 and four device ports. An option that starts with a port and
        /// a colon replaces that plain port, for example "8093:body=EXCLUSION_CONTROL_ERROR".
        /// </summary>
        static Unit Sensors(params string[] options)
        {
            var ports = new[] { "8080", "8091", "8092", "8093", "8094" };
            return new Unit("CyteTra", false, ports.Select(p => options.FirstOrDefault(o => o.StartsWith(p + ":")) ?? p).ToArray());
        }

        /// <summary>
        /// Returns only once the event loop is running and the command server answers, so a test
        /// can toggle GPIO and send commands right away.
        /// </summary>
        static Unit Started(params string[] options)
        {
            var unit = Sensors(options);
            unit.Start("CyteTra.exe");
            unit.WaitFor("Start Event Loop");
            Unit.Send("");   // the command server is up
            return unit;
        }

        static string Read(string file) => File.ReadAllText(file).Trim();

        [Fact]
        public void VersionOption()
        {
            var (code, output) = Run.Program("CyteTra.exe", "-v");
            Assert.Equal(0, code);
            Assert.Equal("1.0.0", output.Trim());
        }

        [Fact]
        public void StartClearsTheErrorLedStartsTheServerAndScansAfterSettling()
        {
            using (var unit = Sensors())
            {
                unit.Start("CyteTra.exe");
                unit.WaitFor("Pass Certification");
                unit.WaitFor("Start UnitSettingServer.");
                // The scan must begin 4.5 to 15 s after the settle message, a loose bound around
                // the 5 s wait.
                unit.WaitFor("Wait for 5Sec");
                var settle = Environment.TickCount;
                unit.WaitFor("Start to Scan Gpio");
                Assert.InRange(Environment.TickCount - settle, 4500, 15000);
                // GPIO 19 is the error LED. At start it must be an output and switched off.
                Assert.Equal("0", Read(unit.Gpio(19)));
                Assert.Equal("out", Read(unit.Gpio(19).Replace("value", "direction")));
            }
        }

        [Fact]
        public void SensorEdgesRunTheirMacrosAndANewEdgeCancelsTheRunningOne()
        {
            using (var unit = Started())
            {
                // GPIO 17 falling starts the first sensor's macro; rising during its 3 s wait
                // starts the second and cancels the first. The log lists newest first, so the
                // rising edge comes first.
                unit.SetGpio(17, "0");
                unit.WaitFor("Macro(Wait):3sec");
                unit.SetGpio(17, "1");
                unit.WaitFor("Sensor2:End");
                unit.WaitFor("Sensor1:Cancell");
                Assert.Equal(new[] { "/io?light=on", "/io?light=off" }, unit.Devices.Paths(unit.Port(8091)));
                Assert.Equal(new[] { "/io?siren=off" }, unit.Devices.Paths(unit.Port(8092), 3500));
                var log = XDocument.Load(unit.Config + "SensorsLog.xml").Root.Elements("Log").Select(l => l.Element("Unit").Value + " " + l.Element("Name").Value);
                Assert.Equal(new[] { "1 InputPortRisingEdge", "1 InputPortFallingEdge" }, log);
            }
        }

        [Fact]
        public void EdgesRunNothingWithSensorsDisabled()
        {
            using (var unit = Sensors())
            {
                var setting = unit.Config + "OperationSetting.xml";
                // With sensors off, the edge is still detected and printed, but no macro runs and
                // nothing reaches 8091.
                File.WriteAllText(setting, File.ReadAllText(setting).Replace("<EnableSensor>true", "<EnableSensor>false"));
                unit.Start("CyteTra.exe");
                unit.WaitFor("Start Event Loop");
                unit.SetGpio(17, "0");
                unit.WaitFor("port:0 - state:FallingEdge");
                Assert.Empty(unit.Devices.Paths(unit.Port(8091), 1000));
                Assert.DoesNotContain("Sensor1:Exec", unit.Printed);
            }
        }

        [Fact]
        public void ExclusionErrorsAreRetriedAndErrorsLightTheLed()
        {
            // 8093 always answers with the exclusion error body, and 8094 always answers with
            // status 500.
            using (var unit = Started("8093:body=EXCLUSION_CONTROL_ERROR", "8094:status=500"))
            {
                unit.SetGpio(27, "0");
                unit.WaitFor("Sensor3:End");
                // One request plus three retries from the operation setting gives four requests.
                // The exclusion failure is logged as error 50 and lights GPIO 19.
                Assert.Equal(Enumerable.Repeat("/io?gate=open", 4), unit.Devices.Paths(unit.Port(8093)));
                var entry = XDocument.Load(unit.Config + "DeviceLog.xml").Root.Element("Log");
                Assert.Equal("3 Gate 50", entry.Element("Unit").Value + " " + entry.Element("Name").Value + " " + entry.Element("ErrorNo").Value);
                Assert.Equal("1", Read(unit.Gpio(19)));

                unit.SetGpio(22, "0");
                unit.WaitFor("Sensor5:End");
                Assert.Equal("500", XDocument.Load(unit.Config + "DeviceLog.xml").Root.Element("Log").Element("ErrorNo").Value);
                // After the 500 error, the LED must go off between 9 and 11.5 s later, so it stays
                // lit for about 10 s.
                var lit = Environment.TickCount;
                while (Read(unit.Gpio(19)) == "1" && Environment.TickCount - lit < 15000)
                {
                    Thread.Sleep(100);
                }
                Assert.InRange(Environment.TickCount - lit, 9000, 11500);
            }
        }

        [Fact]
        public void PortCommandsRunMacrosAndLogOutputs()
        {
            using (var unit = Started())
            {
                // a client gone before its reply leaves the server answering
                Unit.Drop();
                // Every well-formed command is answered OK, even when dropped. Input ports 1 to 4
                // are accepted, so 0 and 5 are only printed as out of range.
                Assert.Equal("OK", Unit.Send("command=input&port=1&state=on"));
                unit.WaitFor("Macro(Wait):3sec");
                Assert.Equal("OK", Unit.Send("command=input&port=1&state=off"));
                unit.WaitFor("Sensor2:End");
                Assert.Equal("OK", Unit.Send("command=input&port=0&state=on"));
                unit.WaitFor("Drop port0:out of range");
                Assert.Equal("OK", Unit.Send("command=input&port=5&state=on"));
                unit.WaitFor("Drop port5:out of range");
                // Output port 3 on is logged as OutputPortClose for unit 3. Input commands add no
                // SensorsLog entry, and a command missing its values gets Error.
                Assert.Equal("OK", Unit.Send("command=output&port=3&state=on"));
                Assert.Equal("Error", Unit.Send("command=input&port"));
                Assert.Equal(new[] { "/io?light=on", "/io?light=off" }, unit.Devices.Paths(unit.Port(8091)));
                var log = XDocument.Load(unit.Config + "SensorsLog.xml").Root.Elements("Log").Select(l => l.Element("Unit").Value + " " + l.Element("Name").Value);
                Assert.Equal(new[] { "3 OutputPortClose" }, log);
            }
        }

        [Fact]
        public void InitButtonHeld15sBlinksAndReleaseRunsTheReset()
        {
            using (var unit = Started())
            {
                // GPIO 9 low is the init button. After 15 s the state changes and GPIO 19 blinks,
                // which eight samples taken 200 ms apart must see as both 0 and 1.
                unit.SetGpio(9, "0");
                unit.WaitFor("Press InitWebAccountBtn for 15 sec.", 20000);
                unit.WaitFor("StateNormalAction -> StateInitWebAccountAction");
                var seen = new HashSet<string>();
                for (int i = 0; i < 8; i++)
                {
                    seen.Add(Read(unit.Gpio(19)));
                    Thread.Sleep(200);
                }
                Assert.Equal(new[] { "0", "1" }, seen.OrderBy(s => s));
                unit.SetGpio(9, "1");
                unit.WaitFor("exec init web account");
                unit.WaitFor("StateInitWebAccountAction -> StateNormalAction");
                Assert.Equal("0", Read(unit.Gpio(19)));
            }
        }

        [Fact]
        public void InitButtonHeld30sIsCancelled()
        {
            using (var unit = Started())
            {
                // Held past 30 s, the state returns to normal by itself, and the later release
                // runs no reset.
                unit.SetGpio(9, "0");
                unit.WaitFor("StateNormalAction -> StateInitWebAccountAction", 20000);
                unit.WaitFor("timeout(pressed for more than 30 sec)", 20000);
                unit.WaitFor("StateInitWebAccountAction -> StateNormalAction");
                unit.SetGpio(9, "1");
                unit.WaitFor("port:4 - state:RisingEdge");
                Assert.DoesNotContain("exec init web account", unit.Since(500));
            }
        }

        [Fact]
        public void InitButtonHeldAtPowerOnTakesTheFactorySettingBranch()
        {
            using (var unit = Sensors())
            {
                // The button is already held at start and released about 1.2 s after
                // certification. This takes the factory-setting path: the program exits with 0 and
                // never reaches normal mode.
                unit.SetGpio(9, "0");
                unit.Start("CyteTra.exe");
                unit.WaitFor("Pass Certification");
                Thread.Sleep(1200);
                unit.SetGpio(9, "1");
                unit.WaitFor("InitializeBtn for");
                Assert.True(unit.Exited(5000));
                Assert.Equal(0, unit.ExitCode);
                Assert.DoesNotContain("NormalMode", unit.Printed);
            }
        }
    }

    public class CyteTraRuleTests : IDisposable
    {
        readonly Unit unit = new Unit("CyteTra", false);

        /// <summary>
        /// Points the GPIO helper at the unit root so pin files are read from the test folder.
        /// Dispose points it back to / because the setting is made through a static call and would
        /// outlast the test.
        /// </summary>
        public CyteTraRuleTests()
        {
            PiGpioHelper.SetSystemPath(unit.Root);
        }

        public void Dispose()
        {
            PiGpioHelper.SetSystemPath("/");
            unit.Dispose();
        }

        /// <summary>
        /// Looks up NormalMode's private instance fields by name. If a field is renamed, GetField
        /// returns null and the test fails at the SetValue or GetValue call.
        /// </summary>
        static FieldInfo Field(string name) => typeof(NormalMode).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        [Fact]
        public void GpioEdgesAreReportedOnceAndAFailedReadIsPassedOver()
        {
            // Event port numbers are indexes into the pin array, so pin 27 reports as 1 here and
            // pin 22 on the plain scanner reports as 0.
            var port = new GpioPiport(new byte[] { 17, 27 }, null);
            var events = new ConcurrentQueue<GpioStaticParam.GpioEvent>();
            port.SetDelegate(ev => events.Enqueue(ev));
            port.EnableChatteringRemoval(true);
            var plain = new GpioPiport(new byte[] { 22 }, null);
            var plainEvents = new ConcurrentQueue<GpioStaticParam.GpioEvent>();
            plain.SetDelegate(ev => plainEvents.Enqueue(ev));
            try
            {
                port.GpioArrayMain();
                plain.GpioArrayMain();
                // Starting the scans on their own must raise no event.
                Thread.Sleep(500);
                Assert.Empty(events);
                // Polls for up to 5 s until the count is reached, then waits 300 ms more so that
                // any surplus event would also show up.
                void WaitForEvents(int count)
                {
                    for (int i = 0; i < 100 && events.Count < count; i++)
                    {
                        Thread.Sleep(50);
                    }
                    Thread.Sleep(300);
                }
                unit.SetGpio(27, "0");
                WaitForEvents(1);
                unit.SetGpio(27, "1");
                WaitForEvents(2);
                Assert.Equal(new[] { (1, GpioStaticParam.GpioState.FallingEdge), (1, GpioStaticParam.GpioState.RisingEdge) },
                    events.Select(e => (e.port, e.State)));

                // an unreadable value is passed over and scanning goes on
                unit.SetGpio(27, "");
                Thread.Sleep(300);
                unit.SetGpio(27, "0");
                WaitForEvents(3);
                Assert.Equal((1, GpioStaticParam.GpioState.FallingEdge), (events.Last().port, events.Last().State));

                // without chattering removal one change is one edge as well
                unit.SetGpio(22, "0");
                Thread.Sleep(800);
                Assert.Equal(new[] { (0, GpioStaticParam.GpioState.FallingEdge) }, plainEvents.Select(e => (e.port, e.State)));
            }
            finally
            {
                // the scans never end: leave them no pin to read
                var pins = typeof(GpioPiport).GetField("GpioInputPortList", BindingFlags.NonPublic | BindingFlags.Instance);
                pins.SetValue(port, new byte[0]);
                pins.SetValue(plain, new byte[0]);
            }
        }

        /// <summary>
        /// Builds a NormalMode with no I2C bus from the unit's FileList. It then replaces the event
        /// queue, the device log and the sensor list (an 8-entry dictionary) with fresh ones the
        /// test holds, so they can be inspected without a running program.
        /// </summary>
        NormalMode Mode(out BlockingCollection<EventData> queue)
        {
            I2CDeviceAccessor bus = null;
            var config = new ConfigFile(XDocument.Load(Path.Combine(unit.Config, "FileList.xml")).Root);
            var mode = new NormalMode(config, ref bus);
            queue = new BlockingCollection<EventData>();
            Field("eventList").SetValue(mode, queue);
            Field("deviceLog").SetValue(mode, new List<ConnectionLog>());
            Field("sensorList").SetValue(mode, Macro.CreateMacroDictionary(Path.Combine(unit.Config, "SensorSetting.xml"), 8));
            return mode;
        }

        [Fact]
        public void OnlyOneEdgeEventWaitsUnlessForced()
        {
            var mode = Mode(out var queue);
            // A falling edge on port 0. With force false, a second edge is dropped while one is
            // waiting in the queue; with force true, it is queued anyway.
            EventData Edge() => new EventData { Name = EventName.EventSensorAction, portNo = 0, data = "1", state = ReceiveCommand.PortState.falling };
            mode.AddActionEvent(Edge(), false, false);
            mode.AddActionEvent(Edge(), false, false);
            Assert.Single(queue);
            mode.AddActionEvent(Edge(), true, false);
            Assert.Equal(2, queue.Count);
        }

        [Fact]
        public void ExclusionRetriesFollowTheSetting()
        {
            using (var devices = new Devices(":body=EXCLUSION_CONTROL_ERROR", ""))
            {
                var mode = Mode(out _);
                var setting = Path.Combine(unit.Config, "OperationSetting.xml");
                // Lowering the retry count from 3 to 1 gives the busy device one request plus one
                // retry, while the free device answers at once.
                File.WriteAllText(setting, File.ReadAllText(setting).Replace(">3<", ">1<"));
                Field("operation").SetValue(mode, Operation.LoadConfigFile(setting));
                var exec = typeof(NormalMode).GetMethod("ExecCommand", BindingFlags.NonPublic | BindingFlags.Instance);
                var busy = new DeviceController("127.0.0.1", "", "", devices.Ports[0].ToString(), 1);
                exec.Invoke(mode, new object[] { busy, "/io" });
                Assert.Equal(2, devices.Paths(devices.Ports[0]).Count);
                var free = new DeviceController("127.0.0.1", "", "", devices.Ports[1].ToString(), 2);
                exec.Invoke(mode, new object[] { free, "/io" });
                Assert.Single(devices.Paths(devices.Ports[1]));
                var log = (List<ConnectionLog>)Field("deviceLog").GetValue(mode);
                // Newest first: the free device's 200 comes before the busy device's exclusion
                // error 50.
                Assert.Equal(new[] { 200, 50 }, log.Select(l => l.ErrorNo));
            }
        }

        [Fact]
        public void LogsSaveAndLoad()
        {
            // A missing file yields an empty list.
            var events = EventLog.CreateLogList(unit.Config + "missing.xml");
            for (int i = 0; i < 105; i++)
            {
                EventLog.AddLogList(ref events, i % 4 + 1, EventLog.EventType.InputPortFallingEdge);
            }
            EventLog.AddLogList(ref events, 3, EventLog.EventType.OutputPortOpen);
            // 106 additions are capped at 100, dropping the oldest. After reload, the last
            // addition comes first with its display message.
            Assert.Equal(100, events.Count);
            EventLog.SaveLogFile(unit.Config + "SensorsLog.xml", ref events);
            var loadedEvents = EventLog.CreateLogList(unit.Config + "SensorsLog.xml");
            Assert.Equal(100, loadedEvents.Count);
            Assert.Equal((3, EventLog.EventType.OutputPortOpen, "センサー03出力（オフ）"), (loadedEvents[0].UnitNo, loadedEvents[0].EventName, loadedEvents[0].Message));

            // The two identical Siren additions share one entry, and the newer Light entry comes
            // first, so the reload holds two entries.
            var devices = ConnectionLog.CreateLogList(unit.Config + "DeviceLog.xml");
            ConnectionLog.AddLogList(ref devices, 2, "Siren", 50);
            ConnectionLog.AddLogList(ref devices, 2, "Siren", 50);
            ConnectionLog.AddLogList(ref devices, 1, "Light", 200);
            ConnectionLog.SaveLogFile(unit.Config + "DeviceLog.xml", ref devices);
            var loaded = ConnectionLog.CreateLogList(unit.Config + "DeviceLog.xml");
            Assert.Equal(new[] { "1 Light 200", "2 Siren 50" }, loaded.Select(l => $"{l.UnitNo} {l.UnitName} {l.ErrorNo}"));
        }
    }
}

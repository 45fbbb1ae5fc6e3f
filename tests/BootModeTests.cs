/*
 * End-to-end and state-level tests for the start-up switcher. BootModeTests power a test unit on
 * with key combinations held, check that the matching mode name appears, and follow each mode
 * until it prints its finishing text and "MainEnd.". One of them shows a FACTORY file on the USB
 * media overriding the held keys. MaintenanceStateTests call the self-test's private state
 * handlers directly through reflection. They check each prompt by reading the emulated display's
 * private second line, and the next state from what the handler returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PiLib.Accessor;
using StartUpSwitcher;
using Xunit;

namespace Tests
{
    public class BootModeTests
    {
        /// <summary>Starts the switcher with keys held at power-on; they are let go once a mode is chosen.</summary>
        static Unit PowerOn(string mode, params int[] held)
        {
            var unit = StartUpSwitcherTests.Switcher();
            unit.Hold(held);
            unit.Start("StartUpSwitcher.exe");
            unit.WaitFor(mode);
            unit.Hold();
            // the mode's key scan sees the release before any key is pressed
            System.Threading.Thread.Sleep(500);
            return unit;
        }

        static void RunsToItsEnd(Unit unit, string title, string done)
        {
            unit.WaitFor(title);
            unit.WaitFor(done);
            // StartUpMain has returned. (Mono now and then leaves the process hanging in its own
            // shutdown, with no managed code left running, so the exit itself is not awaited.)
            unit.WaitFor("MainEnd.");
        }

        [Fact]
        public void InitializePatternRunsFactorySetting()
        {
            // Keys 0, 6 and 8 held together select the factory-setting mode.
            using (var unit = PowerOn("FactorySettingMode", 0, 6, 8))
            {
                RunsToItsEnd(unit, "ｺｳｼﾞｮｳｼｮｷｶﾓｰﾄﾞ", "ｺｳｼﾞｮｳｼｮｷｶ      ");
            }
        }

        [Fact]
        public void CalibrationPatternSavesTheCurrentReadingsAsCentres()
        {
            using (var unit = PowerOn("CalibrationMode", 0, 5, 8))
            {
                // Each of the four converters must have a centre inside its own 1024-wide band,
                // for example 2048 to 3071 for channel 2, with minimum and maximum saved as 8 and
                // 4087.
                RunsToItsEnd(unit, "ｷｬﾘﾌﾞﾚｰｼｮﾝﾓｰﾄﾞ", "ｷｬﾘﾌﾞﾚｰｼｮﾝ      ");
                var converters = XDocument.Load(unit.Config + "Calibration.xml").Root.Elements("AdConverter").ToList();
                Assert.Equal(4, converters.Count);
                for (int channel = 0; channel < 4; channel++)
                {
                    Assert.InRange(int.Parse(converters[channel].Element("CenterValue").Value), 1024 * channel, 1024 * channel + 1023);
                    Assert.Equal("8", converters[channel].Element("MinValue").Value);
                    Assert.Equal("4087", converters[channel].Element("MaxValue").Value);
                }
            }
        }

        [Fact]
        public void PasswordResetPatternRunsUserReset()
        {
            // Keys 2, 5 and 10 select the user reset.
            using (var unit = PowerOn("InitUserMode", 2, 5, 10))
            {
                RunsToItsEnd(unit, "ﾕｰｻﾞｰｼｮｷｶﾓｰﾄﾞ", "ﾕｰｻﾞｰｼｮｷｶ       ");
            }
        }

        [Fact]
        public void AdCheckPatternShowsReadingsAndTheLastKey()
        {
            using (var unit = PowerOn("AdCheckMode", 0, 1, 2))
            {
                unit.WaitFor("1:");
                // The key pressed after the readings appear is shown at the end of the line with
                // readings 3 and 4, so the pattern expects 9 there.
                unit.Keys(9);
                unit.WaitForMatch(@"^3: *-?\d+ 4: *-?\d+  9$");
            }
        }

        [Fact]
        public void FactoryCheckPatternStartsTheSelfTest()
        {
            using (var unit = PowerOn("MaintenanceMode", 2, 4, 10))
            {
                unit.WaitFor("ﾒﾝﾃﾅﾝｽﾓｰﾄﾞ");
                unit.WaitFor("[1] ｦﾆｭｳﾘｮｸ");
                // a wrong key leaves the prompt as it is
                unit.Keys(Key.Digit[2]);
                unit.Keys(Key.Digit[1]);
                // After 1, the prompt moves to [2] and nothing further has been asked yet, so keys
                // are taken one at a time in order.
                unit.WaitFor("[2] ｦﾆｭｳﾘｮｸ");
                Assert.DoesNotContain("[3] ｦﾆｭｳﾘｮｸ", unit.Printed);
                // The remaining digits 2 to 9 and 0, then each function key, complete the key
                // check, after which the joystick prompt "[>]" appears.
                unit.Keys(Key.Number("234567890"));
                unit.Keys(Key.Clear, Key.Custom, Key.Camera, Key.Move, Key.Set, Key.Far, Key.Near, Key.AutoFocus);
                unit.WaitFor("ｶﾝﾘｮｳ");
                unit.WaitFor("[>]");
            }
        }

        [Fact]
        public void FactoryFileWinsOverTheKeys()
        {
            using (var unit = StartUpSwitcherTests.Switcher())
            {
                // the FACTORY file goes in the folder that holds the certification scripts
                var folder = unit.Root + "media/usb0/" + Path.GetDirectoryName(StartUpSwitcherTests.CertificationScript);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "FACTORY"), "");
                // These are the factory-setting keys, yet the file makes the switcher start
                // maintenance mode instead.
                unit.Hold(0, 6, 8);
                unit.Start("StartUpSwitcher.exe");
                unit.WaitFor("MaintenanceMode");
            }
        }
    }

    /// <summary>The self-test's states after the key check, driven with the events its handlers take.</summary>
    public class MaintenanceStateTests
    {
        readonly MaintenanceMode mode;
        readonly ACM1602NI_drv display;

        public MaintenanceStateTests()
        {
            I2CDeviceAccessor bus = null;
            display = new ACM1602NI_drv(PiMode.Emulator, ref bus);
            var keys = new KeyMatrix();
            var joystick = new Joystick(ref bus);
            mode = new MaintenanceMode(null, ref keys, ref display, ref joystick);
            // Sets the private actionTimeoutTimer field directly so that it holds a timer when the
            // handlers are called outside the mode's normal run.
            Field(mode, "actionTimeoutTimer").SetValue(mode, new System.Timers.Timer(1000));
        }

        static FieldInfo Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        string Line2 => (string)Field(display, "secondLine").GetValue(display);
        /// <summary>
        /// Arrow is the second byte of the display's raw second-line data, the character drawn
        /// right after "[".
        /// </summary>
        byte Arrow => ((byte[])Field(display, "secondLineData").GetValue(display))[1];

        string Step(string state, EventName name, object data = null)
        {
            var handler = typeof(MaintenanceMode).GetMethod(state, BindingFlags.NonPublic | BindingFlags.Instance);
            // Each handler takes one EventData and returns the delegate of the next state, so that
            // delegate's method name is the state the mode moves to.
            var next = (Delegate)handler.Invoke(mode, new object[] { new EventData { Name = name, data = data } });
            return next.Method.Name;
        }

        [Fact]
        public void JoystickThenLcdCheckThenExit()
        {
            Assert.Equal("StateAdCheckAction", Step("StateAdCheckMessageAction", EventName.TimerEventActionDisplay));
            Assert.Equal("[>]             ", Line2);
            Assert.Equal(0x7E, Arrow);
            var moves = new[] { new[] { 250, 0, 0 }, new[] { -250, 0, 0 }, new[] { 0, 250, 0 }, new[] { 0, -250, 0 }, new[] { 0, 0, 250 } };
            var prompts = new[] { "[<]", "[^]", "[v]", "[TELE]", "[WIDE]" };
            // a move on the wrong axis is not the one asked for
            Assert.Equal("StateAdCheckAction", Step("StateAdCheckAction", EventName.EventPTZ, new[] { 0, 250, 0 }));
            Assert.Equal("[>]             ", Line2);
            for (int i = 0; i < moves.Length; i++)
            {
                // Each correct move brings the next prompt, from [<] through [WIDE]; the final
                // zoom of -250 then leaves the joystick check.
                Assert.Equal("StateAdCheckAction", Step("StateAdCheckAction", EventName.EventPTZ, moves[i]));
                Assert.StartsWith(prompts[i], Line2);
                if (i == 2)
                {
                    Assert.Equal(0x07, Arrow);
                }
            }
            Assert.Equal("StateLcdCheckMessageAction", Step("StateAdCheckAction", EventName.EventPTZ, new[] { 0, 0, -250 }));

            Assert.Equal("StateLcdCheckAction", Step("StateLcdCheckMessageAction", EventName.TimerEventActionDisplay));
            Assert.Equal("ｶｲｼ:[ｶﾒﾗ]       ", Line2);
            // In the LCD check, Clear keeps the state and each Camera press moves on. The first
            // press makes the arrow byte 0xFF, the second blanks the line, and the third returns
            // ExitAction.
            Assert.Equal("StateLcdCheckAction", Step("StateLcdCheckAction", EventName.KeyEventClear));
            Assert.Equal("StateLcdCheckAction", Step("StateLcdCheckAction", EventName.KeyEventCamera));
            Assert.Equal(0xFF, Arrow);
            Assert.Equal("StateLcdCheckAction", Step("StateLcdCheckAction", EventName.KeyEventCamera));
            Assert.Equal(new string(' ', 16), Line2);
            Assert.Equal("ExitAction", Step("StateLcdCheckAction", EventName.KeyEventCamera));
            Assert.Equal("ExitAction", Step("ExitAction", EventName.TimerEventActionDisplay));
            // ExitAction stays the current state on its timer event and clears the private
            // isRunning flag.
            Assert.False((bool)Field(mode, "isRunning").GetValue(mode));
        }

        [Fact]
        public void JoystickCountsOnlyStrictlyPast243()
        {
            var check = typeof(MaintenanceMode).GetMethod("isEffectiveValue", BindingFlags.NonPublic | BindingFlags.Instance);
            bool Effective(params int[] value) => (bool)check.Invoke(mode, new object[] { value });
            // isEffectiveValue needs at least one axis beyond 243 in magnitude: 243 and -243 fail,
            // while 244 or -244 passes on any axis.
            Assert.False(Effective(243, -243, 0));
            Assert.True(Effective(244, 0, 0));
            Assert.True(Effective(0, -244, 0));
            Assert.True(Effective(0, 0, 244));
            Assert.False(Effective(0, 0, -243));
        }
    }
}

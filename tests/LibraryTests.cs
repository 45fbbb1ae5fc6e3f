/*
 * Tests library classes from PiLib.Accessor inside the test process. It covers the sysfs GPIO
 * helper against a fake tree under a temp root, and the XML display text and calibration files. It
 * also runs the display driver in emulator mode with the console captured, and emulated input
 * arrays built with a null bus. The assembly attribute turns off parallel test runs, because these
 * tests change process-wide state such as the GPIO root path and Console.Out.
 */
using System;
using System.IO;
using System.Reflection;
using PiLib.Accessor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PiGpioHelperTests
    {
        [Fact]
        public void PinsGoThroughSysfsUnderTheRoot()
        {
            // Fake sysfs tree under a fresh temp folder, so no real pins are touched.
            var root = Run.TempDir();
            var gpio = Path.Combine(root, "sys", "class", "gpio");
            Directory.CreateDirectory(gpio);
            // Empty export and unexport files let the test read back exactly what the helper
            // writes.
            File.WriteAllText(Path.Combine(gpio, "export"), "");
            File.WriteAllText(Path.Combine(gpio, "unexport"), "");
            // The existing gpio5 folder makes pin 5 count as exported.
            Directory.CreateDirectory(Path.Combine(gpio, "gpio5"));
            // Two lines in the value file; the GetValue check below expects 0, the first.
            File.WriteAllText(Path.Combine(gpio, "gpio5", "value"), "0\n1\n");
            PiGpioHelper.SetSystemPath(root);
            try
            {
                // an exported pin is not exported again
                PiGpioHelper.Open(5);
                Assert.Equal("", File.ReadAllText(Path.Combine(gpio, "export")));
                // only the first line counts
                Assert.Equal(0, PiGpioHelper.GetValue(5));

                PiGpioHelper.SetDirection(5, GpioDirection.Out);
                PiGpioHelper.SetValue(5, 1);
                // The direction file did not exist before, so SetDirection creates it.
                Assert.Equal("out", File.ReadAllText(Path.Combine(gpio, "gpio5", "direction")));
                // SetValue replaced the two-line value file with a bare "1", with no newline.
                Assert.Equal("1", File.ReadAllText(Path.Combine(gpio, "gpio5", "value")));
                PiGpioHelper.SetDirection(5, GpioDirection.In);
                Assert.Equal("in", File.ReadAllText(Path.Combine(gpio, "gpio5", "direction")));

                // a missing pin folder means the pin is exported first
                Assert.Throws<DirectoryNotFoundException>(() => PiGpioHelper.SetValue(7, 1));
                // "7" was written to export before the throw, because no gpio7 folder ever appears
                // in the fake tree; the file holds only "7", so each write replaces its content.
                Assert.Equal("7", File.ReadAllText(Path.Combine(gpio, "export")));
                PiGpioHelper.Close(5);
                Assert.Equal("5", File.ReadAllText(Path.Combine(gpio, "unexport")));
            }
            finally
            {
                // The root path is static, so it is reset to "/" for code that runs after this
                // test.
                PiGpioHelper.SetSystemPath("/");
            }
        }
    }

    public class DisplayTextTests
    {
        [Fact]
        public void LoadKeepsEntriesBeforeADuplicateAndDefaultsMissingFields()
        {
            // TempDir returns a path ending in a separator, so the file lands inside that folder.
            var file = Run.TempDir() + "DisplayText.xml";
            File.WriteAllText(file, "<DisplayTextList>"
                + "<DisplayText><DisplayId>A</DisplayId><ButtonNo>3</ButtonNo><Line1>one</Line1><Line2>two</Line2><Note>n</Note></DisplayText>"
                + "<DisplayText><DisplayId>B</DisplayId><ButtonNo>x</ButtonNo></DisplayText>"
                + "<DisplayText><DisplayId>A</DisplayId></DisplayText>"
                + "<DisplayText><DisplayId>C</DisplayId></DisplayText>"
                + "</DisplayTextList>");
            var texts = DisplayText.CreateCameraDictionary(file);
            // Loading stops at the second "A", so "C" after it is missing too.
            Assert.Equal(new[] { "A", "B" }, texts.Keys);
            Assert.Equal("one", texts["A"].FirstLineStr);
            Assert.Equal(3, texts["A"].ButtonNo);
            // "x" is not a number and yields -1; B has no Note, and its NoteTag defaults to "1".
            Assert.Equal(-1, texts["B"].ButtonNo);
            Assert.Equal("1", texts["B"].NoteTag);

            DisplayText.Save(file, texts);
            // A round trip through Save keeps Line2.
            Assert.Equal("two", DisplayText.CreateCameraDictionary(file)["A"].SecondLineStr);
            // A missing file gives an empty dictionary, not an exception.
            Assert.Empty(DisplayText.CreateCameraDictionary(file + ".missing"));
        }
    }

    public class DisplayTests
    {
        [Fact]
        public void BlinkPhaseBlanksTheAreaOfTheTextNowShown()
        {
            I2CDeviceAccessor bus = null;
            var shown = new StringWriter();
            var console = Console.Out;
            // The emulator draws to the console, so Console.Out is swapped and then restored in
            // finally.
            Console.SetOut(shown);
            try
            {
                var lcd = new ACM1602NI_drv(PiMode.Emulator, ref bus);
                lcd.DrawDisplay(new DisplayText("id", 0, "ABCDEFGH", "12345678", ""));
                lcd.UpdateCharData(0, 0, (byte)'Z');
                lcd.SetBlinkArea(ACM1602NI_drv.LineNo.Line1, 2, 3, 500);
                // the phase DisplayMain flips on each pass
                typeof(ACM1602NI_drv).GetField("blinkState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lcd, true);
                lcd.RedrawDisplay();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.EndsWith("ZB  EFGH\n12345678\n", shown.ToString().Replace("\r", ""));
        }
    }

    public class JoystickTests
    {
        [Fact]
        public void CalibrationSavesLiveCentresAndLoadsBack()
        {
            I2CDeviceAccessor bus = null;
            var joystick = new Joystick(ref bus);
            var file = Run.TempDir() + "Calibration.xml";
            // Saves the live readings of the emulated converters as their centres.
            joystick.SaveCalibration(file);

            var saved = System.Xml.Linq.XDocument.Load(file).Root.Elements("AdConverter");
            int channel = 0;
            foreach (var converter in saved)
            {
                Assert.Equal(channel.ToString(), converter.Attribute("id").Value);
                // Every channel saves the same fixed limits, 8 and 4087.
                Assert.Equal("8", converter.Element("MinValue").Value);
                Assert.Equal("4087", converter.Element("MaxValue").Value);
                // the emulated converter reads channel i in 1024*i..1024*i+1023
                int centre = int.Parse(converter.Element("CenterValue").Value);
                Assert.InRange(centre, 1024 * channel, 1024 * channel + 1023);
                channel++;
            }
            // Exactly four converters, ids 0 to 3.
            Assert.Equal(4, channel);

            File.WriteAllText(file, "<CalibrationList><AdConverter id=\"1\"><MinValue>1</MinValue><CenterValue>2</CenterValue><MaxValue>3</MaxValue></AdConverter></CalibrationList>");
            // Each inner array is the default for one channel in the order min, centre, max;
            // channel 0, absent from the file, keeps its default, and channel 1 takes 1, 2, 3.
            var loaded = Calibration.LoadCalibration(file, new[] { new[] { 7, 7, 7 }, new[] { 7, 7, 7 } });
            Assert.Equal(new[] { 7, 7, 7 }, loaded[0]);
            Assert.Equal(new[] { 1, 2, 3 }, loaded[1]);
        }
    }

    public class EmulatedInputArrayTests
    {
        [Fact]
        public void ExpanderArraysReadAllReleasedOffTheDevice()
        {
            I2CDeviceAccessor bus = null;
            var inputs = new GpioInputArray(ref bus, new byte[] { 0x20, 0x21 });
            // Two expander addresses give 64 inputs, 32 each; with no device every input reads
            // true.
            Assert.Equal(64, inputs.GetState().Count);
            Assert.DoesNotContain(false, inputs.GetState());

            var io = new GpioInputOutputArray(ref bus);
            Assert.Equal(16, io.GetState().Count);
            // Two bytes written with a null bus must not throw.
            io.WriteOutPort(new byte[] { 1, 2 });
        }
    }
}

/*
 * Drives a two-line character LCD over I2C, or the console when the mode is Emulator. The public
 * setters only store byte arrays, set or clear the blink flag and cancel the pending wait.
 * DisplayMain is the long-running loop that resends the setup commands and writes both lines,
 * alternating normal and blanked copies while blinking. Every bus write is two bytes to one device
 * address: a prefix byte, then one command or character byte.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PiLib.Accessor
{
    public class ACM1602NI_drv
    {
        #region private member
        //Commanddef
        private static readonly byte dispSlaveAddr = 0x50;
        /// <summary>
        /// devCommand goes before the setup, cursor and CGRAM address bytes; devSendData goes
        /// before each character byte.
        /// </summary>
        private static readonly byte devCommand = 0x00;
        private static readonly byte devSendData = 0x80;
        private static readonly byte[] clearDispCmd = new byte[] { devCommand, 0x01 };
        private static readonly byte[] busConfigCmd = new byte[] { devCommand, 0x38 };
        private static readonly byte[] dispConfigCmd = new byte[] { devCommand, 0x0C };
        private static readonly byte[] entryModeCmd = new byte[] { devCommand, 0x06 };

        public enum LineNo { InvalidLine = -1, Line1, Line2 };

        /// <summary>
        /// Lines are encoded with this code page, so column indexes elsewhere count encoded bytes,
        /// not characters.
        /// </summary>
        private readonly string acm1602Encode = "Shift_JIS";
        private readonly PiMode execMode = PiMode.Drive_I2C;

        private bool isBlinked = false;
        private bool blinkState = false;
        private I2CDeviceAccessor i2cDevice;

        /// <summary>
        /// Delays in milliseconds: 300000 ms per blink phase until SetBlinkArea sets another value,
        /// and 30000 ms between redraws when not blinking.
        /// </summary>
        private int blinkCycle = 300000;
        private readonly int defRedrawCycle = 30000; //10[ms] * 3000

        private string firstLine = "";
        private string secondLine = "";

        private string blinkedFirstLine = "";
        private string blinkedSecondLine = "";

        /// <summary>
        /// Each array starts as one zero byte. Before DrawDisplay or UpdateLineData, a redraw sends
        /// one 0x00 per line and UpdateCharData accepts only left 0.
        /// </summary>
        private byte[] firstLineData = new byte[1];
        private byte[] secondLineData = new byte[1];

        private byte[] blinkedFirstLineData = new byte[1];
        private byte[] blinkedSecondLineData = new byte[1];

        /// <summary>
        /// Setters cancel this source to end DisplayMain's current wait, so a change is drawn at
        /// once.
        /// </summary>
        private CancellationTokenSource blinkTimerSource = new CancellationTokenSource();
        #endregion

        /// <summary>
        /// Clears, configures, then clears again; in emulator mode only the console is cleared.
        /// </summary>
        public ACM1602NI_drv(PiMode mode, ref I2CDeviceAccessor device)
        {
            execMode = mode;
            i2cDevice = device;

            ClearDisplay();
            ResetLcdConfig();

            ClearDisplay();

        }

        /// <summary>
        /// Blocks for 5 ms before each of the three setup commands, and writes only in Drive_I2C
        /// mode.
        /// </summary>
        public void ResetLcdConfig()
        {
            if(execMode == PiMode.Drive_I2C)
            {
                Task.Delay(5).Wait();
                i2cDevice.WriteCommand(dispSlaveAddr, busConfigCmd);

                Task.Delay(5).Wait();
                i2cDevice.WriteCommand(dispSlaveAddr, dispConfigCmd);

                Task.Delay(5).Wait();
                i2cDevice.WriteCommand(dispSlaveAddr, entryModeCmd);
            }
        }

        /// <summary>
        /// Each pass redraws, picks the wait and sleeps only the part the redraw didn't use.
        /// Example: not blinking with a 40 ms redraw gives a 30000 - 40 = 29960 ms delay. A redraw
        /// longer than the wait skips the delay.
        /// </summary>
        public async Task<int> DisplayMain()
        {
            try
            {
                while (true)
                {
                    int sptime = Environment.TickCount;
                    // A fresh source is made before each redraw, so a Cancel from a setter during
                    // the redraw still cuts short the wait that follows it.
                    blinkTimerSource = new CancellationTokenSource();
                    try
                    {
                        RedrawDisplay();
                    }
                    catch (Exception e)
                    {
                        // A failed write is shown and the next pass draws again.
                        Console.WriteLine(e.ToString());
                    }
                    int waittime;
                    if (isBlinked)
                    {
                        // The phase flips after the draw, so the next pass shows the other phase;
                        // true draws the blanked copies.
                        if (blinkState == true)
                            blinkState = false;
                        else
                            blinkState = true;
                        waittime = blinkCycle;
                    }
                    else
                    {
                        waittime = defRedrawCycle;
                    }
                    int ellapsedTime = Environment.TickCount - sptime;
                    if (ellapsedTime < waittime)
                    {

                        // A Cancel makes Task.Delay throw, and the empty catch turns that into an
                        // early next pass.
                        try
                        {
                            int dly = waittime - ellapsedTime;
                            await Task.Delay(dly, blinkTimerSource.Token);
                        }
                        catch{}
                    }
                }
            }
            catch
            {
                Console.WriteLine("time");
            }
            return 0;
        }

        public void ClearDisplay()
        {
            if(execMode == PiMode.Emulator)
            {
                Console.Clear();
            }
            else
            {
                i2cDevice.WriteCommand(dispSlaveAddr, clearDispCmd);
            }
        }
        /// <summary>
        /// Both strings must be non-null to encode. The blinked copies get the same bytes, so any
        /// blink area is dropped along with the blink flag.
        /// </summary>
        public void DrawDisplay(DisplayText message)
        {
            firstLineData = Encoding.GetEncoding(acm1602Encode).GetBytes(message.FirstLineStr);
            blinkedFirstLineData = Encoding.GetEncoding(acm1602Encode).GetBytes(message.FirstLineStr);
            secondLineData = Encoding.GetEncoding(acm1602Encode).GetBytes(message.SecondLineStr);
            blinkedSecondLineData = Encoding.GetEncoding(acm1602Encode).GetBytes(message.SecondLineStr);

            firstLine = string.Copy(message.FirstLineStr);
            secondLine = string.Copy(message.SecondLineStr);
            blinkedFirstLine = string.Copy(message.FirstLineStr);
            blinkedSecondLine = string.Copy(message.SecondLineStr);
            isBlinked = false;
            blinkTimerSource.Cancel(false);
        }
        /// <summary>
        /// A null argument leaves that line unchanged. A non-null array is kept by reference as
        /// both the normal and the blinked data, so later edits by the caller show at the next
        /// redraw.
        /// </summary>
        public void UpdateLineData(byte[] message1, byte[] message2)
        {
            if(message1 != null)
            {
                firstLineData = message1;
                blinkedFirstLineData = message1;
            }
            if(message2 != null)
            {
                secondLineData = message2;
                blinkedSecondLineData = message2;
            }
            isBlinked = false;
            blinkTimerSource.Cancel(false);
        }
        /// <summary>
        /// top 0 selects the first line and any other value the second; left must index inside the
        /// current byte array. Only the normal array is written, though after UpdateLineData the
        /// blinked data is that same array.
        /// </summary>
        public void UpdateCharData(int left, int top, byte data)
        {
            if(top == 0)
            {
                firstLineData[left] = data;
            }
            else
            {
                secondLineData[left] = data;
            }
            isBlinked = false;
            blinkTimerSource.Cancel(false);
        }
        /// <summary>
        /// The address byte is 0x80 + left on top 0 and 0xC0 + left otherwise, so left 3 on the
        /// second line sends 0xC3.
        /// </summary>
        private void SetCursor(int left, int top)
        {
            if(execMode == PiMode.Emulator)
            {
                Console.SetCursorPosition(left, top);
                return;
            }
            byte addr = 0x00;
            if (top == 0)
            {
                addr = (byte)(0x80 + left);
            }
            else
            { 
                addr = (byte)(0xC0 + left); 
            }
            byte[] cmd = new byte[] { devCommand, addr };
            i2cDevice.WriteCommand(dispSlaveAddr, cmd);
        }
        /// <summary>
        /// Sends exactly strData's bytes, one write each, with no padding. Emulator mode decodes
        /// them back and prints one console line.
        /// </summary>
        private void DrawLine(LineNo line, byte[] strData)
        {
            if (line == LineNo.Line1)
            {
                SetCursor(0, 0);
            }
            else
            {
                SetCursor(0, 1);
            }
            if(execMode == PiMode.Emulator)
            {
                Console.WriteLine(Encoding.GetEncoding(acm1602Encode).GetString(strData));
                    return;
            }
            byte[] cmd = new byte[2] { devSendData, 0x00 };
            foreach (byte oneData in strData)
            { 
                cmd[1] = oneData;
                i2cDevice.WriteCommand(dispSlaveAddr, cmd);
            }
        }
        public void RedrawDisplay()
        {
            ResetLcdConfig();

            if (isBlinked)
            {
                if (blinkState)
                {
                    DrawLine(LineNo.Line1, blinkedFirstLineData);
                    DrawLine(LineNo.Line2, blinkedSecondLineData);
                }
                else
                {
                    DrawLine(LineNo.Line1, firstLineData);
                    DrawLine(LineNo.Line2, secondLineData);
                }
            }
            else
            {
                DrawLine(LineNo.Line1, firstLineData);
                DrawLine(LineNo.Line2, secondLineData);
            }
        }

        /// <summary>
        /// startPosi..endPosi is inclusive and must lie within the encoded line. The blinked copy
        /// is rebuilt from the line's current data each call, with blanks over the area. blinkTime
        /// becomes the length of each blink phase in milliseconds.
        /// </summary>
        public void SetBlinkArea(LineNo line, int startPosi, int endPosi, int blinkTime)
        {
            // InvalidLine stops blinking, but blinkCycle is still overwritten below.
            if(LineNo.InvalidLine == line)
            {
                isBlinked = false;
            }
            else if (line == LineNo.Line1)
            {
                isBlinked = true;
                // Example: ABCDEFG with startPosi 2 and endPosi 4 gives AB, three blanks, then FG.
                // A blank area set earlier on the other line stays until DrawDisplay or
                // UpdateLineData replaces it, so both lines can blink.
                blinkedFirstLineData = (byte[])firstLineData.Clone();
                for (int i = startPosi; i <= endPosi; i++)
                {
                    blinkedFirstLineData[i] = 0x20;
                }
                blinkedFirstLine = Encoding.GetEncoding(acm1602Encode).GetString(blinkedFirstLineData);
            }
            else
            {
                isBlinked = true;
                blinkedSecondLineData = (byte[])secondLineData.Clone();
                for (int i = startPosi; i <= endPosi; i++)
                {
                    blinkedSecondLineData[i] = 0x20;
                }
                blinkedSecondLine = Encoding.GetEncoding(acm1602Encode).GetString(blinkedSecondLineData);
            }
            blinkCycle = blinkTime;
            blinkTimerSource.Cancel(false);
        }
        /// <summary>
        /// Skipped in emulator mode and for ramNo 8 or more. The address command is 0x40 + ramNo *
        /// 8 (ramNo 3 gives 0x58), then each charData byte is sent as its own data write.
        /// </summary>
        public void SetCGRAM(int ramNo, byte[] charData)
        {
            if (execMode != PiMode.Emulator)
            {
                if (ramNo < 8)
                {
                    byte addr = (byte)(0x40 + (ramNo << 3));
                    byte[] cmd = new byte[] {devCommand, addr };
                    i2cDevice.WriteCommand(dispSlaveAddr, cmd);

                    byte[] cmd2 = new byte[] { devSendData, 0x00 };
                    foreach (byte oneData in charData)
                    {
                        cmd2[1] = oneData;
                        i2cDevice.WriteCommand(dispSlaveAddr, cmd2);
                    }
                }
            }
        }

    }
}

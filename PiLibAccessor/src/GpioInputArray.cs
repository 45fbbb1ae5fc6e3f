/*
 * Polls a row of 32-input boards over I2C and reports input changes through one delegate. Ports
 * are numbered by joining each board's values in address order, so with 32 values per board the
 * second board's first input is port 32. GpioArrayMain is the long-running scan loop and keeps the
 * last two scans to decide when to send edge events. EnableChatteringRemoval may be called while
 * the loop runs and takes effect from the next scan.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PiLib.Accessor
{
    public class GpioInputArray
    {
        public enum GpioState { invalid, FallingEdge, RisingEdge, StateHi, StateLo }
        public enum ScanMode { ModeLevel, ModeEdge }
        public struct GpioEvent
        {
            /// <summary>
            /// Index into the list built by GetState.
            /// </summary>
            public int port;
            public GpioState State;
        }

        public delegate void GpioArrayDelegate(GpioEvent gpioEv);
        private GpioArrayDelegate  gpioDelegate;

        #region private member
        private const bool Hi = true;
        private const bool Lo = false;
        private bool chatteringRemoval = false;
        private readonly bool isActiveState = false;
        private List<IGpioInputArray> gpioArray;

        private List<ScanMode> scanMode;

        private int portScanCycle = 200; //[ms]

        private byte[] GpioArrayDevice_Addr = { 0x20, 0x21, 0x22 };
        #endregion
        /// <summary>
        /// Creates one driver per address and starts every port in edge mode. scanMode holds 32
        /// entries per board, so each board's ReadValue must give at most 32 values or the scan
        /// indexes past it.
        /// </summary>
        public GpioInputArray(ref I2CDeviceAccessor device)
        {
            PiMode mode = PiGpioHelper.IsRasberryPi() ? PiMode.Drive_I2C : PiMode.Emulator;
            gpioArray = new List<IGpioInputArray>();
            foreach(byte devAddr in GpioArrayDevice_Addr)
            {
                gpioArray.Add(new MPC_RAS32_drv(mode, ref device, devAddr));
            }

            scanMode = new List<ScanMode>();
            for (int i = 0; i < (32 * GpioArrayDevice_Addr.Length); i++)
            {
                scanMode.Add(ScanMode.ModeEdge);
            }
        }
        /// <summary>
        /// Same as the default constructor, but with caller-chosen addresses; an empty list gives
        /// no ports.
        /// </summary>
        public GpioInputArray(ref I2CDeviceAccessor device, byte[] i2cIdList)
        {
            PiMode mode = PiGpioHelper.IsRasberryPi() ? PiMode.Drive_I2C : PiMode.Emulator;
            gpioArray = new List<IGpioInputArray>();
            int gpioArraySize = 32 * i2cIdList.Length;
            foreach (byte devAddr in i2cIdList)
            {
                gpioArray.Add(new MPC_RAS32_drv(mode, ref device, devAddr));
            }

            scanMode = new List<ScanMode>();
            for (int i = 0; i < gpioArraySize; i++)
            {
                scanMode.Add(ScanMode.ModeEdge);
            }
        }
        /// <summary>
        /// Reads every board in list order and appends their values. A read failure on any board
        /// propagates to the caller.
        /// </summary>
        public List<bool> GetState()
        {
            List<bool> retList = new List<bool>();
            foreach(IGpioInputArray port in gpioArray)
            {
                foreach(bool state in port.ReadValue())
                {
                    retList.Add(state);
                }
            }
            return retList;
        }
        public void SetDelegate(GpioArrayDelegate method)
        {
            gpioDelegate = method;
        }
        /// <summary>
        /// Turning debounce on shortens the scan interval to 100 ms; turning it off restores 200
        /// ms.
        /// </summary>
        public void EnableChatteringRemoval(bool enable)
        {
            chatteringRemoval = enable;
            if (enable)
            {
                portScanCycle = 100;
            }
            else
            {
                portScanCycle = 200;
            }
        }

        public async Task<int> GpioArrayMain()
        {
            try
            {
                // bakup is the previous scan and bakup2 the scan before (with debounce off, the
                // previous scan as well). Both start as released (Hi).
                List<bool> bakup = new List<bool>();
                List<bool> bakup2 = new List<bool>();
                //初期
                foreach(var port in gpioArray)
                {
                    int size = port.GetArraySize();
                    for(int i = 0; i < size; i++)
                    {
                        bakup.Add(!Lo);
                    }
                }
                bakup2 = new List<bool>(bakup);
                // The first read happens one scan cycle after the loop starts.
                await Task.Delay(portScanCycle);
                while (true)
                {
                    int sptime = Environment.TickCount;
                    List<bool> state;
                    try
                    {
                        state = GetState();
                    }
                    catch (Exception ex)
                    {
                        // A failed read counts as no change, and scanning goes on.
                        Console.WriteLine(ex.Message);
                        state = bakup;
                    }
                    for(int i =0; i< state.Count; i++)
                    {
                        // With debounce on, a port that differs from the previous scan is only
                        // logged, and it is reported on the next scan if the change holds. History
                        // H, L, L leaves bakup L, equal to the new L, and bakup2 H, which differs,
                        // so a FallingEdge is sent.
                        if (chatteringRemoval && bakup[i] != state[i])
                        {//chattering
                            Console.WriteLine($"port{i} : change state({Environment.TickCount})");
                        }
                        else if (scanMode[i] == ScanMode.ModeEdge)
                        {
                            // With debounce off, bakup2 is the previous scan, so H then L sends a
                            // FallingEdge on the first scan that reads L.
                            if(bakup2[i] != state[i])
                            {
                                Console.WriteLine($"port{i} : send event({Environment.TickCount})");
                                // true maps to RisingEdge and false to FallingEdge; with Hi as the
                                // idle level, a FallingEdge marks a port going Lo.
                                GpioEvent ev = new GpioEvent { port = i, State = state[i] ? GpioState.RisingEdge : GpioState.FallingEdge };
                                gpioDelegate?.Invoke(ev);
                            }
                        }
                        else
                        {
                            if(isActiveState == state[i])
                            {
                                GpioEvent ev = new GpioEvent { port = i, State = state[i] ? GpioState.StateHi : GpioState.StateLo };
                                gpioDelegate?.Invoke(ev);
                            }
                            else if(bakup2[i] != state[i])
                            {
                                if (isActiveState != state[i])
                                {
                                    GpioEvent ev = new GpioEvent { port = i, State = state[i] ? GpioState.StateHi : GpioState.StateLo };
                                    gpioDelegate?.Invoke(ev);
                                }
                            }
                        }
                    }
                    // The history shifts by one scan. The lists are kept by reference. Without
                    // debounce, edges are judged against the previous scan only.
                    bakup2 = chatteringRemoval ? bakup : state;
                    bakup = state;
                    // Sleeps the rest of portScanCycle, which is read fresh on each pass.
                    int ellapsedTime = Environment.TickCount - sptime;
                    if (ellapsedTime < portScanCycle)
                    {

                        try
                        {
                            await Task.Delay(portScanCycle - ellapsedTime);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return 0;
        }
    }
}

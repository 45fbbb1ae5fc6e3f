/*
 * Polls one 32-input board at I2C address 0x27 every 100 ms and turns its inputs into pan, tilt,
 * zoom and focus calls for four cameras, eight inputs each. MainLoop is the long-running task.
 * Callers register the two delegates with SetDelegate, either before or while it runs. An input
 * counts as active when it reads Lo.
 */
using System;
using System.Threading.Tasks;

namespace PiLib.Accessor
{
    public class CrossKeyPad
    {
        public enum FocusState { ForcusStop, ForcusFar, ForcusNear };

        public delegate void ptzControllerDelegate(int cameraNo, int[] value);
        public delegate void forcusControllerDelegate(int cameraNo, FocusState state);
        private ptzControllerDelegate ptzDelegate;
        private forcusControllerDelegate forcusDelegate;
        #region private member
        private IGpioInputArray gpioUnit;
        private const bool Hi = true;
        private const bool Lo = false;
        private readonly bool isActiveState = false;
        private readonly int portScanCycle = 100; //[ms]
        private readonly int maxCamera = 4; 

        private readonly byte SraveAddr = 0x27;
        private int speedValue = 1;

        #endregion
        /// <summary>
        /// Uses the I2C driver on a Raspberry Pi and emulator mode elsewhere.
        /// </summary>
        public CrossKeyPad(ref I2CDeviceAccessor device)
        {
            PiMode mode = PiGpioHelper.IsRasberryPi() ? PiMode.Drive_I2C : PiMode.Emulator;
            gpioUnit = new MPC_RAS32_drv(mode, ref device, SraveAddr);
        }
        public void SetDelegate(ptzControllerDelegate method)
        {
            ptzDelegate = method;
        }
        public void SetDelegate(forcusControllerDelegate method)
        {
            forcusDelegate = method;
        }

        public async Task<int> MainLoop()
        {
            try
            {
                // Holds the previous scan, all Hi at the start; it is used only to spot a focus
                // input going inactive.
                bool[] bakup = { Hi, Hi, Hi, Hi, Hi, Hi, Hi, Hi,
                                Hi, Hi, Hi, Hi, Hi, Hi, Hi, Hi,
                                Hi, Hi, Hi, Hi, Hi, Hi, Hi, Hi,
                                Hi, Hi, Hi, Hi, Hi, Hi, Hi, Hi };

                await Task.Delay(portScanCycle);
                while (true)
                {
                    int sptime = Environment.TickCount;
                    // ReadValue must return at least 32 values. A read failure reaches the outer
                    // catch and ends the loop.
                    bool[] crStates = gpioUnit.ReadValue();
                    for (int camera = 0; camera < maxCamera; camera++)
                    {
                        int[] ptzValue = new int[3];
                        // Camera n uses inputs n*8 to n*8+7, in the order pan up and down, tilt up
                        // and down, zoom up and down, focus far and near; camera 2's pan uses
                        // indexes 16 and 17. When both inputs of a pair are active, the first one
                        // wins.
                        if (isActiveState == crStates[0 + (camera * 8)])
                        {//pan Up
                            ptzValue[0] = speedValue;
                        }
                        else if (isActiveState == crStates[1 + (camera * 8)])
                        {//pan Down
                            ptzValue[0] = -speedValue;
                        }
                        if (isActiveState == crStates[2 + (camera * 8)])
                        {//tilt Up
                            ptzValue[1] = speedValue;
                        }
                        else if (isActiveState == crStates[3 + (camera * 8)])
                        {//tilt Down
                            ptzValue[1] = -speedValue;
                        }
                        if (isActiveState == crStates[4 + (camera * 8)])
                        {//zoom Up
                            ptzValue[2] = speedValue;
                        }
                        else if (isActiveState == crStates[5 + (camera * 8)])
                        {//zoom Down
                            ptzValue[2] = -speedValue;
                        }

                        // Called for every camera on every scan, with all zeros when nothing is
                        // active.
                        ptzDelegate?.Invoke(camera, ptzValue);


                        // Far or near is sent on every scan while it is held. Stop is sent once,
                        // on the scan where neither is active but one of the two differs from the
                        // previous scan, as on a release.
                        if (isActiveState == crStates[6 + (camera * 8)])
                        {
                            forcusDelegate?.Invoke(camera, FocusState.ForcusFar);
                        }
                        else if (isActiveState == crStates[7 + (camera * 8)])
                        {
                            forcusDelegate?.Invoke(camera, FocusState.ForcusNear);
                        }
                        else if ((bakup[6 + (camera * 8)] != crStates[6 + (camera * 8)])
                                || (bakup[7 + (camera * 8)] != crStates[7 + (camera * 8)]))
                        {
                            forcusDelegate?.Invoke(camera, FocusState.ForcusStop);
                        }
                    }
                    bakup = crStates;
                    // Sleeps the rest of the 100 ms so that scans start at a steady rate.
                    int ellapsedTime = Environment.TickCount - sptime;
                    if (ellapsedTime < portScanCycle)
                    {

                        try
                        {
                            await Task.Delay(portScanCycle - ellapsedTime);
                        }
                        catch
                        {
                        }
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

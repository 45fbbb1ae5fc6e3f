/*
 * Builds Axis camera HTTP paths and queries for the shared CameraController. These cover pan, tilt
 * and zoom moves scaled from the ±256 range to ±100, preset moves and saves, autofocus and
 * relative focus steps, and output port actions. Commands it has no path for return an empty
 * string. CameraController treats that as unsupported in FocusStop and the menu-action paths.
 */
using System;

namespace CameraController
{
    class CameraControllerAxis : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }

        /// <summary>
        /// Matched against CustomCommand.Maker before a menu action is built.
        /// </summary>
        public string Maker { get; }

        private readonly string moveCameraPtzUri = "/axis-cgi/com/ptz.cgi?continuouspantiltmove={0},{1}&continuouszoommove={2}";
        private readonly string movePresetUri = "/axis-cgi/com/ptz.cgi?gotoserverpresetno={0}&speed=100";
        private readonly string moveHomePosition = "/axis-cgi/com/ptz.cgi?move=home";
        private readonly string setPresetUri = "/axis-cgi/com/ptzconfig.cgi?setserverpresetno={0}";
        private readonly string autoFocusUri = "/axis-cgi/com/ptz.cgi?autofocus=on";
        private readonly string focusNearUri = "/axis-cgi/com/ptz.cgi?rfocus=-500";
        private readonly string focusFarUri = "/axis-cgi/com/ptz.cgi?rfocus=500";

        public CameraControllerAxis(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            Maker = "Axis";
        }

        public string GetUri_AutoFocus()
        {
            return autoFocusUri;
        }

        public string GetUri_FocusFar()
        {
            return focusFarUri;
        }

        public string GetUri_FocusNear()
        {
            return focusNearUri;
        }

        public string GetUri_FocusStop()
        {
            return "";
        }

        /// <summary>
        /// Preset 0 goes to the home position; any other number goes to that server preset at speed
        /// 100, with no range check.
        /// </summary>
        public string GetUri_MovePresetPosition(int presetNumber)
        {
            string pathAndQuery;
            if (presetNumber == 0)
            {
                pathAndQuery = this.moveHomePosition;
            }
            else
            {
                pathAndQuery = string.Format(movePresetUri, presetNumber);
            }
            return pathAndQuery;
        }

        /// <summary>
        /// Four fixed action names map to output port 1 or 2. Any other name, including an empty
        /// one, yields an empty path. The deactivate strings end in a single backslash after C#
        /// escaping.
        /// </summary>
        public string GetUri_MenuAction(string action)
        {
            string pathAndQuery = "";
            if (action.Equals("Port1Active"))
            {
                pathAndQuery = "/axis-cgi/io/port.cgi?action=1:/";
            }
            else if (action.Equals("Port1Deactive"))
            {
                pathAndQuery = "/axis-cgi/io/port.cgi?action=1:\\";
            }
            else if (action.Equals("Port2Active"))
            {
                pathAndQuery = "/axis-cgi/io/port.cgi?action=2:/";
            }
            else if (action.Equals("Port2Deactive"))
            {
                pathAndQuery = "/axis-cgi/io/port.cgi?action=2:\\";
            }
            return pathAndQuery;
        }

        /// <summary>
        /// Inversion negates pan or tilt before scaling; zoom is never inverted. Integer division
        /// truncates toward zero, so pan 128 becomes 50, tilt -255 becomes -99, and 256 becomes
        /// 100.
        /// </summary>
        public string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            if (PanInversion)
            {
                panSpeed = panSpeed * -1;
            }
            if (TiltInversion)
            {
                tiltSpeed = tiltSpeed * -1;
            }
            var moveLeftRightCameraPtz = panSpeed * 100 / 256;
            var moveUpDownCameraPtz = tiltSpeed * 100 / 256;
            var moveWideTeleCameraPtz = zoomSpeed * 100 / 256;
            return string.Format(moveCameraPtzUri, moveLeftRightCameraPtz, moveUpDownCameraPtz, moveWideTeleCameraPtz);
        }

        public string GetUri_SetPresetPosition(int presetNumber)
        {
            var pathAndQuery = string.Format(setPresetUri, presetNumber); 
            // Preset 1 is the only number saved with home=yes added.
            if (presetNumber == 1)
            {
                pathAndQuery += "&home=yes";
            }
            return pathAndQuery;
        }

        public string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            return "";
        }

        public string GetUri_Aux(int ch, bool isOpen)
        {
            return "";
        }
        /// <summary>
        /// Treated as milliseconds, since CameraController passes it to Task.Delay between repeated
        /// stop requests.
        /// </summary>
        public int GetInterval()
        {
            return 100;
        }

        public int GetInterval_Focus()
        {
            return 100;
        }

        /// <summary>
        /// Uses the same scaling as GetUri_MovePtz but without inversion. The speed array must hold
        /// at least three values, and a new array is returned.
        /// </summary>
        public int[] GetPtzSpeed(int[] speed)
        {
            return new int[] { speed[0] * 100 / 256, speed[1] * 100 / 256, speed[2] * 100 / 256 };
        }
    }
}

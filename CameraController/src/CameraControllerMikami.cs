/*
 * Builds the camctrl.cgi and presetctrl.cgi paths for a Mikami camera. Continuous moves are
 * stateful because the camera cannot pan/tilt and zoom at the same time. The first non-stop call
 * after a stop latches curMode to either zoom or pan/tilt. The mode holds until a call turns out
 * to be a stop, and the other kind of input is ignored meanwhile. Pan/tilt moves are snapped to
 * one of eight directions using a 22.5° threshold. The mode is instance state, so each camera
 * needs its own instance and its calls must arrive in order.
 */
using System;
using System.Linq;

namespace CameraController
{
    internal class CameraControllerMikami : ICameraControllCgi
    {
        /// <summary>
        /// tan(22.5°) scaled by 1000 and truncated. It is compared with integer slopes that are
        /// also scaled by 1000.
        /// </summary>
        private readonly int tan_22_5_x1000 = 414;
        private enum PTZMode
        {
            StopPtz = 0,
            MovePt,
            MoveZoom
        }
        /// <summary>
        /// Stays StopPtz until a move starts, and returns to it whenever a stop path is produced.
        /// </summary>
        private PTZMode curMode = PTZMode.StopPtz;

        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker { get; }
        public int GetInterval()
        {
            // 標準
            return 80;
        }

        public int GetInterval_Focus()
        {
            // フォーカスは連続指示
            return 0;
        }

        public int[] GetPtzSpeed(int[] speed)
        {
            // Maps ±256 input to ±127 for pan/tilt and ±8 for zoom, truncating toward zero. For
            // example, zoom 100 gives 800/256 = 3.
            return new int[] { speed[0] * 127 / 256, speed[1] * 127 / 256, speed[2] * 8 / 256 };
        }

        public string GetUri_AutoFocus()
        {
            return "/cgi-bin/camctrl.cgi?AUTO=1";
        }
        public string GetUri_FocusFar()
        {
            return "/cgi-bin/camctrl.cgi?FAR=4&TIMEOUT=0";
        }
        public string GetUri_FocusNear()
        {
            return "/cgi-bin/camctrl.cgi?NEAR=4&TIMEOUT=0";
        }
        public string GetUri_FocusStop()
        {
            return "/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0";
        }
        public string GetUri_MenuAction(string action)
        {
            var uri = "";
            if (action.Equals("Wiper"))
            {
                uri = "/cgi-bin/camctrl.cgi?WIPER";
            }
            else if (action.Equals("LampOff"))
            {
                uri = "/cgi-bin/camctrl.cgi?LAMP=0";
            }
            else if (action.Equals("LampOn"))
            {
                uri = "/cgi-bin/camctrl.cgi?LAMP=1";
            }
            else if (action.Equals("AutoLamp"))
            {   // マニュアルではmod.1となっているが、mod.2が正しい
                uri = "/cgi-bin/camctrl.cgi?LAMP=2";
            }
            return uri;
        }
        public string GetUri_MovePresetPosition(int presetNumber)
        {
            var uri = "";
            if (presetNumber == 0)
            {
                uri = "/cgi-bin/camctrl.cgi?HOME";
            }
            else
            {
                // SPEED=255 and DZ=0 are fixed. Preset 0 uses the HOME command instead.
                uri = string.Format("/cgi-bin/presetctrl.cgi?GO&POSITION={0}&SPEED=255&DZ=0", presetNumber);
            }
            return uri;
        }
        public string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            if (PanInversion)
            {
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }
            // Inversion is applied before conversion, so both the raw and converted values below
            // carry the inverted signs.
            var convSpeed = GetPtzSpeed(new int[] { panSpeed, tiltSpeed, zoomSpeed });

            var uri = "";
            // 停止
            if (convSpeed[0] == 0 && convSpeed[1] == 0 && convSpeed[2] == 0)
            {
                // A stop is decided on converted values, so raw speeds of 2 or less (for example
                // pan 1 → 127/256 = 0) count as stop.
                uri = "/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0";
                curMode = PTZMode.StopPtz;

            }
            else
            {
                // パンチルトとズームは同時に制御できない仕様があるため、クリック時のズーム・パンチルトの優勢で判断する。
                int panAbs = Math.Abs(panSpeed);
                int tiltAbs = Math.Abs(tiltSpeed);
                int zoomAbs = Math.Abs(zoomSpeed);

                if (curMode == PTZMode.StopPtz)
                {
                    // The mode is chosen from raw magnitudes. Zoom must be strictly larger than
                    // both pan and tilt, and a tie goes to pan/tilt.
                    if (zoomAbs > panAbs && zoomAbs > tiltAbs)
                    {
                        curMode = PTZMode.MoveZoom;
                    }
                    else
                    {
                        curMode = PTZMode.MovePt;
                    }
                }
                // 以下、CurModeで制御
                Console.WriteLine(string.Format("Mode : {0}", curMode));
                // In zoom mode, pan and tilt are ignored. A zoom that converts to 0 sends STOP and
                // clears the mode even if pan or tilt is still non-zero.
                if (curMode == PTZMode.MoveZoom)
                {
                    if (convSpeed[2] > 0)
                    {
                        uri = string.Format("/cgi-bin/camctrl.cgi?TELE={0}&TIMEOUT=0", convSpeed[2]);
                    }
                    else if (convSpeed[2] < 0)
                    {
                        uri = string.Format("/cgi-bin/camctrl.cgi?WIDE={0}&TIMEOUT=0", convSpeed[2] * -1);
                    }
                    else
                    {
                        uri = "/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0";
                        curMode = PTZMode.StopPtz;
                    }
                }
                else
                {
                    // Int32.MaxValue stands in for an infinite slope when the divisor is zero. So
                    // pan 0 always falls into the vertical case, and tilt 0 falls into the
                    // horizontal case.
                    int slope = Int32.MaxValue;
                    if (panAbs != 0)
                    {
                        slope = tiltAbs * 1000 / panAbs;
                    }
                    int slopeRev = Int32.MaxValue;
                    if (tiltAbs != 0)
                    {
                        slopeRev = panAbs * 1000 / tiltAbs;
                    }
                    int direction = 0;
                    string horizon = "";
                    string vertical = "";
                    // The horizontal test uses <= and the vertical test uses <, so an exact 414
                    // counts as horizontal. For example, pan 200 and tilt 50 give slope 250 and
                    // "RIGHT=99" (200*127/256 = 99).
                    if (slope <= tan_22_5_x1000)
                    {
                        direction = Math.Abs(convSpeed[0]);
                        if (convSpeed[0] > 0)
                        {
                            horizon = "RIGHT";
                        }
                        else if (convSpeed[0] < 0)
                        {
                            horizon = "LEFT";
                        }
                    }
                    else if (slopeRev < tan_22_5_x1000)
                    {
                        direction = Math.Abs(convSpeed[1]);
                        if (convSpeed[1] > 0)
                        {
                            vertical = "UP";
                        }
                        else if (convSpeed[1] < 0)
                        {
                            vertical = "DOWN";
                        }
                    }
                    else
                    {
                        // Diagonal case, for example pan 100 and tilt 100 give slope 1000 both
                        // ways and "RIGHTUP=49". The speed is the larger converted axis, and the
                        // names come from the raw signs.
                        direction = Math.Max(Math.Abs(convSpeed[0]), Math.Abs(convSpeed[1]));
                        if (panSpeed > 0)
                        {
                            horizon = "RIGHT";
                        }
                        else if (panSpeed < 0)
                        {
                            horizon = "LEFT";
                        }
                        if (tiltSpeed > 0)
                        {
                            vertical = "UP";
                        }
                        else if (tiltSpeed < 0)
                        {
                            vertical = "DOWN";
                        }
                    }
                    // A direction of 0 (such as a horizontal case whose converted pan truncated to
                    // 0) is sent as STOP and clears the mode.
                    if (direction > 0)
                    {
                        uri = string.Format("/cgi-bin/camctrl.cgi?{0}{1}={2}&TIMEOUT=0", horizon, vertical, direction);
                    }
                    else
                    {
                        uri = "/cgi-bin/camctrl.cgi?STOP&TIMEOUT=0";
                        curMode = PTZMode.StopPtz;
                    }
                }
            }
            return uri;
        }
        public string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            return "";
        }

        public string GetUri_Aux(int ch, bool isOpen)
        {
            return "";
        }
        public string GetUri_SetPresetPosition(int presetNumber)
        {
            // Preset 0 has no special case here, unlike the move request, which maps it to HOME.
            return string.Format("/cgi-bin/presetctrl.cgi?SET&POSITION={0}", presetNumber);
        }

        public CameraControllerMikami(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            Maker = "Mikami";
        }
    }
}

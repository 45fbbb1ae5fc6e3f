/*
 * Builds the query paths for a JVC camera's /api/param interface. Each speed is scaled and its
 * sign chosen before formatting. A continuous move always carries pan, tilt and zoom sub-queries
 * together, and each is set to start or stop. Focus near and far start a motion that
 * GetUri_FocusStop ends. No path here includes the channel, and one-shot and aux moves have no
 * request (empty string).
 */
using System;

namespace CameraController
{
    internal class CameraControllerJvc : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker { get; }
        /// <summary>
        /// Template for the three sub-queries that GetUri_MovePtz joins with "&amp;".
        /// </summary>
        readonly string moveCameraPtzUri = $"/api/param?{{0}}&{{1}}&{{2}}";
        readonly string movePresetUri = $"/api/param?camera.position({{0}}).status=goto";
        readonly string moveHomePosition = $"/api/param?camera.position(0).status=goto";
        readonly string setPresetUri = $"/api/param?camera.position({{0}}).status=save";
        readonly string autoFocusUri = $"/api/param?camera.focus=op_auto";
        readonly string focusNearUri = $"/api/param?camera.focus=manual&camera.focus.mode=near&camera.focus.status=start";
        readonly string focusFarUri = $"/api/param?camera.focus=manual&camera.focus.mode=far&camera.focus.status=start";
        readonly string focusStopUri = $"/api/param?camera.focus.status=stop";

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
            return focusStopUri;
        }
        public string GetUri_MovePresetPosition(int presetNumber)
        {
            // JVCの仕様。ホームポジションで通信エラーにならないようにする
            string uri;
            // Preset 0 is routed to the fixed home-position path instead of the formatted
            // template.
            if(presetNumber == 0)
            {
                uri = moveHomePosition;
            }
            else
            {
                uri = string.Format(movePresetUri, presetNumber);
            }
            return uri;
        }
        public string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // Pan, Tilt反転オプション対応
            if (PanInversion)
            {
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }

            // Pan is negated and all axes are scaled from a ±256 range to ±100, truncating toward
            // zero. For example, panSpeed 128 gives 128*-100/256 = -50, and raw magnitudes of 2 or
            // less give 0 (stop).
            var pan = panSpeed * -100 / 256;    // 左右反転
            var tilt = tiltSpeed * 100 / 256;
            var zoom = zoomSpeed * 100 / 256;

            string panParam, tiltParam, zoomParam;
            if (pan == 0)
            {
                panParam = "camera.motion.pan.status=stop";
            }
            else if (pan < 0)
            {
                // A negative pan value, which comes from a positive panSpeed after the negation
                // above, moves right at the positive speed. So panSpeed 128 gives
                // mode=right&speed=50.
                var tmp = pan * -1;
                panParam = $"camera.motion.pan.mode=right&camera.motion.pan.speed={tmp}&camera.motion.pan.status=start";
            }
            else
            {
                panParam = $"camera.motion.pan.mode=left&camera.motion.pan.speed={pan}&camera.motion.pan.status=start";
            }
            if (tilt == 0)
            {
                tiltParam = $"camera.motion.tilt.status=stop";
            }
            else if (tilt < 0)
            {
                var tmp = tilt * -1;
                tiltParam = $"camera.motion.tilt.mode=down&camera.motion.tilt.speed={tmp}&camera.motion.tilt.status=start";
            }
            else
            {
                tiltParam = $"camera.motion.tilt.mode=up&camera.motion.tilt.speed={tilt}&camera.motion.tilt.status=start";
            }
            if (zoom == 0)
            {
                zoomParam = $"camera.motion.zoom.status=stop";
            }
            else if (zoom < 0)
            {
                var tmp = zoom * -1;
                zoomParam = $"camera.motion.zoom.mode=out&camera.motion.zoom.speed={tmp}&camera.motion.zoom.status=start";
            }
            else
            {
                zoomParam = $"camera.motion.zoom.mode=in&camera.motion.zoom.speed={zoom}&camera.motion.zoom.status=start";
            }

            return String.Format(moveCameraPtzUri, panParam, tiltParam, zoomParam);
        }
        /// <summary>
        /// Unlike the move request, preset 0 has no special case and is saved as position(0).
        /// </summary>
        public string GetUri_SetPresetPosition(int presetNumber)
        {
            return string.Format(setPresetUri, presetNumber);
        }
        public string GetUri_MenuAction(string action)
        {
            // Exact, case-sensitive matches. Anything else, including the stop and port actions
            // that other controllers may not know, returns an empty path.
            var uri = "";
            if (action.Equals("AutoPan"))
            {
                uri = "/api/param?camera.motion.auto_pan.status=start";
            }
            else if (action.Equals("StopAutoPan"))
            {
                uri = "/api/param?camera.motion.auto_pan.status=stop";
            }
            else if (action.Equals("Port1Active"))
            {
                // duration=0 is sent with make (the Active actions) or break (the Deactive
                // actions) on output pin 1 or 2.
                uri = "/api/param?peripheral.output_pin.pin(1).duration=0&peripheral.output_pin.pin(1).status=make";
            }
            else if (action.Equals("Port1Deactive"))
            {
                uri = "/api/param?peripheral.output_pin.pin(1).duration=0&peripheral.output_pin.pin(1).status=break";
            }
            else if (action.Equals("Port2Active"))
            {
                uri = "/api/param?peripheral.output_pin.pin(2).duration=0&peripheral.output_pin.pin(2).status=make";
            }
            else if (action.Equals("Port2Deactive"))
            {
                uri = "/api/param?peripheral.output_pin.pin(2).duration=0&peripheral.output_pin.pin(2).status=break";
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

        public int GetInterval()
        {
            // 標準
            return 200;
        }

        /// <summary>
        /// Zero, because focus is sent as a start with an explicit stop rather than as repeated
        /// pulses.
        /// </summary>
        public int GetInterval_Focus()
        {
            // フォーカスは連続指示
            return 0;
        }

        public int[] GetPtzSpeed(int[] speed)
        {
            // Uses the same scaling and pan negation as GetUri_MovePtz but without inversion. It
            // needs at least three elements.
            return new int[] { speed[0] * -100 / 256, speed[1] * 100 / 256, speed[2] * 100 / 256 };
        }

        public CameraControllerJvc(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            Maker = "Jvc";
        }
    }
}

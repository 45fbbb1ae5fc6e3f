/*
 * Builds Sony CGI request paths (path and query only, with no host) for pan/tilt/zoom moves,
 * presets and focus. GetUri_MovePtz flips the pan and tilt signs when the inversion flags are set,
 * scales all three speeds through GetPtzSpeed, and formats them into the continuous-move path.
 * Commands that have no Sony path here return an empty string, and both send intervals are a fixed
 * 100.
 */
namespace CameraController
{
    /// <summary>
    /// Sony CGI。速度 -256～256 を -100～100 に変換する
    /// </summary>
    internal class CameraControllerSony : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker { get; }

        private readonly string moveCameraPtzUri = "/command/ptzf.cgi?ContinuousPanTiltZoom={0},{1},{2}";
        private readonly string movePresetUri = "/command/presetposition.cgi?PresetCall={0}";
        /// <summary>
        /// The preset number fills both placeholders, so preset 3 is saved under the name Preset3.
        /// </summary>
        private readonly string setPresetUri = "/command/presetposition.cgi?PresetSet={0},Preset{0}";
        private readonly string autoFocusUri = "/command/camera.cgi?FocusMode=auto";
        private readonly string focusFarUri = "/command/ptzf.cgi?Move=far,8";
        private readonly string focusNearUri = "/command/ptzf.cgi?Move=near,8";
        private readonly string focusStopUri = "/command/ptzf.cgi?Move=stop,focus";

        public CameraControllerSony(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            // Maker has no setter, so this constructor is the only place it gets a value.
            Maker = "Sony";
        }

        public string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // Pan, Tilt反転オプション対応
            if (PanInversion)
            {
                // Inversion happens before scaling, so a pan of 256 with PanInversion set is sent
                // as -100.
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }
            var speed = GetPtzSpeed(new int[] { panSpeed, tiltSpeed, zoomSpeed });
            return string.Format(moveCameraPtzUri, speed[0], speed[1], speed[2]);
        }
        public string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed) { return ""; }
        public string GetUri_MovePresetPosition(int presetNumber) { return string.Format(movePresetUri, presetNumber); }
        public string GetUri_SetPresetPosition(int presetNumber) { return string.Format(setPresetUri, presetNumber); }
        public string GetUri_AutoFocus() { return autoFocusUri; }
        public string GetUri_FocusFar() { return focusFarUri; }
        public string GetUri_FocusNear() { return focusNearUri; }
        public string GetUri_FocusStop() { return focusStopUri; }
        public string GetUri_MenuAction(string action) { return ""; }
        public string GetUri_Aux(int ch, bool isOpen) { return ""; }
        public int GetInterval() { return 100; }
        public int GetInterval_Focus() { return 100; }
        /// <summary>
        /// Takes pan, tilt and zoom from indexes 0 to 2 and returns a new array. Integer division
        /// truncates toward zero, so 128 gives 12800/256 = 50 and -255 gives -25500/256 = -99; only
        /// ±256 reaches ±100.
        /// </summary>
        public int[] GetPtzSpeed(int[] speed)
        {
            return new int[] { speed[0] * 100 / 256, speed[1] * 100 / 256, speed[2] * 100 / 256 };
        }
    }
}

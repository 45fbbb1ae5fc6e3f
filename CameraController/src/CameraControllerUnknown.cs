/*
 * Fallback controller for makers with no known commands: every GetUri_ method returns an empty
 * string, both send intervals are 100, and speeds pass through unchanged. Maker has a protected
 * setter so that subclasses such as the Toa controller can set it.
 */
namespace CameraController
{
    /// <summary>
    /// 未知のメーカー用。コマンドを持たない（パスはすべて空）
    /// </summary>
    internal class CameraControllerUnknown : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker { get; protected set; }

        /// <summary>
        /// Only ModelName and Maker get defaults here; the inversion flags and Channel stay false
        /// and 0 until a subclass or caller sets them.
        /// </summary>
        public CameraControllerUnknown()
        {
            ModelName = "";
            Maker = "";
        }

        public string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed) { return ""; }
        public string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed) { return ""; }
        public string GetUri_MovePresetPosition(int presetNumber) { return ""; }
        public string GetUri_SetPresetPosition(int presetNumber) { return ""; }
        public string GetUri_AutoFocus() { return ""; }
        public string GetUri_FocusFar() { return ""; }
        public string GetUri_FocusNear() { return ""; }
        public string GetUri_FocusStop() { return ""; }
        public string GetUri_MenuAction(string action) { return ""; }
        public string GetUri_Aux(int ch, bool isOpen) { return ""; }
        public int GetInterval() { return 100; }
        public int GetInterval_Focus() { return 100; }
        /// <summary>
        /// Returns the same array it receives, not a copy, with no scaling.
        /// </summary>
        public int[] GetPtzSpeed(int[] speed) { return speed; }
    }
}

/*
 * Variant of CameraControllerPanasonic that overrides the continuous move request and drops all
 * menu actions. It reuses the inherited template and ChannelParam.
 */
namespace CameraController
{
    internal class CameraControllerPanasonicIntegrated : CameraControllerPanasonic
    {
        public override string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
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
            // Zoom is divided by 64, truncating toward zero. Pan is sent negated and tilt is sent
            // as is.
            var z = zoomSpeed / 64;
            return string.Format(moveCameraPtzUri, -panSpeed, tiltSpeed, z, ChannelParam);
        }

        public override string GetUri_MenuAction(string action)
        {
            // No menu action has a request for this variant, so every action gives an empty path.
            return "";
        }

        public CameraControllerPanasonicIntegrated(string modelname, bool panInv, bool tiltInv, int ch) : base(modelname, panInv, tiltInv, ch)
        {
            // Set after the base constructor runs, so this value replaces the base class's maker
            // name.
            Maker = "PanasonicIntegrated";
        }
    }
}

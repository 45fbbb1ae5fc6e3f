/*
 * Gives a Toa camera the Unknown controller's empty command set. The base constructor first blanks
 * ModelName and Maker, and this constructor then sets both.
 */
namespace CameraController
{
    /// <summary>
    /// Toaのコマンド仕様はここでは分からないため、CameraControllerUnknownと同じ空のコマンドセットを持つ
    /// </summary>
    internal class CameraControllerToa : CameraControllerUnknown
    {
        public CameraControllerToa(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            Maker = "Toa";
        }
    }
}

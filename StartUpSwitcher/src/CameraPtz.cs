/*
 * Index order of pan, tilt and zoom in three-element joystick value arrays.
 */
namespace StartUpSwitcher
{
    /// <summary>
    /// ジョイスティック値の要素番号
    /// </summary>
    enum CameraPtz
    {
        pan = 0,
        tilt = 1,
        zoom = 2
    }
}

namespace PiLib.Accessor
{
    /// <summary>
    /// 駆動モード
    /// </summary>
    public enum PiMode
    {
        /// <summary>
        /// I2Cバスを開いてデバイスを駆動する
        /// </summary>
        Drive_I2C,
        /// <summary>
        /// エクスポートしたGPIOで駆動する
        /// </summary>
        Export_GPIO,
        /// <summary>
        /// デバイスに触れないエミュレータ（LCDはコンソール、A/Dは乱数）
        /// </summary>
        Emulator
    }

    /// <summary>
    /// キャリブレーション値の要素番号
    /// </summary>
    public enum CalibrationValue
    {
        Minimum = 0,
        Center = 1,
        Maximum = 2
    }
}

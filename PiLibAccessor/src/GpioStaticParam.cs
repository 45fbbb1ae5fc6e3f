namespace PiLib.Accessor
{
    /// <summary>
    /// Shared event, state and mode types for IGpio implementations; GpioPiport uses these in place
    /// of the types nested in GpioInputOutputArray.
    /// </summary>
    public static class GpioStaticParam
    {
        /// <summary>
        /// ポートの変化を通知するデリゲート
        /// </summary>
        /// <param name="gpioEv"></param>
        public delegate void GpioArrayDelegate(GpioEvent gpioEv);

        /// <summary>
        /// ポートの変化を通知する構造体
        /// </summary>
        public struct GpioEvent
        {
            public int port;
            public GpioState State;
        }

        /// <summary>
        /// ポートの変化を通知の通知状態
        /// </summary>
        public enum GpioState
        {
            /// <summary>
            /// Zero is invalid, so a default-initialised GpioEvent never looks like a real edge or
            /// level.
            /// </summary>
            invalid = 0,
            FallingEdge,
            RisingEdge,
            StateHi,
            StateLo
        }

        /// <summary>
        /// ポート走査モード
        /// </summary>
        public enum ScanMode
        {
            /// <summary>
            /// 状態を通知する
            /// </summary>
            ModeLevel,
            /// <summary>
            /// エッジを通知する
            /// </summary>
            ModeEdge
        }
        /// <summary>
        /// HIと送信する時のGPIOの値
        /// </summary>
        public static readonly bool Hi = true;
        /// <summary>
        /// LOと送信する時のGPIOの値
        /// </summary>
        public static readonly bool Lo = false;

    }
}

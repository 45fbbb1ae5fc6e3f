/*
 * Reads a configurable number of analog channels, either over I2C or, in emulator mode, from
 * random numbers, and reports fixed lower and upper input limits. The I2C accessor is supplied by
 * the caller and may be shared. Each channel costs one config-byte write followed by a two-byte
 * read through I2CDeviceAccessor.ReadValue.
 */
using System;


namespace PiLib.Accessor
{
    /// <summary>
    /// ADコンバータ MAX11613EUA アクセッサ
    /// </summary>
    public class MAX11613EUA_drv : AdConverter
    {
        /// <summary>
        /// 駆動モード
        /// </summary>
        private readonly PiMode execMode = PiMode.Drive_I2C;

        /// <summary>
        /// I2Cデータアクセスクラス 本物のI2Cデバイスアクセッサかエミュレータを持つ
        /// </summary>
        private I2CDeviceAccessor i2cDevice;
        /// <summary>
        /// AD変換素子へのスレーブアドレス
        /// </summary>
        private readonly byte adIcSlaveAddr = 0x34;
        /// <summary>
        /// AD変換素子の端子数
        /// </summary>
        private readonly int chCount;

        /// <summary>
        /// エミュレータモードの時に使う乱数発生クラス
        /// </summary>
        private Random rand;

        /// <summary>
        /// 駆動モード、i2Cデバイス、端子数を設定します
        /// </summary>
        /// <param name="mode">駆動モード</param>
        /// <param name="ch">端子数</param>
        /// <param name="device">i2Cデバイス</param>
        public MAX11613EUA_drv(PiMode mode,int ch,ref I2CDeviceAccessor device)
        {
            // mode replaces the field's Drive_I2C default, and any mode other than Emulator takes
            // the I2C path in ReadValue.
            execMode = mode;
            i2cDevice = device;
            chCount = ch;
            //エミュレータの場合はrandを呼び出して準備をする
            if (mode == PiMode.Emulator)
            {
                // rand exists only in emulator mode, and the I2C path never touches it.
                rand = new Random();
            }
        }

        /// <summary>
        /// 現在のAD変換値を返す
        /// </summary>
        /// <returns>現在のAD変換値</returns>
        public int[] ReadValue()
        {
            int[] data = new int[chCount];
            if (execMode == PiMode.Emulator)
            {
                //エミュレータの場合は乱数を使って返す
                //CH毎に、0～1023の乱数にCH番号×1024を加算した値を返す
                for (int i = 0; i < data.Length; i++)
                {
                    // Channel i falls in 1024*i to 1024*i+1023, so with four channels channel 3
                    // yields 3072 to 4095 and no two channels overlap.
                    data[i] = rand.Next(0, 1024) + (1024 * i);
                }
            }
            else
            {

                // The low four bits of the first reply byte form the high part and the second byte
                // the low part, so bytes 0xF3, 0x21 give 3*256+33 = 801, always within 0 to 4095.
                for (int i = 0; i < data.Length; i++)
                {
                    //CH当たりの読出しコンフィグ値 CHはそれぞれコンフィグで指定する
                    byte configValue;
                    // Each channel gets its own config byte, stepping by two: channel 0 sends
                    // 0x61, channel 1 sends 0x63, and channel 3 sends 0x67.
                    configValue = (byte)(0x61 + (i * 2));
                    //AD変換

                    byte[] readValue = i2cDevice.ReadValue(adIcSlaveAddr, configValue, 2);
                    //読み込んだ2バイトを12ビット値に変換する
                    data[i] = (readValue[0] & 0x0F) * 256 + readValue[1];
                }
            }    
            return data;
        }

        /// <summary>
        /// 入力可能な最小値を取得
        /// </summary>
        /// <returns></returns>
        public int GetMinValue()
        {
            // These limits are constants, and Joystick uses them for its dead zone width and its
            // calibration span.
            return 8;
        }
        /// <summary>
        /// 入力可能な最大値を取得
        /// </summary>
        /// <returns></returns>
        public int GetMaxValue()
        {
            return 4087;
        }

    }
}

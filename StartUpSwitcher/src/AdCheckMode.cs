/*
 * Runs a diagnostic screen that shows four A/D readings and the last pressed key on a two-line
 * display. Start launches the display, A/D and key-matrix loops. It registers DrawDispTest as the
 * A/D callback and KeyEventHandler as the key callback, then blocks. The key callback stores the
 * key id in lastKeyId, and the next A/D callback prints it.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using PiLib;
using PiLib.Accessor;

namespace StartUpSwitcher
{
    class AdCheckMode : IMode
    {
        // 使用するデバイス
        private ACM1602NI_drv dispDrv;
        private Joystick adDevice;
        private KeyMatrix keyMap;
        /// <summary>
        /// Last pressed key id, 0 until a key is pressed; written by KeyEventHandler and read by
        /// DrawDispTest.
        /// </summary>
        int lastKeyId = 0;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AdCheckMode(ref KeyMatrix map, ref ACM1602NI_drv disp, ref Joystick joy)
        {
            dispDrv = disp;
            adDevice = joy;
            keyMap = map;
        }

        /// <summary>
        /// 動作開始
        /// </summary>
        public void Start()
        {
            Task dispResult = dispDrv.DisplayMain();
            adDevice.SetDelegate(DrawDispTest);
            Task AdResult = adDevice.AdConvertMain();

            keyMap.SetDelegate(KeyEventHandler);
            Task keyResult = keyMap.KeyMatrixMain();

            // Start never returns; the loop only sleeps in 10-second waits and prints any
            // exception.
            while (true)
            {
                try
                {
                    Task.Delay(10000).Wait();
                }
                catch(Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// A/D変換値の表示
        /// </summary>
        /// <param name="value"></param>
        private void DrawDispTest(int[] value)
        {
            string line1 = string.Format(
                string.Format("1:{0,4} 2:{1,4}   ", value[0], value[1]));
            string line2 = string.Format(
                string.Format("3:{0,4} 4:{1,4} {2,2}", value[2], value[3], lastKeyId));
            DisplayText displayText = new DisplayText("aa", 0, line1, line2, "");
            dispDrv.DrawDisplay(displayText);
        }

        /// <summary>
        /// キー入力
        /// </summary>
        /// <param name="key">入力されたキー</param>
        private void KeyEventHandler(KeyMatrix.KeyEvent key)
        {
            if (key.State == KeyMatrix.KeyState.pressed)
            {
                lastKeyId = key.KeyId;
            }
        }
    }
}

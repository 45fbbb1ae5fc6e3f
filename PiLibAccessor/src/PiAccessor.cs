/*
 * Polls digital inputs on a fixed cycle and turns their changes into port events, in two forms.
 * GpioInputOutputArray reads and writes through I2C expander drivers, while GpioPiport reads and
 * writes Raspberry Pi pins directly. Both scan loops keep the last two readings and can skip a
 * port whose value changed since the previous scan, to filter bounce. In edge mode they report a
 * port that differs from the older reading; in level mode they report the active level on every
 * scan. The loop reads the handler and cycle fields on every pass, so setup changes made while it
 * runs apply from the next pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;

namespace PiLib.Accessor
{
    /// <summary>
    /// MPC-RAS32I/O用入出力制御クラス
    /// </summary>
    public class GpioInputOutputArray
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
        /// イベント通知デリゲート
        /// </summary>
        private GpioArrayDelegate gpioDelegate = null;

        /// <summary>
        /// 走査間隔の基準時間ms
        /// </summary>
        private int scanCycleBase = 200;
        /// <summary>
        /// 走査間隔時間ms
        /// </summary>
        private int portScanCycle = 200;
        /// <summary>
        /// チャタリング除去フラグ 有効なら走査間隔を半分にして検出
        /// </summary>
        private bool chatteringRemoval = false;

        /// <summary>
        /// ポート走査モード
        /// </summary>
        private List<ScanMode> scanMode = null;

        private const bool Hi = true;
        private const bool Lo = false;
        /// <summary>
        /// アクティブ状態
        /// </summary>
        private readonly bool isActiveState = Lo;

        /// <summary>
        /// GPIOデバイス アドレス
        /// </summary>
        private byte[] GpioArrayDevice_Addr = new byte[] { 0x11 };

        /// <summary>
        /// 入力ポート一覧
        /// </summary>
        private List<IGpioInputArray> gpioInputArray = null;
        /// <summary>
        /// 出力ポート一覧
        /// </summary>
        private List<IGpioOutputArray> gpioOutArray = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="device">I2CDeviceAccessor</param>
        public GpioInputOutputArray(ref I2CDeviceAccessor device)
        {
            // Export_GPIO is chosen on a Raspberry Pi and the emulator elsewhere, and that choice
            // goes to every driver.
            PiMode mode = PiGpioHelper.IsRasberryPi() ? PiMode.Export_GPIO : PiMode.Emulator;

            //デバイスアドレスリストを持つ
            gpioInputArray = new List<IGpioInputArray>();
            gpioOutArray = new List<IGpioOutputArray>();
               
            foreach (byte addr in GpioArrayDevice_Addr)
            {
                // Each driver serves as both an input and an output array, so both lists hold the
                // same objects in the same order.
                MPC_RAS32IO_drv drv = new MPC_RAS32IO_drv(mode, ref device, addr);
                gpioInputArray.Add(drv);
                gpioOutArray.Add(drv);
            }

            // There are sixteen entries, all in edge mode, and the scan loop looks up every index
            // GetState returns, so GetState must return at most 16 values.
            scanMode = new List<ScanMode>();
            //入力ポートを全部リスト化（16個固定）
            for (int i = 0; i < 16; i++)
            {
                scanMode.Add(ScanMode.ModeEdge);
            }
            
        }

        /// <summary>
        /// 入力ポートの状態を取得
        /// </summary>
        /// <returns></returns>
        public List<bool> GetState()
        {
            // The values of all input drivers are joined in list order, so port numbers run across
            // drivers: with two 16-input drivers, the second starts at port 16.
            List<bool> data = new List<bool>();
            //アドレスリストをスキャン
            foreach (var inputPort in gpioInputArray)
            {
                //値を追加
                foreach (var value in inputPort.ReadValue())
                {
                    data.Add(value);
                }
            }
            return data;
        }

        /// <summary>
        /// イベント通知デリゲート セット
        /// </summary>
        /// <param name="method"></param>
        public void SetDelegate(GpioArrayDelegate method)
        {
            // Only one handler is kept, so a later call replaces it.
            gpioDelegate = method;
        }
        /// <summary>
        /// 走査周期をセット
        /// </summary>
        /// <param name="cycleTime">ms</param>
        public void SetScanCycle(int cycleTime)
        {
            // Recomputes portScanCycle from the new base while keeping the current debounce
            // setting.
            scanCycleBase = cycleTime;
            EnableChatteringRemoval(chatteringRemoval);
        }
        /// <summary>
        /// チャタリング除去可否を指示
        /// </summary>
        /// <param name="enable"></param>
        public void EnableChatteringRemoval(bool enable)
        {
            chatteringRemoval = enable;

            if (enable)
            {
                // Debouncing halves the cycle, so a base of 200 ms scans every 100 ms; integer
                // division turns 25 into 12.
                portScanCycle = scanCycleBase / 2;
            }
            else
            {
                portScanCycle = scanCycleBase;
            }
        }

        /// <summary>
        /// ボタン スキャン メインタスク
        /// </summary>
        /// <returns></returns>
        public async Task<int> GpioArrayMain()
        {
            try
            {

                List<bool> backup = new List<bool>();
                List<bool> backup2;
                var data = new List<bool>();

                // 初期状態取得は次サイクルに
                // 初回のみ状態が反転したようにみえるので

                //ボタンの個数分保存しておく
                bool sendNo = (Lo);
                // Every port starts as Hi, the opposite of Lo, so an input already Lo at start is
                // reported as a FallingEdge on the first scan that is not skipped.
                foreach (var item in gpioInputArray)
                {
                    int size = item.GetArraySize();
                    for (int widx = 0; widx < size; widx++)
                    {
                        backup.Add(!sendNo);  //押しボタン通知側なのでオンオフ逆に
                    }
                }

                //まずは前回のように初回判定をさせる
                backup2 = new List<bool>(backup);

                // The first read waits one full cycle.
                await Task.Delay(portScanCycle);

                while (true)
                {
                    //処理開始
                    int tick = Environment.TickCount;

                    //現在状態を読み込む
                    try
                    {
                        data = GetState();
                    }
                    catch (Exception e)
                    {
                        // A failed read counts as no change, and scanning goes on.
                        Console.WriteLine(e.Message);
                        data = backup;
                    }

                    //値に異なる値についてイベント処理に送る
                    for (int i = 0; i < data.Count; i++)
                    {
                        //値に差異がない場合確認スルー
                        if (chatteringRemoval)
                        {
                            //チャタリング除去可能な場合 前回より変化でスルー
                            if (backup[i] != data[i])
                            {
                                Console.WriteLine(string.Format("port{0} : change state({1})", i, Environment.TickCount));
                                // A port that changed since the last scan gets neither an edge nor
                                // a level event this pass and is judged again on the next scan.
                                continue;
                            }
                        }

                        //ポートの動作モードに合わせて通知
                        if (scanMode[i] == ScanMode.ModeEdge)
                        {
                            //エッジタイプ
                            if (backup2[i] != data[i])
                            {
                                //通知
                                Console.WriteLine(string.Format("port{0} : send event({1})", i, Environment.TickCount));
                                // Edges are judged against backup2, the value two scans back when
                                // debouncing is on, so a change reported here has been stable for
                                // one full cycle.
                                GpioEvent gpioEv = new GpioEvent { port = i };
                                //エッジなので、変化の方向
                                gpioEv.State = data[i] == Hi ? GpioState.RisingEdge : GpioState.FallingEdge;
                                // Trace with debouncing on, for a pin that falls between scans: at
                                // scan n, data Lo differs from backup Hi, so the port is skipped;
                                // at n+1, backup is Lo and backup2 is still Hi, so FallingEdge is
                                // sent; at n+2, backup2 is Lo and nothing is sent.
                                gpioDelegate?.Invoke(gpioEv);
                            }
                        }
                        else
                        {
                            //レベルタイプ
                            if (isActiveState == data[i])
                            {
                                //通知
                                GpioEvent gpioEv = new GpioEvent { port = i };
                                // With Lo as the active level, every scan that reads Lo sends
                                // StateLo, so a held input repeats the event each cycle.
                                gpioEv.State = data[i] == Hi ? GpioState.StateHi : GpioState.StateLo;
                                gpioDelegate?.Invoke(gpioEv);
                            }
                            else if((backup2[i] != data[i]) && (isActiveState != data[i]))
                            {
                                //非アクティブで変化があれば通知
                                GpioEvent gpioEv = new GpioEvent { port = i };
                                // The return to Hi is sent once, on the scan where it differs from
                                // backup2.
                                gpioEv.State = data[i] == Hi ? GpioState.StateHi : GpioState.StateLo;
                                gpioDelegate?.Invoke(gpioEv);
                            }
                        }
                    }
                    //二世代バックアップ
                    // Without debouncing, edges are judged against the previous scan only.
                    backup2 = chatteringRemoval ? backup : data;
                    // GetState builds a new list each pass, so keeping these references does not
                    // let the next read overwrite the saved generations.
                    backup = data;

                    //所要時間を計測して、サイクルタイムより短ければ休止
                    int diff = Environment.TickCount - tick;
                    // Pacing subtracts the time the pass took, and a pass that ran for the whole
                    // cycle or longer starts the next one at once.
                    if (diff < portScanCycle)
                    {
                        try
                        {
                            await Task.Delay(portScanCycle - diff);
                        }
                        catch 
                        {
                        }
                    }
                }

            }catch (Exception e)
            {
                // Any exception other than a failed read ends the endless loop; the task then
                // completes with 0 and scanning stops for good.
                Console.WriteLine(e.ToString());
            }
            return 0;
        }


        /// <summary>
        /// 出力ポートをアクセス
        /// </summary>
        /// <param name="data">出力データリスト</param>
        public void WriteOutPort(byte[] data)
        {
            // Bytes are taken two per output driver, so driver k gets data[2k] and data[2k+1].
            // With one driver, two bytes give one write; one byte or an empty array writes
            // nothing, and bytes past the last full pair are ignored.
            int i = 0;
            foreach (var outPort in gpioOutArray)
            {
                if (i <= data.Length - 2)
                {
                    outPort.WriteValue(data[i],data[i + 1]);
                }
                i += 2;
            }
        }




    }


    /// <summary>
    /// Uses the same scan-and-notify logic as GpioInputOutputArray, but reads Raspberry Pi pins
    /// directly and uses the types from GpioStaticParam; the default inputs 27, 22, 10 and 9 are
    /// replaced when a list is passed.
    /// </summary>
    public class GpioPiport : IGpio
    {
        byte[] GpioInputPortList = new byte[] { 27,22,10,9 };
        /// <summary>
        /// This list stays empty unless the constructor receives one, and while it is empty
        /// WritePort has no pin to write.
        /// </summary>
        byte[] GpioOutputPortList = new byte[] { };

        private GpioStaticParam.GpioArrayDelegate gpioDelegate = null;
        private int scanCycleBase = 200;
        private int portScanCycle = 200;
        private List<GpioStaticParam.ScanMode> scanMode = null;
        /// <summary>
        /// チャタリング除去フラグ 有効なら走査間隔を半分にして検出
        /// </summary>
        private bool chatteringRemoval = false;
        private readonly bool isActiveState = GpioStaticParam.Lo;

        /// <summary>
        /// コンストラクタ
        /// 使用ポート、入力モードでリスト化する
        /// </summary>
        public GpioPiport(byte[] InputportList, byte[] OutputPortList)
        {
            // A null list keeps the default, while an empty array replaces it with no pins at all.
            if (InputportList != null)
            {
                GpioInputPortList = InputportList;
            }
            if (OutputPortList != null)
            {
                GpioOutputPortList = OutputPortList;
            }

            scanMode = new List<GpioStaticParam.ScanMode>();
            //入力ポートを全部リスト化

            for (int i = 0; i < GpioInputPortList.Length; i++)
            {
                // There is one scan mode per input pin, all edge, so the mode list always matches
                // the count GetState returns.
                scanMode.Add(GpioStaticParam.ScanMode.ModeEdge);
            }

            // Each output pin is set to output and then driven 1 after a 100 ms pause, so
            // construction blocks 100 ms per output pin, or 300 ms for three pins.
            foreach (byte item in GpioOutputPortList)
            {
                //出力IO設定
                PiGpioHelper.SetDirection(item, GpioDirection.Out);
                //間を置かないと最初にＨがでない場合がある
                System.Threading.Thread.Sleep(100);
                //デフォルト Hi
                PiGpioHelper.SetValue(item,1);
            }
        }

        /// <summary>
        /// 入力ポートの状態を取得
        /// </summary>
        /// <returns></returns>
        public List<bool> GetState()
        {
            List<bool> data = new List<bool>();

            //リスト内容をスキャンして返す
            foreach (byte item in GpioInputPortList)
            {
                //1ならHi、それ以外はLo
                bool value = (1 == PiGpioHelper.GetValue(item)) ? GpioStaticParam.Hi:GpioStaticParam.Lo;
                // Any value other than 1 from GetValue counts as Lo.
                data.Add(value);
            }
            return data;
        }


        public void SetDelegate(GpioStaticParam.GpioArrayDelegate method)
        {
            gpioDelegate = method;
        }

        /// <summary>
        /// チャタリング除去可否を指示
        /// </summary>
        /// <param name="enable"></param>
        public void EnableChatteringRemoval(bool enable)
        {
            chatteringRemoval = enable;

            if (enable)
            {
                // The scan cycle becomes half of scanCycleBase, rounded down.
                portScanCycle = scanCycleBase / 2;
            }
            else
            {
                portScanCycle = scanCycleBase;
            }
        }
        /// <summary>
        /// 走査周期をセット
        /// </summary>
        /// <param name="cycleTime">走査周期[msec]</param>
        public void SetScanCycle(int cycleTime)
        {
            scanCycleBase = cycleTime;
            EnableChatteringRemoval(chatteringRemoval);
        }

        /// <summary>
        /// ボタン スキャン メインタスク
        /// </summary>
        /// <returns></returns>
        public async Task<int> GpioArrayMain()
        {
            try
            {

                List<bool> backup = new List<bool>();
                List<bool> backup2;
                var data = new List<bool>();

                // 初期状態取得は次サイクルに
                // 初回のみ状態が反転したようにみえるので
                bool sendNo = (GpioStaticParam.Lo);
                // Initial readings are all Hi, so a pin already Lo at start gives one FallingEdge,
                // one cycle later when debouncing is on.
                for (int i = 0; i < GpioInputPortList.Length; i++)
                {
                    backup.Add(!sendNo);  //押しボタン通知側なのでオンオフ逆に
                }

                //まずは前回のように初回判定をさせる
                backup2 = new List<bool>(backup);

                await Task.Delay(portScanCycle);

                while (true)
                {
                    //処理開始
                    int tick = Environment.TickCount;

                    //現在状態を読み込む
                    try
                    {
                        data = GetState();
                    }
                    catch (Exception e)
                    {
                        // A failed read counts as no change, and scanning goes on.
                        Console.WriteLine(e.Message);
                        data = backup;
                    }

                    //値に異なる値についてイベント処理に送る
                    for (int i = 0; i < data.Count; i++)
                    {
                        //値に差異がない場合確認スルー
                        if (chatteringRemoval)
                        {
                            //チャタリング除去可能な場合 前回より変化でスルー
                            if (backup[i] != data[i])
                            {
                                Console.WriteLine(string.Format("port{0} : change state({1})", i, Environment.TickCount));
                                // An unstable port is skipped for this pass only.
                                continue;
                            }
                        }

                        //ポートの動作モードに合わせて通知
                        if (scanMode[i] == GpioStaticParam.ScanMode.ModeEdge)
                        {
                            //エッジタイプ
                            if (backup2[i] != data[i])
                            {
                                //通知
                                Console.WriteLine(string.Format("port{0} : send event({1})", i, Environment.TickCount));
                                GpioStaticParam.GpioEvent gpioEv = new GpioStaticParam.GpioEvent { port = i };
                                //エッジなので、変化の方向
                                gpioEv.State = data[i] == GpioStaticParam.Hi ? GpioStaticParam.GpioState.RisingEdge : GpioStaticParam.GpioState.FallingEdge;
                                // Without debouncing, backup2 is the previous scan, so an edge is
                                // sent on the first scan that sees it.
                                gpioDelegate?.Invoke(gpioEv);
                            }
                        }
                        else
                        {
                            //レベルタイプ
                            if (isActiveState == data[i])
                            {
                                //通知
                                GpioStaticParam.GpioEvent gpioEv = new GpioStaticParam.GpioEvent { port = i };
                                gpioEv.State = data[i] == GpioStaticParam.Hi ? GpioStaticParam.GpioState.StateHi : GpioStaticParam.GpioState.StateLo;
                                // An active Lo level is sent on every scan for as long as it
                                // lasts.
                                gpioDelegate?.Invoke(gpioEv);
                            }
                            else if ((backup2[i] != data[i]) && (isActiveState != data[i]))
                            {
                                //非アクティブで変化があれば通知
                                GpioStaticParam.GpioEvent gpioEv = new GpioStaticParam.GpioEvent { port = i };
                                gpioEv.State = data[i] == GpioStaticParam.Hi ? GpioStaticParam.GpioState.StateHi : GpioStaticParam.GpioState.StateLo;
                                // Only the change back to Hi is sent, and only once.
                                gpioDelegate?.Invoke(gpioEv);
                            }
                        }
                    }
                    //二世代バックアップ
                    // Without debouncing, edges are judged against the previous scan only.
                    backup2 = chatteringRemoval ? backup : data;
                    backup = data;

                    //所要時間を計測して、サイクルタイムより短ければ休止
                    int diff = Environment.TickCount - tick;
                    if (diff < portScanCycle)
                    {
                        try
                        {
                            await Task.Delay(portScanCycle - diff);
                        }
                        catch
                        {
                            //キャンセル時の例外を無視
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return 0;
        }


        public void WriteOutPort(byte[] data)
        {
        }
        /// <summary>
        /// portNum indexes the output list given to the constructor, so 0 is its first pin. Numbers
        /// at or past the list's length are ignored, and state is passed straight to SetValue.
        /// </summary>
        public void WritePort(int portNum, int state)
        {
            if (portNum >= GpioOutputPortList.Length)
            {
                //範囲外は無視。
                return;
            }
            PiGpioHelper.SetValue(GpioOutputPortList[portNum], state);
        }
    }


}

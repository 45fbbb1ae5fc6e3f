/*
 * Turns two kinds of operator input into events. Joystick polls a four-channel converter every 100
 * ms and maps each reading to a signed speed from -256 to 256 around a calibrated center.
 * KeyMatrix scans a 5 by 4 grid of GPIO lines every 50 ms and turns press changes into pressed,
 * long-press, released and multi-key events. Both run as endless async loops that the caller
 * starts, and each hands its results to a single delegate set beforehand. On non-Unix platforms
 * the key matrix reads the console instead of GPIO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PiLib.Accessor
{
    /// <summary>
    /// アナログスティック ジョイスティック入力クラス
    /// </summary>
    public class Joystick
    {
        /// <summary>
        /// AD変換タスクから通知されるデリゲート
        /// </summary>
        /// <param name="value"></param>
        public delegate void AdConvertDelegate(int[] value);
        
        /// <summary>
        /// AD変換タスクから送出されるエラー通知デリゲート
        /// </summary>
        public delegate void AdConvertErrorDelegate();

        /// <summary>
        /// 送出中のデリゲート
        /// </summary>
        private AdConvertDelegate adDelegate = null;
        /// <summary>
        /// エラー送出中のデリゲート
        /// </summary>
        private AdConvertErrorDelegate adErrorDelegate = null;

        /// <summary>
        /// AD変換スキャン周期ms
        /// </summary>
        private readonly int adScanCycle = 100;
        /// <summary>
        /// AD変換端子数
        /// </summary>
        private readonly int chCount;

        /// <summary>
        /// キャリブレーションデータ配列
        /// 要素番号 Pan:0 Tilt:1 Zoom:2
        /// Minimum 最小値
        /// Center 中央値
        /// Maximum 最大値
        /// </summary>
        private int[][] calibration = new[] { new[] { 0, 2047, 4095 },
                        new[] { 0, 2047, 4095 },
                        new[] { 0, 2047, 4095 },
                                           new[] { 0, 2047, 4095 }};
        /// <summary>
        /// コンバータ 電圧から値への変換クラス
        /// </summary>
        private AdConverter converter;
        /// <summary>
        /// 停止範囲 中央値の±
        /// </summary>
        private int stopArea = 200;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Joystick(ref I2CDeviceAccessor device)
        {

            // Off a Raspberry Pi the converter runs in emulator mode and returns random readings
            // instead of touching the device.
            PiMode mode = PiGpioHelper.IsRasberryPi() ? PiMode.Drive_I2C : PiMode.Emulator;
            chCount = 4;    //ch数は４固定
            // The I2C accessor is only passed through to the converter; the joystick itself talks
            // only to the converter.
            converter = new MAX11613EUA_drv(mode, chCount,ref device);

            //最大最小はMAX11613固定のためハードで設定
            int adMin = converter.GetMinValue();
            int adMax = converter.GetMaxValue();
            // With converter limits 8 and 4087 this is 4079 / 20 = 203 by integer division,
            // applied on both sides of the center.
            stopArea = (adMax - adMin) / 20;    //停止域を20分の1
            //AD変換結果にintを使っているため、補正値用にもintを使うことにした
            for (int i = 0; i < chCount; i++)
            {
                calibration[i][(int)CalibrationValue.Minimum] = adMin;
                // The midpoint of the span: 8 + (4087 - 8) / 2 = 2047; the saved calibration later
                // replaces it.
                calibration[i][(int)CalibrationValue.Center] = adMin + (adMax - adMin) / 2;   //範囲の半分を中央値とする
                calibration[i][(int)CalibrationValue.Maximum] = adMax;

            }
        }

        /// <summary>
        /// キャリブレーションするときに中央値だけ再設定するもの
        /// </summary>
        /// <param name="centerValue">AD変換した中央値</param>
        private void SetCalibrationCenterValue(int[] centerValue)
        {
            // centerValue must hold at least chCount entries, and only the Center column changes.
            for (int i = 0; i < chCount; i++)
            {
                calibration[i][(int)CalibrationValue.Center] = centerValue[i];
            }
        }


        /// <summary>
        /// Speeds are first scaled into 0 to SpeedResolution+1 and then clipped, so the output
        /// spans -256 to 256, with 0 inside the dead zone.
        /// </summary>
        private readonly int SpeedResolution = 256; //速度分解能

        /// <summary>
        /// データを角速度に変換してリターン
        /// 中央値で補正、上限値でクリッピング 
        /// ±256段階
        /// </summary>
        /// <param name="value">入力現在値</param>
        /// <returns></returns>
        private int[] SetPTZSpeed(int[] value)
        {
            // The array always has four slots, and only the first chCount are filled; with chCount
            // fixed at 4 that is every slot.
            int[] angularVelocity = new int[4];

            //停止エリア内は指令なし
            for (int j = 0; j < chCount; j++)
            {
                //プラス方向変位
                if (value[j] < calibration[j][(int)CalibrationValue.Center] - stopArea)
                {
                    // Below center the excess is scaled to 0..257 and clipped to 256. With min 8,
                    // center 2047 and stop 203, a reading of 8 gives (1844 - 8) * 257 / 1836 =
                    // 257, clipped to 256, then negated to -256.
                    angularVelocity[j] = ((calibration[j][(int)CalibrationValue.Center] - stopArea) - value[j]) * (SpeedResolution + 1) / ((calibration[j][(int)CalibrationValue.Center] - stopArea) - calibration[j][(int)CalibrationValue.Minimum]);

                    //上限クリップ
                    if(angularVelocity[j] > SpeedResolution)
                    {
                        // A reading of 1000 with the default columns gives (1844 - 1000) * 257 /
                        // 1836 = 118, which becomes -118 after the sign flip. A reading below
                        // Minimum would exceed 257 and is held at 256.
                        angularVelocity[j] = SpeedResolution;
                    }
                    //方向反転
                    angularVelocity[j] *= (-1);
                } else
                //マイナス方向変位
                if (value[j] > calibration[j][(int)CalibrationValue.Center] + stopArea)
                {
                    // Above center, with max 4087: a reading of 4087 gives (4087 - 2250) * 257 /
                    // 1837 = 257, clipped to 256. A range of zero width here would divide by zero.
                    angularVelocity[j] = (value[j] - (calibration[j][(int)CalibrationValue.Center] + stopArea)) * (SpeedResolution + 1) / (calibration[j][(int)CalibrationValue.Maximum] - (calibration[j][(int)CalibrationValue.Center] + stopArea));
                    //上限クリップ
                    if (angularVelocity[j] > SpeedResolution)
                    {
                        // A reading of 3000 gives (3000 - 2250) * 257 / 1837 = 104, and readings
                        // above Maximum are clipped to 256 as well.
                        angularVelocity[j] = SpeedResolution;
                    }

                }
                else
                {
                    // Readings within stopArea of the center, both edges included, give no motion;
                    // with the default center 2047 that range is 1844 to 2250.
                    angularVelocity[j] = 0;
                }
            }

            // Readings below the center yield negative speeds, and readings above the center yield
            // positive ones.
            return angularVelocity;
        }


        /// <summary>
        /// AD変換データ通知デリゲートを設定
        /// </summary>
        /// <param name="method">メソッド</param>
        public void SetDelegate(AdConvertDelegate method)
        {
            // Only one handler is kept, so a later call replaces it; null silences notifications
            // but does not stop the loop.
            adDelegate = method;
        }

        /// <summary>
        /// デバイス取得エラー通知デリゲート
        /// </summary>
        /// <param name="method">デリゲート</param>
        public void SetErrorDelegate(AdConvertErrorDelegate method)
        {
            // The error handler runs once, when the scan loop ends on an exception.
            adErrorDelegate = method;
        }

        /// <summary>
        /// AD変換スキャンタスク
        /// </summary>
        /// <returns></returns>
        public async Task<int> AdConvertMain()
        {
            // Any exception from the converter, the speed mapping or the handler ends the endless
            // loop. It is printed, the error handler runs, and the task completes with 0, so
            // scanning does not resume by itself.
            try
            {

                while (true)
                {
                    //処理開始
                    int tick = Environment.TickCount;

                    //アナログ読み込み
                    int[] readValue = converter.ReadValue();
                    //角速度に変換
                    int[] value = SetPTZSpeed(readValue);
                    //通知
                    adDelegate?.Invoke(value);
                    //所要時間を計測して、サイクルタイムより短ければ休止
                    int diff = Environment.TickCount - tick;
                    // Pacing subtracts the time the read and notify took, so a cycle starts about
                    // every 100 ms; a cycle that took 100 ms or more starts the next one at once.
                    if (diff < adScanCycle)
                    {
                        try
                        {
                            // Exceptions from the delay are swallowed here so they cannot end the
                            // scan loop.
                            await Task.Delay(adScanCycle - diff);
                        }
                        catch
                        {
                        }
                    }
                }
            } catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                adErrorDelegate?.Invoke();
            }
            return 0;
        }

        /// <summary>
        /// キャリブレーションを読み込み
        /// </summary>
        /// <param name="configName">xmlキャリブレーションファイル名</param>
        public void LoadCalibration(string configName)
        {
            //読み込んではめ込み
            calibration = Calibration.LoadCalibration(configName, calibration);

            // Only rows 0 to 2 are printed, labelled Pan, Tilt and Zoom; the fourth row is not
            // shown.
            Console.WriteLine("LoadCalibration");
            Console.WriteLine(string.Format("Pan {0,5}:{1,5}:{2,5}", calibration[0][(int)CalibrationValue.Minimum], calibration[0][(int)CalibrationValue.Center], calibration[0][(int)CalibrationValue.Maximum]));
            Console.WriteLine(string.Format("Tilt{0,5}:{1,5}:{2,5}", calibration[1][(int)CalibrationValue.Minimum], calibration[1][(int)CalibrationValue.Center], calibration[1][(int)CalibrationValue.Maximum]));
            Console.WriteLine(string.Format("Zoom{0,5}:{1,5}:{2,5}", calibration[2][(int)CalibrationValue.Minimum], calibration[2][(int)CalibrationValue.Center], calibration[2][(int)CalibrationValue.Maximum]));
        }

        /// <summary>
        /// キャリブレーションを保存
        /// キャリブレーションは、アナログスティックのポジション調整が目的のため、中央値のキャリブレーション実施
        /// 最大最小は素子の値固定にしました。
        /// </summary>
        /// <param name="configName">xmlキャリブレーションファイル名</param>
        public void SaveCalibration(string configName)
        {

            //いまの値を取得
            int[] CenterValue = converter.ReadValue();
            // Whatever the converter reads now becomes every channel's center, so the stick must
            // be at rest; in emulator mode the center is a random value.
            SetCalibrationCenterValue(CenterValue);
            //最大最小値を素子の値固定にした
            for (int i = 0; i < calibration.Length; i++)
            {
                // Minimum and Maximum are reset to the converter limits on all four rows, so the
                // array handed to SaveClibration carries 8 and 4087 there.
                calibration[i][(int)CalibrationValue.Minimum] = converter.GetMinValue();
                calibration[i][(int)CalibrationValue.Maximum] = converter.GetMaxValue();
            }

            Calibration.SaveClibration(configName, calibration);
        }
    }


    /// <summary>
    /// キーマトリックスアクセッサ
    /// </summary>
    public class KeyMatrix
    {

        /// <summary>
        /// ボタンイベントデリゲート
        /// </summary>
        /// <param name="value">ボタンイベント通知構造体</param>
        public delegate void KeyEventDelegate(KeyEvent value);
        /// <summary>
        /// キー状態
        /// </summary>
        public enum KeyState
        {
            /// <summary>
            /// 無効
            /// </summary>
            invalid =0,
            /// <summary>
            /// シングルキー押下
            /// </summary>
            pressed,
            /// <summary>
            /// 長押し
            /// </summary>
            longPress,
            /// <summary>
            /// リリース
            /// </summary>
            released,
            /// <summary>
            /// マルチキー押下
            /// </summary>
            multiKey
        }

        /// <summary>
        /// キーイベントを通知する構造体
        /// </summary>
        public struct KeyEvent
        {
            /// <summary>
            /// KeyId is a matrix index from 0 to 19, a multi-key id from 100 to 103, or -1 when
            /// State is invalid and there is nothing to report.
            /// </summary>
            public int KeyId;
            public KeyState State;
        }
        /// <summary>
        /// マルチキー割当用構造体
        /// </summary>
        public struct multiKey
        {
            /// <summary>
            /// keyList must stay sorted ascending, because it is compared element by element with
            /// the sorted keys of the current gesture.
            /// </summary>
            public int KeyId;
            /// <summary>
            /// 割当キーID一覧
            /// </summary>
            public List<int> keyList;
        }

        /// <summary>
        /// 送信用デリゲート
        /// </summary>
        private KeyEventDelegate keyDelegate = null;
        /// <summary>
        /// キースキャン間隔
        /// </summary>
        private static int scanCycle = 50;


        /// <summary>
        /// 選択端子ピンアサイン
        /// </summary>
        private readonly int[] selectorGpio = { 11, 5, 6, 13, 19 };
        /// <summary>
        /// 応答端子ピンアサイン
        /// </summary>
        private readonly int[] scanGpio = { 27, 22, 10, 9 };


        /// <summary>
        /// ボタン最大数
        /// </summary>
        private const int ButtonCountMax = 17;
        /// <summary>
        /// ボタンのバックアップ用
        /// </summary>
        private List<int> backupState;



        /// <summary>
        /// マルチキー定義
        /// </summary>
        private static readonly multiKey multi100Key = new multiKey
        {
            KeyId = 100,
            keyList = new List<int> { 0, 4, 8, 12 }
        };
        /// <summary>
        /// Each multi-key is one column of the 4x4 keys 0 to 15, listed in ascending order;
        /// multiKeyList is sorted before the compare, so the keys may be pressed in any order.
        /// </summary>
        private static readonly multiKey multi101Key = new multiKey
        {
            KeyId = 101,
            keyList = new List<int> { 1, 5, 9, 13 }
        };
        private static readonly multiKey multi102Key = new multiKey
        {
            KeyId = 102,
            keyList = new List<int> { 2, 6, 10, 14 }
        };
        private static readonly multiKey multi103Key = new multiKey
        {
            KeyId = 103,
            keyList = new List<int> { 3, 7, 11, 15 }
        };

        /// <summary>
        /// GetKeyEvent searches these in this order, and the first whose list equals the sorted
        /// gesture wins.
        /// </summary>
        private static readonly List<multiKey> defMultiKey = new List<multiKey> { multi100Key, multi101Key , multi102Key , multi103Key };

        /// <summary>
        /// 長押し判定済みキー
        /// </summary>
        private int longPressKey = invalidKeyID;
        /// <summary>
        /// Holds the key last reported as pressed until it is reported released, absorbed into a
        /// multi-key, or cleared by Scan after all keys are up.
        /// </summary>
        private int singlePressKey = invalidKeyID;
        /// <summary>
        /// Milliseconds a single key must stay down, counted from longPressStart, before a
        /// longPress event is sent.
        /// </summary>
        private readonly int longPressTime = 2000;
        /// <summary>
        /// Every key that went down since all keys were last up, in press order; Scan appends to it
        /// and clears it only after a full release.
        /// </summary>
        private List<int> multiKeyList = new List<int>();

        private static readonly int invalidKeyID = -1;
        /// <summary>
        /// These per-scan lists are rebuilt by each Scan: keys that went down this scan, keys that
        /// came up this scan, and keys held right now.
        /// </summary>
        private List<int> pushButtonList = new List<int>();
        private List<int> releaseButtonList = new List<int>();
        private List<int> pressedButtonList = new List<int>();
        /// <summary>
        /// Start of the current single-key hold; Scan resets it when the first key of a gesture
        /// goes down.
        /// </summary>
        private int longPressStart = Environment.TickCount;


        /// <summary>
        /// backupState starts at 1 for all 20 positions because a line reading 0 means pressed, so
        /// the first scan reports only keys already held as new presses.
        /// </summary>
        public KeyMatrix()
        {
            backupState = new List<int>();
            //ボタンの個数分保存しておく
            foreach (var selector in selectorGpio)
            {
                foreach (var item in scanGpio)
                {
                    backupState.Add(1);
                }
            }
        }

        public void SetDelegate(KeyEventDelegate method)
        {
            keyDelegate = method;
        }

        /// <summary>
        /// Builds at most one event from the lists left by the most recent Scan. The branches are
        /// tried in order, and the first one that applies decides the event.
        /// </summary>
        public KeyEvent GetKeyEvent()
        {
            KeyEvent retKeyEv = new KeyEvent();

            int keyID = invalidKeyID;
            KeyState state = KeyState.invalid;

            // With no key held, a release seen this scan is reported only for a single key, so
            // releasing after a multi-key sends no event.
            if (pressedButtonList.Count == 0)
            {
                //ボタンリリースで通知（シングルキーのみ）
                if (releaseButtonList.Count > 0)
                {
                    if(singlePressKey != invalidKeyID)
                    {
                        keyID = singlePressKey;
                        state = KeyState.released;
                    }
                }
            } else if ((multiKeyList.Count == 1) && (singlePressKey != invalidKeyID)) {
                //シングルキーで長押し判定
                if (longPressKey == invalidKeyID)
                {
                    // Until 2000 ms pass, keyID stays -1, so longPressKey is written back to -1
                    // and the check repeats on the next scan. Once the time is reached,
                    // longPressKey holds the key and the event is sent only once per hold.
                    if ((Environment.TickCount - longPressStart) >= longPressTime)
                    {
                        keyID = singlePressKey;
                        state = KeyState.longPress;
                    }
                    longPressKey = keyID;
                }
            }else if(multiKeyList.Count == 1) {
                //キー１個押しならシングル押す
                if (pushButtonList.Count > 0)
                {
                    // This is the first press of a gesture: exactly one key is in multiKeyList and
                    // it went down this scan, so it is reported pressed and remembered.
                    keyID = pushButtonList[0];
                    state = KeyState.pressed;
                    singlePressKey = keyID;
                }
            } else if (pushButtonList.Count > 0) {
                //マルチキー確認
                foreach(multiKey item in defMultiKey)
                {
                    // Holding 0 and then adding 4, 8 and 12 gives this sequence: at [0], pressed
                    // 0; at [0,4], no match, so 0 is released; at [0,4,8], nothing; at [0,4,8,12],
                    // the first list matches and multiKey 100 is sent.
                    if (item.keyList.SequenceEqual(multiKeyList.OrderBy(key => key)))
                    {
                        keyID = item.KeyId;
                        state = KeyState.multiKey;
                        // Clearing the single key stops the later full release from sending a
                        // released event for it.
                        singlePressKey = invalidKeyID;
                        break;
                    }
                }
                //マルチキーに該当しない場合はシングルキーのリリースとして通知する
                if(keyID == invalidKeyID)
                {
                    // This release is reported only for the first extra key; singlePressKey is
                    // then cleared, so further keys that match no list send nothing.
                    if (singlePressKey != invalidKeyID)
                    {
                        keyID = singlePressKey;
                        state = KeyState.released;
                        singlePressKey = invalidKeyID;
                    }
                }
            }
            // Every path returns an event, and State invalid with KeyId -1 means there is nothing
            // to report.
            retKeyEv.KeyId = keyID;
            retKeyEv.State = state;
            return retKeyEv;
        }

        /// <summary>
        /// GPIOを読み込む　今の所キーマトリックス専用
        /// </summary>
        private void Scan()
        {
            // pinValue collects this scan's readings in matrix order and replaces backupState at
            // the end.
            List<int> pinValue = new List<int>();
            // midx counts selector-major, so a key's index is its selector position times 4 plus
            // its scan position: selector 6 with scan pin 10 gives 2*4+2 = 10.
            int midx = 0;

            //リリースボタンが存在したら押しボタンを初期化する
            if(releaseButtonList.Count > 0)
            {
                // The reset waits until the scan after a full release, so GetKeyEvent still sees
                // the released key and singlePressKey on the release scan itself.
                if (pressedButtonList.Count == 0)
                {
                    multiKeyList = new List<int>();
                    longPressKey = invalidKeyID;
                    singlePressKey = invalidKeyID;
                }
            }

            //クリア
            pushButtonList = new List<int>();
            releaseButtonList = new List<int>();
            pressedButtonList = new List<int>();

            //スキャン
            foreach (var selector in selectorGpio)
            {
                //選択端子をLowにして選択
                PiGpioHelper.SetDirection(selector, GpioDirection.Out);
                // Only one selector is driven low at a time, so a scan line reads 0 only for a key
                // closed on that selector.
                PiGpioHelper.SetValue(selector, 0);

                foreach (var item in scanGpio)
                {
                    int value = PiGpioHelper.GetValue(item);
                    pinValue.Add(value);

                    //値が違う？
                    if (!(backupState[midx].Equals(value)))
                    {
                        //押下時はLow
                        //押しキー 
                        if (value == 0)
                        {
                            // A change from 1 to 0 is a new press, and it also joins multiKeyList,
                            // which keeps growing while any key stays down.
                            pushButtonList.Add(midx);
                            multiKeyList.Add(midx);
                        }
                        else
                        {
                            //離しキー
                            releaseButtonList.Add(midx);
                        }
                    }
                    //ボタン押下状態検出
                    if (value == 0)
                    {
                        // Held keys are listed whether or not they changed, so pressedButtonList
                        // is empty only when every key is up.
                        pressedButtonList.Add(midx);
                    }

                    midx++;
                }
                // The selector is driven high and returned to input before the next selector is
                // driven, so only one row is driven low at a time.
                PiGpioHelper.SetValue (selector, 1);
                //選択解除でハイインピーダンス
                PiGpioHelper.SetDirection(selector, GpioDirection.In);
            }

            //バックアップを作成
            backupState = pinValue;

            //シングルキー押下状態でのみ時刻設定
            if (( pushButtonList.Count == 1) && ( multiKeyList.Count == 1))
            {
                // Only the first press of a gesture starts the long-press timer, and a key added
                // to an existing gesture does not restart it.
                longPressStart = Environment.TickCount;
            }

        }
        /// <summary>
        /// キーマトリックスタスク
        /// </summary>
        /// <returns></returns>
        public async Task<int> KeyMatrixMain()
        {
            //GPIOの設定
            foreach (var item in selectorGpio)
            {
                // All selector and scan lines are opened once here and closed after the loop,
                // which ends only when an exception escapes.
                PiGpioHelper.Open(item);
            }

            foreach (var item in scanGpio)
            {
                PiGpioHelper.Open(item);
            }

            try
            {
                await Task.Delay(10);

                while (true)
                {
                    KeyEvent keyEv;

                    //Unix以外はキーボード入力で代替
                    if (Environment.OSVersion.Platform != PlatformID.Unix)
                    {
                        //Ctrl向けキーボードシミュレータ処理
                        ConsoleKeyInfo input_key = Console.ReadKey();
                        // Console keys always produce a pressed event, with no release, long-press
                        // or multi-key in this mode, and ReadKey holds the loop until a key
                        // arrives.
                        keyEv.State = KeyState.pressed;
                        switch (input_key.KeyChar)
                        {
                            // The mapping follows the matrix layout: '1' to '5' give 0, 4, 8, 12
                            // and 16, the first scan position on each selector, and the q, a and z
                            // rows step through the other positions.
                            case '1': keyEv.KeyId = 0; break;
                            case '2': keyEv.KeyId = 4; break;
                            case '3': keyEv.KeyId = 8; break;
                            case '4': keyEv.KeyId = 12; break;
                            case '5': keyEv.KeyId = 16; break;
                            case 'q': keyEv.KeyId = 1; break;
                            case 'w': keyEv.KeyId = 5; break;
                            case 'e': keyEv.KeyId = 9; break;
                            case 'r': keyEv.KeyId = 13; break;
                            case 't': keyEv.KeyId = 17; break;
                            case 'a': keyEv.KeyId = 2; break;
                            case 's': keyEv.KeyId = 6; break;
                            case 'd': keyEv.KeyId = 10; break;
                            case 'f': keyEv.KeyId = 14; break;
                            case 'g': keyEv.KeyId = 18; break;
                            case 'z': keyEv.KeyId = 3; break;
                            case 'x': keyEv.KeyId = 7; break;
                            case 'c': keyEv.KeyId = 11; break;
                            case 'b': keyEv.KeyId = 19; break;


                            case 'v':
                            default:
                                // 'v' and every unlisted character map to key 15.
                                keyEv.KeyId = 15;
                                break;
                        }
                    }
                    else
                    {
                        //GPIOをスキャン
                        Scan();
                        //イベントを作り
                        keyEv = GetKeyEvent();
                    }
                    //イベント内容がある場合
                    if (keyEv.State != KeyState.invalid)
                    {
                        // Events with State invalid are dropped, so the handler sees only real
                        // presses and transitions.
                        keyDelegate?.Invoke(keyEv);
                    }

                    // The 50 ms sleep follows each pass in full and is not shortened by the time
                    // the scan took.
                    await Task.Delay(scanCycle);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            foreach (var item in selectorGpio)
            {
                PiGpioHelper.Close(item);
            }

            foreach (var item in scanGpio)
            {
                PiGpioHelper.Close(item);
            }
            return 0;
        }


        /// <summary>
        /// キースイッチ全部の状態を返す
        /// </summary>
        /// <returns>各キーの状態（0:押下 1:解放）</returns>
        public List<int> GetKeyMatrix()
        {
            List<int> ret;
            // Returns a snapshot of backupState, in which 0 means pressed and 1 means released, in
            // the same selector-major order as Scan.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                //Unix以外はキーボード入力で状態を切り替える
                //照明１，２，３，４、黒体温度調整（それぞれｕ、ｉ、ｏ、ｐ、ｊ）
                ConsoleKeyInfo input_key = Console.ReadKey();
                // Each listed character replaces backupState with a fixed 20-entry pattern, and
                // any other key keeps the previous state.
                switch (input_key.KeyChar)
                {
                    //ホームポジション
                    case 'u':
                        backupState = new List<int> { 1,1,1,0,
                                                      1,0,1,1,
                                                      1,1,1,0,
                                                      1,1,1,1,
                                                      1,1,1,1 };
                        break;

                    //照明１押し
                    case 'i':
                        backupState = new List<int> { 1,0,1,1,
                                                      1,1,1,0,
                                                      1,0,1,1,
                                                      1,1,1,1,
                                                      1,1,1,1 };
                        break;

                    //照明４押し
                    case 'o':
                        backupState = new List<int> { 1,0,1,1,
                                                      1,1,0,1,
                                                      1,0,1,1,
                                                      1,1,1,1,
                                                      1,1,1,1 };
                        break;

                    //温度上げ
                    case 'p':
                        backupState = new List<int> { 1,1,1,0,
                                                      1,1,0,1,
                                                      1,1,1,0,
                                                      1,1,1,1,
                                                      1,1,1,1 };
                        break;

                    //温度下げ
                    case 'j':
                        backupState = new List<int> { 1,0,0,0,
                                                      1,1,1,1,
                                                      1,1,1,1,
                                                      1,1,1,1,
                                                      1,1,1,1 };
                        break;


                    default:
                    case '\0':
                        // バックアップデータ継続
                        break;
                }

            }
            else
            {
                //物理データ読み込み
                foreach (var item in selectorGpio)
                {
                    // Every line is opened and set to input before scanning, and Scan then
                    // switches each selector to output itself.
                    PiGpioHelper.Open(item);
                    PiGpioHelper.SetDirection(item, GpioDirection.In);

                }
                foreach (var item in scanGpio)
                {
                    PiGpioHelper.Open(item);
                    PiGpioHelper.SetDirection(item, GpioDirection.In);
                }
                // This Scan rebuilds the same push, release and pressed lists and key-tracking
                // fields that the KeyMatrixMain loop relies on.
                Scan();
            }
            //データをコピー
            ret = new List<int>(); 
            // The copy keeps callers from changing backupState through the returned list.
            foreach (var item in backupState)
            {
                ret.Add(item);
            }
            return ret;

        }



    }

}

/*
 * Wraps a Linux I2C character device, opened through libc calls, so that one file descriptor can
 * talk to several slave chips. Open is the only way to get an instance. Each transfer method then
 * takes a static mutex, selects the slave address with ioctl, does its write and reads, and
 * releases the mutex before throwing any error it recorded. The address is selected again on every
 * call because several chips share the descriptor. The mutex keeps that selection and the transfer
 * that follows from being split by another thread.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PiLib.Accessor
{
    /// <summary>
    /// I2Cアクセッサクラス
    /// </summary>
    public class I2CDeviceAccessor
    {
        /// <summary>
        /// ライブラリ名
        /// </summary>
        private const string LIBC = "libc.so.6";

        /// <summary>
        /// リードライトフラグ
        /// </summary>
        private const int O_RDWR = 0x0002;
        /// <summary>
        /// I2Cスレーブフラグ
        /// </summary>
        private const int I2C_SLAVE = 0x0703;

        /// <summary>
        /// Linuxシステムコール open() メソッド
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        private static extern int open(
            [MarshalAs(UnmanagedType.LPStr)] string pathname, int flag);

        /// <summary>
        /// Linuxシステムコール ioctl() メソッド
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        private static extern int ioctl(int fd, uint request, int arg);

        /// <summary>
        /// Linuxシステムコール write() メソッド
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        private static extern int write(int file, byte[] buffer, int count);

        /// <summary>
        /// Linuxシステムコール read() メソッド
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        private static extern int read(int file, byte[] buffer, int length);
        /// <summary>
        /// Linuxシステムコール close() メソッド
        /// </summary>
        [DllImport(LIBC, SetLastError = true)]
        private static extern int close(int file);

        /// <summary>
        /// ファイル記述子
        /// </summary>
        private readonly int file;

        /// <summary>
        /// I2Cデバイスを開く
        /// </summary>
        /// <param name="pathname">デバイスパス</param>
        /// <returns>デバイスオブジェクト</returns>
        public static I2CDeviceAccessor Open(string pathname)
        {
            // open returns a descriptor of zero or more, or a negative value on failure; the
            // exception message carries that return value, not errno.
            int res = open(pathname, O_RDWR);
            if (res < 0)
                throw new IOException("open failed: " + res);

            // The descriptor goes to the private constructor, so every instance holds one that
            // opened successfully.
            return new I2CDeviceAccessor(res);
        }

        /// <summary>
        /// I2Cデバイスへのコマンド書き込み
        /// </summary>
        /// <param name="i2cAddress">アドレス</param>
        /// <param name="command">コマンドデータ</param>
        public void WriteCommand(byte i2cAddress,byte[] command)
        {
            // The error is held and thrown after ReleaseMutex, as in the read methods.
            IOException e = null;

            //排他
            i2cMutex.WaitOne();

            //デバイス指定
            int res = ioctl(file, I2C_SLAVE, i2cAddress);
            // A negative ioctl result skips the write, and the mutex is still released below
            // before the exception is thrown.
            if (res < 0)
               e = new IOException("ioclt failed: " + res);
            else {

                //書き込み
                int write_b = write(file, command, command.Length);
                // A short write, where fewer bytes than command.Length were accepted, becomes an
                // error that reports the count actually written.
                if (write_b != command.Length)
                    e = new IOException("write failed: " + write_b);
            }
            i2cMutex.ReleaseMutex();

            if (e != null)
                throw e;
            return;
        }


        /// <summary>
        /// I2Cデバイスからの値を読み込み
        /// ADコンバータMCPシリーズ向け
        /// </summary>
        /// <param name="i2cAddress">アドレス</param>
        /// <param name="config">コンフィグ値</param>
        /// <param name="configOffset">ビジービットを含むバイトの位置</param>
        public byte[] ReadMcp342XValue(byte i2cAddress,byte config, int configOffset)
        {

            IOException e = null;
            // The reply is always read as four bytes, and configOffset picks which of them holds
            // the flag bit, so it must be 0 to 3.
            byte[] retdata = new byte[4];

            //排他
            i2cMutex.WaitOne();

            //デバイス指定
            int res = ioctl(file, I2C_SLAVE, i2cAddress);
            if (res < 0)
            {
                e = new IOException("ioclt failed: " + res);
            } else
            {
                //コンフィグ要求
                byte[] configData = { config };
                // The single config byte is written first, and reading starts only after that
                // write succeeded in full.
                int write_b = write(file, configData, configData.Length);
                if (write_b != configData.Length)
                {
                    e = new IOException("write failed: " + write_b);
                } else
                {
                    //busyが落ちてくるまでリトライ
                    do { 
                        //比較データ読み込み
                        int read_b = read(file, retdata, retdata.Length);
                        // The loop has no retry limit. It repeats while bit 7 of
                        // retdata[configOffset] is set and stops early only when a read returns
                        // fewer than four bytes, in which case the exception below replaces the
                        // partial buffer.
                        if (read_b != retdata.Length)
                        {
                            e = new IOException("read failed: " + read_b);
                            break;
                        }
                        //busyが落ちてればループ脱出
                    } while ((retdata[configOffset] & 0x80) != 0);
                }
            }

            //排他開放
            i2cMutex.ReleaseMutex();

            if (e != null)
                throw e;

            // On success the caller gets the four raw bytes of the last read, the first read whose
            // flag bit was clear.
            return retdata;

        }

        /// <summary>
        /// デバイスからの値を読み込み
        /// </summary>
        /// <param name="i2cAddress">アドレス</param>
        /// <param name="config">コンフィグ値</param>
        /// <param name="readsize">読み込みサイズ</param>
        public byte[] ReadValue(byte i2cAddress, byte config, byte readsize)
        {

            IOException e = null;
            // readsize sets both the buffer length and the byte count demanded from read, and any
            // shorter read is an error.
            byte[] retdata = new byte[readsize];

            //排他
            i2cMutex.WaitOne();

            //デバイス指定
            int res = ioctl(file, I2C_SLAVE, i2cAddress);
            if (res < 0)
            {
                e = new IOException("ioclt failed: " + res);
            }
            else
            {
                //コンフィグ要求
                byte[] configData = { config };
                int write_b = write(file, configData, configData.Length);
                if (write_b != configData.Length)
                {
                    // The hex suffix records address and config byte, so address 0x34 with config
                    // 0x61 appends "addr:34 config:61".
                    e = new IOException("write failed: " +write_b + string.Format("addr:{0:X2} config:{1:X2}", i2cAddress,config));
                }
                else
                {
                    //値を読み込み
                    int read_b = read(file, retdata, retdata.Length);
                    if (read_b != retdata.Length)
                    {
                        e = new IOException("read failed: " + read_b+ string.Format("addr:{0:X2}", i2cAddress));
                    }
                }
            }

            //排他開放
            i2cMutex.ReleaseMutex();

            if (e != null)
                throw e;

            return retdata;

        }


        /// <summary>
        /// i2Cデバイス終了
        /// </summary>
        public void Close()
        {
            // Close does not take the mutex, and the file field keeps its old value afterwards, so
            // the instance is not usable once this has run.
            int res = close(file);
            if (res < 0)
                throw new IOException("close failed: " + res);
        }

        /// <summary>
        /// コンストラクタ 
        /// </summary>
        /// <param name="file">ファイル記述子</param>
        private I2CDeviceAccessor(int file)
        {
            this.file = file;

        }



        /// <summary>
        /// The mutex is static and created unowned, so all instances in the process share one lock
        /// and the first WaitOne returns at once.
        /// </summary>
        private static Mutex i2cMutex = new Mutex(false, "I2CDeviceAccessor");


    }




}

/*
 * Reads the inputs of an I2C GPIO expander as a bool array and, in the 16-in/16-out variant,
 * writes two output bytes. ReadValue fetches inputCount/8 bytes starting at register 0x00 and
 * unpacks them bit by bit. In Emulator mode no bus access is made for reads or writes. The
 * subclass sets inputCount to 16, which halves both the number of bytes read and the size of the
 * array returned.
 */
namespace PiLib.Accessor
{
    /// <summary>
    /// 32入力 I2C GPIO拡張 アクセッサ
    /// 入力iはバイト i/8 のビット i%8（下位ビットから）、true:Hi
    /// </summary>
    public class MPC_RAS32_drv : IGpioInputArray
    {
        private readonly PiMode execMode;
        private I2CDeviceAccessor i2cDevice;
        private readonly byte slaveAddr;
        protected int inputCount = 32;

        public MPC_RAS32_drv(PiMode mode, ref I2CDeviceAccessor device, byte address)
        {
            execMode = mode;
            i2cDevice = device;
            slaveAddr = address;
        }

        public bool[] ReadValue()
        {
            bool[] data = new bool[inputCount];
            if (execMode == PiMode.Emulator)
            {
                //エミュレータは全入力Hi（解放）
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = true;
                }
                return data;
            }
            byte[] readValue = i2cDevice.ReadValue(slaveAddr, 0x00, (byte)(inputCount / 8));
            for (int i = 0; i < data.Length; i++)
            {
                // Input 10, for instance, is bit 2 of byte 1, so a byte 1 of 0x04 makes data[10]
                // true.
                data[i] = ((readValue[i / 8] >> (i % 8)) & 0x01) != 0;
            }
            return data;
        }

        public int GetArraySize()
        {
            return inputCount;
        }

        protected void WriteOutput(byte[] data)
        {
            if (execMode != PiMode.Emulator)
            {
                i2cDevice.WriteCommand(slaveAddr, data);
            }
        }
    }

    /// <summary>
    /// 16入力・16出力 I2C GPIO拡張 アクセッサ
    /// </summary>
    public class MPC_RAS32IO_drv : MPC_RAS32_drv, IGpioOutputArray
    {
        public MPC_RAS32IO_drv(PiMode mode, ref I2CDeviceAccessor device, byte address) : base(mode, ref device, address)
        {
            inputCount = 16;
        }

        public void WriteValue(byte port0, byte port1)
        {
            WriteOutput(new byte[] { port0, port1 });
        }
    }
}

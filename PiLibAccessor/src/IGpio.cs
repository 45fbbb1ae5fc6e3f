using System.Threading.Tasks;

namespace PiLib.Accessor
{
    /// <summary>
    /// ADコンバータ
    /// </summary>
    public interface AdConverter
    {
        /// <summary>
        /// 現在のAD変換値を返す
        /// </summary>
        int[] ReadValue();
        /// <summary>
        /// 入力可能な最小値を取得
        /// </summary>
        int GetMinValue();
        /// <summary>
        /// 入力可能な最大値を取得
        /// </summary>
        int GetMaxValue();
    }

    /// <summary>
    /// 入力ポート群
    /// </summary>
    public interface IGpioInputArray
    {
        /// <summary>
        /// 全入力の状態を返す（true:Hi）
        /// </summary>
        bool[] ReadValue();
        /// <summary>
        /// 入力数を返す
        /// </summary>
        int GetArraySize();
    }

    /// <summary>
    /// 出力ポート群
    /// </summary>
    public interface IGpioOutputArray
    {
        /// <summary>
        /// 出力ポート2バイトを書き込む
        /// </summary>
        void WriteValue(byte port0, byte port1);
    }

    /// <summary>
    /// ポート変化をデリゲートに通知するGPIO走査
    /// </summary>
    public interface IGpio
    {
        void SetDelegate(GpioStaticParam.GpioArrayDelegate method);
        void EnableChatteringRemoval(bool enable);
        Task<int> GpioArrayMain();
    }
}

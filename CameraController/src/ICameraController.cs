using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;


namespace CameraController
{
    /// <summary>
    /// Controls one networked camera over HTTP; every command method resolves to the returned HTTP
    /// status, and only 200 means the camera accepted it.
    /// </summary>
    public interface ICameraController
    {
        /// <summary>
        /// IP address
        /// </summary>
        string IpAddress { get; set; }

        /// <summary>
        /// Port number
        /// </summary>
        string Port { get; set; }

        /// <summary>
        /// User ID
        /// </summary>
        string UserID { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// カメラ名
        /// </summary>
        string ModelName { get; set; }

        /// <summary>
        /// カメラ接続可能かどうか確認
        /// </summary>
        /// <returns>true:接続可能 , false:接続不能</returns>
        bool IsEnable();


        /// <summary>
        /// カメラから取得したストリーム映像の表示とディスク記録の開始を要求する
        /// </summary>
        /// <returns>プロセスインスタンス</returns>
        Process StartStream();

        /// <summary>
        /// CGIからパン・チルト・ズームを行う
        /// </summary>
        /// <param name="panSpeed">パン速度(-7～7)</param>
        /// <param name="tiltSpeed">チルト速度(-7～7)</param>
        /// <param name="zoomSpeed">ズーム速度(-7～7)</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> MovePTZ(int panSpeed, int tiltSpeed, int zoomSpeed);

        /// <summary>
        /// CGIからワンショットパン・チルトを行う　  
        /// </summary>
        /// <param name="panSpeed">パン速度(-7～7)</param>
        /// <param name="tiltSpeed">チルト速度(-7～7)</param>
        /// <param name="zoomSpeed">ズーム速度(-7～7)</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> OneShotPTZ(int panSpeed, int tiltSpeed, int zoomSpeed);

        /// <summary>
        /// CGIから記憶位置移動を行う
        /// </summary>
        /// <param name="presetNumber">プリセット番号(0～5)</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> MovePresetPosition(int presetNumber);

        /// <summary>
        /// CGIを使用して現在位置を指定したプリセット番号に記憶させる
        /// </summary>
        /// <param name="presetNumber">プリセット番号(0～5)</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> SetPresetPosition(int presetNumber);

        /// <summary>
        /// CGIからオートフォーカスを行う
        /// </summary>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> SetAutoFocus();

        /// <summary>
        /// CGIからマニュアルフォーカスを行う
        /// </summary>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> SetManualFocus();

        /// <summary>
        /// CGIからフォーカスを遠方に行い始め
        /// </summary>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> FocusFarStart();

        /// <summary>
        /// CGIからフォーカスを近方に行い始める
        /// </summary>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> FocusNearStart();

        /// <summary>
        /// CGIからフォーカスを停止する
        /// </summary>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> FocusStop();

        /// <summary>
        /// カスタムコマンドを実行する
        /// </summary>
        /// <param name="command">カスタムコマンド</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> ExecCustomCommand(CustomCommand command);
        /// <summary>
        /// Overload that sends a raw command string instead of a CustomCommand; it returns the same
        /// HTTP status as the other command methods.
        /// </summary>
        Task<HttpStatusCode> ExecCustomCommand(string command);

        /// <summary>
        /// CGIから補助スイッチを操作する
        /// </summary>
        /// <param name="ch">スイッチ番号</param>
        /// <param name="isOpen">open（点灯）:True , close（消灯）:false</param>
        /// <returns>Http応答 200の場合はOK</returns>
        Task<HttpStatusCode> SetAux(int ch, bool isOpen);

        /// <summary>
        /// カメラ制御間隔(フォーカス操作)を取得
        /// </summary>
        /// <returns>カメラ制御間隔（ms）</returns>
        int GetInterval_Focus();

        /// <summary>
        /// カメラ制御間隔(フォーカス以外)を取得
        /// </summary>
        /// <returns>カメラ制御間隔（ms）</returns>
        int GetInterval();

        /// <summary>
        /// PTZ・フォーカス 送信データテーブルを変換して返す。
        /// </summary>
        /// <param name="speed">パン・チルト・ズームの3要素で構成された速度（値の範囲-7 ～ +7）</param>
        /// <returns>パン・チルト・ズームの3要素で構成された送信データ</returns>
        int[] GetPtzSpeed(int[] speed);

    }
}

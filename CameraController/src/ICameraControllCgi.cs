namespace CameraController
{
    /// <summary>
    /// profile.xmlのCGI定義から生成されるカメラ制御コマンドのIF
    /// </summary>
    internal interface ICameraControllCgi
    {
        /// <summary>
        /// パン左右反転フラグ
        /// </summary>
        bool PanInversion { get; set; }

        /// <summary>
        /// チルト上下反転フラグ
        /// </summary>
        bool TiltInversion { get; set; }

        /// <summary>
        /// カメラのチャネル番号(複数カメラ接続時に使用)
        /// </summary>
        int Channel { get; set; }

        /// <summary>
        /// カメラメーカ名
        /// </summary>
        string Maker { get; }

        /// <summary>
        /// パン・チルト・ズーム移動のCGIを取得
        /// </summary>
        /// <param name="panSpeed">パン速度(-7～7)</param>
        /// <param name="tiltSpeed">チルト速度(-7～7)</param>
        /// <param name="zoomSpeed">ズーム速度(-7～7)</param>
        /// <returns>CGI URI 文字列</returns>
        string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed);

        /// <summary>
        /// ワンショットpanチルトのCGIを取得
        /// </summary>
        /// <param name="panSpeed">パン速度(-7～7)</param>
        /// <param name="tiltSpeed">チルト速度(-7～7)</param>
        /// <param name="zoomSpeed">ズーム速度(-7～7)</param>
        /// <returns>CGI URI 文字列</returns>
        string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed);

        /// <summary>
        /// 記憶位置移動CGIを取得
        /// </summary>
        /// <param name="presetNumber">プリセット番号(0～5)</param>
        /// <returns>CGI URI 文字列</returns>
        string GetUri_MovePresetPosition(int presetNumber);

        /// <summary>
        /// 記憶位置保存CGIを取得
        /// </summary>
        /// <param name="presetNumber">プリセット番号(0～5)</param>
        /// <returns>CGI URI 文字列</returns>
        string GetUri_SetPresetPosition(int presetNumber);

        /// <summary>
        /// オートフォーカスCGIを取得
        /// </summary>
        /// <returns>CGI URI 文字列　対応していない場合はnull</returns>
        string GetUri_AutoFocus();

        /// <summary>
        /// フォーカスを遠くにするCGIを取得
        /// </summary>
        /// <returns>CGI URI 文字列　対応していない場合はnull</returns>
        string GetUri_FocusFar();

        /// <summary>
        /// フォーカスを近くにするCGIを取得
        /// </summary>
        /// <returns>CGI URI 文字列　対応していない場合はnull</returns>
        string GetUri_FocusNear();

        /// <summary>
        /// フォーカスを止めるCGIを取得
        /// </summary>
        /// <returns>CGI URI 文字列</returns>
        string GetUri_FocusStop();

        /// <summary>
        /// メニューアクションCGIを取得
        /// </summary>
        /// <param name="action">"SET":メニューから抜ける, "BACK":一つ戻る　, "UP":一つ上, "DOWN":一つ下</param>
        /// <returns>CGI URI 文字列  カメラ非対応の場合はnull</returns>
        string GetUri_MenuAction(string action);

        /// <summary>
        /// 補助スイッチCGIを取得
        /// </summary>
        /// <param name="ch">スイッチ番号</param>
        /// <param name="isOpen">open（点灯）:True , close（消灯）:false</param>
        /// <returns>CGI URI 文字列  カメラ非対応の場合はnull</returns>
        string GetUri_Aux(int ch, bool isOpen);

        /// <summary>
        /// カメラ制御間隔を取得
        /// </summary>
        /// <returns>カメラ制御間隔（ms）</returns>
        int GetInterval();

        /// <summary>
        /// カメラ制御間隔(フォーカス操作)を取得
        /// </summary>
        /// <returns>カメラ制御間隔（ms）</returns>
        int GetInterval_Focus();

        /// <summary>
        /// PTZ・フォーカス 送信データテーブルを変換して返す。
        /// </summary>
        /// <param name="speed">パン・チルト・ズームの3要素で構成された速度（値の範囲-7 ～ +7）</param>
        /// <returns>パン・チルト・ズームの3要素で構成された送信データ</returns>
        int[] GetPtzSpeed(int[] speed);
    }

}

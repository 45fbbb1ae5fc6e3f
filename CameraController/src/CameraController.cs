/*
 * Controls a network camera over HTTP, leaving the maker-specific paths to an ICameraControllCgi
 * builder. Each command asks the builder for a path and query, sends it through ExecHttpCommand
 * with the stored address, port and credentials, and returns the HTTP status. Stop commands for
 * movement and focus are sent twice, with the builder's interval after each. An empty path from
 * the builder marks a command the maker does not support.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace CameraController
{
    class CameraController : ICameraController
    {
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string ModelName { get; set; }

        private readonly string scheme = "http";

        /// <summary>
        /// Set once by the constructor; all path building, speed scaling and timing go through it.
        /// </summary>
        public ICameraControllCgi CgiCommand;

        public CameraController(string ipAddr, string port, string username, string password, string modelname, ICameraControllCgi cgi)
        {
            IpAddress = ipAddr;
            UserID = username;
            Password = password;
            ModelName = modelname;
            Port = port;
            this.CgiCommand = cgi;
        }

        public bool IsEnable()
        {
            return !this.IpAddress.Equals("");
        }

        /// <summary>
        /// パン方向の動作速度、チルト方向の動作速度、ズーム方向の動作速度を指定してパン・チルト・ズームを移動します。
        /// </summary>
        /// <param name="panSpeed">パン方向への移動速度 -256(左方向への最大値)～0(動作なし)～+256(右方向への最大値)</param>
        /// <param name="tiltSpeed">チルト方向への移動速度 -256(下方向への最大値)～0(動作なし)～+256(上方向への最大値)</param>
        /// <param name="zoomSpeed">ズーム方向への移動速度 -256(ワイド方向への最大値)～0(動作なし)～+256(テレ方向への最大値)</param>
        /// <returns></returns>
        public async Task<HttpStatusCode> MovePTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // All three speeds go to the builder unchanged; scaling to the maker's range and
            // inversion happen there.
            var res = (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_MovePtz(panSpeed, tiltSpeed, zoomSpeed),
                UserID, Password)).status;
            // A stop request, with all speeds zero, is sent a second time after GetInterval
            // milliseconds, followed by another wait, and the second status is returned. Moving
            // requests are sent once.
            if (panSpeed == 0 && tiltSpeed == 0 && zoomSpeed == 0)
            {
                await Task.Delay(this.CgiCommand.GetInterval());
                res = (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_MovePtz(panSpeed, tiltSpeed, zoomSpeed),
                UserID, Password)).status;
                await Task.Delay(this.CgiCommand.GetInterval());
            }
            return res;
        }

        /// <summary>
        /// パン方向の移動角度、チルト方向の移動角度、ズーム倍率を指定して一気にパン・チルト・ズームを移動します。
        /// </summary>
        /// <param name="panAngle">パン方向への移動角度 -170 (左方向) ～ 0 (静止) ～ +170 (右方向)</param>
        /// <param name="tiltAngle">チルト方向への移動角度 -90 (下方向) ～ 0 (静止) ～ +90 (上方向)</param>
        /// <param name="zoomAngle">ズーム動作角度 +1 (ワイド方向) ～ 0 (静止) ～ -1 (テレ方向)</param>
        /// <returns></returns>
        public async Task<HttpStatusCode> OneShotPTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_OneShotPtz(panSpeed, tiltSpeed, zoomSpeed),
                UserID, Password)).status;
        }

        /// <summary>
        /// プリセット番号を指定してプリセットポジションに移動します。
        /// </summary>
        /// <param name="presetNumber">プリセット番号1～256</param>
        /// <returns></returns>
        public async Task<HttpStatusCode> MovePresetPosition(int presetNumber)
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_MovePresetPosition(presetNumber),
                UserID, Password)).status;
        }

        /// <summary>
        /// プリセット番号を指定して現在の撮影位置をプリセットポジション登録します。
        /// </summary>
        /// <param name="presetNumber">プリセット番号1～256</param>
        /// <returns></returns>
        public async Task<HttpStatusCode> SetPresetPosition(int presetNumber)
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_SetPresetPosition(presetNumber),
                UserID, Password)).status;
        }

        /// <summary>
        /// AFモードを「AF」(オートフォーカス)に設定します。
        /// 
        /// ・パンチルズームが移動中に設定した場合は、どの動作も中止される前に
        /// 設定されます。
        /// </summary>
        /// <returns></returns>
        public async Task<HttpStatusCode> SetAutoFocus()
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_AutoFocus(),
                UserID, Password)).status;
        }

        /// <summary>
        /// マニュアルフォーカスは未対応のため、常に例外を送出します。
        /// </summary>
        /// <returns></returns>
        public async Task<HttpStatusCode> SetManualFocus()
        {
            // Because the method is async, the exception is carried by the returned Task and
            // surfaces when it is awaited, not at the call.
            throw new ConnectionException(ConnectionException.ErrorType.UnnecessaryCommand, HttpStatusCode.NotFound);
        }

        /// <summary>
        /// ピント距離を遠くに移動する動作を開始します。
        /// </summary>
        /// <returns></returns>
        public async Task<HttpStatusCode> FocusFarStart()
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_FocusFar(),
                UserID, Password)).status;
        }
        /// <summary>
        /// ピント距離を近くに移動する動作を開始します。
        /// </summary>
        /// <returns></returns>
        public async Task<HttpStatusCode> FocusNearStart()
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_FocusNear(),
                UserID, Password)).status;
        }
        public async Task<HttpStatusCode> FocusStop()
        {
            var cgi = CgiCommand.GetUri_FocusStop();
            // An empty path means the maker has no stop command. The Axis builder returns one, so
            // FocusStop always throws UnnecessaryCommand for Axis cameras.
            if (cgi.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnnecessaryCommand, HttpStatusCode.NotFound);
            }
            var ret = await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                cgi,
                UserID, Password);
            // The same stop is sent again after one interval, and the method waits another
            // interval before returning the second request's status.
            await Task.Delay(this.CgiCommand.GetInterval());
            ret = await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                cgi,
                UserID, Password);
            await Task.Delay(this.CgiCommand.GetInterval());
            return ret.status;
        }

        public async Task<HttpStatusCode> ExecCustomCommand(CustomCommand command)
        {
            string uri = "";
            // A menu action is built only when the command's maker equals the builder's Maker. A
            // maker mismatch or any other command type leaves the path empty, which ExecCgiCommand
            // rejects with UnregisteredCmd.
            if (command.Type == CustomCommand.ActionType.ActionMenu)
            {
                if (command.Maker.Equals(this.CgiCommand.Maker))
                {
                    string menu = "";
                    try
                    {
                        // A missing first action name is caught and leaves menu empty; for Axis an
                        // empty name then maps to an empty path.
                        menu = command.ActionName[0];
                    }
                    catch
                    {

                    }
                    uri = CgiCommand.GetUri_MenuAction(menu);
                }
            } else if (command.Type == CustomCommand.ActionType.ActionCustom)
            {
                uri = command.Command;
            }
            return await ExecCgiCommand(uri);
        }

        public async Task<HttpStatusCode> ExecCgiCommand(string cgiStr)
        {
            HttpStatusCode status = HttpStatusCode.BadRequest;
            // An empty path throws UnregisteredCmd inside the returned Task without sending
            // anything, so only a sent request produces a status.
            if (!cgiStr.Equals(""))
            {
                status = (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                cgiStr,
                UserID, Password)).status;
            }
            else
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            return status;
        }

        /// <summary>
        /// Looks the action name up in the builder. For Axis, any name other than the four port
        /// actions gives an empty path and so the UnregisteredCmd error.
        /// </summary>
        public async Task<HttpStatusCode> ExecCustomCommand(string action)
        {
            var cgiStr = this.CgiCommand.GetUri_MenuAction(action);
            return await this.ExecCgiCommand(cgiStr);
        }

        public async Task<HttpStatusCode> SetAux(int ch, bool isOpen)
        {
            return (await ExecHttpCommand.ExecCommand(
                scheme, IpAddress, Port,
                CgiCommand.GetUri_Aux(ch, isOpen),
                UserID, Password)).status;
        }

        /// <summary>
        /// Both intervals come from the builder; Axis uses 100 for each.
        /// </summary>
        public int GetInterval_Focus()
        {
            return this.CgiCommand.GetInterval_Focus();
        }

        public int GetInterval()
        {
            return this.CgiCommand.GetInterval();
        }

        public Process StartStream()
        {
            return null;
        }

        /// <summary>
        /// パン・チルト・ズームの速度を機種に応じた値に変換します。
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public int[] GetPtzSpeed(int[] speed)
        {
            return this.CgiCommand.GetPtzSpeed(speed);
        }
    }
}

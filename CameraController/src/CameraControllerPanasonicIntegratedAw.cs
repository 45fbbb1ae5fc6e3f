/*
 * Controls a Panasonic camera through its aw_ptz and aw_cam CGI commands and sends each request
 * itself over http with ExecHttpCommand.ExecCommand, using the stored address, port and
 * credentials. Signed speeds are mapped to two-digit codes centred on 50. MovePTZ remembers the
 * last pan, tilt and zoom speeds that were answered OK and sends only the axes that changed. Stop
 * requests for movement and focus are sent twice, with a GetInterval delay around the repeat.
 * Because those stored speeds are shared between calls, MovePTZ calls on one instance should not
 * overlap.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace CameraController
{
    internal class CameraControllerPanasonicIntegratedAw : ICameraController
    {
        /// <summary>
        /// The last speeds acknowledged with OK. They start at 0, so a first MovePTZ(0, 0, 0) sends
        /// nothing.
        /// </summary>
        private int backupPanSpeed;
        private int backupTiltSpeed;
        private int backupZoomSpeed;
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker { get; }
        readonly string scheme = "http";

        public CameraControllerPanasonicIntegratedAw(string ipAddr, string port, string username, string password, string modelname, bool panInv, bool tiltInv, int ch)
        {
            IpAddress = ipAddr;
            UserID = username;
            Password = password;
            ModelName = modelname;
            Port = port;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            Maker = "PanasonicIntegratedAw";
            backupPanSpeed = backupTiltSpeed = backupZoomSpeed = 0;
        }

        /// <summary>
        /// An empty address disables the controller, and a null address throws on Equals.
        /// </summary>
        public bool IsEnable()
        {
            return !IpAddress.Equals("");
        }

        public int[] GetPtzSpeed(int[] speed)
        {
            // Maps ±256 to ±49, truncating toward zero. It does not apply the +50 offset that
            // GetAwSpeed adds.
            return new int[] { speed[0] * 49 / 256, speed[1] * 49 / 256, speed[2] * 49 / 256 };
        }

        private int GetAwSpeed(int speed)
        {
            // For example, 256 gives 49+50 = 99, -256 gives 1, and 0 gives 50. Inputs from -256 to
            // 256 stay in 1..99, which keeps the D2 fields at two digits. Small magnitudes such as
            // -3 truncate to 50 (stop).
            return speed * 49 / 256 + 50;
        }

        public string GetUri_AutoFocus()
        {
            return "/cgi-bin/aw_cam?cmd=OAF:1&res=1";
        }
        public string GetUri_ManualFocus()
        {
            return "/cgi-bin/aw_cam?cmd=OAF:0&res=1";
        }
        public string GetUri_FocusFar()
        {
            // "%23" is the URL-encoded "#" that starts the command.
            return "/cgi-bin/aw_ptz?cmd=%23F55&res=1";
        }
        public string GetUri_FocusNear()
        {
            return "/cgi-bin/aw_ptz?cmd=%23F45&res=1";
        }
        public string GetUri_FocusStop()
        {
            return "/cgi-bin/aw_ptz?cmd=%23F50&res=1";
        }
        public string GetUri_MovePresetPosition(int presetNumber)
        {
            var uri = "";
            if (presetNumber == 0)
            {
                // Preset 0 sends a fixed absolute pan/tilt position command instead of a recall.
                uri = "/cgi-bin/aw_ptz?cmd=%23APC80008000&res=1";
            }
            else
            {
                // Presets are shifted down by one, so presetNumber 1 recalls R00 and 12 recalls
                // R11.
                uri = string.Format("/cgi-bin/aw_ptz?cmd=%23R{0:D2}&res=1", presetNumber - 1);
            }
            return uri;
        }
        /// <summary>
        /// Inversion is applied only here, so the backup fields in MovePTZ keep the uninverted
        /// speeds. For example, pan 256 and tilt 0 give "PTS9950".
        /// </summary>
        private string GetUri_MovePt(int panSpeed, int tiltSpeed)
        {
            if (PanInversion)
            {
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }
            var convPan = GetAwSpeed(panSpeed);
            var convTilt = GetAwSpeed(tiltSpeed);
            return string.Format("/cgi-bin/aw_ptz?cmd=%23PTS{0:D2}{1:D2}&res=1", convPan, convTilt);
        }
        private string GetUri_MoveZoom(int zoomSpeed)
        {
            // Panasonic統合リモートコントロールの仕様で、51～99がTele速度（Tele最大:99）、49～1がWide速度（Wide最大:01）、50が停止
            var convZoom = GetAwSpeed(zoomSpeed);
            return string.Format("/cgi-bin/aw_ptz?cmd=%23Z{0:D2}&res=1", convZoom);
        }
        public string GetUri_SetPresetPosition(int presetNumber)
        {
            // Uses the same minus-one shift as the recall. There is no special case for 0, so 0
            // gives -1, which formats as "-01".
            return string.Format("/cgi-bin/aw_ptz?cmd=%23M{0:D2}&res=1", presetNumber - 1);
        }
        public async Task<HttpStatusCode> MovePTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            var ret = HttpStatusCode.OK;
            // The stored speeds are updated only after their request is answered OK, so a failed or
            // thrown request is resent on the next identical call.
            var backupPan = backupPanSpeed;
            var backupTilt = backupTiltSpeed;
            var backupZoom = backupZoomSpeed;
            HttpCommandResult res;

            if (panSpeed != backupPan || tiltSpeed != backupTilt)
            {   // Pan/Tilt処理
                res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, GetUri_MovePt(panSpeed, tiltSpeed), UserID, Password);
                ret = res.status;
                // A pan/tilt stop (PTS5050) is sent a second time after a GetInterval delay, with
                // another delay after it, and the second response decides ret. For example, moving
                // at (100, 0, 0) and then calling (0, 0, 0) sends PTS once for the move and twice
                // for the stop.
                if (panSpeed == 0 && tiltSpeed == 0)
                {
                    await Task.Delay(GetInterval());
                    res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, GetUri_MovePt(panSpeed, tiltSpeed), UserID, Password);
                    ret = res.status;
                    await Task.Delay(GetInterval());
                }
                if (ret == HttpStatusCode.OK)
                {
                    backupPanSpeed = panSpeed;
                    backupTiltSpeed = tiltSpeed;
                }
            }
            // Zoom is handled independently of pan/tilt and is skipped when unchanged.
            if (zoomSpeed != backupZoom)
            {   // Zoom処理
                res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, GetUri_MoveZoom(zoomSpeed), UserID, Password);
                // A zoom result replaces ret only while pan/tilt went OK, so a failed pan/tilt
                // result is the one returned.
                if (ret == HttpStatusCode.OK)
                {
                    ret = res.status;
                }
                if (zoomSpeed == 0)
                {
                    await Task.Delay(GetInterval());
                    res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, GetUri_MoveZoom(zoomSpeed), UserID, Password);
                    if (ret == HttpStatusCode.OK)
                    {
                        ret = res.status;
                    }
                    await Task.Delay(GetInterval());
                }
                // The stored zoom is updated from the last zoom response alone, even when ret
                // already holds a pan/tilt failure.
                if (res.status == HttpStatusCode.OK)
                {
                    backupZoomSpeed = zoomSpeed;
                }
            }
            return ret;
        }
        public async Task<HttpStatusCode> OneShotPTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // No one-shot command is sent; the task just completes with OK.
            return await Task.Run<HttpStatusCode>(() =>
            {
                return HttpStatusCode.OK;
            });
        }
        public async Task<HttpStatusCode> MovePresetPosition(int presetNumber)
        {
            var uri = GetUri_MovePresetPosition(presetNumber);
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> SetPresetPosition(int presetNumber)
        {
            var uri = GetUri_SetPresetPosition(presetNumber);
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> SetAutoFocus()
        {
            var uri = GetUri_AutoFocus();
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> SetManualFocus()
        {
            var uri = GetUri_ManualFocus();
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> FocusFarStart()
        {
            var uri = GetUri_FocusFar();
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> FocusNearStart()
        {
            var uri = GetUri_FocusNear();
            var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, uri, UserID, Password);
            return res.status;
        }
        public async Task<HttpStatusCode> FocusStop()
        {
            // The first response is discarded, and the status of the repeated stop is returned.
            var cgi = GetUri_FocusStop();
            if (cgi.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnnecessaryCommand, HttpStatusCode.NotFound);
            }
            var ret = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, cgi, UserID, Password);
            await Task.Delay(GetInterval());
            ret = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, cgi, UserID, Password);
            await Task.Delay(GetInterval());
            return ret.status;
        }
        public async Task<HttpStatusCode> ExecCustomCommand(CustomCommand command)
        {
            var ret = HttpStatusCode.BadRequest;
            // Only an ActionCustom command with a non-empty Command string is sent, and its text
            // is used as the request path. Anything else throws UnregisteredCmd rather than
            // returning BadRequest.
            if (command.Type == CustomCommand.ActionType.ActionCustom && command.Command.Length > 0)
            {
                var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, command.Command, UserID, Password);
                ret = res.status;
            }
            else
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            return ret;
        }
        public async Task<HttpStatusCode> ExecCgiCommand(string cgiStr)
        {
            var ret = HttpStatusCode.BadRequest;
            // The string is sent unchanged as the request path. An empty string throws
            // UnregisteredCmd, and a null one throws on Equals.
            if (!cgiStr.Equals(""))
            {
                var res = await ExecHttpCommand.ExecCommand(scheme, IpAddress, Port, cgiStr, UserID, Password);
                ret = res.status;
            }
            else
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            return ret;
        }
        /// <summary>
        /// Named actions have no request for this camera, so this completes with OK without sending
        /// anything.
        /// </summary>
        public async Task<HttpStatusCode> ExecCustomCommand(string action)
        {
            return await Task.Run<HttpStatusCode>(() =>
            {
                return HttpStatusCode.OK;
            });

        }
        /// <summary>
        /// Aux output has no request here, and both arguments are ignored.
        /// </summary>
        public async Task<HttpStatusCode> SetAux(int ch, bool isOpen)
        {
            return await Task.Run<HttpStatusCode>(() =>
            {
                return HttpStatusCode.OK;
            });
        }

        public int GetInterval_Focus()
        {
            // 標準:0ms
            return 0;
        }
        /// <summary>
        /// Also used as the delay, in milliseconds, around the repeated stop requests in MovePTZ
        /// and FocusStop.
        /// </summary>
        public int GetInterval()
        {
            // 標準:40ms
            return 40;
        }

        public Process StartStream()
        {
            // No stream process is started, so callers get null.
            return null;
        }
    }
}

/*
 * Builds the Panasonic CGI request paths for one camera channel and returns them as strings. The
 * constructor turns the channel number into the ChannelParam suffix, and every path builder puts
 * that suffix last, so one setting covers all commands. Pan and tilt inversion is applied before
 * any sign flip the request format needs, and continuous zoom is scaled down by 64. An empty
 * string means no request. CameraControllerPanasonicIntegrated reuses these templates, overrides
 * the PTZ and menu builders, and sets Maker through its protected setter.
 */
using System;

namespace CameraController
{
    /// <summary>
    /// ChannelParam is set only when ch is greater than 1, so channel 1 paths carry no &amp;ch
    /// suffix.
    /// </summary>
    internal class CameraControllerPanasonic : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string ChannelParam { get; set; }    // マルチチャンネル対応用
        public string Maker { get; protected set; }
        /// <summary>
        /// Virtual so the integrated subclass can swap which axis is negated while reusing
        /// moveCameraPtzUri and ChannelParam.
        /// </summary>
        public virtual string GetUri_MovePtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // Pan, Tilt反転オプション対応
            if (PanInversion)
            {
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }
            // Integer division truncates toward zero, so inputs from -63 to 63 send rzoom=0, and
            // 255 sends 3.
            var z = zoomSpeed / 64;
            // Tilt is negated after inversion, so an upward input becomes a negative rtilt.
            return string.Format(moveCameraPtzUri, panSpeed, -tiltSpeed, z, ChannelParam);
        }
        /// <summary>
        /// Pan and tilt are always sent as a pair. For example, pan 5, tilt 0 and zoom -1 with no
        /// inversion give "/cgi-bin/camctrl?pan=5&amp;tilt=0&amp;times=up", because -0 prints as 0.
        /// </summary>
        public string GetUri_OneShotPtz(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // Pan, Tilt反転オプション対応
            if (PanInversion)
            {
                panSpeed *= -1;
            }
            if (TiltInversion)
            {
                tiltSpeed *= -1;
            }

            var ret = "";
            // An all-zero input returns an empty string and no request is built.
            if (panSpeed == 0 && tiltSpeed == 0 && zoomSpeed == 0)
            {
                ret = "";
            }
            else
            {
                ret = "/cgi-bin/camctrl?";
                // The separator is set only after the pan and tilt part is written, so a zoom-only
                // call gives "/cgi-bin/camctrl?times=down" with no stray ampersand.
                var add = "";
                if (panSpeed != 0 || tiltSpeed != 0)
                {
                    ret += $"pan={panSpeed}&tilt={-tiltSpeed}";
                    add = "&";
                }
                if (zoomSpeed != 0)
                {
                    // Only the sign of zoomSpeed counts; positive sends times=down and negative
                    // sends times=up.
                    if (zoomSpeed > 0)
                    {
                        ret += add + "times=down";
                    }
                    else
                    {
                        ret += add + "times=up";
                    }
                }
                ret += ChannelParam; 
            }

            return ret;
        }
        public string GetUri_MovePresetPosition(int presetNumber)
        {
            return String.Format(movePresetUri, presetNumber, ChannelParam);
        }
        public string GetUri_SetPresetPosition(int presetNumber)
        {
            return String.Format(setPresetUri, presetNumber, ChannelParam);
        }
        public string GetUri_AutoFocus()
        {
            return String.Format(autoFocusUri, ChannelParam);
        }
        public string GetUri_FocusFar()
        {
            return String.Format(focusFarUri, ChannelParam);
        }
        public string GetUri_FocusNear()
        {
            return String.Format(focusNearUri, ChannelParam);
        }
        /// <summary>
        /// Matching uses string.Equals, which is ordinal and case-sensitive, so "autopan" matches
        /// nothing and gets an empty string. A null action throws NullReferenceException.
        /// </summary>
        public virtual string GetUri_MenuAction(string action)
        {
            var uri = "";
            if (action.Equals("AutoPan"))
            {
                uri = "/cgi-bin/camctrl?atmode=atpan" + ChannelParam;
            }
            else if (action.Equals("OpenAux"))
            {
                uri = "/cgi-bin/pioctrl?almtrm=no" + ChannelParam;
            }
            else if (action.Equals("CloseAux"))
            {
                uri = "/cgi-bin/pioctrl?almtrm=nc" + ChannelParam;
            }
            else if (action.Equals("Wiper"))
            {
                uri = "/cgi-bin/camctrl?wiper=1shot" + ChannelParam;
            }
            else if (action.Equals("Washer"))
            {
                uri = "/cgi-bin/camctrl?wiper=with_washer" + ChannelParam;
            }
            return uri;
        }
        public string GetUri_FocusStop()
        {
            // An empty string means this camera takes no separate focus-stop command.
            return "";
        }
        /// <summary>
        /// Builds the same paths as the OpenAux and CloseAux menu actions, chosen here by the
        /// isOpen flag instead of an action name.
        /// </summary>
        public string GetUri_Aux(int ch, bool isOpen)
        {
            var uri = "";
            if (isOpen == true)
            {
                uri = "/cgi-bin/pioctrl?almtrm=no" + ChannelParam;
            }
            else
            {
                uri = "/cgi-bin/pioctrl?almtrm=nc" + ChannelParam;
            }
            return uri;
        }
        public int GetInterval()
        {
            // 標準:100ms
            return 100;
        }
        public int GetInterval_Focus()
        {
            // 標準:100ms フォーカスはHTTPリクエストの応答速度が遅い
            return 100;
        }
        /// <summary>
        /// The array needs at least three elements, or indexing throws. For example, {10, -20, 130}
        /// becomes {10, -20, 2}.
        /// </summary>
        public int[] GetPtzSpeed(int[] speed)
        {
            // Keeps zoom in the same divided-by-64 scale as GetUri_MovePtz.
            return new int[] { speed[0], speed[1], speed[2] / 64 };
        }

        public CameraControllerPanasonic(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Channel = ch;
            // A ch of 1, 0 or a negative number leaves ChannelParam null, which formats as
            // nothing. With ch 3 the suffix is "&ch=3", so preset 5 becomes
            // "/cgi-bin/camctrl?preset=5&ch=3".
            if (ch > 1)
            {
                ChannelParam = string.Format("&ch={0}", ch);
            }
            // Maker includes the channel number, for example "Panasonic2".
            Maker = string.Format("Panasonic{0}", ch);
        }

        /// <summary>
        /// Each template ends in a placeholder for ChannelParam. This one is protected so the
        /// integrated subclass can format its own pan and tilt signs into it.
        /// </summary>
        protected readonly string moveCameraPtzUri = $"/cgi-bin/directctrl?rpan={{0}}&rtilt={{1}}&rzoom={{2}}{{3}}";
        readonly string movePresetUri = $"/cgi-bin/camctrl?preset={{0}}{{1}}";
        readonly string setPresetUri = $"/cgi-bin/camposiset?presetset={{0}}{{1}}";
        readonly string autoFocusUri = $"/cgi-bin/camctrl?af=on{{0}}";
        readonly string focusNearUri = $"/cgi-bin/camctrl?focus=-3{{0}}";
        readonly string focusFarUri = $"/cgi-bin/camctrl?focus=3{{0}}";
    }
}

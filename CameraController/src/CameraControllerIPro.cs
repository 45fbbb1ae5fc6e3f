/*
 * Builds the relative CGI request paths for a camera of the iPRO maker. Nothing here sends a
 * request; callers receive each path as a string. Pan and tilt inversion is applied to the signed
 * speeds before they are formatted. Most paths end with ChannelParam, which is appended as is; the
 * constructor does not set it, so it only changes through its property. An empty string means
 * there is no request for that action.
 */
using System;

namespace CameraController
{
    internal class CameraControllerIPro : ICameraControllCgi
    {
        public string ModelName { get; set; }
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string ChannelParam { get; set; }
        /// <summary>
        /// Derived classes can set this; the constructor sets it to "iPRO".
        /// </summary>
        public string Maker { get; protected set; }
        /// <summary>
        /// Virtual so a derived controller can change the sign or scale of the continuous move
        /// request.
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
            // Integer division truncates toward zero, so zoom 200 gives 3 and anything from -63 to
            // 63 gives 0.
            var z = zoomSpeed / 64;


            // Tilt is negated on output, so tiltSpeed 100 with no inversion is sent as rtilt=-100.
            return String.Format(moveCameraPtzUri, panSpeed, -tiltSpeed, z, ChannelParam);
        }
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

            // When all three speeds are zero, the path stays empty and there is no one-shot
            // request.
            var ret = "";
            if (panSpeed == 0 && tiltSpeed == 0 && zoomSpeed == 0)
            {
                ret = "";
            }
            else
            {
                ret = "/cgi-bin/camctrl?";
                // Holds the separator only once pan/tilt text has been written, so a zoom-only
                // path has no leading "&".
                var add = "";
                if (panSpeed != 0 || tiltSpeed != 0)
                {
                    ret += $"pan={panSpeed}&tilt={-tiltSpeed}";
                    add = "&";
                }
                // Only the sign of the raw zoomSpeed matters here; it is not scaled. For example,
                // pan 10, tilt 0, zoom 5 gives "/cgi-bin/camctrl?pan=10&tilt=0&times=down".
                if (zoomSpeed != 0)
                {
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
            // このカメラはプリセットポジション:0が指定できません。
            return String.Format(movePresetUri, presetNumber, ChannelParam);
        }
        public string GetUri_SetPresetPosition(int presetNumber)
        {
            // このカメラはプリセットポジション:0が指定できません。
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
        /// Matching is exact and case-sensitive. An unknown action returns an empty path, and a
        /// null action throws on Equals.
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
            // No focus stop path exists for this camera, so this is always empty.
            return "";
        }
        /// <summary>
        /// The result depends only on isOpen. ChannelParam is not appended here, unlike in
        /// GetUri_MenuAction.
        /// </summary>
        public string GetUri_Aux(int ch, bool isOpen)
        {
            var uri = "";
            if (isOpen == true)
            {
                uri = "/cgi-bin/pioctrl?almtrm=no";
            }
            else
            {
                uri = "/cgi-bin/pioctrl?almtrm=nc";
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
            // 標準:100ms 
            return 100;
        }
        /// <summary>
        /// Needs at least three elements. Pan and tilt pass through, and zoom is divided by 64 as
        /// in GetUri_MovePtz.
        /// </summary>
        public int[] GetPtzSpeed(int[] speed)
        {
            return new int[] { speed[0], speed[1], speed[2] / 64 };
        }

        public CameraControllerIPro(string modelname, bool panInv, bool tiltInv, int ch)
        {
            ModelName = modelname;
            PanInversion = panInv;
            TiltInversion = tiltInv;
            Maker = "iPRO";
        }

        /// <summary>
        /// The doubled braces inside the interpolated strings become single braces, so these fields
        /// are String.Format templates with {0}, {1} placeholders. This one is protected so derived
        /// classes can format it.
        /// </summary>
        protected readonly string moveCameraPtzUri = $"/cgi-bin/directctrl?rpan={{0}}&rtilt={{1}}&rzoom={{2}}{{3}}";
        readonly string movePresetUri = $"/cgi-bin/camctrl?preset={{0}}{{1}}";
        readonly string setPresetUri = $"/cgi-bin/camposiset?presetset={{0}}{{1}}";
        readonly string autoFocusUri = $"/cgi-bin/camctrl?af=on{{0}}";
        readonly string focusNearUri = $"/cgi-bin/camctrl?focus=-3{{0}}";
        readonly string focusFarUri = $"/cgi-bin/camctrl?focus=3{{0}}";
    }
}

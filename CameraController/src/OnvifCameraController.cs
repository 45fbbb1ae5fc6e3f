/*
 * Drives a camera over ONVIF SOAP-over-HTTP. Each public operation wraps a request body in a SOAP
 * envelope, adds a WS-Security UsernameToken digest and posts it through ExecHttpCommand to a
 * service path. Discovery runs lazily through GetOnvifProfile, which chains device information,
 * GetCapabilities (service URIs), GetProfiles (profile, video source and PTZ node tokens) and
 * imaging move options, and caches the results in instance fields so later calls skip discovery
 * while both tokens are set. The token timestamp comes from an offset to the camera's clock. That
 * offset is fetched once and reused until a failed request or a stop or preset command clears it.
 * A transport exception also clears the cached tokens and URIs, so the next command rediscovers
 * everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Globalization;

namespace CameraController
{
    /// <summary>
    /// Credentials, address and inversion flags come from the constructor, while the discovery
    /// results below are filled in by the first command that calls GetOnvifProfile.
    /// </summary>
    class OnvifCameraController : ICameraController
    {
        // Properties
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// PanInversion and TiltInversion only flip the sign of the pan and tilt speeds in MovePTZ;
        /// zoom has no inversion.
        /// </summary>
        public bool PanInversion { get; set; }
        public bool TiltInversion { get; set; }
        public int Channel { get; set; }
        public string Maker => "Onvif";

        // ONVIF
        private string ProfileToken = "";
        private string VideoSourceToken = "";
        /// <summary>
        /// PTZ node token of that profile, used only by GetPtzNode; it stays empty when the profile
        /// has no PTZConfiguration.
        /// </summary>
        private string nodeToken = "";
        /// <summary>
        /// isMoveFocus and focusDistance are set by GetMoveOptions. focusDistance is one hundredth
        /// of the camera's relative focus range and stays 0 until a move options reply parses.
        /// </summary>
        private bool isMoveFocus = false;
        private double focusDistance = 0;
        /// <summary>
        /// Service endpoints from GetCapabilities. Null means the service was not reported or
        /// discovery has not run, and every command that needs one throws ConnectionException while
        /// it is null.
        /// </summary>
        private Uri ptzControllUri = null;
        private Uri imageControllUri = null;
        private Uri mediaControllUri = null;
        /// <summary>
        /// When true, GetSystemDateAndTime reuses diffTime without asking the camera;
        /// ClearCameraTime resets it to false.
        /// </summary>
        private bool enableDiffTime = false;
        private TimeSpan diffTime = TimeSpan.Zero;

        // SOAP templates
        private static string ONVIF_SOAP_MSG_GETDATE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"><SOAP-ENV:Body><tds:GetSystemDateAndTime/></SOAP-ENV:Body></SOAP-ENV:Envelope>";
        /// <summary>
        /// {0} is spliced into the Envelope start tag directly after the tds declaration, so every
        /// namespace string passed in begins with a space; {1} is the security header and {2} the
        /// body element.
        /// </summary>
        private static string ONVIF_SOAP_MSG_TMP = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"{0}><SOAP-ENV:Header>{1}</SOAP-ENV:Header><SOAP-ENV:Body>{2}</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        /// <summary>
        /// Same envelope without a Header, used for the first, unauthenticated GetCapabilities
        /// attempt.
        /// </summary>
        private static string ONVIF_SOAP_MSG_NOPASSWORD_TMP = "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"{0}><SOAP-ENV:Body>{1}</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        // PATH template
        private static string ONVIF_DEVICE_SERVICE_URL = "/onvif/device_service";
        private static string ONVIF_CONTENT_TYPE = "application/soap+xml";

        /// <summary>
        /// Every request in this class goes over plain HTTP.
        /// </summary>
        private readonly string scheme = "http";

        // コンストラクタ
        public OnvifCameraController(string ipAddr, string port, string username, string password, bool panInv, bool tiltInv)
        {
            // The constructor only stores settings; no network traffic happens until a command
            // reaches GetOnvifProfile.
            this.IpAddress = ipAddr;
            this.UserID = username;
            this.Password = password;
            this.Port = port;
            this.PanInversion = panInv;
            this.TiltInversion = tiltInv;
        }

        /// <summary>
        /// Combines the local time text with four random bytes read as an Int32, hashes that with
        /// SHA-1 and returns the 20-byte hash in Base64, a 28-character string. Callers use this
        /// string, not the raw hash bytes, as the nonce value.
        /// </summary>
        public static string getNonce()
        {
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            DateTime dt = System.DateTime.Now;
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            UTF8Encoding utf8 = new UTF8Encoding();
            return Convert.ToBase64String(sha1.ComputeHash(utf8.GetBytes(dt.ToString() + BitConverter.ToInt32(randomBytes, 0).ToString())));
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes. It is applied to the nonce string, so a receiver that decodes
        /// the Nonce element gets exactly the bytes that went into the digest.
        /// </summary>
        private string Base64Encode(String key)
        {
            var bytes = Encoding.GetEncoding("UTF-8").GetBytes(key);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Base64 of the SHA-1 hash of the UTF-8 text, which gives the UsernameToken PasswordDigest
        /// form Base64(SHA-1(nonce + created + password)).
        /// </summary>
        private string Base64EncodeSha1Hash(String key)
        {
            Encoding enc = Encoding.GetEncoding("UTF-8");
            byte[] computehash = SHA1.Create().ComputeHash(enc.GetBytes(key));
            return Convert.ToBase64String(computehash);
        }

        /// <summary>
        /// Builds the wsse:Security header element; the wsse and wsu prefixes it uses are declared
        /// by each caller's namespace string on the Envelope. Only the digest goes on the wire,
        /// never the password itself.
        /// </summary>
        private string GetWsseSecurityUsernameToken(string username, string password)
        {
            // When no clock offset is cached, this first posts a GetSystemDateAndTime request, so
            // building a token can itself cause network traffic.
            DateTime dt = GetSystemDateAndTime();
            // The literal 'Z' marks this as UTC: the camera's UTC when its time was obtained, this
            // machine's UTC otherwise.
            string created = dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

            string nonce = getNonce();

            // The order nonce, created, password follows the digest formula. The same created
            // string and the same nonce must appear in the header below, or the camera cannot
            // reproduce the digest.
            string passworddigest = Base64EncodeSha1Hash(nonce + created + password);

            return "<wsse:Security><wsse:UsernameToken><wsse:Username>"
                + System.Security.SecurityElement.Escape(username)
                + "</wsse:Username><wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">"
                + passworddigest
                + "</wsse:Password><wsse:Nonce>" + Base64Encode(nonce)
                + "</wsse:Nonce><wsu:Created>" + created +
                "</wsu:Created></wsse:UsernameToken></wsse:Security>";
        }

        /// <summary>
        /// Parses a SOAP reply and returns the Body child named resTag, or null if the Body has no
        /// such child. Malformed XML throws XmlException, and a missing Envelope or Body makes the
        /// chained Element calls throw NullReferenceException.
        /// </summary>
        private XElement ParseSoapResponseElemnt(string respons, string resTag)
        {
            XDocument doc = null;
            XmlReaderSettings xmlSetting = new XmlReaderSettings();
            xmlSetting.IgnoreWhitespace = true;
            xmlSetting.IgnoreComments = true;
            // A DOCTYPE in the reply is skipped instead of being processed.
            xmlSetting.DtdProcessing = DtdProcessing.Ignore;

            // NameSpace
            XmlParserContext nameSpace = new XmlParserContext(null, new XmlNamespaceManager(new NameTable()), null, XmlSpace.None);
            nameSpace.NamespaceManager.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("soapenv", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("SOAP-ENV", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("soap12", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("env", "http://www.w3.org/2003/05/soap-envelope");
            nameSpace.NamespaceManager.AddNamespace("enc", "http://www.w3.org/2003/05/soap-encoding");
            nameSpace.NamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            nameSpace.NamespaceManager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            nameSpace.NamespaceManager.AddNamespace("rpc", "http://www.w3.org/2003/05/soap-rpc");
            nameSpace.NamespaceManager.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");
            nameSpace.NamespaceManager.AddNamespace("xm", "http://www.w3.org/2005/05/xmlmime");
            nameSpace.NamespaceManager.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            nameSpace.NamespaceManager.AddNamespace("wsa5", "http://www.w3.org/2005/08/addressing");
            nameSpace.NamespaceManager.AddNamespace("w", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
            nameSpace.NamespaceManager.AddNamespace("d", "http://schemas.xmlsoap.org/ws/2005/04/discovery");
            nameSpace.NamespaceManager.AddNamespace("wsdl", "http://www.onvif.org/ver10/device/wsdl");
            nameSpace.NamespaceManager.AddNamespace("tds", "http://www.onvif.org/ver10/device/wsdl");
            nameSpace.NamespaceManager.AddNamespace("tt", "http://www.onvif.org/ver10/schema");
            nameSpace.NamespaceManager.AddNamespace("trt", "http://www.onvif.org/ver10/media/wsdl");
            nameSpace.NamespaceManager.AddNamespace("media", "http://www.onvif.org/ver10/media/wsdl");
            nameSpace.NamespaceManager.AddNamespace("tns1", "http://www.onvif.org/ver10/topics");
            nameSpace.NamespaceManager.AddNamespace("tptz", "http://www.onvif.org/ver20/ptz/wsdl");
            nameSpace.NamespaceManager.AddNamespace("timg", "http://www.onvif.org/ver20/imaging/wsd");
            nameSpace.NamespaceManager.AddNamespace("tev", "http://www.onvif.org/ver10/events/wsdl");
            nameSpace.NamespaceManager.AddNamespace("tmd", "http://www.onvif.org/onvif/ver10/deviceIO/wsdl");
            nameSpace.NamespaceManager.AddNamespace("trc", "http://www.onvif.org/recording/wsdl");
            nameSpace.NamespaceManager.AddNamespace("dn", "http://www.onvif.org/ver10/network/wsdl");
            nameSpace.NamespaceManager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nameSpace.NamespaceManager.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            nameSpace.NamespaceManager.AddNamespace("wsnt", "http://docs.oasis-open.org/wsn/b-2");
            nameSpace.NamespaceManager.AddNamespace("wstop", "http://docs.oasis-open.org/wsn/t-1");
            nameSpace.NamespaceManager.AddNamespace("tse", "http://www.onvif.org/search/wsdl");
            nameSpace.NamespaceManager.AddNamespace("tnsvendor", "http://www.vendor.com/2009/event/topics");
            nameSpace.NamespaceManager.AddNamespace("dom0", "http://www.example.com/2009/event");

            using (StringReader sr = new StringReader(respons))
            using (XmlReader reader = XmlReader.Create(sr, xmlSetting, nameSpace))
            {
                doc = XDocument.Load(reader);

                // 名前空間プレフィックスを削除（タグ名は名前空間から外して単純なタグ名にしておく）
                foreach (var e in doc.Descendants())
                {
                    // After this renaming, every lookup in this class uses bare local names, and
                    // elements from different namespaces that share a local name can no longer be
                    // told apart.
                    e.Name = e.Name.LocalName;
                }
            }
            // Envelope and Body are matched by local name only, whichever SOAP prefix the camera
            // used.
            return (doc.Element("Envelope").Element("Body").Element(resTag));
        }


        /// <summary>
        /// ONVIFに共通のHttpリクエスト生成処理
        /// </summary>
        /// <param name="path">アクセス先URL</param>
        /// <param name="reqBody">送信Body</param>
        /// <returns></returns>
        private HttpStatusCode SendOnvifCommand(string path, string reqBody, out string resBody)
        {
            // HttpPostリクエスト生成
            HttpStatusCode code;
            try
            {
                // Two empty strings follow the content type, because any authentication travels in
                // the SOAP header the caller built.
                code = ExecHttpCommand.ExecPostCommandSync(this.scheme, this.IpAddress, this.Port, path, reqBody, ONVIF_CONTENT_TYPE, "", "", out resBody);
                // A status of 400 or above discards the cached clock offset so the next token
                // queries the camera time again; the cached tokens and URIs are kept.
                if (code >= HttpStatusCode.BadRequest)
                {
                    ClearCameraTime();
                }
            }
            catch (Exception ex)
            {
                // On a transport exception both caches are dropped, so the next GetOnvifProfile
                // runs full discovery, and then the exception is rethrown to the caller.
                ClearClassToken();
                ClearCameraTime();
                throw ex;
            }

            return code;
        }


        /// <summary>
        /// Classの保持情報を破棄する
        /// </summary>
        private void ClearClassToken()
        {
            // Emptying ProfileToken and VideoSourceToken is what makes GetOnvifProfile rediscover;
            // focusDistance and the clock state are left as they are.
            this.ProfileToken = "";
            this.VideoSourceToken = "";
            this.nodeToken = "";
            this.isMoveFocus = false;
            this.ptzControllUri = null;
            this.imageControllUri = null;
            this.mediaControllUri = null;
        }

        /// <summary>
        /// カメラ時刻の差分情報を破棄する
        /// </summary>
        private void ClearCameraTime()
        {
            // Only the flag is reset. diffTime keeps its old value but is recomputed before its
            // next use.
            this.enableDiffTime = false;
        }


        // 暗号情報(TimeStamp)取得用
        private DateTime GetSystemDateAndTime()
        {
            // The first call, and the first call after ClearCameraTime, performs the
            // unauthenticated clock query; later calls cost no traffic.
            if (this.enableDiffTime == false)
            {
                // Without the camera's time, the offset turns local time into this machine's UTC.
                diffTime = System.DateTime.UtcNow - System.DateTime.Now;
                // Onvifサーバから時刻の取得
                try
                {
                    HttpStatusCode code = ExecHttpCommand.ExecPostCommandSync(this.scheme, this.IpAddress, this.Port, ONVIF_DEVICE_SERVICE_URL, ONVIF_SOAP_MSG_GETDATE, ONVIF_CONTENT_TYPE, "", "", out string resBody);
                    // On a non-2xx reply or a parse error, the offset to this machine's UTC is kept.
                    if (code < HttpStatusCode.MultipleChoices)
                    {
                        // NameSpaceの定義、および不要なNameSpaceの削除
                        XElement resTime = this.ParseSoapResponseElemnt(resBody, "GetSystemDateAndTimeResponse");
                        XElement timeElm = resTime.Element("SystemDateAndTime").Element("UTCDateTime");
                        // The parsed DateTime has Kind Unspecified, and subtracting local Now
                        // gives an offset that makes Now plus offset track the camera's UTC clock.
                        // Example: camera 12:00:05 UTC and local Now 21:00:00 give −8:59:55, and a
                        // call ten seconds later returns 12:00:15.
                        System.DateTime cameraTime = new DateTime(int.Parse(timeElm.Element("Date").Element("Year").Value),
                                                                    int.Parse(timeElm.Element("Date").Element("Month").Value),
                                                                    int.Parse(timeElm.Element("Date").Element("Day").Value),
                                                                    int.Parse(timeElm.Element("Time").Element("Hour").Value),
                                                                    int.Parse(timeElm.Element("Time").Element("Minute").Value),
                                                                    int.Parse(timeElm.Element("Time").Element("Second").Value));
                        diffTime = cameraTime - System.DateTime.Now;
                    }
                }
                catch
                {
                }
                // This is set even when the query failed or threw. In that case the offset to UTC
                // stays, and the camera is not asked again until ClearCameraTime resets the flag.
                this.enableDiffTime = true;
            }

            // Adding the stored offset to the current local time keeps tracking the reference
            // clock as time passes, without another request.
            return System.DateTime.Now + diffTime;
        }

        /// <summary>
        /// Registered classに渡されたデバイスのIPアドレスでDeviceService.GetCapabilitiesコマンド発行
        /// </summary>
        public HttpStatusCode GetCapabilities()
        {
            HttpStatusCode code = HttpStatusCode.BadRequest;
            string ONVIF_SOAP_MSG_GET_CAPBILITIES = "<tds:GetCapabilities><tds:Category>All</tds:Category></tds:GetCapabilities>";
            // Declares wsse and wsu on the Envelope. The unauthenticated first envelope carries
            // these declarations as well.
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            // 最初はPasswordなしで試してみる
            string reqBody = string.Format(ONVIF_SOAP_MSG_NOPASSWORD_TMP,
                NameSpaceString,
                ONVIF_SOAP_MSG_GET_CAPBILITIES);
            // The first attempt carries no header. Only an exact 400 reply triggers the
            // authenticated retry, so a reply of 401 or any other error code is returned without a
            // retry.
            code = SendOnvifCommand(ONVIF_DEVICE_SERVICE_URL, reqBody, out string resBody);

            if (code == HttpStatusCode.BadRequest)
            {
                // Passwordありで再度送信
                reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                    NameSpaceString,
                    GetWsseSecurityUsernameToken(this.UserID, this.Password),
                    ONVIF_SOAP_MSG_GET_CAPBILITIES);
                // The 400 from the first attempt has already cleared the clock offset in
                // SendOnvifCommand, so building this token queries the camera time again first.
                code = SendOnvifCommand(ONVIF_DEVICE_SERVICE_URL, reqBody, out resBody);
            }

            // A failure to parse the envelope itself is not caught here and reaches the caller.
            if (code < HttpStatusCode.MultipleChoices)
            {
                // NameSpaceの定義、および不要なNameSpaceの削除
                XElement resmsg = this.ParseSoapResponseElemnt(resBody, "GetCapabilitiesResponse");

                try
                {
                    // Each service is read separately. A missing element throws
                    // NullReferenceException and an invalid address throws UriFormatException, and
                    // either one leaves just that URI null.
                    ptzControllUri = new System.Uri(resmsg.Element("Capabilities").Element("PTZ").Element("XAddr").Value);
                }
                catch
                {
                    ptzControllUri = null;
                    Console.WriteLine("PTZ Service is not implemented.");
                }
                try
                {
                    imageControllUri = new System.Uri(resmsg.Element("Capabilities").Element("Imaging").Element("XAddr").Value);
                }
                catch
                {
                    imageControllUri = null;
                    Console.WriteLine("Imaging Service is not implemented.");
                }
                try
                {
                    mediaControllUri = new System.Uri(resmsg.Element("Capabilities").Element("Media").Element("XAddr").Value);
                }
                catch
                {
                    mediaControllUri = null;
                    Console.WriteLine("Media Service is not implemented.");
                }
            }

            return code;
        }

        /// <summary>
        /// Registered classに渡されたデバイスのIPアドレスでDeviceService.GetDeviceInformationコマンド発行
        /// </summary>
        public HttpStatusCode GetDeviceInfomation()
        {
            HttpStatusCode code = HttpStatusCode.BadRequest;
            string ONVIF_SOAP_MSG_GET_DEVICEINFO = "<tds:GetDeviceInformation />";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            // Passwordありで送信
            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_DEVICEINFO);
            // Sent with authentication on the first attempt, unlike GetCapabilities.
            code = SendOnvifCommand(ONVIF_DEVICE_SERVICE_URL, reqBody, out string resBody);

            if (code < HttpStatusCode.MultipleChoices)
            {
                // NameSpaceの定義、および不要なNameSpaceの削除
                try
                {
                    // The reply is only logged. A missing element or parse error is swallowed, and
                    // the status code is still returned.
                    XElement resmsg = this.ParseSoapResponseElemnt(resBody, "GetDeviceInformationResponse");
                    Console.WriteLine("SelectCamera " +
                        resmsg.Element("Manufacturer").Value
                        + "(" + resmsg.Element("Model").Value + ") V"
                        + resmsg.Element("FirmwareVersion").Value);
                }
                catch { }
            }

            return code;
        }

        /// <summary>
        /// Registered classに渡されたデバイスのIPアドレスでMedia.GetProfilesコマンド発行
        /// (ProfileTokenのみ取得)
        /// </summary>
        public HttpStatusCode GetProfiles()
        {
            // Needs the media URI from GetCapabilities, so GetCapabilities must run first, as
            // GetOnvifProfile arranges.
            if (null == this.mediaControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            HttpStatusCode code = HttpStatusCode.BadRequest;
            string ONVIF_SOAP_MSG_GET_PROFILELIST = "<trt:GetProfiles/>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_PROFILELIST);

            // LocalPath keeps only the path of the XAddr, so host and port always come from
            // IpAddress and Port, whatever the camera reported.
            code = SendOnvifCommand(this.mediaControllUri.LocalPath, reqBody, out string resBody);

            if (code < HttpStatusCode.MultipleChoices)
            {
                // NameSpaceの定義、および不要なNameSpaceの削除
                XElement resmsg = this.ParseSoapResponseElemnt(resBody, "GetProfilesResponse");
                IEnumerable<XElement> profiles = resmsg.Elements("Profiles");

                // Onvifカメラからは外部公開していないProfileがたくさん入った状態で返ってくる
                // 先頭のProfileを使用する
                foreach (XElement profile in profiles)
                {
                    // Only the first profile is used because the loop breaks after it. With no
                    // profiles, the tokens keep their previous values.
                    this.ProfileToken = profile.Attribute("token").Value;
                    // A profile without VideoSourceConfiguration throws NullReferenceException
                    // here, after ProfileToken has already been set.
                    this.VideoSourceToken = profile.Element("VideoSourceConfiguration").Element("SourceToken").Value;

                    IEnumerable<XElement> VideoSourceConfiguration = profile.Elements("PTZConfiguration");
                    foreach (XElement src in VideoSourceConfiguration)
                    {
                        // If the profile lists several PTZConfiguration elements, the last
                        // NodeToken wins; with none, nodeToken is unchanged.
                        this.nodeToken = src.Element("NodeToken").Value;
                    }
                    break;
                }
            }
            return code;
        }


        /// <summary>
        /// 現在のプロファイル情報を出力する
        /// </summary>
        public HttpStatusCode GetProfile()
        {
            if (null == this.mediaControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            // Uses whatever ProfileToken holds, which is empty if GetProfiles has not run. The raw
            // reply is printed, not parsed.
            string ONVIF_SOAP_MSG_GET_PROFILE = "<trt:GetProfile><trt:ProfileToken>" + this.ProfileToken + "</trt:ProfileToken></trt:GetProfile>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_PROFILE);
            HttpStatusCode code = SendOnvifCommand(this.mediaControllUri.LocalPath, reqBody, out string resBody);
            if (code < HttpStatusCode.MultipleChoices)
            {
                Console.WriteLine(resBody);

            }
            return code;
        }

        /// <summary>
        /// PTZノード情報を出力する
        /// </summary>
        public HttpStatusCode GetPtzNode()
        {
            if (null == this.ptzControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            // GetNode uses a default namespace instead of a tptz prefix, so the namespace string
            // needs no PTZ declaration. nodeToken may be empty if the profile had no PTZ
            // configuration.
            string ONVIF_SOAP_MSG_GET_NODE = "<GetNode xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><NodeToken>" + this.nodeToken + "</NodeToken></GetNode>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_NODE);
            HttpStatusCode code = SendOnvifCommand(this.ptzControllUri.LocalPath, reqBody, out string resBody);
            if (code < HttpStatusCode.MultipleChoices)
            {
                Console.WriteLine(resBody);

            }
            return code;
        }

        /// <summary>
        /// Onvifで共通的に使用するProfileTokenを先頭に取得している
        /// </summary>
        public HttpStatusCode GetOnvifProfile()
        {
            // Both tokens set means discovery has already succeeded, and this check costs no
            // request. ClearClassToken, called on transport exceptions, empties them and forces
            // discovery again.
            if (0 < this.ProfileToken.Length && 0 < this.VideoSourceToken.Length)
            {
                return HttpStatusCode.OK;
            }

            // The status of this call is ignored; it only logs device details.
            GetDeviceInfomation();

            // Capabilities
            HttpStatusCode code = GetCapabilities();

            // Profiles
            if (code < HttpStatusCode.MultipleChoices)
            {
                code = GetProfiles();
                // Imaging settings and move options are fetched only when the camera reported an
                // Imaging service, because both methods throw without it. The GetImagingSettings
                // reply is discarded, and GetMoveOptions fills focusDistance.
                if ((code < HttpStatusCode.MultipleChoices) && (null != imageControllUri))
                {
                    GetImagingSettings();
                    GetMoveOptions();
                }
            }
            // Returns the status from GetProfiles when capabilities succeeded, and otherwise the
            // status from GetCapabilities. If the profile list was empty, the tokens stay empty
            // and the next call runs discovery again.
            return code;
        }


        /// <summary>
        /// Get preset position name string
        /// </summary>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        private string GetPresetName(int presetNumber)
        {
            // Preset names are P plus at least two digits: 5 gives P05, 12 gives P12 and 123 gives
            // P123. Moving to a preset and setting one both match on this name.
            return string.Format("P{0:D2}", presetNumber);
        }


        // Preset情報取得
        private Dictionary<string, string> GetPresetList()
        {
            // The result is ignored. If discovery failed, ptzControllUri stays null and an empty
            // list is returned.
            GetOnvifProfile();

            Dictionary<string, string> presetList = new Dictionary<string, string>();

            if (null != this.ptzControllUri)
            {
                string ONVIF_SOAP_MSG_GET_PRESET = "<tptz:GetPresets><tptz:ProfileToken>" + this.ProfileToken + "</tptz:ProfileToken></tptz:GetPresets>";
                string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:tptz=\"http://www.onvif.org/ver20/ptz/wsdl\" ";

                string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                    NameSpaceString,
                    GetWsseSecurityUsernameToken(this.UserID, this.Password),
                    ONVIF_SOAP_MSG_GET_PRESET);

                // A failed request also yields an empty list instead of an error.
                if (SendOnvifCommand(this.ptzControllUri.LocalPath, reqBody, out string resBody) < HttpStatusCode.MultipleChoices)
                {
                    // NameSpaceの定義、および不要なNameSpaceの削除
                    XElement resmsg = this.ParseSoapResponseElemnt(resBody, "GetPresetsResponse");
                    // Maps preset token to preset name, skipping presets with an empty token. Two
                    // presets with the same non-empty token would make Add throw
                    // ArgumentException.
                    IEnumerable<XElement> presets = resmsg.Elements("Preset");

                    foreach (XElement preset in presets)
                    {
                        if (!preset.Attribute("token").Value.Equals(""))
                        {
                            presetList.Add(preset.Attribute("token").Value, preset.Element("Name").Value);
                        }
                    }
                }
            }
            return presetList;
        }

        /// <summary>
        /// 現在のイメージング情報を出力する
        /// </summary>
        public HttpStatusCode GetImagingSettings()
        {
            if (null == this.imageControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            string ONVIF_SOAP_MSG_GET_IMAGING_SETTINGS = "<timg:GetImagingSettings><timg:VideoSourceToken >" + VideoSourceToken + "</timg:VideoSourceToken ></timg:GetImagingSettings>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:timg=\"http://www.onvif.org/ver20/imaging/wsdl\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_IMAGING_SETTINGS);
            // The reply body is not used; only the status is returned.
            return SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);
        }

        /// <summary>
        /// イメージング情報移動距離の取得
        /// </summary>
        public HttpStatusCode GetMoveOptions()
        {
            if (null == this.imageControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            HttpStatusCode code = HttpStatusCode.BadRequest;
            string ONVIF_SOAP_MSG_GET_MOVE_OPTIONS = "<timg:GetMoveOptions><timg:VideoSourceToken >" + VideoSourceToken + "</timg:VideoSourceToken ></timg:GetMoveOptions>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:timg=\"http://www.onvif.org/ver20/imaging/wsdl\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_MOVE_OPTIONS);
            code = SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);
            if (code < HttpStatusCode.MultipleChoices)
            {
                try
                {
                    XElement resmsg = this.ParseSoapResponseElemnt(resBody, "GetMoveOptionsResponse");
                    // The invariant culture makes a decimal point parse under any locale.
                    double minDistance = double.Parse(resmsg.Element("MoveOptions").Element("Relative").Element("Distance").Element("Min").Value, CultureInfo.InvariantCulture);
                    double maxDistance = double.Parse(resmsg.Element("MoveOptions").Element("Relative").Element("Distance").Element("Max").Value, CultureInfo.InvariantCulture);
                    // Gives one hundredth of the relative focus range per step: Min -1 and Max 1
                    // give 0.02, and Min 0 and Max 1 give 0.01.
                    this.focusDistance = (maxDistance - minDistance) / 100.0;
                    isMoveFocus = true;
                }
                catch
                {
                    // For a camera without relative focus options, focusDistance keeps its
                    // previous value, which is 0 if it was never set.
                    isMoveFocus = false;
                }
            }
            return code;
        }

        public HttpStatusCode GetFocusStatus()
        {
            // Runs discovery first. The status reply is discarded and only its code is returned.
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }
            if (null == this.imageControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            string ONVIF_SOAP_MSG_GET_STATUS = "<timg:GetStatus><timg:VideoSourceToken >" + VideoSourceToken + "</timg:VideoSourceToken ></timg:GetStatus>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:timg=\"http://www.onvif.org/ver20/imaging/wsdl\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_GET_STATUS);
            code = SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);

            return code;
        }

        /// <summary>
        /// Focus情報の変更
        /// </summary>
        private HttpStatusCode SetFocusMode(string mode)
        {
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }
            if (null == this.imageControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            // mode goes straight into AutoFocusMode, and the callers in this class pass AUTO or
            // MANUAL. The tt prefix resolves through the declaration in the namespace string
            // below.
            string ONVIF_SOAP_MSG_SET_IMAGING_SETTINGS = "<timg:SetImagingSettings> <timg:VideoSourceToken>" + VideoSourceToken + "</timg:VideoSourceToken ><timg:ImagingSettings><tt:Focus><tt:AutoFocusMode>" + mode + "</tt:AutoFocusMode></tt:Focus ></timg:ImagingSettings></timg:SetImagingSettings>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:timg=\"http://www.onvif.org/ver20/imaging/wsdl\"  xmlns:tt=\"http://www.onvif.org/ver10/schema\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_SET_IMAGING_SETTINGS);
            code = SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);

            return code;
        }

        //
        // Camera Interface [Controll Command]
        //

        /// <summary>
        /// カスタムコマンド送信用
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<HttpStatusCode> ExecCustomCommand(CustomCommand command)
        {
            HttpStatusCode code = HttpStatusCode.BadRequest;

            // Only ActionCustom commands with non-empty text are sent, as a plain HTTP command
            // through ExecHttpCommand.ExecCommand with the stored user ID and password instead of
            // a SOAP envelope. Any other command throws.
            if ((command.Type == CustomCommand.ActionType.ActionCustom) && (command.Command.Length > 0))
            {
                code = (await ExecHttpCommand.ExecCommand(this.scheme, this.IpAddress, this.Port, command.Command, this.UserID, this.Password)).status;
            }
            else
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            return code;
        }

        public async Task<HttpStatusCode> ExecCustomCommand(string command)
        {
            // The string overload is not supported here and always throws.
            throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
        }

        private HttpStatusCode MoveFocusRelative(int step)
        {
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }
            if ((null == this.imageControllUri))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            // Example: focusDistance 0.01 and step -1 give -0.01. While focusDistance is still 0,
            // the request asks for a move of 0.
            double moveValue = focusDistance * step;
            // The number is formatted with the invariant culture, so it is an XML float under any
            // culture.
            string ONVIF_SOAP_MSG_MOVE = "<Move xmlns=\"http://www.onvif.org/ver20/imaging/wsdl\"> <VideoSourceToken>" + VideoSourceToken + "</VideoSourceToken ><Focus>" + string.Format(CultureInfo.InvariantCulture, "<Relative xmlns=\"http://www.onvif.org/ver10/schema\"><Distance>{0}</Distance></Relative >", moveValue) + "</Focus></Move>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_MOVE);
            code = SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);

            return code;

        }

        /// <summary>
        /// Focus遠方向移動開始を送信する
        /// </summary>
        /// <returns>HttpStatusCode</returns>
        public async Task<HttpStatusCode> FocusFarStart()
        {
            // A negative step moves far and FocusNearStart uses +1. Task.Run moves the blocking
            // HTTP calls off the caller's thread.
            return await Task.Run(() => MoveFocusRelative(-1));
        }

        /// <summary>
        /// Focus近方向移動開始を送信する
        /// </summary>
        /// <returns>HttpStatusCode</returns>
        public async Task<HttpStatusCode> FocusNearStart()
        {
            return await Task.Run(() => MoveFocusRelative(1));
        }

        /// <summary>
        /// FocusStopを送信する
        /// </summary>
        /// <returns>HttpStatusCode</returns>
        public async Task<HttpStatusCode> FocusStop()
        {
            // This method has no await, so discovery and both requests run on the caller's thread
            // before the returned task completes.
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }
            if ((null == this.imageControllUri))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            string ONVIF_SOAP_MSG_STOP = "<Stop xmlns=\"http://www.onvif.org/ver20/imaging/wsdl\"> <VideoSourceToken>" + VideoSourceToken + "</VideoSourceToken ></Stop>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_STOP);
            code = SendOnvifCommand(this.imageControllUri.LocalPath, reqBody, out string resBody);

            // The status query's result is ignored. The clock offset is then dropped so the next
            // command reads the camera time again.
            GetFocusStatus();
            this.ClearCameraTime();

            return code;
        }

        public int GetInterval()
        {
            // A fixed value of 100 for this camera type, the same as GetInterval_Focus.
            return 100;
        }

        public int GetInterval_Focus()
        {
            return 100;
        }

        public int[] GetPtzSpeed(int[] speed)
        {
            // Scales each of the first three speeds by 100/256 with integer division: 255 gives
            // 25500/256 = 99, and 128 gives 50. The array needs at least three elements or
            // indexing throws.
            return new int[3] { speed[0] * 100 / 256, speed[1] * 100 / 256, speed[2] * 100 / 256 };
        }

        // プリセット位置に移動する
        public async Task<HttpStatusCode> MovePresetPosition(int presetNumber)
        {
            // Discovery runs first, and a status of 400 or above is returned without sending the
            // move.
            HttpStatusCode resultCode = GetOnvifProfile();
            if (resultCode >= HttpStatusCode.BadRequest)
            {
                return resultCode;
            }
            string onvifCmd = "";
            if (null == this.ptzControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            // Preset 0 means the home position, and no preset lookup is made.
            if (presetNumber == 0)
            {
                // Home
                onvifCmd = "<GotoHomePosition xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken></GotoHomePosition>";
            }
            else
            {
                // presetNumber
                Dictionary<string, string> presetList = GetPresetList();
                // The first preset whose name equals the P-number is used, and its token, not its
                // name, goes into GotoPreset.
                foreach (KeyValuePair<string, string> preset in presetList)
                {
                    if (preset.Value.Equals(GetPresetName(presetNumber)))
                    {
                        onvifCmd = "<GotoPreset xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken><PresetToken>" + preset.Key + "</PresetToken></GotoPreset>";
                        break;

                    }
                }
                // When no name matches, including when the list came back empty,
                // ConnectionException is raised.
                if (onvifCmd.Length <= 0)
                {
                    throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
                }
            }
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string soapCmd = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                onvifCmd);

            string resBody = "";
            // The send runs on the thread pool because SendOnvifCommand blocks.
            resultCode = await Task.Run(() =>
            {
                return SendOnvifCommand(this.ptzControllUri.LocalPath, soapCmd, out resBody);
            });
            // Dropping the clock offset afterwards makes the next command query the camera time
            // again.
            this.ClearCameraTime();

            return resultCode;
        }


        public async Task<HttpStatusCode> MovePTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }

            int sendCount = 1;
            bool isStop = false;

            if (null == this.ptzControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }

            string onvifCmd;
            // All three speeds zero means stop: one Stop request covering both pan/tilt and zoom,
            // sent twice.
            if ((panSpeed == 0) && (tiltSpeed == 0) && (zoomSpeed == 0))
            {
                onvifCmd = "<Stop xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken><PanTilt>true</PanTilt><Zoom>true</Zoom></Stop>";
                sendCount = 2;
                isStop = true;
            }
            else
            {
                if (this.PanInversion)
                {
                    panSpeed *= -1;
                }
                if (this.TiltInversion)
                {
                    tiltSpeed *= -1;
                }
                // Dividing by 256 keeps 255 at about 0.996, just under the ONVIF velocity limit of
                // 1. The values are formatted with the invariant culture like the focus distance.
                double fPanSpeed = (double)panSpeed / 256;
                double fTiltSpeed = (double)tiltSpeed / 256;
                double fZoomSpeed = (double)zoomSpeed / 256;
                // The tt prefix on the velocity elements relies on the declaration in the loop's
                // namespace string. Example: pan 128, tilt -64 and zoom 0 give x=0.5, y=-0.25 and
                // a zoom x of 0.
                onvifCmd = "<ContinuousMove xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken><Velocity>" + string.Format(CultureInfo.InvariantCulture, "<tt:PanTilt x=\"{0}\" y=\"{1}\" />", fPanSpeed, fTiltSpeed) + string.Format(CultureInfo.InvariantCulture, "<tt:Zoom  x=\"{0}\" />", fZoomSpeed) + "</Velocity></ContinuousMove>";
            }
            // Each pass builds a new header, so the repeated Stop carries a fresh nonce and
            // timestamp. The returned status is the one from the last send.
            do
            {
                // NameSpaceの定義
                string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"  xmlns:tt=\"http://www.onvif.org/ver10/schema\" ";

                string soapCmd = string.Format(ONVIF_SOAP_MSG_TMP,
                    NameSpaceString,
                    GetWsseSecurityUsernameToken(this.UserID, this.Password),
                    onvifCmd);

                string resBody = "";
                code = await Task.Run(() =>
                {
                    return SendOnvifCommand(this.ptzControllUri.LocalPath, soapCmd, out resBody);
                });
                sendCount--;
            } while (sendCount > 0);

            // Only a stop clears the clock offset; continuous moves keep reusing it.
            if (isStop)
            {
                this.ClearCameraTime();
            }

            return code;
        }

        public async Task<HttpStatusCode> OneShotPTZ(int panSpeed, int tiltSpeed, int zoomSpeed)
        {
            // Not supported here: it always reports NotFound without contacting the camera.
            return HttpStatusCode.NotFound;
        }

        /// <summary>
        /// オートフォーカス送信
        /// </summary>
        /// <returns>HttpStatusCode</returns>
        public async Task<HttpStatusCode> SetAutoFocus()
        {
            // Writes AUTO as AutoFocusMode. Task.Run keeps the discovery and the blocking send off
            // the caller's thread.
            return await Task.Run(() => SetFocusMode("AUTO"));
        }

        /// <summary>
        /// マニュアルフォーカス送信
        /// </summary>
        /// <returns>HttpStatusCode</returns>
        public async Task<HttpStatusCode> SetManualFocus()
        {
            // Writes MANUAL as AutoFocusMode, run on the thread pool the same way as SetAutoFocus.
            return await Task.Run(() => SetFocusMode("MANUAL"));
        }

        /// <summary>
        /// 登録したプリセット位置を削除する
        /// </summary>
        /// <returns></returns>
        private HttpStatusCode RemovePresetPosition(string presetToken)
        {
            // Also runs GetOnvifProfile first. SetPresetPosition ignores the status this method
            // returns.
            HttpStatusCode code = GetOnvifProfile();
            if (code >= HttpStatusCode.BadRequest)
            {
                return code;
            }
            if (null == this.ptzControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            // Removal is by preset token, not by name.
            string ONVIF_SOAP_MSG_REMOVE_PRESET = "<RemovePreset xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken><PresetToken>" + presetToken + "</PresetToken></RemovePreset>";
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string reqBody = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                ONVIF_SOAP_MSG_REMOVE_PRESET);
            string resBody = "";
            code = SendOnvifCommand(this.ptzControllUri.LocalPath, reqBody, out resBody);
            return code;
        }
        /// <summary>
        /// 現在位置をプリセット位置として登録
        /// </summary>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        public async Task<HttpStatusCode> SetPresetPosition(int presetNumber)
        {
            HttpStatusCode resultCode = GetOnvifProfile();
            if (resultCode >= HttpStatusCode.BadRequest)
            {
                return resultCode;
            }

            if (null == this.ptzControllUri)
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredCmd, HttpStatusCode.BadRequest);
            }
            string onvifCmd;
            // Preset 0 stores the current position as home instead of as a numbered preset.
            if (presetNumber == 0)
            {
                // Home
                onvifCmd = "<SetHomePosition xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken></SetHomePosition>";
            }
            else
            {
                // presetNumber
                foreach (KeyValuePair<string, string> preset in GetPresetList())
                {
                    // Every preset that already has this P-number name is removed first, so
                    // afterwards only the new preset carries the name. The list is a local copy,
                    // so removing on the camera does not disturb this loop, and failed removals
                    // are ignored.
                    if (preset.Value.Equals(GetPresetName(presetNumber)))
                    {
                        RemovePresetPosition(preset.Key);
                    }
                }
                // SetPreset sends only the name, and the camera assigns the token, which
                // MovePresetPosition later finds by name.
                onvifCmd = "<SetPreset xmlns=\"http://www.onvif.org/ver20/ptz/wsdl\"><ProfileToken>" + this.ProfileToken + "</ProfileToken><PresetName>" + GetPresetName(presetNumber) + "</PresetName></SetPreset>";
            }
            string NameSpaceString = " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" ";

            string soapCmd = string.Format(ONVIF_SOAP_MSG_TMP,
                NameSpaceString,
                GetWsseSecurityUsernameToken(this.UserID, this.Password),
                onvifCmd);

            string resBody = "";
            resultCode = await Task.Run(() =>
            {
                return SendOnvifCommand(this.ptzControllUri.LocalPath, soapCmd, out resBody);
            });
            // The clock offset is dropped after the preset is stored, as after a move to a preset.
            this.ClearCameraTime();

            return resultCode;
        }

        //
        // Camera Interface Function
        // Not supported Onvif
        //
        /// <summary>
        /// ストリーミングを開始する
        /// </summary>
        /// <returns></returns>
        public Process StartStream()
        {
            // Streaming is not provided for this camera type, and callers get null.
            return null;
        }


        //
        // Camera Interface Futures
        // Not supported Onvif
        //
        public async Task<HttpStatusCode> SetAux(int ch, bool isOpen)
        {
            // Auxiliary outputs are not supported here; it always reports NotFound.
            return HttpStatusCode.NotFound;
        }

        public bool IsEnable()
        {
            // Enabled when an address was given. A null IpAddress makes this call throw
            // NullReferenceException.
            return !this.IpAddress.Equals("");
        }



    }
}

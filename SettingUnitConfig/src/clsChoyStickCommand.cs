/*
 * Implements a fixed 256-byte UDP command protocol for reading and changing a unit's network
 * settings. A received frame is checked with isValidCommand and classified with getCommandType.
 * sendRmResponse answers an information request by writing the current settings into the same
 * buffer, while sendSmResponce authenticates a change request, forwards the new settings as a form
 * POST to a local web endpoint through ExecPostCommandSync, and writes a result code. Both replies
 * reuse the received buffer, and sendResponse seals it with an XOR checksum in the last byte
 * before sending it to port pcFromUnitPort.
 */
using System;
using System.Text;
using PiLib.Accessor;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SettingUnitConfig
{
    /// <summary>
    /// 通信設定・チョイス棒用コマンド
    /// </summary>
    class clsChoyStickCommand
    {
        #region 定義
        /// <summary>
        /// 受信先ポート
        /// </summary>
        public static readonly ushort pcToUnitPort = 50127;
        /// <summary>
        /// 送信先ポート
        /// </summary>
        public static readonly ushort pcFromUnitPort = 50126;
        /// <summary>
        /// コマンドの送受信固定長
        /// </summary>
        static readonly int commandLen = 256;

        /// <summary>
        /// エラーコード配置位置
        /// </summary>
        public static readonly int indexErrorCode = 2;
        /// <summary>
        /// MacAddr配置位置
        /// </summary>
        public static readonly int indexMacAddr = 8;
        /// <summary>
        /// MacAddr配置長
        /// </summary>
        public static readonly int MacAddrLen = 6;
        /// <summary>
        /// WEBポート配置位置
        /// </summary>
        public static readonly int indexWebPort = indexMacAddr + MacAddrLen;
        /// <summary>
        /// WEBポート配置長
        /// </summary>
        public static readonly int WebPortLen = 2;
        /// <summary>
        /// IPアドレス配置位置
        /// </summary>
        public static readonly int indexIpAddr = indexWebPort + WebPortLen;
        /// <summary>
        /// IPアドレス配置長
        /// </summary>
        public static readonly int IpAddrLen = 4;
        /// <summary>
        /// サブネット配置位置
        /// </summary>
        public static readonly int indexSubnet = indexIpAddr + IpAddrLen;
        /// <summary>
        /// サブネット配置長
        /// </summary>
        public static readonly int SubnetLen = 4;
        /// <summary>
        /// ゲートウェイ配置位置
        /// </summary>
        public static readonly int indexGateway = indexSubnet + SubnetLen;
        /// <summary>
        /// ゲートウェイ配置長
        /// </summary>
        public static readonly int GatewayLen = 4;
        /// <summary>
        /// DNS配置位置
        /// </summary>
        public static readonly int indexDns = indexGateway + GatewayLen;
        /// <summary>
        /// DNS配置長
        /// </summary>
        public static readonly int DnsLen = 4;
        /// <summary>
        /// ユーザID配置位置
        /// </summary>
        public static readonly int indexUserId = indexDns + DnsLen;
        /// <summary>
        /// ユーザID配置長
        /// </summary>
        public static readonly int UserIdLen = 32;
        /// <summary>
        /// ノンス配置位置
        /// </summary>
        public static readonly int indexNonce = indexUserId + UserIdLen;
        /// <summary>
        /// ノンス配置長
        /// </summary>
        public static readonly int NonceLen = 4;
        /// <summary>
        /// パスワード配置位置
        /// </summary>
        public static readonly int indexPassword = indexNonce + NonceLen;
        /// <summary>
        /// パスワード配置長
        /// </summary>
        public static readonly int PasswordLen = 28;
        /// <summary>
        /// エラー種別
        /// </summary>
        public enum commandErrorType
        {
            /// <summary>
            /// エラーなし
            /// </summary>
            Invaild_Data = 0,
            /// <summary>
            /// チェックサムエラー
            /// </summary>
            CheckSumError = 1,
            UnitSettingCommand = 2
        };
        /// <summary>
        /// コマンド種別
        /// </summary>
        public enum commandType
        {
            /// <summary>
            /// 無効データ
            /// </summary>
            Invaild_Data = 0,
            /// <summary>
            /// Unit情報取得要求
            /// </summary>
            UnitInfoRequest = 1,
            /// <summary>
            /// Unit情報変更要求
            /// </summary>
            UnitSettingCommand = 2
        };
        #endregion

        #region 通信コマンド
        /// <summary>
        /// 有効コマンドかどうか判定する
        /// </summary>
        /// <param name="buffer">受信データ</param>
        /// <param name="mac">対象MacAddr</param>
        /// <returns>true 有効 / false 無効</returns>
        public static bool isValidCommand(byte[] buffer, byte[] mac)
        {

            // The result becomes true only when the length, checksum and header checks all pass.
            // Offsets chain from indexMacAddr = 8: MAC 8–13, web port 14–15, IPv4 16–19, mask
            // 20–23, gateway 24–27, DNS 28–31, user ID 32–63, nonce 64–67, password 68–95, with
            // the checksum in byte 255.
            bool bRet = false;
            // Any other length, including an empty array, is rejected before the buffer is
            // indexed.
            if (buffer.Length == commandLen)
            {
                byte sum = 0;
                foreach (byte val in buffer)
                {
                    // XOR of every byte, including the trailing checksum byte; a frame sealed the
                    // way sendResponse does it folds to zero, and a single flipped bit leaves it
                    // non-zero.
                    sum = (byte)(sum ^ val);
                }
                if (sum == 0)
                {
                    // Frames with header bytes 0x52 0x4D are accepted without any MAC check.
                    if ((0x52 == buffer[0]) && (0x4D == buffer[1]))
                    {
                        bRet = true;
                    }
                    else if ((0x53 == buffer[0]) && (0x4D == buffer[1]))
                    {
                        // Frames with header 0x53 0x4D must also carry this unit's MAC at offsets
                        // 8–13, so mac needs at least six bytes; the loop keeps going after a
                        // mismatch but can only clear the flag.
                        bRet = true;
                        //MacAddr確認
                        for (int i = 0; i < MacAddrLen; i++)
                        {
                            if (buffer[indexMacAddr + i] != mac[i])
                            {
                                bRet = false;
                            }
                        }
                    }
                }
            }
            return bRet;
        }
        /// <summary>
        /// 受信コマンド種別を判定する
        /// </summary>
        /// <param name="buffer">受信データ</param>
        /// <returns>コマンド種別</returns>
        public static commandType getCommandType(byte[] buffer)
        { 
            // Checks only the length and the two header bytes, not the checksum or MAC, so a frame
            // classified here may still fail isValidCommand.
            commandType type= commandType.Invaild_Data;

            if (buffer.Length == commandLen)
            {
                if ((0x52 == buffer[0]) && (0x4D == buffer[1]))
                {
                    type = commandType.UnitInfoRequest;
                }
                else if ((0x53 == buffer[0]) && (0x4D == buffer[1]))
                {
                    type = commandType.UnitSettingCommand;
                }
            }
            return type;
        }
        /// <summary>
        /// 送信コマンドを送信する
        /// </summary>
        /// <param name="command">コマンド</param>
        private static void sendResponse(byte[] command)
        {
            try
            {
                // The checksum byte is cleared first so that its old value does not fold into the
                // new one. Afterwards byte 255 equals the XOR of bytes 0–254, for example 0x3C if
                // those fold to 0x3C, which makes the XOR over all 256 bytes zero, as
                // isValidCommand requires.
                command[commandLen - 1] = 0;
                for (int i = 0;i<(commandLen-1);i++)
                {
                    command[commandLen - 1] ^= command[i];
                }

                using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient())
                {
                    client.EnableBroadcast = true;
                    client.Send(command, command.Length,
                        new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("RESPONSE_ADDRESS") ?? IPAddress.Broadcast.ToString()), pcFromUnitPort));
                    client.Close();
                }

            }
            catch (Exception ex)
            {
                // Socket errors and an unparsable RESPONSE_ADDRESS are only printed, and the
                // caller gets no sign that nothing was sent.
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// ネットワークコマンド応答送信
        /// </summary>
        /// <param name="buffer">受信データ(送信用に流用)</param>
        /// <param name="network">ネットワーク情報</param>
        public static void sendRmResponse(byte[] buffer, NetworkInfo network)
        {
            //チェックサムをひっくり返してコマンド送信
            buffer[0] = 0x72;
            // Writes into the received buffer, so bytes not set below, such as the user ID and
            // nonce area, go back as they arrived; sendResponse recomputes the checksum
            // afterwards.
            buffer[1] = 0x6D;

            for (int i = 0; i < MacAddrLen; i++)
            {
                buffer[indexMacAddr + i] = network.MacAddressBytes[i];
            }
            // Stored big-endian: port 8080 gives 8080 / 256 = 31 (0x1F), then the low eight bits,
            // 0x90. int.Parse and the address conversions below throw on malformed text, and
            // nothing here catches that.
            int port = int.Parse(network.WebPort);
            buffer[indexWebPort] = (byte)(port / 256);
            buffer[indexWebPort + 1] = (byte)(port);
            byte[] ip = IpV4StringToBytes(network.IpV4Address);
            for (int i = 0; i < IpAddrLen; i++)
            {
                buffer[indexIpAddr + i] = ip[i];
            }
            byte[] mask = IpV4StringToBytes(network.NetMask);
            for (int i = 0; i < SubnetLen; i++)
            {
                buffer[indexSubnet + i] = mask[i];
            }
            byte[] gateway = IpV4StringToBytes(network.DefaultGateway);
            for (int i = 0; i < GatewayLen; i++)
            {
                buffer[indexGateway + i] = gateway[i];
            }
            byte[] dns = IpV4StringToBytes(network.DnsServer);
            for (int i = 0; i < DnsLen; i++)
            {
                buffer[indexDns + i] = dns[i];
            }

            sendResponse(buffer);
        }
        /// <summary>
        /// ネットワーク変更要求処理
        /// </summary>
        /// <param name="buffer">受信データ(送信データ流用)</param>
        /// <param name="network">ネットワーク情報</param>
        /// <param name="webAccount">WEBアカウント情報</param>
        public static void sendSmResponce(byte[] buffer, NetworkInfo network,UnitSetting webAccount)
        {
            // The reply reuses the request buffer; only the header, the error code at offset 2
            // and, through sendResponse, the checksum byte change, so the requested settings are
            // echoed back.
            buffer[0] = 0x73;
            buffer[1] = 0x6D;

            // Stays 0 only if authentication passes and the POST returns a status other than "0"
            // or "1". It becomes 0x70 on a user or hash mismatch, 0x61 on a null response, status
            // "1" or an exception, and 0x72 on status "0".
            byte err = 0;

            //認証処理
            //ユーザ確認
            byte[] userId = new byte[UserIdLen];
            Array.Copy(buffer, indexUserId, userId, 0, UserIdLen);
            string user = System.Text.Encoding.ASCII.GetString(userId);
            // The 32-byte field is NUL-padded, so trailing NULs are stripped before the exact,
            // case-sensitive comparison with WebUser.
            user = user.TrimEnd('\0');
            if (!webAccount.WebUser.Equals(user))
            {
                err = 0x70;
            }
            else
            {
                // Reads the nonce big-endian, the inverse of clsUnitPassword.getNonceNumber: bytes
                // 00 00 01 02 give ((0*256+0)*256+1)*256+2 = 258.
                uint nonce = buffer[indexNonce];
                nonce *= 256;
                nonce += buffer[indexNonce+1];
                nonce *= 256;
                nonce += buffer[indexNonce + 2];
                nonce *= 256;
                nonce += buffer[indexNonce + 3];
                // The expected hash combines the received user and nonce with the stored web
                // password and the MAC text from network.
                clsUnitPassword passwordObj = new clsUnitPassword(user, webAccount.WebPassword, nonce, network.MacAddr);

                //ハッシュ比較
                byte[] passwordBuf = new byte[PasswordLen];
                Array.Copy(buffer, indexPassword, passwordBuf, 0, PasswordLen);
                // Not trimmed: a SHA-1 digest is 20 bytes, whose Base64 text is exactly 28
                // characters, so it fills PasswordLen with nothing to strip.
                string password = System.Text.Encoding.ASCII.GetString(passwordBuf);

                if (!passwordObj.isAuth(user, password))
                {
                    err = 0x70;
                }
            }

            if (err == 0)
            {
                //変更後情報作成
                ushort port = buffer[indexWebPort];
                port *= 256;
                port += buffer[indexWebPort + 1];

                byte[] ipBytes = new byte[IpAddrLen];
                Array.Copy(buffer, indexIpAddr, ipBytes, 0, IpAddrLen);
                byte[] maskBytes = new byte[SubnetLen];
                Array.Copy(buffer, indexSubnet, maskBytes, 0, IpAddrLen);
                byte[] gwBytes = new byte[GatewayLen];
                Array.Copy(buffer, indexGateway, gwBytes, 0, IpAddrLen);
                byte[] dnsBytes = new byte[DnsLen];
                Array.Copy(buffer, indexDns, dnsBytes, 0, IpAddrLen);
                string[] dns = new string[DnsLen];
                // An all-zero DNS field becomes four empty strings, so the POST body carries empty
                // dns1..dns4 values rather than 0.0.0.0.
                if ((dnsBytes[0] == 0) && (dnsBytes[1] == 0) && (dnsBytes[2] == 0) && (dnsBytes[3] == 0))
                {
                    dns[0] = dns[1] = dns[2] = dns[3] = "";
                }
                else
                {
                    dns[0] = dnsBytes[0].ToString();
                    dns[1] = dnsBytes[1].ToString();
                    dns[2] = dnsBytes[2].ToString();
                    dns[3] = dnsBytes[3].ToString();
                }

                try
                {
                    clsChoyNetworkSetting setting = new clsChoyNetworkSetting(ipBytes, gwBytes, dns, getSubnetMaskBit(maskBytes), port);
                    string responseBody = "";
                    string reqBody = setting.getUrlEncode();
                    // Posts to the web server on this host at the unit's own web port, using the
                    // stored web account; only the body is used, not the returned status code.
                    var code = ExecPostCommandSync(
                        "http://127.0.0.1:" + network.WebPort + "/cgi-bin/setNetworkInfo.php",
                        reqBody,
                        "application/x-www-form-urlencoded", webAccount.WebUser, webAccount.WebPassword, out responseBody);
                    // A body that is not JSON makes the parser throw, and the catch below turns
                    // that into 0x61.
                    clsChoyStickJsonResponse.JsonRespons response = clsChoyStickJsonResponse.getResponse(responseBody);
                    // The two checks test different status values, so at most one of them changes
                    // err; any other status, such as "2", leaves err at 0.
                    if ((response == null) || (response.status.Equals("1")))
                    {
                        err = 0x61;
                    }
                    if ((response != null) && (response.status.Equals("0")))
                    {
                        err = 0x72;
                    }
                    if (response != null)
                    {
                        Console.WriteLine("setNetworkInfo:" + response.message + "(" + response.status + ")");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("{0}", ex));
                    err = 0x61;
                }
            }

            Console.WriteLine(string.Format("SMパラメータエラー:{0}", err));

            //結果送信
            buffer[indexErrorCode] = err;
            sendResponse(buffer);
        }
        /// <summary>
        /// IPv4配列からBYTE配列へ変換する
        /// </summary>
        /// <param name="ipv4">IPv4アドレス(XXX.XXX.XXX.XXX形式)</param>
        /// <returns>byte配列</returns>
        private static byte[] IpV4StringToBytes(string ipv4)
        {
            string[] ip = ipv4.Split('.');
            return new byte[] { byte.Parse(ip[0]), byte.Parse(ip[1]), byte.Parse(ip[2]), byte.Parse(ip[3]) };
        }
        /// <summary>
        /// byte配列からIPv4文字列へ変換する
        /// </summary>
        /// <param name="ip">byte配列</param>
        /// <returns>IPv4アドレス(XXX.XXX.XXX.XXX形式)</returns>
        private static string IpV4BytesToString(byte[] ip)
        {
            return string.Format("{0}.{1}.{2}.{3}", ip[0], ip[1], ip[2], ip[3]);
        }
        /// <summary>
        /// Subnetマスクビット数を取得する
        /// </summary>
        /// <param name="mask">サブネットマスク(byte配列)</param>
        /// <returns>マスクビット数</returns>
        private static byte getSubnetMaskBit(byte[] mask)
        {
            byte bit = 0;
            try
            {
                //U32に配置して値を確認する
                uint ipMask = (uint)mask[0] * (uint)0x1000000;
                ipMask += (uint)mask[1] * (uint)0x10000;
                ipMask += (uint)mask[2] * (uint)0x100;
                ipMask += (uint)mask[3];
                if ((ipMask < 0xff000000) || (0xfffffffe <= ipMask))
                {
                    throw new Exception();
                }
                //大から連続する1の数を数える
                int i;
                // Scans upward from bit 0 to the lowest set bit; for 0xFFFFFF00 that is i = 8.
                for (i = 0; i < 32; i++)
                {
                    if ((ipMask & (1 << i)) != 0)
                    {
                        break;
                    }
                }
                // Every bit from there up to bit 31 must be set, which rejects gaps such as
                // 255.0.255.0. Each set bit adds one, so 0xFFFFFF00 counts bits 8–31 and returns
                // 24.
                while (i < 32)
                {
                    if ((ipMask & (1 << i)) == 0)
                    {
                        throw new Exception();
                    }
                    bit++;
                    i++;
                }
            }
            catch
            {
                // An invalid mask is not sent: the caller answers it as an error.
                throw;
            }
            return bit;
        }

        /// <summary>
        /// post処理を同期的に処理する
        /// <param name-"accessUri">アクセスURL</param>
        /// <param name-"reqBody">post用パラメータ</param>
        /// <param name-"contentType">トランザクション種別</param>
        /// <param name-"body">レスポンスボディ</param>
        /// <returns>HTTPステータスコード</returns>
        public static HttpStatusCode ExecPostCommandSync(string accessUri, string reqBody, string contentType,string userId, string password, out string body)
        {
            // ハンドラの生成
            HttpClientHandler handler = new HttpClientHandler();
            // レスポンスデータの初期化
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
            // Until a response arrives, the return value is the BadRequest status of this
            // placeholder and the body stays empty, and every caught failure below returns those.
            body = "";
            // Credentials are attached only for a non-empty user ID, and a null userId throws
            // here.
            if (userId.Length > 0)
            {
                handler.Credentials = new NetworkCredential(userId, password);
            }
            // HttpClient生成
            HttpClient client = new HttpClient(handler);
            // A request taking longer than five seconds is cancelled, and that surfaces as one of
            // the exceptions caught below.
            client.Timeout = TimeSpan.FromMilliseconds(5000);
            // Turns off the Expect: 100-continue header, so the body goes out with the request
            // instead of after an interim reply.
            client.DefaultRequestHeaders.ExpectContinue = false;
            try
            {
                var content = new StringContent(reqBody, Encoding.UTF8, contentType);
                Task<HttpResponseMessage> task = client.PostAsync(accessUri, content);
                // Blocks the calling thread, and failures raised by Wait or Result arrive wrapped
                // in AggregateException.
                task.Wait();
                response = task.Result;

                Task<string> strTask = response.Content.ReadAsStringAsync();
                while (true)
                {
                    if (strTask.IsCompleted)
                    {
                        break;
                    }
                    Task.Delay(10).Wait();
                }
                body = strTask.Result;
                Console.WriteLine("execPost " + accessUri+"---"+reqBody);
                Console.WriteLine(string.Format("resCode={0}:{1}", (int)response.StatusCode, body));
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
            catch (AggregateException ex)
            {
                foreach (var item in ex.InnerExceptions)
                {
                    if (item is HttpRequestException)
                    {
                    }
                }
                Console.WriteLine("task error " + accessUri);
            }
            client.Dispose();

            // Returns the server's status on success, including error codes such as 401 or 500
            // together with their bodies, because PostAsync does not throw for error statuses.
            return response.StatusCode;
        }
        #endregion
    }
}

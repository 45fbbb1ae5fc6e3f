/*
 * Runs a loopback TCP command server whose requests are &-separated key=value pairs, and only
 * camera_select is acted on. SetCameraDelegate stores the callback that receives the camera
 * number. SetStateBusy sets a flag that the server loop reads on each camera_select, so a busy
 * state answers Busy instead of switching cameras. If no delegate is set, the null-conditional
 * call skips it and the reply is still OK.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System;
using System.Threading.Tasks;

namespace StartUpSwitcher
{
    public class ReceiveCommand
    {
        private CameraDelegate cameraDelegate = null;
        private bool isStateBusy = false;

        public delegate void CameraDelegate(CmdType cmdType, int CameraNo);

        public ReceiveCommand()
        {
        }

        public void SetCameraDelegate( CameraDelegate method)
        {
            this.cameraDelegate = method;
        }

        public void SetStateBusy(bool busy)
        {
            this.isStateBusy = busy;
        }

        /// <summary>
        /// Serves one request per connection: a single Receive of at most 1024 bytes, a plain-text
        /// reply of OK, Busy or Error, then close. A client gone before the reply is passed over;
        /// any failure in setup or accept is printed, closes the listening socket, ends the server
        /// and returns 0.
        /// </summary>
        public async Task<int> StartCommandServer(int port)
        {
            Socket listenSocket = null;
            try {
                byte[] buf = new byte[1024];	    // メッセージ格納用
                int record = 0;                     // 受信データ長
                // IPAddress.Any is the IPv4 any-address, so the socket is IPv4 to match the IPv4
                // loopback endpoint, and only clients on this host can connect.
                IPEndPoint localEP  = new IPEndPoint(IPAddress.Loopback, port);  // 受信側（自分）のエンドポイント
                bool IsLitenOn      = true;

                listenSocket = new Socket(
                    IPAddress.Any.AddressFamily,  // IPv6 or IPv4
                    SocketType.Stream,            // ストリーム型ソケットである
                    ProtocolType.Tcp);            // TCP
                listenSocket.Bind(localEP);       // ポートにバインドされた受信用ソケットが自分
                listenSocket.Listen(10);          // 10件までキューイングする

                // The caller gets the task back at this await; the loop below is left only through
                // an exception, so the task completes only then.
                await Task.Delay(1000);            // 1秒待つ

                while(IsLitenOn) {
                    string responseString = "Error";

                    Socket handler = listenSocket.Accept();
                    try {
                        // One Receive may return less than the client sent, so a request split
                        // across segments is parsed from its first part only. A zero-byte read
                        // gives an empty string, which matches no key and gets Error.
                        record = handler.Receive(buf);  // 受信
                        byte[] receiveData = new byte[record];
                        Array.Copy(buf, receiveData, record);
                        string recieveString = Encoding.UTF8.GetString(receiveData);
                        string[] parameList = recieveString.Split('&');
                        foreach(var param in parameList) {
                            var keyValue = param.Split('=');
                            // Example: camera_select=3 calls the delegate with 3 and replies OK,
                            // and camera_select=1&camera_select=2 calls it twice with the last
                            // pair setting the reply. A missing or non-numeric value throws and
                            // the reply becomes Error, as does an exception from the delegate.
                            switch(keyValue[0]) {
                                case "camera_select":
                                    if(isStateBusy) {
                                        responseString = "Busy";
                                        Console.WriteLine("response(" + responseString + "): " + param);
                                    } else {
                                        var cameraNo = int.Parse( keyValue[1] );
                                        this.cameraDelegate?.Invoke( ReceiveCommand.CmdType.ChangeCamera,   cameraNo);
                                        responseString = "OK";
                                    }
                                    break;
                            }
                        }
                    }
                    catch (Exception e) {
                        Console.WriteLine(e.ToString());
                        responseString = "Error";
                        Console.WriteLine("response(" + responseString + ")");
                    }

                    // send result
                    try {
                        handler.Send( Encoding.UTF8.GetBytes(responseString) );
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception e) {
                        Console.WriteLine(e.ToString());
                    }
                    handler.Close();
                }
            }
            catch (Exception e) { 
                Console.WriteLine(e.ToString());
                listenSocket?.Close();
            }

            return 0;
        }

        public enum CmdType
        {
            None,
            ChangeCamera,
            CustomAction
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace CyteTra
{
    public class ReceiveCommand
    {
        /// <summary>
        /// Filled from the "state" value by Enum.Parse, which accepts a name such as "on" or a
        /// number such as "1".
        /// </summary>
        public enum PortState { Invalid = -1, off = 0, on = 1, rising = 2, falling = 3 }

        /// <summary>
        /// This server only ever sends outportLog and inportAction.
        /// </summary>
        public enum CmdType { None, inportActionAndLog, inportAction, outportLog };

        public delegate void PortActionDelegate(CmdType cmdType, int PortNo, PortState type);

        private PortActionDelegate portActionDelegate = null;
        /// <summary>
        /// Read once per request, after the request has been parsed.
        /// </summary>
        private bool isStateBusy = false;         //lockflag

        public ReceiveCommand()
        {
        }

        public void SetPortActionDelegate(PortActionDelegate method)
        {
            portActionDelegate = method;
        }

        public void SetStateBusy(bool busy)
        {
            this.isStateBusy = busy;
        }

        public async Task<int> StartCommandServer(int port)
        {
            Socket socket = null;
            try
            {
                // Only the bytes returned by one Receive call, at most 1024, are parsed as the
                // request.
                byte[] buf = new byte[1024];
                int record = 0;
                // Bound to loopback, so only local clients can connect.
                IPEndPoint localEP = new IPEndPoint(IPAddress.Loopback, port);
                // Nothing in the loop clears this flag, so the loop ends only when Bind, Listen or
                // Accept throws into the outer catch.
                bool IsLitenOn = true;
                socket = new Socket(IPAddress.Any.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(localEP);
                socket.Listen(10);
                await Task.Delay(1000);
                while (IsLitenOn)
                {
                    string responseString = "Error";
                    Socket handler = socket.Accept();
                    try
                    {
                        record = handler.Receive(buf);
                        //請求を受け取る
                        var receiveData = new byte[record];
                        Array.Copy(buf, receiveData, record);
                        // Removes CR, LF and NUL anywhere in the text, so
                        // "command=output&port=3&state=on\r\n" becomes
                        // "command=output&port=3&state=on".
                        string recieveString = Encoding.UTF8.GetString(receiveData).Replace("\r", "").Replace("\n", "").Replace("\0", "");
                        recieveString = recieveString.Trim();

                        //文字列からKeyValuePairを作成
                        //commad,port,State
                        Dictionary<string, string> cmdParam = new Dictionary<string, string>();
                        string[] parameList = recieveString.Split('&');
                        foreach (string param in parameList)
                        {
                            string[] keyValue = param.Split('=');
                            // A part without '=' throws IndexOutOfRangeException and a repeated
                            // key throws ArgumentException; both lead to the reply "Error".
                            cmdParam.Add(keyValue[0], keyValue[1]);
                        }

                        // The busy check comes after parsing, so a malformed request still gets
                        // "Error" while busy.
                        if (isStateBusy == true)
                        {
                            responseString = "Busy";
                            Console.WriteLine("response(" + responseString + "): " + recieveString);
                        }
                        else
                        {
                            // Parsed before the command switch, so a missing "state" key gives
                            // "Error" even for an unknown command.
                            var state = (PortState)Enum.Parse(typeof(PortState), cmdParam["state"]);
                            // An unknown command matches no case and keeps the reply "Error"
                            // without logging anything.
                            switch (cmdParam["command"])
                            {
                                case "output":
                                    {
                                        int portNo = int.Parse(cmdParam["port"]);
                                        if (portActionDelegate != null)
                                        {
                                            // For example, "command=output&port=3&state=on" calls
                                            // the delegate with (outportLog, 3, on); the reply is
                                            // "OK" even if no delegate is set.
                                            portActionDelegate(CmdType.outportLog, portNo, state);
                                        }
                                    }
                                    responseString = "OK";
                                    break;

                                case "input":
                                    {
                                        int portNo = int.Parse(cmdParam["port"]);
                                        if (portActionDelegate != null)
                                        {
                                            portActionDelegate(CmdType.inportAction, portNo, state);
                                        }
                                    }
                                    responseString = "OK";
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        responseString = "Error";
                        System.Console.WriteLine("response(" + responseString + ")");
                    }
                    //応答を送り返す
                    try
                    {
                        // The reply has no terminator, and Shutdown marks its end for the client.
                        handler.Send(Encoding.UTF8.GetBytes(responseString));
                        handler.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception ex)
                    {
                        // A client gone before the reply does not stop the server.
                        Console.WriteLine(ex.ToString());
                    }
                    handler.Close();
                };
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // The listening socket is closed only on this failure path, and 0 is returned
                // after it.
                socket?.Close();
            }
            return 0;
        }
    }
}

/*
 * Sends fixed control commands to a camera-switcher unit over HTTP and checks the reply. Each
 * public command picks a path and query from the fixed strings and hands it to ExecCommand.
 * ExecCommand blocks on ExecHttpCommand, reads the status field from the ampersand-separated body
 * and returns the HTTP status. A faulted request task and a bad status field both reach the caller
 * as an AggregateException.
 */
using System;
using System.Net;

namespace CameraController
{
    public class AileunController
    {
        public int UnitId { get; private set; }
        public string IpAddress { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string HttpPort { get; set; }
        public string ModelName { get; set; }

        /// <summary>
        /// Each command is a path and query sent with the http scheme, the stored address and the
        /// port; only the camera number is filled in at run time.
        /// </summary>
        private readonly string selectCameraUri = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=CamNum&value={0}";
        private readonly string multiDisplayUri = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=Enter";
        private readonly string displayDivUpUri = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=Split&value=4";
        private readonly string displayDivDownUri = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=Split&value=5";
        private readonly string sequenceUri = "/cgi-bin/aileun_home/AileHttpCtrlCom.pl?type=sys&sendkey=Left";

        private readonly string scheme = "http";

        /// <summary>
        /// Neither constructor sets ModelName, so it stays null.
        /// </summary>
        public AileunController(string ipAddr, string username, string password, string httpport, int unitId)
        {
            IpAddress = ipAddr;
            UserID = username;
            Password = password;
            HttpPort = httpport;
            UnitId = unitId;
        }

        /// <summary>
        /// Does the same copy as the five-value constructor, taking the fields from a stored unit.
        /// </summary>
        public AileunController(Aileun unit)
        {
            IpAddress = unit.IpAddress;
            HttpPort = unit.HttpPort;
            UserID = unit.UserID;
            Password = unit.Password;
            UnitId = unit.UnitId;
        }

        /// <summary>
        /// For example, channel 3 gives a query ending in CamNum&amp;value=3; the number is not
        /// range-checked here.
        /// </summary>
        private string GetUri_SelectCamera(int chNumber)
        {
            return string.Format(selectCameraUri, chNumber);
        }

        public HttpStatusCode SelectCamera(int cameraNumber)
        {
            return ExecCommand(GetUri_SelectCamera(cameraNumber));
        }

        public HttpStatusCode MultiDisplay()
        {
            return ExecCommand(multiDisplayUri);
        }

        public HttpStatusCode DisplayDivUp()
        {
            return ExecCommand(displayDivUpUri);
        }

        public HttpStatusCode DisplayDivDown()
        {
            return ExecCommand(displayDivDownUri);
        }

        public HttpStatusCode Sequence()
        {
            return ExecCommand(sequenceUri);
        }

        /// <summary>
        /// Blocks the calling thread on the request task's Result, so a failed request surfaces
        /// here as an AggregateException.
        /// </summary>
        internal HttpStatusCode ExecCommand(string PathAndQuery)
        {
            var resTask = ExecHttpCommand.ExecCommand(
                    scheme,
                    IpAddress,
                    HttpPort,
                    PathAndQuery,
                    UserID,
                    Password);
            // For example, a body of "status=0&x=1" passes, while "status=3" or "status=abc"
            // throws AileunStatusCodeError inside an AggregateException, as a connection failure arrives.
            var cgiResponse = resTask.Result.body.Split('&');
            // Every status parameter is checked, and a body with none passes. Only the text
            // between the first and second equals sign counts, so "status=0=1" passes.
            foreach (var param in cgiResponse)
            {
                var value = param.Split('=');
                if (value.Length >= 2 && value[0].Equals("status"))
                {
                    var resultInt = -1;
                    try
                    {
                        resultInt = Int32.Parse(value[1]);
                    }
                    catch (Exception)
                    {
                        // A non-numeric status and a nonzero status raise the same error with
                        // BadRequest, so callers cannot tell them apart.
                        throw new AggregateException(new ConnectionException(ConnectionException.ErrorType.AileunStatusCodeError, HttpStatusCode.BadRequest));
                    }
                    if (resultInt != 0)
                    {
                        throw new AggregateException(new ConnectionException(ConnectionException.ErrorType.AileunStatusCodeError, HttpStatusCode.BadRequest));
                    }
                }
            }
            // Reached only when no status parameter failed; this is the HTTP status, not the
            // body's status value.
            return resTask.Result.status;
        }

        /// <summary>
        /// Units built from blank padding have an empty address and report false.
        /// </summary>
        public bool IsEnable()
        {
            return !this.IpAddress.Equals("");
        }
    }
}

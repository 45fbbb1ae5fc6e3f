/*
 * Sends command paths to one I/O device over plain http, using its address, port and credentials,
 * through ExecHttpCommand.ExecCommand. The async overload returns only the HTTP status. The
 * overload with an out parameter blocks until the reply arrives and also hands back the body.
 */
using System.Net;
using System.Threading.Tasks;

namespace CameraController
{
    /// <summary>
    /// I/O機器へHTTP GETでコマンドを送る
    /// </summary>
    public class DeviceController
    {
        public int UnitId { get; private set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string HttpPort { get; set; }

        private readonly string scheme = "http";

        public DeviceController(string ipAddr, string username, string password, string httpport, int unitId)
        {
            IpAddress = ipAddr;
            UserID = username;
            Password = password;
            HttpPort = httpport;
            UnitId = unitId;
            Name = "";
        }

        public async Task<HttpStatusCode> ExecCommand(string PathAndQuery)
        {
            return (await ExecHttpCommand.ExecCommand(scheme, IpAddress, HttpPort, PathAndQuery, UserID, Password)).status;
        }

        /// <summary>
        /// 応答を待つ。失敗はConnectionExceptionを包んだAggregateExceptionになる
        /// </summary>
        public HttpStatusCode ExecCommand(string PathAndQuery, out string body)
        {
            // The status and the body both come from this one reply, read once through Result.
            var result = ExecHttpCommand.ExecCommand(scheme, IpAddress, HttpPort, PathAndQuery, UserID, Password).Result;
            body = result.body;
            return result.status;
        }
    }
}

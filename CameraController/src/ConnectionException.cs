/*
 * Exception for a failed exchange with a device, carrying an ErrorType and putting the type name
 * together with the numeric HTTP status in its message.
 */
using System;
using System.Net;

namespace CameraController
{
    /// <summary>
    /// 機器との通信失敗。ErrorTypeの値は接続ログのエラー番号になる
    /// </summary>
    public class ConnectionException : Exception
    {
        public enum ErrorType
        {
            ConnectionTimeOut = 1,
            ConnectionError = 2,
            NotSetDnsServer = 3,
            AddressNotFoundByDns = 4,
            DnsError = 5,
            UnregisteredUnit = 6,
            /// <summary>
            /// 送る必要のないコマンド（ログしない）
            /// </summary>
            UnnecessaryCommand = 7,
            AileunStatusCodeError = 8,
            OtherError = 9,
            UnregisteredCmd = 10
        }

        public ErrorType Type { get; private set; }

        /// <summary>
        /// ConnectionTimeOut with HttpStatusCode.NotFound gives the message "ConnectionTimeOut
        /// (404)"; the status itself is not kept as a property.
        /// </summary>
        public ConnectionException(ErrorType type, HttpStatusCode status) : base(string.Format("{0} ({1})", type, (int)status))
        {
            Type = type;
        }
    }
}

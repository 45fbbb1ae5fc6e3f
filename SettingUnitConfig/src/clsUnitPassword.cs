/*
 * Computes and checks a challenge-response hash: SHA-1 over the UTF-8 text of the user ID, the
 * nonce in decimal, the password and the MAC text, encoded as Base64. One constructor draws a
 * random nonce, and the other takes a nonce received from a peer. isAuth recomputes the hash from
 * the stored values and compares it with the received one.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace SettingUnitConfig
{
    class clsUnitPassword
    {
        #region メンバ
        string UserId { set; get; }
        string Password { set; get; }
        uint NonceNumber { set; get; }
        string MacAddr { set; get; }
        #endregion

        #region メンバ操作
        /// <summary>
        /// 比較用
        /// </summary>
        public clsUnitPassword(string userId, string password,string macaddr)
        {
            UserId = userId;
            Password = password;
            MacAddr = macaddr;
            // The four random bytes become the nonce through BitConverter, so their order follows
            // the machine's byte order; getNonceNumber emits the nonce most significant byte
            // first.
            byte[] rndBytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(rndBytes);
            }
            NonceNumber = BitConverter.ToUInt32(rndBytes, 0);
        }
        /// <summary>
        /// パスワード取得用
        /// </summary>
        public clsUnitPassword(string userId, string password, uint nonce,string macaddr)
        {
            UserId = userId;
            Password = password;
            NonceNumber = nonce;
            MacAddr = macaddr;
        }
        /// <summary>
        /// nonce値をbyte配列で返却する
        /// </summary>
        public byte[] getNonceNumber()
        {
            // Big-endian: nonce 258 gives {0, 0, 1, 2}, the order in which sendSmResponce
            // reassembles it.
            return new byte[] { (byte)(this.NonceNumber>>24)
                ,(byte)(this.NonceNumber >> 16), (byte)(this.NonceNumber >> 8), (byte)(this.NonceNumber) };
        }
        /// <summary>
        /// ユーザIDをバイト配列で取得する
        /// </summary>
        public byte[] getUserId()
        {
            return new UTF8Encoding().GetBytes(UserId);
        }
        /// <summary>
        /// 暗号化処理済のパスワードをバイト配列で取得する
        /// </summary>
        public byte[] getPasswordHash()
        {
            // For user "a", nonce 258, password "p" and MAC text "m", the hashed string is
            // "a258pm"; the Base64 text of the 20-byte digest is 28 characters long.
            var hash = Base64EncodeSha1Hash(this.UserId + this.NonceNumber.ToString() + this.Password+this.MacAddr);
            return new UTF8Encoding().GetBytes(hash);
        }
        /// <summary>
        /// base64化したsha1ハッシュを取得する
        /// </summary>
        private string Base64EncodeSha1Hash(string key)
        {
            //文字列をByte型配列に変換
            Encoding enc = Encoding.GetEncoding("UTF-8");
            byte[] bytes = enc.GetBytes(key);
            //Hash値を計算
            SHA1CryptoServiceProvider cryptoProvider = new SHA1CryptoServiceProvider();
            byte[] bytesHash = cryptoProvider.ComputeHash(bytes);
            //base64化
            return Convert.ToBase64String(bytesHash);
        }
        /// <summary>
        /// 受信したハッシュ値を比較して認証する
        /// </summary>
        /// <param name="user">ユーザ名</param>
        /// <param name="hash">パスワードハッシュ</param>
        /// <returns>認証OKかどうか</returns>
        public bool isAuth(string user,string hash)
        {
            if (this.UserId.Equals(user))
            {
                var myhash = Base64EncodeSha1Hash(this.UserId + this.NonceNumber.ToString() + this.Password + this.MacAddr);
                // Exact, case-sensitive comparison, so a received hash with extra padding or
                // trailing characters fails.
                if(myhash.Equals(hash))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}

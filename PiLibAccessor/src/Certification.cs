/*
 * Checks whether the running unit matches a stored value. It joins the last two colon-separated
 * values from the cpuinfo file around a caller-supplied string, hashes the result and compares it
 * to the trimmed text of Certification.txt in the entry assembly's folder. There are two hash
 * forms: a crypt() result from libcrypt, and a Base64 SHA-512 digest. On a machine that
 * PiGpioHelper doesn't identify as a Raspberry Pi, both checks return true without reading
 * anything.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;

namespace PiLib.Accessor
{
    public class Certification
    {
        private static string systemRootPath;
        private static string unitFile;
        private static string CertificationFile;
        private const string LIBCRYPT = "libcrypt.so.1";
        [DllImport(LIBCRYPT, EntryPoint = "crypt")]
        private static extern IntPtr crypt(string phrase, string setting);

        /// <summary>
        /// sysRoot is joined to proc with no separator in between, so it must end with one:
        /// /mnt/root/ gives /mnt/root/proc/cpuinfo.
        /// </summary>
        public static void SetSystemPath(string sysRoot)
        {
            systemRootPath = sysRoot;
            unitFile = string.Format("{0}proc{1}cpuinfo", systemRootPath, Path.DirectorySeparatorChar);
        }
        public static bool isCertificationUnit(string magic)
        {
            if (!PiGpioHelper.IsRasberryPi())
            {
                return true;
            }

            StreamReader rd = new StreamReader(unitFile);
            string lineBuf;
            string serialBuf = "";
            string serialBuf_b = "";
            // Lines without a colon throw on index 1 and are skipped. After the loop, serialBuf
            // holds the last colon line's value and serialBuf_b the one before it.
            while ((lineBuf = rd.ReadLine()) != null)
            {
                try
                {
                    string value = lineBuf.Split(':')[1].Trim();
                    serialBuf_b = serialBuf;
                    serialBuf = value;
                }
                catch (Exception ) { }
            }
            rd.Close();

            string orgMsg = serialBuf_b + magic + serialBuf;
            String salt = "$6$";
            string crypted = Marshal.PtrToStringAnsi(crypt(orgMsg, salt));
            // The first four characters of the crypt result are dropped before the comparison.
            string hashValue = crypted.Substring(4, crypted.Length - 4);
            string path = Assembly.GetEntryAssembly().Location;
            path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
            return File.ReadAllText(path + $"{Path.DirectorySeparatorChar}{CertificationFile}", Encoding.Default).Trim().Equals(hashValue);

        }

        public static bool isCertificationUnitSHA512(string magic)
        {
            if (!PiGpioHelper.IsRasberryPi())
            {
                return true;
            }
            StreamReader rd = new StreamReader(unitFile);
            string lineBuf;
            string serialBuf = "";
            string serialBuf_b = "";
            while ((lineBuf = rd.ReadLine()) != null)
            {
                try
                {
                    string value = lineBuf.Split(':')[1].Trim();
                    serialBuf_b = serialBuf;
                    serialBuf = value;
                }
                catch (Exception ) { }
            }
            rd.Close();

            string orgMsg = serialBuf_b + magic + serialBuf;
            SHA512 sha = SHA512.Create();
            // The ASCII bytes of the combined string are hashed, and the digest is compared as
            // Base64 text with a case-sensitive match.
            byte[] buf = Encoding.ASCII.GetBytes(orgMsg);
            string hashValue = Convert.ToBase64String(sha.ComputeHash(buf));
            string path = Assembly.GetEntryAssembly().Location;
            path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
            return File.ReadAllText(path + $"{Path.DirectorySeparatorChar}{CertificationFile}", Encoding.Default).Trim().Equals(hashValue);
        }
        
        /// <summary>
        /// The default root is the directory separator alone, which gives /proc/cpuinfo on Linux.
        /// </summary>
        static Certification()
        {
            systemRootPath = $"{Path.DirectorySeparatorChar}";
            unitFile = string.Format("{0}proc{1}cpuinfo", systemRootPath, Path.DirectorySeparatorChar);
            CertificationFile = "Certification.txt";
        }

    }
}

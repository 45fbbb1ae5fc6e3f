/*
 * Holds a network configuration as decimal strings, one per address octet, and renders it either
 * as a JSON object or as a form-urlencoded POST body. The constructor converts the raw arrays
 * once, and getJsonString and getUrlEncode only read the stored strings, so both outputs carry the
 * same values.
 */
using Newtonsoft.Json;

namespace SettingUnitConfig
{
    public class clsChoyNetworkSetting
    {
        string ipaddr1;
        string ipaddr2;
        string ipaddr3;
        string ipaddr4;

        string gateway1;
        string gateway2;
        string gateway3;
        string gateway4;

        string dns1;
        string dns2;
        string dns3;
        string dns4;

        string subnet;

        ushort http_port;

        /// <summary>
        /// Builds a fresh instance from the arguments and leaves the instance it is called on
        /// untouched.
        /// </summary>
        public clsChoyNetworkSetting CreateNetworkSetting(byte[] ip, byte[] gw, string[] dns, byte mask, ushort port)
        {
            return new clsChoyNetworkSetting(ip, gw, dns, mask, port);
        }


        /// <summary>
        /// ip and gw need at least four bytes and dns at least four strings, or indexing throws.
        /// Each byte becomes its decimal text, so ip {192, 168, 1, 10} gives ipaddr1..ipaddr4 =
        /// "192", "168", "1", "10"; mask is stored the same way, so a prefix length of 24 becomes
        /// "24".
        /// </summary>
        public clsChoyNetworkSetting(byte[] ip, byte[] gw, string[] dns, byte mask, ushort port)
        {
            this.ipaddr1 = ip[0].ToString();
            this.ipaddr2 = ip[1].ToString();
            this.ipaddr3 = ip[2].ToString();
            this.ipaddr4 = ip[3].ToString();

            this.gateway1 = gw[0].ToString();
            this.gateway2 = gw[1].ToString();
            this.gateway3 = gw[2].ToString();
            this.gateway4 = gw[3].ToString();

            this.dns1 = dns[0];
            this.dns2 = dns[1];
            this.dns3 = dns[2];
            this.dns4 = dns[3];

            this.subnet = mask.ToString();

            this.http_port = port;
        }

        //リストをシリアライズしてJsonにする
        public string getJsonString()
        {

            // The nested settingData copy gives the serializer public fields, whose names become
            // the JSON keys, for example {"ipaddr1":"192",...,"http_port":80}.
            var setting = new settingData
            {
                ipaddr1 = this.ipaddr1,
                ipaddr2 = this.ipaddr2,
                ipaddr3 = this.ipaddr3,
                ipaddr4 = this.ipaddr4,
                gateway1 = this.gateway1,
                gateway2 = this.gateway2,
                gateway3 = this.gateway3,
                gateway4 = this.gateway4,
                dns1 = this.dns1,
                dns2 = this.dns2,
                dns3 = this.dns3,
                dns4 = this.dns4,
                subnet = this.subnet,
                http_port = this.http_port
            };
            return JsonConvert.SerializeObject(setting);

        }
        public string getUrlEncode()
        {
            // Values are inserted as they are, without URL escaping; when the DNS strings are
            // empty the body ends in "&dns1=&dns2=&dns3=&dns4=".
            return string.Format(
                "ipaddr1={0}&ipaddr2={1}&ipaddr3={2}&ipaddr4={3}&subnet={4}"
                +"&gateway1={5}&gateway2={6}&gateway3={7}&gateway4={8}&http_port={9}"
                +"&dns1={10}&dns2={11}&dns3={12}&dns4={13}"
                ,this.ipaddr1,this.ipaddr2,this.ipaddr3,this.ipaddr4, this.subnet
                , this.gateway1, this.gateway2, this.gateway3, this.gateway4, this.http_port
                , this.dns1, this.dns2, this.dns3, this.dns4);

        }

#pragma warning disable CS0649
        class settingData
        {
            public string ipaddr1;
            public string ipaddr2;
            public string ipaddr3;
            public string ipaddr4;

            public string gateway1;
            public string gateway2;
            public string gateway3;
            public string gateway4;

            public string dns1;
            public string dns2;
            public string dns3;
            public string dns4;

            public string subnet;

            public ushort http_port;
        }
#pragma warning restore CS0649
    }
}

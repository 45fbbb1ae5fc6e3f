/*
 * Runs a single-instance UDP responder that listens on a fixed port and answers commands. Main
 * takes the list file path from the first argument, loads it through ConfigFile, then blocks while
 * StartUpMain runs on a pool thread. StartUpMain receives packets in an endless loop, checks each
 * one against the MAC bytes of a NetworkInfo built for that packet, and dispatches on the command
 * type to the matching response sender.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using PiLib.Accessor;
using System.Threading;
using System.Threading.Tasks;

namespace SettingUnitConfig
{
    class Program
    {
        static string sysRootPath;

        static Program()
        {
            char sep = Path.DirectorySeparatorChar;
            sysRootPath = sep.ToString();
        }

        static async Task<int> InternalMainAsync(ConfigFile configFiles)
        {
            var startUpApp = new clsChoyStickCommandReceiver();
            // StartUpMain never returns normally, so the Wait in Main ends only when it throws,
            // and Main then sets exit code 1.
            return await Task.Run(() => { return startUpApp.StartUpMain(configFiles); });
        }


        static void Main(string[] args)
        {
            var mutex = new Mutex(false, "SettingUnitConfig");
            // A zero timeout tests the mutex without waiting; false means another holder owns it.
            if (mutex.WaitOne(0,false) == false)
            {
                Console.WriteLine("既に起動しているため起動できません");
                return;
            }
            try
            {
                // A missing second argument throws and is swallowed, keeping the separator set by
                // the static constructor.
                sysRootPath = args[1];
            }
            catch
            {
            }
            try
            {
                Console.WriteLine("Start UnitSettingServer.");
                // With no first argument this throws into the catch below. If the list cannot be
                // read it returns null, and the first received packet then throws on config.
                var unitSetting = ConfigFile.LoadConfigFile(args[0]);
                InternalMainAsync(unitSetting).Wait();
                Console.WriteLine("Finish UnitSettingServer.");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Environment.ExitCode = 1;
            }
        }
    }

    class clsChoyStickCommandReceiver
    {
        static readonly string nicName = (PiGpioHelper.IsRasberryPi())? "eth0":"イーサネット";

        public clsChoyStickCommandReceiver()
        {
        }
        public int StartUpMain(ConfigFile config)
        {

            // Monoの名前付きMutexはプロセス内だけなので、受信ポートを排他して二重起動を止める
            var client = new System.Net.Sockets.UdpClient();
            // Must be set before Bind, because the socket rejects the change once bound.
            client.ExclusiveAddressUse = true;
            client.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, clsChoyStickCommand.pcToUnitPort));
            client.EnableBroadcast = true;

            var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, clsChoyStickCommand.pcToUnitPort);

            while (true)
            {
                // Blocks until a datagram arrives and overwrites endpoint with the sender's
                // address.
                byte[] buffer = client.Receive(ref endpoint);

                var network = new NetworkInfo(nicName, config.Interfaces, config.WebPort);
                // Packets that fail validation get no reply and the loop waits for the next one.
                if (clsChoyStickCommand.isValidCommand(buffer, network.MacAddressBytes))
                {
                    switch (clsChoyStickCommand.getCommandType(buffer))
                    {
                        case clsChoyStickCommand.commandType.UnitInfoRequest:
                            clsChoyStickCommand.sendRmResponse(buffer,network);
                            break;
                        case clsChoyStickCommand.commandType.UnitSettingCommand:
                            // The setting file is reloaded for every setting command.
                            var webAccount = UnitSetting.LoadSettingFile(config.UnitSetting);
                            clsChoyStickCommand.sendSmResponce(buffer, network, webAccount);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }
}

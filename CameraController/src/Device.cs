/*
 * Reads I/O device connection settings from an XML file into a dictionary keyed "1" to Count and
 * turns each into a DeviceController. Each device's UnitId is its position in the file, so the
 * first Device element is unit 1. Slots beyond the file's entries, or all slots when loading
 * fails, get a device with empty fields and port 80. CreateDeviceController copies the settings,
 * including Name, into a new controller.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CameraController
{
    /// <summary>
    /// I/O機器の接続設定。UnitIdはスロット番号
    /// </summary>
    public class Device
    {
        private static string xmlDeviceList = "DeviceList";
        private static string xmlDevice = "Device";
        private static string xmlName = "Name";
        private static string xmlDeviceIP = "IpAddr";
        private static string xmlHttpPort = "HttpPort";
        private static string xmlUserID = "UserID";
        private static string xmlPassword = "Password";

        public int UnitId { get; private set; }
        public string Name { get; private set; }
        public string IpAddress { get; private set; }
        public string HttpPort { get; private set; }
        public string UserID { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// 常に"1"～"Count"のCount件を返す。足りない分は空の機器（未登録）で埋める
        /// </summary>
        public static Dictionary<string, Device> CreateDeviceDictionary(string filePath, int Count)
        {
            var i = 0;
            var deviceDictionary = new Dictionary<string, Device>();
            try
            {
                foreach (var data in XDocument.Load(filePath).Element(xmlDeviceList).Elements(xmlDevice))
                {
                    i++;
                    // Elements past the first Count are ignored, so with Count 4 a fifth Device
                    // element never gets a slot.
                    if (i > Count) { break; }
                    deviceDictionary.Add(i.ToString(), new Device(i, data));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            while (i < Count)
            {
                i++;
                deviceDictionary.Add(i.ToString(), new Device(i, new XElement(xmlDevice)));
            }
            return deviceDictionary;
        }

        /// <summary>
        /// 欠けた要素以降は既定値（空、ポート80）のまま
        /// </summary>
        public Device(int unitId, XElement device)
        {
            UnitId = unitId;
            Name = "";
            IpAddress = "";
            HttpPort = "80";
            UserID = "";
            Password = "";
            // Fields are read in the order Name, IpAddress, HttpPort, UserID, Password. An element
            // missing midway throws on .Value and stops the rest, so a device without HttpPort
            // keeps port 80 and empty credentials even if those later elements exist.
            try
            {
                Name = device.Element(xmlName).Value;
                IpAddress = device.Element(xmlDeviceIP).Value;
                HttpPort = device.Element(xmlHttpPort).Value;
                UserID = device.Element(xmlUserID).Value;
                Password = device.Element(xmlPassword).Value;
            }
            catch (Exception) { }
        }

        public DeviceController CreateDeviceController()
        {
            var controller = new DeviceController(IpAddress, UserID, Password, HttpPort, UnitId);
            // The controller constructor sets Name to empty, so Name is assigned afterwards.
            controller.Name = Name;
            return controller;
        }
    }
}

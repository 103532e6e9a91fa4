/*
 * Builds lighting commands as XML and passes them to a ServiceMediator through its string indexer,
 * and parses capability and status XML from it into two lists. DevList holds one entry per LED
 * found under the device keyed "Group", and SyncList holds the connected devices with their group
 * membership. The constructor creates the lists and the mediator, then resets and queries, so both
 * lists are filled before any profile is built. CreateProfile reads both lists plus the public
 * effect fields, and sends the pending sync list first when SyncListChanged is set.
 */
using AsRogAuraServiceLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GalviTec
{
    public class ServiceHelper
    {
        /// <summary>
        /// Builds one profile message for the given funcid and mode from Power, effect_speed, the
        /// thermal and music fields, SyncList and DevList, sends it through key "L", and also saves
        /// it as CreateXML.xml in the current directory, overwriting any earlier file.
        /// </summary>
        public void CreateProfile(int funcid, int mode)
        {
            var header = "BRIVERIA_AURA";
            var isSync = 0;
            var singlecolor = 1;

            // The sync list goes out before the profile, and the flag is cleared so later profiles
            // do not resend it until the list is marked changed again.
            if (SyncListChanged)
            {
                SendSyncList();
                SyncListChanged = false;
            }

            XElement xmlRoot = new XElement("root",
                new XElement("header", header),
                new XElement("version", version),
                new XElement("funcid", funcid),
                new XElement("device",
                    new XAttribute("key", "Group"),
                    new XElement("isenabled", Power),
                    new XElement("scene",
                        new XElement("state", "S0"),
                        new XElement("mode",
                            new XAttribute("key", mode),
                            new XElement("iscolorsynced", isSync),
                            new XElement("singlecolor", singlecolor),
                            new XElement("effect_speed", effect_speed)
                        )
                    )
                )
            );

            XElement xmlNode = xmlRoot.Element("device").Element("scene").Element("mode");
            xmlNode.Add(new XElement("effect_path_order"));
            XElement pathOrder = xmlNode.Element("effect_path_order");
            int order = 0;

            // The host is always order 0, and the other SyncList entries are numbered from 1 in
            // list order, skipping the host; SyncList [AacDevice, A, B] gives AacDevice 0, A 1, B
            // 2.
            pathOrder.Add(new XElement("order", new XAttribute("key", getHostName()), 0));

            // Order and key name
            foreach (SyncInfo dlist in SyncList)
            {
                if (dlist.name != getHostName())
                {
                    order++;
                    pathOrder.Add(new XElement("order", new XAttribute("key", dlist.name), order));
                }
            }

            // Only the thermal, color flash and cinema modes add extra elements; rainbow and any
            // other mode add none.
            switch (mode)
            {
                case (int)AURA_MODE_TYPE._EFFECT_RAINBOW:           // Color Cycle
                    break;
                case (int)AURA_MODE_TYPE._EFFECT_DURGB:             // Thermal

                    // The lower temperature is written as threshold one and the upper as threshold
                    // two.
                    xmlNode.Add(new XElement("thermal_threshold_one", temperature_lower));
                    xmlNode.Add(new XElement("thermal_threshold_two", temperature_upper));
                    xmlNode.Add(new XElement("thermal_value_type", "Thermal"));

                    break;

                case (int)AURA_MODE_TYPE._EFFECT_COLORDASH:              // Color Flash

                    xmlNode.Add(new XElement("color_type", "Plain"));
                    xmlNode.Add(new XElement("start_end_color_cycle_start", 0));
                    xmlNode.Add(new XElement("start_end_color_cycle_range", 1));
                    xmlNode.Add(new XElement("start_end_color_cycle_end", 1));
                    xmlNode.Add(new XElement("start_to_end_or_end_to_start", 1));

                    break;

                case (int)AURA_MODE_TYPE._EFFECT_MOVIE:              // Cinema
                    xmlNode.Add(new XElement("music_index", this.music_index));
                    break;
                default:
                    break;
            }
            
            // One led element per DevList entry is appended after the mode-specific elements, with
            // hashue2 written as 0 or 1.
            for (int idx = 0; idx < DevList.Count; idx++)
            {

                XElement device_Led = new XElement("led",
                                    new XAttribute("key", DevList[idx].id),
                                    new XElement("color", DevList[idx].color),
                                    new XElement("hue", DevList[idx].hue),
                                    new XElement("saturation", DevList[idx].saturation),
                                    new XElement("lightness", DevList[idx].lightness),
                                    new XElement("speed", DevList[idx].speed),
                                    new XElement("direction", DevList[idx].direction),
                                    new XElement("hashue2", Convert.ToInt32(DevList[idx].hashue2)),
                                    new XElement("hue2", DevList[idx].hue2));

                xmlNode.Add(device_Led);
            }    

            string profile = xmlRoot.ToString();
            profile = profile.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");

            xmlRoot.Save("CreateXML.xml");
            ctrl["L"] = profile;
        }

        /// <summary>
        /// Sends funcid 7 with one device element per SyncList entry, where ingroup is 1 for synced
        /// and 0 otherwise; SyncList [AacDevice true, A false] gives ingroup 1 and 0.
        /// </summary>
        public void SendSyncList()
        {
            var header = "BRIVERIA_AURA";
            var funcid = 7; // Sync

            XElement xmlRoot = new XElement("root",
                new XElement("header", header),
                new XElement("version", version),
                new XElement("funcid", funcid),
                new XElement("devicelist")
            );

            XElement xmlNode = xmlRoot.Element("devicelist");

            // Add Devices to devicelist
            foreach (SyncInfo v in SyncList)
            {
                XElement device =
                    new XElement("device",
                    new XAttribute("key", v.name),
                        new XElement("ingroup", Convert.ToInt32(v.synced))
                 );

                xmlNode.Add(device);
            }

            string syncList = xmlRoot.ToString().Replace("<?xml version=\"1.0\" encoding=\"utf - 8\"?>", "");
            if (syncList != null)
                ctrl["L"] = syncList;
        }
        /// <summary>
        /// The name is the device key, order comes from the text of its connecteddevice element,
        /// and synced is set only when an ingroupdevice element has the same key.
        /// </summary>
        public class SyncInfo
        {
            public string name;
            public int order;
            public bool synced;
        }

        /// <summary>
        /// The constructor presets mode 1, direction 1 and speed 2; QueryCap sets name and id, and
        /// QueryStatus later overwrites speed and direction with the values the service reports.
        /// </summary>
        public class DeviceDetail
        {
            public DeviceDetail()
            {
                mode = 1;
                direction = 1;
                speed = 2;
            }
            public string name { get; set; }
            public string id { get; set; }
            public bool sync { get; set; }
            public int color { get; set; }
            public double hue { get; set; }
            public double saturation { get; set; }
            public double lightness { get; set; }
            public int speed { get; set; }
            public int direction { get; set; }
            public bool hashue2 { get; set; }
            public double hue2 { get; set; }
            public int mode { get; set; }
            public int power { get; set; }
        }
        public List<DeviceDetail> DevList;
        /// <summary>
        /// QueryStatus replaces this with a new list each time, so outside references to an older
        /// list stop seeing updates.
        /// </summary>
        public List<SyncInfo> SyncList;

        public string GetServiceVersion()
        {
            return version;
        }

        public string getHostName()
        {
            return HostName;
        }
        
        /// <summary>
        /// Commands go through indexer key "L", except FreezeService, which uses "1".
        /// </summary>
        private ServiceMediator ctrl;
        /// <summary>
        /// Host device key: it always takes order 0 in the path order, and SyncSwitch(false) never
        /// clears its synced flag.
        /// </summary>
        private string HostName = "AacDevice";
        /// <summary>
        /// Written into profile and sync messages; RescanDevice and FreezeService write their own
        /// fixed 1.0 instead.
        /// </summary>
        private string version = "1.1";
        public int Power = 1;
        public int sync_mode;
        public double temperature_upper;
        public double temperature_lower;
        public int effect_speed;
        public int direction;
        public int music_index;

        /// <summary>
        /// When true, the next CreateProfile sends the sync list first and then resets this to
        /// false.
        /// </summary>
        public bool SyncListChanged;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceHelper()
        {
            if (DevList == null)
            {
                DevList = new List<DeviceDetail>();
            }
            if (SyncList == null)
            {
                SyncList = new List<SyncInfo>();
            }

            if (ctrl == null)
            {//new Com app
                ctrl = new ServiceMediator();
            }

            // RescanDevice sends the reset command and then queries capabilities and status
            // itself; the two calls that follow query both again.
            RescanDevice();
            QueryCap();
            QueryStatus();

            // Rainbow is the preset sync mode and the effect speed starts at 0.
            this.sync_mode = (int)AURA_MODE_TYPE._EFFECT_RAINBOW;  //Sync Mode preset: rainbow
            this.effect_speed = 0;
        }

        /// <summary>
        /// Get capabilities XML from ArmourCrate Service.
        /// </summary>
        public bool QueryCap()
        {
            // The list is cleared before the response is checked, so an empty capability string
            // returns false and leaves DevList empty.
            DevList.Clear();
            string res = ctrl.QueryAllDeviceCap;
            if (res.Length <= 0)
            {
                Console.WriteLine("[Aura][ServiceHelper] Got  empty capability string");
                return false;
            }
            XElement root = XDocument.Parse(res).Root;
            if (root == null)
            {
                Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
                return false;
            }
            // Only led elements under a device keyed "Group" are taken; each must have a
            // locationname child and a key attribute, which become name and id.
            foreach (var led in root.Descendants("device").Where(el => (string)el.Attribute("key") == "Group").Descendants("led"))
            {
                var tmp_dev = new DeviceDetail();
                tmp_dev.name = led.Element("locationname").Value;
                tmp_dev.id = led.Attribute("key").Value;
                DevList.Add(tmp_dev);
            }
            return true;
        }

        /// <summary>
        /// Get status XML from ArmourCrate Service.
        /// </summary>
        public bool QueryStatus()
        {
            // LED values are applied only to DevList entries whose id matches an led key, so
            // QueryCap must fill DevList first; LEDs with no matching entry are ignored.
            string res = ctrl.QueryAllDeviceStatus;
            if (res.Length <= 0)
            {
                Console.WriteLine("[Aura][ServiceHelper] Got  empty status string");
                return false;
            }
            XElement root = XDocument.Parse(res).Root;
            if (root == null)
            {
                Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
                return false;
            }

            SyncList.Clear();
            // The order value is parsed from the element text as a 16-bit integer, and synced
            // starts as false until the loop below sets it.
            SyncList = root.Descendants("connecteddevice").Select(node => new SyncInfo
            {
                name = (string)node.Attribute("key"),
                order = Convert.ToInt16(node.Value),
            }).ToList();

            // Sync
            foreach (var dlist in root.Descendants("ingroupdevice"))
            {
                // Every SyncList entry whose name matches an ingroupdevice key is marked synced,
                // so entries that share a name are all marked.
                foreach (var dev in SyncList)
                {
                    if (dev.name == (string)dlist.Attribute("key"))
                    {
                        dev.synced = true;
                    }
                }
            }

            // get led data
            foreach (var led in root.Descendants("device").Where(c => (string)c.Attribute("key") == "Group").Descendants("led"))
            {
                foreach (var dlist in DevList)
                {
                    if (led.Attribute("key").Value == dlist.id)
                    {
                        dlist.color = Int32.Parse(led.Element("color").Value);
                        dlist.hue = Convert.ToDouble(led.Element("hue").Value);
                        dlist.saturation = Convert.ToDouble(led.Element("saturation").Value);
                        dlist.lightness = Convert.ToDouble(led.Element("lightness").Value);
                        dlist.hue2 = Convert.ToDouble(led.Element("hue2").Value);
                        dlist.speed = Convert.ToInt32(led.Element("speed").Value);
                        dlist.direction = Convert.ToInt32(led.Element("direction").Value);
                        // The flag is parsed as an integer and any nonzero value counts as true,
                        // so "1" gives true and "0" gives false.
                        dlist.hashue2 = Convert.ToBoolean(Convert.ToInt16(led.Element("hashue2").Value));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Re-scan all Aura Devices.
        /// </summary>
        public void RescanDevice()
        {
            // Sends funcid 8 with a resetall element for the device keyed "Mainboard", then
            // reloads DevList and SyncList from the service.
            StringBuilder sb = new StringBuilder();
            sb.Append("<root><header>BRIVERIA_AURA</header>");
            sb.Append("<version>1.0</version><funcid>8</funcid>");
            sb.Append("<device key=\"Mainboard\"><resetall/></device></root>");
            ctrl["L"] = sb.ToString();

            QueryCap();
            QueryStatus();
        }

        /// <summary>
        /// Stop ArmourCrate Service
        /// </summary>
        public void FreezeService()
        {
            // Sends funcid 14 with no device content.
            StringBuilder sb = new StringBuilder();
            sb.Append("<root><header>BRIVERIA_AURA</header>");
            sb.Append("<version>1.0</version><funcid>14</funcid></root>");
            ctrl["1"] = sb.ToString();
        }

        /// <summary>
        /// Master switch Sync different devices(except host) on demand.
        /// </summary>
        public void SyncSwitch(bool isSync)
        {
            // True marks every entry, host included; false clears every entry except the host,
            // which keeps its flag. Only the local list changes; nothing is sent until
            // SyncListChanged is set and CreateProfile runs, or SendSyncList is called.
            foreach (var dev in SyncList)
            {
                if (!isSync)
                {
                    if (dev.name != getHostName()) dev.synced = false;
                }
                else
                {
                    dev.synced = true;
                }
            }
        }
    }
}

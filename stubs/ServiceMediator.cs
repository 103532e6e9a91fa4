// Stand-in for the lighting service's interop library. The service itself can't be had here, so
// this keeps its state in the process and answers every query from that state. The state starts
// from devices.xml beside this assembly, or from the file that AURA_DEVICES names.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AsRogAuraServiceLib
{
    /// <summary>
    /// The lighting modes that a profile's mode key names.
    /// </summary>
    public enum AURA_MODE_TYPE
    {
        _EFFECT_RAINBOW,
        _EFFECT_DURGB,
        _EFFECT_COLORDASH,
        _EFFECT_MOVIE
    }

    /// <summary>
    /// Takes the service's XML commands through its indexer and answers its two queries.
    /// </summary>
    public class ServiceMediator
    {
        public const string DevicesVariable = "AURA_DEVICES";

        // The devices file's root as the commands have changed it, shared by the whole process.
        private static XElement state;
        private static bool frozen;

        public ServiceMediator()
        {
            if (state == null)
            {
                Reset();
            }
        }

        /// <summary>
        /// A device keyed Group with each led's key and locationname; no Group device without leds.
        /// </summary>
        public string QueryAllDeviceCap
        {
            get
            {
                return new XElement("root", !state.Elements("led").Any() ? null :
                    new XElement("device", new XAttribute("key", "Group"),
                        state.Elements("led").Select(led => new XElement("led",
                            new XAttribute("key", (string)led.Attribute("key")),
                            new XElement("locationname", (string)led.Attribute("locationname")))))).ToString();
            }
        }

        /// <summary>
        /// The connected devices with their order, those in the sync group, and the Group device's
        /// current profile and led values, when there are leds.
        /// </summary>
        public string QueryAllDeviceStatus
        {
            get
            {
                var devices = state.Elements("device");
                return new XElement("root",
                    devices.Select(d => new XElement("connecteddevice",
                        new XAttribute("key", (string)d.Attribute("key")), (string)d.Attribute("order"))),
                    devices.Where(d => (string)d.Attribute("ingroup") == "1").Select(d =>
                        new XElement("ingroupdevice", new XAttribute("key", (string)d.Attribute("key")))),
                    !state.Elements("led").Any() ? null : new XElement("device", new XAttribute("key", "Group"),
                        new XElement("isenabled", (string)state.Attribute("isenabled")),
                        new XElement("mode", new XAttribute("key", (string)state.Attribute("mode"))),
                        state.Elements("led").Select(led => new XElement("led",
                            new XAttribute("key", (string)led.Attribute("key")), led.Elements())))).ToString();
            }
        }

        /// <summary>
        /// Acts on a command by its funcid: 8 with resetall resets, 7 sets group membership, 14
        /// freezes, and any other that carries the Group device's scene is a profile.
        /// </summary>
        public string this[string key]
        {
            set
            {
                XElement command = XElement.Parse(value);
                int funcid = (int)command.Element("funcid");
                if (funcid == 8 && command.Descendants("resetall").Any())
                {
                    Reset();
                }
                else if (funcid == 14)
                {
                    frozen = true;
                }
                else if (frozen)
                {
                    return;
                }
                else if (funcid == 7)
                {
                    foreach (XElement sent in command.Element("devicelist").Elements("device"))
                    {
                        XElement device = Find("device", (string)sent.Attribute("key"));
                        device?.SetAttributeValue("ingroup", (int)sent.Element("ingroup"));
                    }
                }
                else
                {
                    XElement group = command.Elements("device").FirstOrDefault(d => (string)d.Attribute("key") == "Group");
                    XElement mode = group?.Element("scene")?.Element("mode");
                    if (mode == null)
                    {
                        return;
                    }
                    state.SetAttributeValue("isenabled", (string)group.Element("isenabled"));
                    state.SetAttributeValue("mode", (string)mode.Attribute("key"));
                    foreach (XElement sent in mode.Elements("led"))
                    {
                        XElement led = Find("led", (string)sent.Attribute("key"));
                        foreach (XElement field in sent.Elements())
                        {
                            led?.SetElementValue(field.Name, field.Value);
                        }
                    }
                }
            }
        }

        private static XElement Find(string name, string key)
        {
            return state.Elements(name).FirstOrDefault(e => (string)e.Attribute("key") == key);
        }

        private static void Reset()
        {
            string path = Environment.GetEnvironmentVariable(DevicesVariable) ??
                Path.Combine(Path.GetDirectoryName(typeof(ServiceMediator).Assembly.Location), "devices.xml");
            state = XElement.Load(path);
            frozen = false;
        }
    }
}

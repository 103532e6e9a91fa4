/*
 * Checks how ServiceHelper reads devices and the sync group, saves profiles, switches sync and
 * freezes, against service state loaded from devices.xml. That state outlives each helper, so the
 * constructor and freeze tests end with RescanDevice to reload it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AsRogAuraServiceLib;
using GalviTec;
using Xunit;

/// <summary>
/// ServiceHelper against the lighting stand-in, whose state starts from stubs/devices.xml. The
/// service's state is shared by the process, so these tests run one after another.
/// </summary>
public class ServiceHelperTests
{
    private const int Profile = 2;

    /// <summary>
    /// QueryStatus refreshes SyncList from the service first, so the returned names are the group
    /// as the service holds it, not the helper's local edits.
    /// </summary>
    private static string[] InGroup(ServiceHelper helper)
    {
        helper.QueryStatus();
        return helper.SyncList.Where(s => s.synced).Select(s => s.name).ToArray();
    }

    [Fact]
    public void ConstructorReadsDevicesAndSyncGroup()
    {
        var helper = new ServiceHelper();

        Assert.Equal(new[] { "KB_Left", "KB_Right" }, helper.DevList.Select(d => d.id));
        Assert.Equal("Keyboard right", helper.DevList[1].name);
        Assert.Equal(240, helper.DevList[1].hue);
        Assert.True(helper.DevList[1].hashue2);
        Assert.Equal(new[] { "Keyboard", "AacDevice", "Mouse" }, helper.SyncList.Select(s => s.name));
        // order is separate from list position: Keyboard is listed first but has order 1.
        Assert.Equal(new[] { 1, 0, 2 }, helper.SyncList.Select(s => s.order));
        Assert.Equal(new[] { "Keyboard", "AacDevice" }, InGroup(helper));

        // A service with no leds reports no Group device.
        File.WriteAllText("no-leds.xml", "<devices><device key=\"Mouse\" order=\"0\" ingroup=\"1\" /></devices>");
        // Pointing the variable at a file with only a Mouse entry shows that both the device list
        // and the sync group come from that file.
        Environment.SetEnvironmentVariable(ServiceMediator.DevicesVariable, Path.GetFullPath("no-leds.xml"));
        try
        {
            var empty = new ServiceHelper();
            Assert.Empty(empty.DevList);
            Assert.Equal(new[] { "Mouse" }, InGroup(empty));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ServiceMediator.DevicesVariable, null);
            // Clearing the variable and rescanning reloads devices.xml, so later tests start from
            // the usual state.
            helper.RescanDevice();
        }
    }

    [Fact]
    public void ProfileIsAppliedAndSaved()
    {
        var helper = new ServiceHelper();
        var led = helper.DevList[0];
        led.color = 123;
        led.hue = 120.5;
        led.lightness = 0.25;
        led.hashue2 = true;
        led.hue2 = 60;

        helper.CreateProfile(Profile, (int)AURA_MODE_TYPE._EFFECT_DURGB);
        led.color = 0;
        led.hue = led.lightness = led.hue2 = 0;
        led.hashue2 = false;
        // With the local fields zeroed, QueryStatus can only restore them from what CreateProfile
        // saved in the service.
        helper.QueryStatus();

        Assert.Equal(123, led.color);
        Assert.Equal(120.5, led.hue);
        Assert.Equal(0.25, led.lightness);
        Assert.True(led.hashue2);
        Assert.Equal(60, led.hue2);
        var mode = XElement.Load("CreateXML.xml").Descendants("mode").Single();
        Assert.NotNull(mode.Element("thermal_threshold_one"));
        // Entries are sorted by order: orders 1, 0, 2 for Keyboard, AacDevice, Mouse become
        // AacDevice 0, Keyboard 1, Mouse 2.
        Assert.Equal(new[] { "AacDevice", "Keyboard", "Mouse" },
            mode.Element("effect_path_order").Elements().Select(o => (string)o.Attribute("key")));
        Assert.Equal(new[] { 0, 1, 2 }, mode.Element("effect_path_order").Elements().Select(o => (int)o));

        // Each mode writes its own elements to CreateXML.xml, and one element per mode is checked.
        helper.CreateProfile(Profile, (int)AURA_MODE_TYPE._EFFECT_COLORDASH);
        Assert.Contains("<color_type>Plain</color_type>", File.ReadAllText("CreateXML.xml"));
        helper.CreateProfile(Profile, (int)AURA_MODE_TYPE._EFFECT_MOVIE);
        Assert.Contains("<music_index>0</music_index>", File.ReadAllText("CreateXML.xml"));
    }

    [Fact]
    public void SyncSwitchReachesService()
    {
        var helper = new ServiceHelper();

        helper.SyncSwitch(false);
        helper.SendSyncList();
        // SyncSwitch(false) leaves AacDevice in the group, while SyncSwitch(true) adds both
        // Keyboard and Mouse.
        Assert.Equal(new[] { "AacDevice" }, InGroup(helper));

        helper.SyncSwitch(true);
        helper.SendSyncList();
        Assert.Equal(new[] { "Keyboard", "AacDevice", "Mouse" }, InGroup(helper));

        helper.SyncSwitch(false);
        // Instead of calling SendSyncList, setting the flag makes CreateProfile send the list and
        // clear the flag.
        helper.SyncListChanged = true;
        helper.CreateProfile(Profile, helper.sync_mode);
        Assert.False(helper.SyncListChanged);
        Assert.Equal(new[] { "AacDevice" }, InGroup(helper));
    }

    [Fact]
    public void FreezeHoldsProfilesUntilRescan()
    {
        var helper = new ServiceHelper();
        helper.DevList[0].color = 5;
        helper.CreateProfile(Profile, helper.sync_mode);

        helper.FreezeService();
        helper.DevList[0].color = 7;
        helper.CreateProfile(Profile, helper.sync_mode);
        // While the service is frozen the second profile never reaches it, so QueryStatus brings
        // back color 5.
        helper.QueryStatus();
        Assert.Equal(5, helper.DevList[0].color);

        helper.RescanDevice();
        // The rescan reloads devices.xml, which drops the saved color 5 as well as the freeze.
        Assert.Equal(16711680, helper.DevList[0].color);
    }
}

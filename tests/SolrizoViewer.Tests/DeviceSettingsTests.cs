/*
 * Checks that DeviceSettings.UpdateSettings carries a change of the global settings into one
 * device's settings, and that Copy keeps an anchor's colour and anchor flag.
 */
using Xunit;

public class DeviceSettingsTests
{
    [Fact]
    public void ANewGlobalSettingReachesDevicesThatKeptTheOldOneOnly()
    {
        var old_global = new DeviceSettings { m_tag_smoothing = 1.0f, m_tag_time_until_gray = 5 };
        var new_global = new DeviceSettings { m_tag_smoothing = 2.0f, m_tag_time_until_gray = 8, m_show_serial_numbers = DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL };
        var device = new DeviceSettings { m_tag_smoothing = 1.0f, m_tag_time_until_gray = 30, m_show_serial_numbers = DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.SHOW_ONLY_TAGS };

        // Smoothing 1.0 matched the old global value, so it takes the new 2.0. Time until gray 30
        // differed from the old global 5, so it stays 30.
        device.UpdateSettings(old_global, new_global);

        Assert.Equal(2.0f, device.m_tag_smoothing);
        Assert.Equal(30, device.m_tag_time_until_gray);
        // Serial number visibility always follows the global setting.
        Assert.Equal(DEVICE_SERIAL_NUMBERS_VISIBILITY_STATE.HIDE_ALL, device.m_show_serial_numbers);
    }

    [Fact]
    public void ACopyOfAnAnchorsSettingsStaysAnAnchors()
    {
        var anchor = new DeviceSettings { m_custom_color = new CustomColor() };
        anchor.m_custom_color.SetCustomColor(0.2f, 0.4f, 0.6f);
        anchor.m_custom_color.SetBelongsToAnchor(true);

        // The copy must keep the anchor flag held by the custom colour, and its colour must still
        // compare equal to the anchor's.
        DeviceSettings copy = anchor.Copy();

        Assert.True(copy.IsAnchor());
        Assert.Equal(anchor.m_custom_color, copy.m_custom_color);
    }
}

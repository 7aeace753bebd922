using DeviceClasses;
using Xunit;

public class DeviceSettingsTests
{
    [Fact]
    public void ParametersAreReadWrittenAndRestoredToDefaults()
    {
        PridaZoSpectrometer spectrometer = Assert.Single(PridaZoSpectrometer.FindDevices());
        spectrometer.Open();
        var parameters = new PridaZoDeviceSettings(spectrometer, DeviceSettingsType.Parameters);
        parameters.Read();
        Assert.Equal(16, parameters.Length);
        SettingsItem exposure = parameters["ExposureTime"];
        Assert.Same(exposure, parameters[0]);
        Assert.Equal(("us", "10", "60000000", "100000"), (exposure.Unit, exposure.Minimum, exposure.Maximum, exposure.Default));
        Assert.False(exposure.SetValue("5"));
        Assert.True(exposure.SetValue("20000"));
        Assert.True(parameters.Write());
        Assert.False(parameters.Write());
        Assert.Equal(0.02f, spectrometer.ExposureTime);

        parameters.WriteDefaults();
        parameters.UpdateValues();
        Assert.Equal("100000", exposure.Value);
        Assert.Equal(0.1f, spectrometer.ExposureTime);

        parameters.DeviceReset();
        Assert.False(spectrometer.IsOpen);
    }

    [Fact]
    public void DevicePropertiesAndMeasuredValuesAreRead()
    {
        PridaZoSpectrometer spectrometer = Assert.Single(PridaZoSpectrometer.FindDevices());
        spectrometer.Open();
        var properties = new PridaZoDeviceSettings(spectrometer, DeviceSettingsType.DeviceProperties);
        properties.Read();
        Assert.Equal("4.1.2.0", properties["SoftwareVersion"].Value);
        Assert.True(properties["SoftwareVersion"].IsReadOnly);
        Assert.Equal("PZ0101001", properties["SerialNumber"].Value);
        Assert.Equal(0.5f, properties["WavelengthCoefficient1"].GetValueAsObject());
        Assert.True(properties["ModelName"].SetValue("Bench unit"));
        properties.Passcode = 0;
        Assert.True(properties.Write());
        properties.UpdateValues();
        Assert.Equal("Bench unit", properties["ModelName"].Value);

        var measured = new PridaZoDeviceSettings(spectrometer, DeviceSettingsType.MeasuredValues);
        measured.Read();
        Assert.False(measured.CanReadMinMaxDef);
        Assert.Equal("°C", measured["Temperature"].Unit);
        Assert.InRange((float)measured["SupplyVoltage"].GetValueAsObject(), 4.9f, 5.1f);
        uint tick = (uint)measured["SystemTick"].GetValueAsObject();
        Thread.Sleep(20);
        measured.UpdateValues();
        Assert.True((uint)measured["SystemTick"].GetValueAsObject() > tick);
        Assert.Throws<NotSupportedException>(() => measured.Write());
        spectrometer.Close();
    }

    [Fact]
    public void OlderQseriesDevicesAreReadItemByItem()
    {
        QseriesSpectrometer qmini = QseriesSpectrometer.FindDevices().Single(q => q.DeviceName == "Qmini");
        qmini.Open();
        var measured = new PridaZoDeviceSettings(qmini, DeviceSettingsType.MeasuredValues);
        measured.Read();
        Assert.Equal("Temperature", measured[1].Name);
        Assert.Null(measured[2].Value);
        var parameters = new PridaZoDeviceSettings(qmini, DeviceSettingsType.Parameters);
        parameters.Read();
        Assert.Equal("60000000", parameters["ExposureTime"].Maximum);
        qmini.Close();
    }
}

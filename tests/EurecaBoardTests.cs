using DeviceClasses;
using Xunit;

public class EurecaBoardTests
{
    [Fact]
    public void TakesSpectraWithTheExposureTimeSet()
    {
        EurecaBoard board = Assert.Single(EurecaBoard.FindDevices());
        Assert.Equal(("e9u_LSMD-1024 (s/n: EU1024)", "COM8"), (board.ToString(), board.DevicePath));
        board.Open();
        Assert.Equal(1024, board.PixelCount);
        // An exposure time of 3000 s is refused with ArgumentOutOfRangeException before any
        // spectrum has been taken.
        Assert.Throws<ArgumentOutOfRangeException>(() => board.ExposureTime = 3000f);
        // No exposure has been started yet, so there is nothing to read and GetSpectrumData
        // throws.
        Assert.Equal("No spectrum available.", Assert.Throws<Exception>(() => board.GetSpectrumData()).Message);
        board.ExposureTime = 0.01f;
        board.StartExposure(2);
        SpectrumData first = Spectra.Next(board), second = Spectra.Next(board);
        Assert.Equal(SpectrStatus.Idle, board.GetStatus());
        board.ExposureTime = 0.02f;
        SpectrumData longer = Spectra.Take(board);
        board.Close();

        Assert.Equal((0.01f, 1024), (second.ExposureTime, second.PixelCount));
        Assert.Equal(0.02f, longer.ExposureTime);
        int peak = Spectra.Peak(first);
        Assert.InRange(peak, 450, 472);
        // 1000 counts are taken off both values before the ratio. Doubling the exposure from 0.01
        // s to 0.02 s should then give a ratio near 2.
        Assert.InRange((longer.Values[peak] - 1000) / (first.Values[peak] - 1000), 1.9f, 2.1f);
    }

    [Fact]
    public void OpenFailsWhereNoCameraAnswers()
    {
        var board = new EurecaBoard("EU1024A", "e9u_LSMD-1024 A");
        Assert.Equal("COM7", board.DevicePath);
        // Nothing answers for this serial number, so Open throws and the board stays closed.
        Assert.Equal("Did not find e9u_LSMD camera (code:2).", Assert.Throws<Exception>(() => board.Open()).Message);
        Assert.False(board.IsOpen);
    }
}

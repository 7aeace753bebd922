/*
 * Tests the USBTMC interface against the single instrument FindInterfaces must report. It sends an
 * identity query and a read request built by message, reads the reply, and checks the echoed
 * header, the padded length and the text. It then expects a second read without a query to fail
 * and a write after Close to throw.
 */
using System.Text;
using DeviceClasses;
using Xunit;

public class UsbtmcInterfaceTests
{
    /// <summary>A USBTMC bulk-out message: header (MsgID, bTag, ~bTag, size, end of message) and text padded to 4 bytes.</summary>
    static byte[] message(byte id, byte tag, int size, string text = "")
    {
        // Text is padded to a multiple of 4 after the 12-byte header; for example, "*IDN?\n" has 6
        // characters and gives 12 + 8 = 20 bytes.
        byte[] msg = new byte[12 + (text.Length + 3) / 4 * 4];
        msg[0] = id;
        msg[1] = tag;
        msg[2] = (byte)~tag;
        BitConverter.GetBytes(size).CopyTo(msg, 4);
        // Bytes 3 and 9 to 11 stay zero.
        msg[8] = 1;
        Encoding.ASCII.GetBytes(text).CopyTo(msg, 12);
        return msg;
    }

    [Fact]
    public void InstrumentAnswersTheIdentityQuery()
    {
        var instrument = new UsbtmcInterface(Assert.Single(UsbtmcInterface.FindInterfaces()));
        Assert.Equal(("PridaZo", "USBTMC Instrument", "TMC0001"), (instrument.Manufacturer, instrument.Product, instrument.SerialNumber));
        instrument.Open();
        byte[] query = message(1, 1, 6, "*IDN?\n"), request = message(2, 2, 200);
        instrument.Write(query, query.Length);
        instrument.Write(request, request.Length);
        byte[] reply = new byte[256];
        int length = instrument.Read(reply, reply.Length);

        // The reply echoes MsgID 2, tag 2 and its inverse, 0xFD.
        Assert.Equal(new byte[] { 2, 2, 0xFD }, reply.Take(3));
        int size = BitConverter.ToInt32(reply, 4);
        // For the 39-character reply text, the length is 12 + 40 = 52 bytes.
        Assert.Equal(12 + (size + 3) / 4 * 4, length);
        Assert.Equal("PridaZo,USBTMC Instrument,TMC0001,1.00\n", Encoding.ASCII.GetString(reply, 12, size));

        instrument.Write(request, request.Length);
        // A second request with no query pending fails with "USB read failed.".
        Assert.Equal("USB read failed.", Assert.Throws<CommunicationException>(() => instrument.Read(reply, reply.Length)).Message);
        instrument.Close();
        Assert.Throws<CommunicationException>(() => instrument.Write(query, query.Length));
    }
}

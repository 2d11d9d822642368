/*
 * Checks CommunicationProtocol on its own, with no port: builders must give exact byte frames, and
 * reply checks must decode values or fall back to a status, 0 or an empty list. Each valid frame
 * here ends in a check byte equal to the XOR of all bytes before it.
 */
using System.Collections;
using System.Linq;
using ConsoleApplication1;
using Xunit;

/// <summary>The controller's side of the protocol: its builders (job 15) and checks (job 16).</summary>
public class CommunicationProtocolTests
{
    readonly CommunicationProtocol p = new CommunicationProtocol();

    /// <summary>
    /// Ints boxes ints, as Rig.Read gives port replies; Bytes boxes bytes, as an ArrayList made
    /// from a byte[] frame does.
    /// </summary>
    static ArrayList Ints(params int[] bytes) => new ArrayList(bytes);
    static ArrayList Bytes(params byte[] bytes) => new ArrayList(bytes);

    [Fact]
    public void BuildersMakeTheDocumentedFrames()
    {
        Assert.Equal(new byte[] { 0x10, 0x10 }, p.ZapniRegulaci());
        Assert.Equal(new byte[] { 0x20, 0x20 }, p.VypniRegulaci());
        Assert.Equal(new byte[] { 0x31, 0x02, 0x33 }, p.ModRegulace(2));
        Assert.Equal(new byte[] { 0x33, 0x00, 0x01, 0x02, 0x30 }, p.ModRegulace(0, 1, 2));
        Assert.Empty(p.ModRegulace(0, 1));
        // 1000 is 0x03e8, high byte first; check 0x42^0x03^0xe8 = 0xa9. -200 goes as two's
        // complement 0xff38.
        Assert.Equal(new byte[] { 0x42, 0x03, 0xe8, 0xa9 }, p.ZadanaHodnota(1000));
        Assert.Equal(new byte[] { 0x42, 0xff, 0x38, 0x85 }, p.ZadanaHodnota(-200));
        // The parameter value is four-byte fixed point: 2.25 × 100000 = 225000 = 0x00036ee8.
        Assert.Equal(new byte[] { 0x65, 0x07, 0x00, 0x03, 0x6e, 0xe8, 0xe7 }, p.NastaveniParametru(7, 2.25));
        Assert.Equal(new byte[] { 0x51, 0x07, 0x56 }, p.CteniParametru(7));
        Assert.Equal(new byte[] { 0x73, 0x01, 0x02, 0x03, 0x73 }, p.VycteniHodnotJednorazove(1, 2, 3));
        Assert.Equal(new byte[] { 0x82, 0x01, 0x02, 0x81 }, p.VycteniHodnotPeriodicky(1, 2));
        Assert.Equal(new byte[] { 0x80, 0x80 }, p.VypnutiVycitaniPeriodicky());
        Assert.Equal(new byte[] { 0x91, 0x02, 0x93 }, p.VypniModDO());
        Assert.Equal(new byte[] { 0x01, 0xff, 0x38, 0x00, 0x64, 0xa2 }, p.PeriodickePosilaniParametru(-200, 100));
    }

    [Fact]
    public void StatusTellsCodesFailedChecksAndWrongLengths()
    {
        // A valid two-byte reply gives its code, except 0x20, which gives 0x0B; a failed check
        // gives 0x0C and any other length 0.
        Assert.Equal(0x05, p.Status(Ints(0x05, 0x05)));
        Assert.Equal(0x0B, p.Status(Ints(0x20, 0x20)));
        Assert.Equal(0x0C, p.Status(Ints(0x01, 0x02)));
        Assert.Equal(0x00, p.Status(Ints(0x01, 0x01, 0x01)));
    }

    [Fact]
    public void ParameterValuesAreFixedPointAndZeroWhenInvalid()
    {
        Assert.Equal(2.25, p.HodnotaParametru(Ints(0x01, 0x00, 0x03, 0x6e, 0xe8, 0x84)));
        // 0xffffffff is -1, so -1 / 100000; compared to ten decimals.
        Assert.Equal(-0.00001, p.HodnotaParametru(Ints(0x01, 0xff, 0xff, 0xff, 0xff, 0x01)), 10);
        Assert.Equal(0, p.HodnotaParametru(Ints(0x01, 0x00, 0x03, 0x6e, 0xe8, 0x85)));
        Assert.Equal(0, p.HodnotaParametru(Ints(0x01, 0x00, 0x03, 0x6e, 0xe8)));
        // A set-parameter frame built by the controller must read back to the same value.
        Assert.Equal(2.25, p.HodnotaParametruTerminal(new ArrayList(p.NastaveniParametru(7, 2.25))));
        Assert.Equal(0, p.HodnotaParametruTerminal(Bytes(0x65, 0x07, 0x00, 0x03, 0x6e, 0xe8, 0xe6)));
    }

    [Fact]
    public void ValuesAreSignedPairsOrNoneWhenTheCheckFails()
    {
        // The reply is 0x01, signed 16-bit values high byte first, then the check: 0xff38 = -200,
        // 0x0064 = 100.
        Assert.Equal(new short[] { -200, 100 }, p.VycteniHodnot(Ints(0x01, 0xff, 0x38, 0x00, 0x64, 0xa2)).Cast<short>());
        Assert.Empty(p.VycteniHodnot(Ints(0x01, 0xff, 0x38, 0x00, 0x64, 0xa3)));
        Assert.Equal(0x66, p.KontrolniByte(0x65, 0x03));
    }
}

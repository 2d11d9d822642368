/*
 * Starts each built program as a process through Rig and plays the device or controller on port B,
 * checking what each program prints and sends. Each test gets its own Rig, so its own temp folder
 * and socat pair, and disposes it with using, which kills anything still running. Frames are built
 * and decoded with the same CommunicationProtocol the unit tests check, so a reply whose XOR check
 * fails shows up as an empty value list or a wrong status. Waits poll the program's collected
 * output for up to 10 seconds.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ConsoleApplication1;
using Xunit;

/// <summary>One test a job of the three programs, each run as its user runs it.</summary>
public class ProgramTests
{
    static readonly CommunicationProtocol P = new CommunicationProtocol();

    /// <summary>
    /// Returns only once the sender reports its port ready, so the test reads from B only after the
    /// other end is open.
    /// </summary>
    static Rig Sonde()
    {
        var rig = new Rig("A").Start("AtmosfericSondeSender", "A");
        rig.WaitFor("Pripraveno pro zasilani z portu: A");
        return rig;
    }

    static Rig Rsp()
    {
        // RSP runs under script to get a terminal; the link named A is passed as its port.
        var rig = new Rig("A").Start("RSP", "A", terminal: true);
        rig.WaitFor("Pripraveno pro cteni z portu: A");
        return rig;
    }

    /// <summary>
    /// An empty result means the frame's check failed, so callers assert the length.
    /// </summary>
    static short[] Values(ArrayList frame) => P.VycteniHodnot(frame).Cast<short>().ToArray();

    [Fact] // job 1
    public void ReaderPrintsEachReadUntilEnd()
    {
        // The reader gets no argument; its link is named COM12.
        using var rig = new Rig("COM12").Start("ConsoleApplication1");
        rig.B.Write("hello");
        rig.WaitFor("hello");
        rig.B.Write("END");
        Assert.Equal(0, rig.Exit());
        Assert.Contains("END\nTHANKS FOR TESTING", rig.Output);
    }

    [Fact] // job 2
    public void SonderWithoutPortNameAsksForIt()
    {
        // With no link name the Rig starts no socat pair and B stays null.
        using var rig = new Rig().Start("AtmosfericSondeSender");
        Assert.Equal(0, rig.Exit());
        Assert.Contains("Zadejte parametr jmeno portu, napr \"AtmosfericSondeSender.exe COM1\"", rig.Output);
    }

    [Fact] // job 3
    public void SonderReportsPortItCannotOpen()
    {
        using var rig = new Rig().Start("AtmosfericSondeSender", "COM7");
        Assert.Equal(0, rig.Exit());
        Assert.Contains("Nepodarilo se pripravit port:COM7", rig.Output);
    }

    [Fact] // job 4
    public void SonderStreamsRisingReadings()
    {
        using var rig = Sonde();
        // Each field rises by 0.01 a line. B decodes with SerialPort's default ASCII encoding, so
        // the degree sign arrives as '?' while the program's own log shows it.
        Assert.Equal("DP?C=4.44,AT?C=20.10,Pmb=967.00,%RH=26.00", rig.B.ReadLine());
        Assert.Equal("DP?C=4.45,AT?C=20.11,Pmb=967.01,%RH=26.01", rig.B.ReadLine());
        Assert.Contains("Odeslano z terminalu >> DP°C=4.44,AT°C=20.10,Pmb=967.00,%RH=26.00", rig.Output);
    }

    [Fact] // job 5
    public void SonderSendsTypedLine()
    {
        using var rig = Sonde();
        // The typed line can land before or after a reading, so either of the next two lines may
        // hold it.
        rig.Type("ahoj sondo\n");
        Assert.Contains("ahoj sondo", new[] { rig.B.ReadLine(), rig.B.ReadLine() });
    }

    [Fact] // job 6
    public void SonderQuitsWithoutAnotherReading()
    {
        using var rig = Sonde();
        rig.B.ReadLine();
        rig.Type("quit\n");
        Assert.Equal(0, rig.Exit());
        // Nothing left to read means no reading followed the quit.
        Assert.Equal(0, rig.B.BytesToRead);
    }

    [Fact] // job 7
    public void TerminalWithoutPortOrWithBadPortSaysSo()
    {
        using (var rig = new Rig().Start("RSP", "", terminal: true))
        {
            Assert.Equal(0, rig.Exit());
            Assert.Contains("Zadejte parametr jmeno portu, napr \"RSP.exe COM1\"", rig.Output);
        }
        using (var rig = new Rig().Start("RSP", "COM7", terminal: true))
        {
            Assert.Equal(0, rig.Exit());
            Assert.Contains("Nepodarilo se pripravit port:COM7", rig.Output);
        }
    }

    [Fact] // job 8
    public void TerminalAcknowledgesControlFrames()
    {
        using var rig = Rsp();
        rig.Send(new byte[] { 0x05 }); // a one-byte frame is only logged
        // The pause lets the short frame be taken alone rather than joined to the next one.
        Thread.Sleep(100);
        foreach (var frame in new[] { P.ZapniRegulaci(), P.VypniRegulaci(), P.ModRegulace(2), P.ModRegulace(0, 1, 2) })
        {
            Assert.Equal(1, P.Status(rig.Ask(frame, 2)));
            // string.Concat writes the frame's bytes in decimal, so ZapniRegulaci's 0x10 0x10 is
            // logged as 1616.
            rig.WaitFor(">> " + string.Concat(frame));
        }
        Assert.Contains("Zapnuta regulace >> 1616", rig.Output);
    }

    [Fact] // job 9
    public void TerminalTakesSetPointAndAcknowledgesItUnlessStreaming()
    {
        using var rig = Rsp();
        rig.Send(new byte[] { 0x42 }); // a set-point frame cut short is only logged
        Thread.Sleep(100);
        Assert.Equal(1, P.Status(rig.Ask(P.ZadanaHodnota(-200), 2)));
        rig.WaitFor("Hodnota zmenena na -200");
        Assert.Equal(1, P.Status(rig.Ask(P.ZadanaHodnota(1000), 2)));
        // With set point 1000 the first streamed pair is 1000 and 100; after 990 the pair becomes
        // 990 and 99.
        rig.Send(P.VycteniHodnotPeriodicky(1, 2));
        Assert.Equal(new short[] { 1000, 100 }, Values(rig.Read(6)));
        // No acknowledgement is read here, since while streaming the terminal must send none.
        rig.Send(P.ZadanaHodnota(990));
        short[] last = null;
        for (int i = 0; i < 25; i++) // an acknowledgement among the frames would break their checks
            Assert.Equal(2, (last = Values(rig.Read(6))).Length);
        Assert.Equal(new short[] { 990, 99 }, last);
    }

    [Fact] // job 10
    public void TerminalStoresAndReadsParameters()
    {
        using var rig = Rsp();
        rig.Send(new byte[] { 0x65, 0x07 }); // so is a set-parameter frame cut short
        Thread.Sleep(100);
        Assert.Equal(1, P.Status(rig.Ask(P.NastaveniParametru(7, 2.25), 2)));
        // Parameter 7 reads back as 0x00036ee8 = 225000, so 2.25.
        var reply = rig.Ask(P.CteniParametru(7), 6);
        Assert.Equal(new[] { 0x01, 0x00, 0x03, 0x6e, 0xe8, 0x84 }, reply.Cast<int>());
        Assert.Equal(2.25, P.HodnotaParametru(reply));
        // A parameter never set reads as value 0 with check 0x01.
        Assert.Equal(new[] { 0x01, 0, 0, 0, 0, 0x01 }, rig.Ask(P.CteniParametru(9), 6).Cast<int>());
    }

    [Fact] // job 11
    public void TerminalAnswersOneShotRead()
    {
        using var rig = Rsp();
        // Eight bytes: 0x01, three signed 16-bit values and the check. The log shows the request
        // in decimal, 115 1 2 3 115, 0x73 being 115.
        Assert.Equal(new short[] { 1, 1000, 100 }, Values(rig.Ask(P.VycteniHodnotJednorazove(1, 2, 3), 8)));
        rig.WaitFor("Jednorazova vycteni3 merenych parametru >> 115123115");
    }

    [Fact] // job 12
    public void TerminalStreamsUntilStopped()
    {
        using var rig = Rsp();
        rig.Send(P.VycteniHodnotPeriodicky(1, 2));
        Assert.Equal(new short[] { 999, 100 }, Values(rig.Read(6)));
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < 9; i++)
            Assert.Equal(2, Values(rig.Read(6)).Length);
        // Nine frames in at least 198 ms means at least 22 ms a frame on average; 3000 ms bounds
        // it from above.
        Assert.InRange(clock.ElapsedMilliseconds, 9 * 22, 3000);
        rig.Send(P.VypnutiVycitaniPeriodicky());
        // 128128 is the stop frame 0x80 0x80 in decimal.
        rig.WaitFor("vypnuto >> 128128");
        // The pause lets frames already under way arrive before the discard, so the silence that
        // follows shows the stream has stopped.
        Thread.Sleep(100);
        rig.B.DiscardInBuffer();
        Thread.Sleep(300);
        Assert.Equal(0, rig.B.BytesToRead);
    }

    /// <summary>hodnota1 of each streamed frame logged after the marker, once there are n.</summary>
    static int[] Streamed(Rig rig, string marker, int n)
    {
        int[] values = null;
        rig.WaitFor(marker);
        Rig.Until(() =>
        {
            string text = rig.Output;
            // The regex takes the first number of each logged frame after the latest marker, so
            // frames logged before the key are ignored.
            values = Regex.Matches(text.Substring(text.LastIndexOf(marker)), @">> (-?\d+) ,")
                          .Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            return values.Length >= n;
        }, "too few frames after " + marker);
        return values.Skip(2).ToArray(); // the first frames may predate the key
    }

    [Fact] // job 13
    public void TerminalKeysSteerTheStreamAndEscapeEnds()
    {
        using var rig = Rsp();
        rig.Send(P.VycteniHodnotPeriodicky(1, 2));
        rig.Read(6);
        foreach (var (key, marker, next) in new (string, string, Func<int, int>)[] {
            ("\u001bOP", "Plny plyn", v => v + 100),                // F1 ramps toward 15000
            ("\u001bOQ", "Plyn nula + spojka", v => v - v / 50),    // F2 decays
            ("\u001bOR", "Ikrementace resetovana", v => v - 1) })   // F3 falls by 1
        {
            // Each neighbouring pair must follow the key's rule; after F2, for example, 1000 is
            // followed by 1000 - 20 = 980.
            rig.Type(key);
            var values = Streamed(rig, marker, 6);
            Assert.All(values.Zip(values.Skip(1)), p => Assert.Equal(next(p.First), p.Second));
        }
        // A lone Escape ends the program with exit code 0.
        rig.Type("\u001b");
        Assert.Equal(0, rig.Exit());
    }

    [Fact] // job 14
    public void TerminalEndsAfterDigitalOutputOff()
    {
        using var rig = Rsp();
        Assert.Equal(1, P.Status(rig.Ask(P.VypniModDO(), 2)));
        Assert.Equal(0, rig.Exit());
        // 1452147 is 145 2 147, the frame 0x91 0x02 0x93 in decimal.
        Assert.Contains("Vypnuti DO >> 1452147", rig.Output);
        using var streaming = Rsp(); // the stream stops before the acknowledgement and the end
        streaming.Send(P.VycteniHodnotPeriodicky(1, 2));
        streaming.Read(6);
        streaming.Send(P.VypniModDO());
        Assert.Equal(0, streaming.Exit());
        // Reads everything still buffered after the exit; any streamed frames may come first, but
        // the last two bytes must be the acknowledgement.
        var rest = streaming.Read(streaming.B.BytesToRead);
        Assert.Equal(1, P.Status(rest.GetRange(rest.Count - 2, 2)));
    }
}

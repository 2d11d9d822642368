using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// One program of the toolkit, built beside the tests, started in its own temp folder against a
/// socat pair: the program opens the link named as its port, and the tests play the device or
/// controller on the other end, B.
/// </summary>
sealed class Rig : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("rig").FullName;
    readonly StringBuilder output = new StringBuilder();
    readonly Process socat;
    Process program;
    public readonly SerialPort B;

    public Rig(string link = null)
    {
        if (link == null) return;
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link=B") { WorkingDirectory = dir });
        Until(() => File.Exists(Path.Combine(dir, link)) && File.Exists(Path.Combine(dir, "B")), "socat made no pair");
        B = new SerialPort(Path.Combine(dir, "B"), 56700) { ReadTimeout = 5000 };
        B.Open();
    }

    /// <summary>Starts the program; RSP needs a terminal, which script gives it.</summary>
    public Rig Start(string name, string args = "", bool terminal = false)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, name);
        var start = terminal ? new ProcessStartInfo("script", new[] { "-qec", $"'{exe}' {args}", "/dev/null" })
                             : new ProcessStartInfo(exe, args);
        start.WorkingDirectory = dir;
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.Environment["TERM"] = "xterm";
        program = new Process { StartInfo = start };
        program.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        program.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        program.Start();
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        return this;
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void WaitFor(string text) => Until(() => Output.Contains(text), $"no '{text}' in:\n{Output}");

    public void Type(string text)
    {
        program.StandardInput.Write(text);
        program.StandardInput.Flush();
    }

    public int Exit()
    {
        Assert.True(program.WaitForExit(10000), "the program did not end:\n" + Output);
        program.WaitForExit();
        return program.ExitCode;
    }

    public void Send(byte[] frame) => B.Write(frame, 0, frame.Length);

    /// <summary>Reads n bytes from B as ReadByte gives them, boxed ints.</summary>
    public ArrayList Read(int n)
    {
        var bytes = new ArrayList();
        while (bytes.Count < n) bytes.Add(B.ReadByte());
        return bytes;
    }

    public ArrayList Ask(byte[] frame, int replyLength)
    {
        Send(frame);
        return Read(replyLength);
    }

    public static void Until(Func<bool> done, string because)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, because);
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        if (program != null && !program.HasExited) program.Kill(true);
        B?.Close();
        if (socat != null && !socat.HasExited) socat.Kill();
        program?.WaitForExit(5000);
        socat?.WaitForExit(5000);
        Directory.Delete(dir, true);
    }
}

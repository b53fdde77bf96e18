// The 64-bit host's part: creates the named pipe, starts the proxy under the 32-bit runtime with the
// pipe's name, and speaks its framing: an int is 4 bytes little-endian, a string an int byte count
// then that many UTF-8 bytes.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

public sealed class Peer : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/HllapiProxyExe.exe");
    public readonly Process Proxy;
    readonly NamedPipeServerStream pipe;
    readonly BinaryReader reader;

    // runtime: the 32-bit Mono by default; debug: the PTIC_HLLAPI_DEBUG value, null to unset it.
    public Peer(string? debug = null, string? exe = null, string? runtime = null, bool named = true)
    {
        var name = "hllapi" + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut);
        reader = new BinaryReader(pipe, Encoding.UTF8);
        var start = new ProcessStartInfo(runtime ?? Path.Combine(Root, "mono32")) { RedirectStandardError = true };
        start.ArgumentList.Add(exe ?? Exe);
        if (named)
            start.ArgumentList.Add(name);
        start.Environment["PTIC_HLLAPI_DEBUG"] = debug;
        Proxy = Process.Start(start)!;
    }

    public string Hello()
    {
        if (!pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(10)))
            throw new TimeoutException("the proxy did not connect");
        return ReadString();
    }

    int ReadInt() => reader.ReadInt32();
    string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(ReadInt()));

    void Send(int value) => pipe.Write(BitConverter.GetBytes(value));
    void Send(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Send(bytes.Length);
        pipe.Write(bytes);
    }

    public int Connect(string session)
    {
        Send("PSLconnect");
        Send(session);
        return ReadInt();
    }

    public (string Response, int Status) Command(string cmd, int max)
    {
        Send("PSLcommand");
        Send(cmd);
        Send(max);
        return (ReadString(), ReadInt());
    }

    public int Disconnect()
    {
        Send("PSLdisconnect");
        return ReadInt();
    }

    // Closes the pipe, which ends the proxy, kills a proxy that runs on, and returns its stderr.
    public string Stop()
    {
        pipe.Dispose();
        if (!Proxy.WaitForExit(10000))
            Proxy.Kill();
        return Proxy.StandardError.ReadToEnd();
    }

    public void Dispose() => Stop();
}

// Each test is the 64-bit peer: the built proxy runs under the 32-bit Mono with the stand-ins beside it.
public class ProxyTests
{
    /// <summary>
    /// The proxy's first message on the pipe, once it connects, is the string "hello".
    /// </summary>
    [Fact]
    public void SendsHelloFirst()
    {
        using var peer = new Peer();
        Assert.Equal("hello", peer.Hello());
    }

    [Fact]
    public void ServesASessionThroughTheLibrary()
    {
        using var peer = new Peer();
        peer.Hello();
        Assert.Equal(0, peer.Connect("A"));
        // The library answers with the session name, a colon and the command, all within the
        // 80-byte limit.
        Assert.Equal(("A: one", 0), peer.Command("one", 80));
        Assert.Equal(("A: two words", 0), peer.Command("two words", 80));
        Assert.Equal(0, peer.Disconnect());
        // Stop closes the pipe and waits for the proxy, so ExitCode can be read after it.
        peer.Stop();
        Assert.Equal(0, peer.Proxy.ExitCode);
    }

    [Fact]
    public void EchoesInternalTestWithoutTheLibrary()
    {
        using var peer = new Peer();
        peer.Hello();
        Assert.Equal(("abc", 0), peer.Command("InternalTest abc", 80));
        // A long command reaches the proxy in several reads; read out of step, both sides may block.
        var text = new string('a', 1 << 20);
        // Running the 1 MiB (1048576-byte) round trip on a task lets the test time out after 30
        // seconds instead of hanging if both sides block.
        var echo = Task.Run(() => peer.Command("InternalTest " + text, text.Length));
        Assert.True(echo.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal((text, 0), echo.Result);
    }

    [Fact]
    public void TracesEachStep()
    {
        using var peer = new Peer("1");
        peer.Hello();
        peer.Command("InternalTest abc", 80);
        var trace = peer.Stop();
        Assert.Contains("hllapiproxy (exe): hllapiproxy hello", trace);
        Assert.Contains("hllapiproxy (exe): enter pslcommand InternalTest abc (max=80)", trace);
        Assert.Contains("hllapiproxy (exe): exit pslcommand InternalTest abc (max=80) => status=0 'abc'", trace);
    }

    /// <summary>
    /// max counts UTF-8 bytes, not characters: "äbc" is 4 bytes with ä taking 2, so max 2 keeps
    /// only "ä", and max 0 gives an empty response.
    /// </summary>
    [Theory]
    [InlineData("abc", 2, "ab")]
    [InlineData("abc", 0, "")]
    [InlineData("äbc", 2, "ä")]
    public void CutsTheResponseToMaxBytes(string text, int max, string expected)
    {
        using var peer = new Peer();
        peer.Hello();
        Assert.Equal((expected, 0), peer.Command("InternalTest " + text, max));
    }

    [Fact]
    public void PassesOnTheLibrarysRefusalWithoutASession()
    {
        using var peer = new Peer();
        peer.Hello();
        // With no session connected, command and disconnect get a non-zero status, and so does
        // connecting to an empty session name.
        Assert.NotEqual(0, peer.Command("one", 80).Status);
        Assert.NotEqual(0, peer.Disconnect());
        Assert.NotEqual(0, peer.Connect(""));
    }

    /// <summary>
    /// Tracing needs PTIC_HLLAPI_DEBUG to be exactly "1": null unsets it and "true" is not enough,
    /// so stderr stays empty.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("true")]
    public void TracesOnlyForExactlyOne(string? debug)
    {
        using var peer = new Peer(debug);
        peer.Hello();
        peer.Command("InternalTest abc", 80);
        Assert.Equal("", peer.Stop());
    }

    [Theory]
    [InlineData("no library", "error hllapi32.dll not found")]
    [InlineData("64-bit", "error Must be run as a 32 bit process")]
    [InlineData("no pipe name", "error ")]
    public void RefusesBeforeTheHello(string fault, string error)
    {
        var exe = Peer.Exe;
        if (fault == "no library")
        {
            // The folder gets the exe, its config and kernel32.dll but no hllapi32.dll, so the
            // library can't be found.
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in new[] { "HllapiProxyExe.exe", "HllapiProxyExe.exe.config", "kernel32.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(Peer.Exe)!, file), Path.Combine(folder, file));
            exe = Path.Combine(folder, "HllapiProxyExe.exe");
        }
        // The runtime "mono" runs the proxy as 64-bit, and named false leaves out the pipe name;
        // tracing is on so the error shows.
        using var peer = new Peer("1", exe, fault == "64-bit" ? "mono" : null, fault != "no pipe name");
        // Hello is never called here, because the proxy exits on its own without connecting.
        Assert.True(peer.Proxy.WaitForExit(30000));
        var trace = peer.Stop();
        Assert.Contains("hllapiproxy (exe): " + error, trace);
        Assert.DoesNotContain("hello", trace);
    }
}

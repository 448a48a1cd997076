/*
 * Tests startup and shutdown, each test with its own Host on a fixed port. The assembly attribute
 * turns off parallel runs, so these ports and the shared Server's 3530 are never in use by two
 * tests at once.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void AnnouncesItsPortSlidesPastATakenOneAndListsTheHosts()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47623));
        using var first = new Host(3510);
        Assert.Equal(3510, first.Port);
        udp.Client.ReceiveTimeout = 5000;
        var from = new IPEndPoint(IPAddress.Any, 0);
        // Datagrams that are not "3510 <pid>" are skipped. Receive throws after 5 seconds without
        // one.
        while (Encoding.UTF8.GetString(udp.Receive(ref from)) != $"3510 {first.Process.Id}") { }

        // A second copy in the same folder finds 3510 taken and moves to 3511. Only the first
        // prints the controller address.
        using var second = new Host(3510, first.Folder);
        Assert.Equal(3511, second.Port);
        Thread.Sleep(500);
        Assert.Contains("Visit http://localhost:3510/controller", first.Errors);
        Assert.DoesNotContain("/controller", second.Errors);

        var hosts = JsonNode.Parse(second.Text("hosts")).AsArray();
        Assert.Contains(hosts, each => (int)each["pid"] == first.Process.Id && (int)each["port"] == 3510 && !(bool)each["self"]);
        Assert.Contains(hosts, each => (int)each["pid"] == second.Process.Id && (int)each["port"] == 3511 && (bool)each["self"]);
    }

    [Fact]
    public void DieEndsTheProcessAndDropsItsPortRecord()
    {
        using var host = new Host(3520);
        string log = Path.Combine(host.Folder, "ports-in-use.log");
        // The ports record holds "pid:port" for the running copy and is deleted when the process
        // ends on "die".
        Assert.Equal($"{host.Process.Id}:3520", File.ReadAllText(log));
        host.Send("\"die\"");
        Assert.True(host.Process.WaitForExit(10000));
        // Only the low byte of an exit code survives on Unix: 0xDEAD & 0xFF is 0xAD, or 173.
        Assert.Equal(0xDEAD & 0xFF, host.Process.ExitCode);
        Assert.False(File.Exists(log));
    }

    [Fact]
    public void AClosedPipeEndsTheProcess()
    {
        using var host = new Host(3525);
        host.Process.StandardInput.Close();
        Assert.True(host.Process.WaitForExit(10000));
        Assert.Equal(0, host.Process.ExitCode);
    }
}

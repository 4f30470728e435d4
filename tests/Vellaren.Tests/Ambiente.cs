using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The settings file and the licence cache are per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vellaren.Tests;

internal static class Ambiente
{
    /// <summary>
    /// Points the per-user folder at a temporary one before any settings path is computed.
    /// </summary>
    [ModuleInitializer]
    internal static void Iniciar()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "vellaren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
    }
}

/// <summary>The stand-in server on a free loopback port, serving a temporary folder.</summary>
public sealed class ServidorStandIn : IDisposable
{
    private readonly HttpListener _listener;

    public ServidorStandIn()
    {
        Pasta = Directory.CreateTempSubdirectory("vellaren-servidor-").FullName;
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        _listener = ServerStandIn.Program.Start(porta, Pasta);
        Endereco = $"http://127.0.0.1:{porta}";
    }

    public string Pasta { get; }
    public string Endereco { get; }

    public void Dispose() => _listener.Close();
}

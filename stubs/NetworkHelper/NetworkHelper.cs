// Stand-in for the Phoenix Guardian network helper, which is not in this repository: a Windows
// service that starts and stops and does nothing else.
using System.ServiceProcess;

sealed class NetworkHelper : ServiceBase
{
    NetworkHelper() => ServiceName = "PhoenixGuardianNetworkHelper";
    protected override void OnStart(string[] args) { }
    protected override void OnStop() { }
    static void Main() => Run(new NetworkHelper());
}

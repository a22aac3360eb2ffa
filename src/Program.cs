namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System.ServiceProcess;

internal static class Program
{
    /// <summary>
    /// -install sets up the connector, -uninstall removes it; with no argument the exe runs as the service.
    /// </summary>
    private static void Main(string[] args)
    {
        // Only the first argument is read, and it is matched case-sensitively; any other value
        // runs the service.
        string command = args.Length > 0 ? args[0] : "";
        if (command == "-install")
        {
            Common.CreateConnector();
        }
        else if (command == "-uninstall")
        {
            Common.RemoveConnector();
        }
        else
        {
            ServiceBase.Run(new ConnectorService());
        }
    }
}
}

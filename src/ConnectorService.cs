/*
 * Runs the connector as a Windows service whose background thread calls Poll once at start, then
 * again after each polling interval until the service stops. Each poll reloads the configuration
 * when it reports that this is needed and reads the connector's pending alerts. For each alert
 * whose rule or monitor is configured and whose resolution state is not excluded, it sets the
 * processed state, applies that source's property changes through
 * AlertPropertiesModificationProcessingAction and saves the alert. The whole batch, skipped alerts
 * included, is then acknowledged. With OAuth enabled, one ServiceNow token is fetched per poll and
 * passed to every action.
 */
namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Newtonsoft.Json.Linq;
using RestSharp;

/// <summary>
/// The 'SCOM To Service Now Connector' service: polls the connector for new alerts and forwards them to ServiceNow.
/// </summary>
internal class ConnectorService : ServiceBase
{
    private ConnectorConfiguration m_connectorConfiguration;
    private ManualResetEvent m_stopEvent = new ManualResetEvent(false);
    private Thread m_pollingThread;

    public ConnectorService()
    {
        ServiceName = "SCOM To Service Now Connector";
        m_connectorConfiguration = new ConnectorConfiguration();
    }

    protected override void OnStart(string[] args)
    {
        // OnStop leaves the event set, so without this reset a restarted service would poll once
        // and then stop.
        m_stopEvent.Reset();
        m_pollingThread = new Thread(PollingLoop);
        m_pollingThread.Start();
    }

    protected override void OnStop()
    {
        m_stopEvent.Set();
        // Join waits for a poll that is running to finish rather than cutting it short.
        m_pollingThread.Join();
    }

    private void PollingLoop()
    {
        // WaitOne returns true as soon as OnStop sets the event, which ends the loop at once.
        // Otherwise it times out after the interval (60 seconds gives 60000 ms) and the loop polls
        // again, reading the interval from the configuration that Poll may have replaced.
        do
        {
            try
            {
                Poll();
            }
            catch (Exception e)
            {
                string message = string.Format(CultureInfo.InvariantCulture, Resource.UnexpectedError, "while processing alerts. " + e.Message);
                // The error is logged as event 11 and polling goes on; a batch left unacknowledged
                // comes back on the next poll.
                Common.LogEvent(message, EventLogEntryType.Error, 11);
            }
        }
        while (!m_stopEvent.WaitOne(m_connectorConfiguration.PollingIntervalInSeconds * 1000));
    }

    /// <summary>
    /// One poll: forwards the connector's new alerts from the configured rules and monitors, then acknowledges them.
    /// </summary>
    internal void Poll()
    {
        if (m_connectorConfiguration.IsConfigReloadRequired())
        {
            m_connectorConfiguration = new ConnectorConfiguration();
        }

        ManagementGroup mg = new ManagementGroup(Common.GetRootManagementServerName());
        MonitoringConnector connector = mg.GetConnectorFrameworkAdministration().GetMonitoringConnector(Common.ConnectorGuid);
        ReadOnlyCollection<ConnectorMonitoringAlert> alerts = connector.GetMonitoringAlerts();
        // An empty batch skips both the token request and the acknowledgement.
        if (alerts.Count == 0)
        {
            return;
        }

        MonitoringClass windowsComputerClass = mg.GetMonitoringClass(SystemMonitoringClass.WindowsComputer);
        MonitoringRelationshipClass hostingRelationship = mg.GetMonitoringRelationshipClass(SystemMonitoringRelationshipClass.Hosting);
        // A missing snowOauth setting converts to false, and any value other than true or false
        // throws.
        string token = Convert.ToBoolean(ConfigurationManager.AppSettings["snowOauth"]) ? GetOAuthToken() : null;

        foreach (ConnectorMonitoringAlert alert in alerts)
        {
            // Configured sources are matched by the monitor id for monitor alerts and by the rule
            // id for rule alerts.
            Guid alertSourceId = alert.IsMonitorAlert ? alert.ProblemId : alert.RuleId;
            if (m_connectorConfiguration.IsAlertSourcePresent(alertSourceId) && alert.ResolutionState != m_connectorConfiguration.ExcludeResolutionState)
            {
                alert.ResolutionState = m_connectorConfiguration.ProcessedAlertResolutionState;
                AlertPropertiesModificationProcessingAction action = new AlertPropertiesModificationProcessingAction();
                action.InitializeJson(m_connectorConfiguration.GetPropertiesForAlertSourceJson(alertSourceId));
                action.ProcessAlert(alert, mg, windowsComputerClass, hostingRelationship, token);
                alert.Update("Processed by the SCOM To Service Now Connector.");
            }
        }
        // This is reached only if no alert threw, and it also acknowledges the alerts that failed
        // the test above.
        connector.AcknowledgeMonitoringAlerts(alerts);
    }

    /// <summary>
    /// Gets an access token from ServiceNow with the OAuth password grant.
    /// </summary>
    private static string GetOAuthToken()
    {
        string key = ConfigurationManager.AppSettings["credentialKey"];
        var client = new RestClient("https://" + ConfigurationManager.AppSettings["snowUrl"] + "/oauth_token.do");
        var request = new RestRequest(Method.POST);
        request.AddParameter("grant_type", "password");
        request.AddParameter("client_id", ConfigurationManager.AppSettings["snowClientId"]);
        request.AddParameter("client_secret", CredentialCipher.Decrypt(ConfigurationManager.AppSettings["snowClientSecret"], key));
        request.AddParameter("username", CredentialCipher.Decrypt(ConfigurationManager.AppSettings["snowUsr"], key));
        request.AddParameter("password", CredentialCipher.Decrypt(ConfigurationManager.AppSettings["snowPass"], key));
        // This setting is process-wide, so later connections made by this process also use TLS
        // 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        IRestResponse response = client.Execute(request);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            // PollingLoop catches this, so the batch stays unacknowledged.
            throw new Exception("Error Msg: ServiceNow OAuth token request failed, HTTP status " + (int)response.StatusCode);
        }
        return (string)JObject.Parse(response.Content)["access_token"];
    }
}
}

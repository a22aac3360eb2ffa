/*
 * xUnit tests that drive Common and ConnectorService.Poll, then check the results in the working
 * files, the event log and the ServiceNow stub over HTTPS. xUnit builds a new instance for each
 * test, so each test gets a fresh temporary working directory holding copies of the sample group
 * and AlertSources.json. Each test also reloads App.config, so settings changed by an earlier test
 * do not carry over. Settings are changed through reflection on the loaded configuration, and
 * files are changed through Edit.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector.Tests
{
/// <summary>
/// Install, removal and alert forwarding, against a copy of the sample management group
/// (stubs/OperationsManager/localhost.json) and the ServiceNow stand-in, which stubs/ServiceNow/start must have started.
/// </summary>
public class ConnectorTests
{
    private const string WebAlert = "b3d6d39c-1dff-4a1d-9cc7-73f4d827743d";
    private const string DiskAlert = "188c4a6d-9ad8-4e01-a85d-d8ec6fc44ebf";
    private const string WebServers = "744460b1-e5cc-487a-9092-6905fd6d44bf";
    private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..");

    // Mono keeps the loaded App.config in ConfigurationManager's configSystem.cfg: AppSettings reads a change made
    // there, and null loads the file again.
    private static readonly object ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// If either private field is absent, GetField gives null, the type initializer throws and
    /// every test fails.
    /// </summary>
    private static readonly FieldInfo LoadedConfiguration = ConfigSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);

    static ConnectorTests()
    {
        // This is set in the static constructor, before any test opens an EventLog.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "connector-tests-eventlog"));
    }

    public ConnectorTests()
    {
        // The stub reads <name>.json from the working directory, so management-group changes stay
        // in this test's own copy.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        File.Copy(Path.Combine(Root, "stubs/OperationsManager/localhost.json"), "localhost.json");
        File.Copy(Path.Combine(Root, "src/AlertSources.json"), "AlertSources.json");
        // Dropping the loaded configuration discards values Set by an earlier test. GetSection
        // then loads App.config again at once, so Set finds a configuration to change.
        LoadedConfiguration.SetValue(ConfigSystem, null);
        ConfigurationManager.GetSection("appSettings");
        if (EventLog.Exists("Application"))
        {
            // The log is cleared so that Events sees only entries written during this test.
            new EventLog("Application").Clear();
        }
    }

    [Fact]
    public void InstallSetsUpTheConnectorAndUninstallRemovesIt()
    {
        Common.CreateConnector();
        Assert.True((bool)Edit("localhost.json")["Connectors"].Single(c => (Guid)c["Id"] == Common.ConnectorGuid)["Initialized"]);
        Common.RemoveConnector();
        Assert.Empty(Edit("localhost.json")["Connectors"]);
        Assert.Empty(Edit("localhost.json")["Subscriptions"]);
        Assert.ThrowsAny<Exception>(() => Common.RemoveConnector());
    }

    [Fact]
    public void PollOpensAnIncidentForEachAlertAndWritesItBack()
    {
        InstalledService().Poll();
        JToken alert = Alert(WebAlert);
        Assert.Equal("Web Team", (string)alert["Owner"]);
        Assert.Equal(248, (int)alert["ResolutionState"]);
        Assert.True((bool)alert["Acknowledged"]);
        JToken incident = Incident(alert);
        Assert.Equal("software", (string)incident["category"]);
        Assert.Equal("scom.connector", (string)incident["caller_id"]);
        // The link format depends on the group's Version;
        // ManagementGroupsBelowVersion10GetThePivotAlertLink covers the other form.
        Assert.EndsWith("/#/monitoring/drilldown/alert/" + WebAlert, (string)incident["description"]);
        Assert.Equal("Database Team", (string)Incident(Alert(DiskAlert))["assignment_group"]);
    }

    [Theory]
    [InlineData("false")]
    [InlineData("true")]
    public void PollDecryptsTheCredentialsWithTheConfiguredKeyAndWithOAuthSendsAToken(string oauth)
    {
        Set("snowOauth", oauth);
        // The key and the three encrypted values change together because GetOAuthToken decrypts
        // each of them with the one credentialKey.
        Set("credentialKey", "Another-Key-2026");
        Set("snowUsr", "i7kG0D618NiQDsxo05jMjY7l7dJcvi+Ukwc1SFWKyDw=");
        Set("snowPass", "crFyrLUFePHjXW4PYBGDkf4Swl/oQXxbhajPyEXAbya6FwrvZKsDt7tRtp8zFNVc");
        Set("snowClientSecret", "oiFXavN802SC5nWxBaoNuObINAabmk1d2eiOYgLlaUNwHABIZ/gwO3Q/fsUjG9LU");
        InstalledService().Poll();
        Assert.Equal("Web Team", (string)Incident(Alert(WebAlert))["assignment_group"]);
    }

    [Fact]
    public void OnlyThePropertiesOfTheFirstMatchingGroupAreSent()
    {
        const string AllComputers = "c1b6f9a4-3c2e-4f7b-9d51-2a8e6b0f4c17";
        // Adds a group with one member id, which GetRelatedPartialMonitoringObjects reaches
        // through Members.
        Edit("localhost.json", s => ((JArray)s["Objects"]).Add(JObject.FromObject(new { Id = AllComputers, DisplayName = "All Computers", Members = new[] { "a481a6fd-5299-486c-89d3-5b5a161dd953" } })));
        Edit("AlertSources.json", c =>
        {
            JToken sources = c["ConnectorConfig"]["AlertSources"]["AlertSource"];
            ((JArray)sources[0]["PropertiesToModify"]["Property"]).Add(JObject.FromObject(new Property { Name = "impact", NewValue = "3", GroupIdFilter = AllComputers }));
            foreach (JToken property in sources[1]["PropertiesToModify"]["Property"])
            {
                property["GroupIdFilter"] = WebServers;
            }
        });
        InstalledService().Poll();
        JToken incident = Incident(Alert(WebAlert));
        Assert.Equal("1", (string)incident["urgency"]);
        // The first source's new impact property, filtered on the added group, is expected to be
        // left out.
        Assert.Null(incident["impact"]);
        // db01 is not in Web Servers: no incident, but the alert is processed.
        Assert.Null((string)Alert(DiskAlert)["TicketId"]);
        Assert.Equal(249, (int)Alert(DiskAlert)["ResolutionState"]);
    }

    [Fact]
    public void AnAlertInTheExcludedResolutionStateIsAcknowledgedOnly()
    {
        // Alerts[0] is taken to be WebAlert, as the asserts below read it.
        Edit("localhost.json", s => s["Alerts"][0]["ResolutionState"] = 255);
        InstalledService().Poll();
        Assert.Null((string)Alert(WebAlert)["TicketId"]);
        Assert.Equal(255, (int)Alert(WebAlert)["ResolutionState"]);
        Assert.True((bool)Alert(WebAlert)["Acknowledged"]);
    }

    [Fact]
    public void ManagementGroupsBelowVersion10GetThePivotAlertLink()
    {
        Edit("localhost.json", s => s["Version"] = "7.2.11719.0");
        InstalledService().Poll();
        Assert.EndsWith("/OperationsManager?DisplayMode=Pivot&AlertID=" + WebAlert, (string)Incident(Alert(WebAlert))["description"]);
    }

    [Theory]
    [InlineData("snowUsr", "gNcyqvuyftY+3pZ5j98KAyQNpdlJb0uuPdcAgMFmZaM=", "snowPass", "mDw/jB4SmVJF6NlqUOkKEBE1rAJrMl/73hrT2VeGC5umDO76KfaRYQeeUCCuBudj")]
    [InlineData("snowUrl", "localhost:1")]
    public void ForbiddenOrUnreachableServiceNowIsLoggedAndTheBatchIsNotAcknowledged(params string[] settings)
    {
        // Settings come as key and value pairs, so each row needs an even count of strings.
        for (int i = 0; i < settings.Length; i += 2)
        {
            Set(settings[i], settings[i + 1]);
        }
        ConnectorService service = InstalledService();
        // Poll is called directly, so its exception reaches the test instead of PollingLoop's
        // catch.
        Assert.ThrowsAny<Exception>(() => service.Poll());
        Assert.Contains(Events(), e => e.InstanceId == 11 && e.EntryType == EventLogEntryType.Error);
        // AcknowledgeMonitoringAlerts is never reached after the throw.
        Assert.False((bool)Alert(WebAlert)["Acknowledged"]);
    }

    [Fact]
    public void DebugWritesThePayloadToTheEventLog()
    {
        Set("Debug", "True");
        InstalledService().Poll();
        Assert.Contains(Events(), e => e.InstanceId == 22 && e.Message.Contains("\"assignment_group\":\"Web Team\""));
    }

    [Fact]
    public void TheAlertSourcesAreReadAgainWhenTheFileChanges()
    {
        ConnectorService service = InstalledService();
        Edit("AlertSources.json", c => c["ConnectorConfig"]["AlertSources"]["AlertSource"][0]["PropertiesToModify"]["Property"][0]["NewValue"] = "Platform Team");
        // Pushing the write time a minute ahead makes the file look newer than when the service
        // loaded it, even if the edit falls within the same timestamp tick.
        File.SetLastWriteTime("AlertSources.json", DateTime.Now.AddMinutes(1));
        service.Poll();
        Assert.Equal("Platform Team", (string)Alert(WebAlert)["Owner"]);
    }

    private static ConnectorService InstalledService()
    {
        // Each call installs the connector in this test's copy of localhost.json before the
        // service is built.
        Common.CreateConnector();
        return new ConnectorService();
    }

    /// <summary>
    /// Changes only the loaded configuration, not App.config on disk. A key not already present
    /// gives a null setting and a NullReferenceException.
    /// </summary>
    private static void Set(string key, string value)
    {
        ((System.Configuration.Configuration)LoadedConfiguration.GetValue(ConfigSystem)).AppSettings.Settings[key].Value = value;
    }

    /// <summary>
    /// Without a change it only parses; with one it writes the changed JSON back and returns that
    /// same object.
    /// </summary>
    private static JObject Edit(string file, Action<JObject> change = null)
    {
        JObject json = JObject.Parse(File.ReadAllText(file));
        if (change != null)
        {
            change(json);
            File.WriteAllText(file, json.ToString());
        }
        return json;
    }

    private static JToken Alert(string id)
    {
        return Edit("localhost.json")["Alerts"].Single(a => (string)a["Id"] == id);
    }

    private static JToken Incident(JToken alert)
    {
        using (WebClient client = new WebClient())
        {
            // Uses Basic authentication, which the ServiceNow stub accepts as well as Bearer
            // tokens.
            client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("scom.connector:Itil-Connector-2026"));
            JToken incidents = JObject.Parse(client.DownloadString("https://localhost:8443/api/now/v1/table/incident"))["result"];
            // Fetches every incident and picks the one whose number is the alert's TicketId;
            // Single throws when none or several match.
            return incidents.Single(i => (string)i["number"] == (string)alert["TicketId"]);
        }
    }

    private static IEnumerable<EventLogEntry> Events()
    {
        // Holds only this test's entries, since the constructor clears the log.
        return new EventLog("Application").Entries.Cast<EventLogEntry>();
    }
}
}

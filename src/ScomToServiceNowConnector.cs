/*
 * Turns Operations Manager connector alerts into ServiceNow incidents and writes the new incident
 * number back onto each alert. ProcessAlert builds a default field set. Configured properties
 * whose group filter matches the alert's monitoring object then override or extend those fields.
 * The result is posted as JSON to the ServiceNow incident table, using either a bearer token or
 * basic credentials, and the alert's resolution state, owner and ticket id are updated.
 * InitializeJson must run before ProcessAlert, because it creates the group cache used by the
 * membership check. Common handles connector setup, removal and event logging, and
 * ConnectorConfiguration tracks the polling interval and changes to the configuration file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

using System.Security.Cryptography;
using Microsoft.CSharp;
using System.Configuration;
using System.Net;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.EnterpriseManagement.Administration;

/// <summary>
/// Holds per-alert state: ProcessAlert overwrites the management group, class and relationship
/// fields on every call, and the private helpers read them, so the helpers only work after
/// ProcessAlert has set those fields.
/// </summary>
internal class AlertPropertiesModificationProcessingAction
{
    /// <summary>
    /// Cache from group id filter string to the group object, filled lazily by GetGroupObject and
    /// discarded whenever InitializeJson runs again.
    /// </summary>
    private Dictionary<string, PartialMonitoringObject> m_idToGroupMap;

    private MonitoringRelationshipClass m_hostingRelationship;

    private ManagementGroup m_managementGroup;

    private MonitoringClass m_windowsComputerClass;

    private AlertSource m_propertiesToModifySource;

    /// <summary>
    /// Must be called before ProcessAlert; without it the property source is null and the group
    /// cache does not exist.
    /// </summary>
    public void InitializeJson(AlertSource properties)
    {
        m_propertiesToModifySource = properties;
        m_idToGroupMap = new Dictionary<string, PartialMonitoringObject>();
    }

    public void ProcessAlert(ConnectorMonitoringAlert alert, ManagementGroup mg, MonitoringClass windowsComputerClass, MonitoringRelationshipClass hostingRelationship, string token)
    {
        m_managementGroup = mg;
        m_windowsComputerClass = windowsComputerClass;
        m_hostingRelationship = hostingRelationship;
        // The decrypted user name serves both as the default caller_id and as the basic-auth user
        // name when OAuth is off.
        string wSnowUsr = CredentialCipher.Decrypt(ConfigurationManager.AppSettings["snowUsr"], ConfigurationManager.AppSettings["credentialKey"]);
        string wAlertLink = GenerateWebConsoleUrl(alert);

        List<SnowAlert> snowPayload = new List<SnowAlert>();
        // GenerateWebConsoleUrl can return null or an empty string; string concatenation turns
        // null into an empty string, so the description then just ends with a newline.
        string wDesc = "Server: " + alert.MonitoringObjectPath + "\n" + alert.Description + "\n"+ wAlertLink;
        snowPayload.Add(new SnowAlert { snowKey = "short_description", snowValue = "SCOM : " + alert.Name });
        snowPayload.Add(new SnowAlert { snowKey = "description", snowValue = wDesc });
        snowPayload.Add(new SnowAlert { snowKey = "caller_id", snowValue = wSnowUsr });

        // assignToSnow remembers an assignment_group value so it can become the alert owner after
        // the incident is created.
        string assignToSnow = "";
        // groupToOverride holds the group filter of the first matching property; later properties
        // apply only if they share that exact filter string.
        string groupToOverride = "";
        // Counts applied properties; if it stays 0, no incident is created and the alert is left
        // untouched.
        int propsMatch = 0;
        foreach (Property prop in m_propertiesToModifySource.PropertiesToModify.Property)
        {
            if (IsMonitoringObjectMemberOfSpecifiedGroup(alert.MonitoringObjectId, prop.GroupIdFilter, alert))
            {
                // An empty filter matches every object but leaves groupToOverride empty, so the
                // next matching property takes this branch too and can set a different group.
                if (groupToOverride == "")
                {
                    //Remove default ServiceNow settings defined in config
                    if (prop.Name == "short_description")
                    {
                        SnowAlert record = snowPayload.Find(i => i.snowKey == "short_description");
                        if (record != null)
                            snowPayload.Remove(record);
                    }
                    if (prop.Name == "caller_id")
                    {
                        SnowAlert record = snowPayload.Find(i => i.snowKey == "caller_id");
                        if (record != null)
                            snowPayload.Remove(record);
                    }
                          
                    if (prop.Name == "description")
                    {
                        SnowAlert record = snowPayload.Find(i => i.snowKey == "description");
                        if (record != null)
                            snowPayload.Remove(record);
                    }

                    if (prop.Name == "assignment_group")
                    {
                        assignToSnow = prop.NewValue;
                    }
                        
                    snowPayload.Add(new SnowAlert { snowKey = prop.Name, snowValue = prop.NewValue });
                    ++propsMatch;
                    groupToOverride = prop.GroupIdFilter;
                }
                else
                {
                    if (groupToOverride == prop.GroupIdFilter)
                    {
                        //Remove default ServiceNow settings defined in config
                        if (prop.Name == "short_description")
                        {
                            SnowAlert record = snowPayload.Find(i => i.snowKey == "short_description");
                            if (record != null)
                                snowPayload.Remove(record);
                        }
                        if (prop.Name == "caller_id")
                        {
                            SnowAlert record = snowPayload.Find(i => i.snowKey == "caller_id");
                            if (record != null)
                                snowPayload.Remove(record);
                        }
                            
                        if (prop.Name == "description")
                        {
                            SnowAlert record = snowPayload.Find(i => i.snowKey == "description");
                            if (record != null)
                                snowPayload.Remove(record);
                        }

                        if ( prop.Name == "assignment_group")
                        {
                            assignToSnow = prop.NewValue;
                        }
                            
                        snowPayload.Add(new SnowAlert { snowKey = prop.Name, snowValue = prop.NewValue });
                        ++propsMatch;
                    }
                }

            }
        }

        // Builds the JSON object by hand from key/value pairs, with each key and value escaped by
        // JsonConvert.
        if (propsMatch > 0)
        {
            //Convert SnowAlert JSON to String
            string jsonPayloadKeyValue = "";
            string jsonPayload = "";
            foreach (SnowAlert tuple in snowPayload)
            {
                jsonPayloadKeyValue = JsonConvert.SerializeObject(tuple.snowKey) + ':' + JsonConvert.SerializeObject(tuple.snowValue);
                // Each pair is prepended, so the object lists pairs in reverse order: for pairs a
                // then b the loop yields "b,a,", TrimEnd removes the last comma, and the braces
                // give {b,a}.
                jsonPayload = jsonPayloadKeyValue + "," + jsonPayload;
            }
            jsonPayload = jsonPayload.TrimEnd(',');
            jsonPayload = "{" + jsonPayload;
            jsonPayload += "}";

            //Build and Send Service Now Message
            string snowUrl = ConfigurationManager.AppSettings["snowUrl"];
            // A missing snowOauth setting converts to false, selecting basic authentication.
            bool snowUseOauth = Convert.ToBoolean(ConfigurationManager.AppSettings["snowOauth"]);

            // The host comes from the snowUrl setting; the request always goes to the incident
            // table endpoint over HTTPS.
            var client = new RestClient("https://" + snowUrl + "/api/now/v1/table/incident");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            // Sets TLS 1.2 process-wide for ServicePointManager before the request is executed.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The token argument is used only on the OAuth path; basic auth decrypts the password
            // with the same key as the user name.
            if (snowUseOauth)
            {
                request.AddHeader("Authorization", "Bearer " + token);
            }
            else
            {
                string wSnowPass = CredentialCipher.Decrypt(ConfigurationManager.AppSettings["snowPass"], ConfigurationManager.AppSettings["credentialKey"]);
                client.Authenticator = new HttpBasicAuthenticator(wSnowUsr, wSnowPass);
            }
            request.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);
            // The payload is logged only when the Debug setting is exactly "True"
            // (case-sensitive), under event id 22.
            if (ConfigurationManager.AppSettings["Debug"] == "True")
            {
                Common.LogEvent(jsonPayload, EventLogEntryType.Information, 22);
            }

            // A status code of 0 means no HTTP response was received; it is logged and thrown, so
            // the alert is not updated.
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == 0)
            {
                string wError = "Error Msg: Error connecting to ServiceNow URL";
                Common.LogEvent(wError + " HTTPStatusCode == 0", EventLogEntryType.Error, 11);
                throw new Exception(wError);
            }
            // Unauthorized is only logged as a warning; execution continues and parses whatever
            // content came back.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Common.LogEvent("HttpStatusCode.Unauthorized HttpStatusCode.Unauthorized", EventLogEntryType.Warning, 11);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string wError = "Error Msg: ServiceNow User doesn't have enough permissions";
                Common.LogEvent(wError + " HttpStatusCode.Forbidden", EventLogEntryType.Error, 11);
                throw new Exception(wError);
            }

            // Parsed dynamically; result.number must exist in the response for the ticket id
            // assignment below.
            dynamic responseJson = JObject.Parse(response.Content);

            //Apply Resolution State to SCOM event if configured
            string wSResolutionState = ConfigurationManager.AppSettings["sResolutionState"];
            // The sResolutionState setting is parsed as a byte, so a non-numeric value or one
            // outside 0–255 throws after the incident has already been created.
            if (!string.IsNullOrEmpty(wSResolutionState))
            {
                alert.ResolutionState = byte.Parse(wSResolutionState, System.Globalization.CultureInfo.InvariantCulture);
            }

            //Apply Assignment Group to SCOM event if configured
            if (assignToSnow != "")
            {
                // The owner becomes the assignment group of the last applied assignment_group
                // property.
                alert.Owner = assignToSnow;
            }

            alert.TicketId = responseJson.result.number;
        }
    }

    /// <summary>
    /// Maps a configured ServiceNow field name onto one of the alert's custom fields, after the
    /// same group filter check ProcessAlert uses.
    /// </summary>
    private void SetPropertyValueJson(Property property, ConnectorMonitoringAlert alert)
    {       
        if (!IsMonitoringObjectMemberOfSpecifiedGroup(alert.MonitoringObjectId, property.GroupIdFilter, alert))
        {  
            return;
        }

        string newValue = property.NewValue;
        
        // Placeholders are matched exactly and case-sensitively; any other value is stored
        // literally.
        if (newValue.Equals("$WebConsoleURL$"))
        {
            newValue = GenerateWebConsoleUrl(alert);
        }
        else if (newValue.Equals("$ServerName$"))
        {
            newValue = ResolveServerName(alert);
        }

        switch (property.Name)
        {
            case "assignment_group":
                alert.CustomField1 = newValue;
                break;

            case "category":
                alert.CustomField2 = newValue;
                break;

            case "subcategory":
                alert.CustomField3 = newValue;
                break;

            case "business_service":
                alert.CustomField4 = newValue;
                break;

            case "impact":
                alert.CustomField5 = newValue;
                break;

            case "urgency":
                alert.CustomField6 = newValue;
                break;

            case "caller_id":
                alert.CustomField7 = newValue;
                break;

            case "assigned_to":
                alert.CustomField8 = newValue;
                break;

            case "service_offering":
                alert.CustomField9 = newValue;
                break;

            case "cmdb_ci":
                alert.CustomField10 = newValue;
                break;

            // ResolutionState is parsed as a byte with invariant culture and throws on values
            // outside 0–255.
            case "ResolutionState":
                alert.ResolutionState = byte.Parse(newValue, System.Globalization.CultureInfo.InvariantCulture);
                break;

            // Unknown names are logged with event id 7 and otherwise ignored, leaving the alert
            // unchanged.
            default:
                string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Resource.InvalidProperty, property.Name);
                Common.LogEvent(message, EventLogEntryType.Error, 7);
                break;
        }
    }

    /// <summary>
    /// Reads a public property by name via reflection; a name with no matching property makes
    /// GetProperty return null, and the following call then throws.
    /// </summary>
    public static object GetPropValue(object src, string propName)
    {
        return src.GetType().GetProperty(propName).GetValue(src, null);
    }

    /// <summary>
    /// Finds the Windows computer behind the alert's object and returns its display name, or an
    /// empty string if none is found.
    /// </summary>
    private string ResolveServerName(MonitoringAlert alert)
    {
        string serverName = string.Empty;

        try
        {
            PartialMonitoringObject monitoringObject = m_managementGroup.GetPartialMonitoringObject(alert.MonitoringObjectId);

            // If the alert was raised against a WindowsComputer class, then simply return the display name.
            if (monitoringObject.LeastDerivedNonAbstractMonitoringClassId == m_windowsComputerClass.Id)
            {
                serverName = monitoringObject.DisplayName;
            }
            // if the alert was raised against some other class, then search up along the hosting relationship.
            else
            {
                // Walks hosting relationships where the object is the target, recursively upward;
                // the first source whose class is the Windows computer class wins.
                foreach (MonitoringRelationshipObject mro in monitoringObject.GetMonitoringRelationshipObjectsWhereTarget(m_hostingRelationship, DerivedClassTraversalDepth.Recursive, TraversalDepth.Recursive))
                {
                    if (mro.SourceMonitoringObject.LeastDerivedNonAbstractMonitoringClassId == m_windowsComputerClass.Id)
                    {
                        serverName = mro.SourceMonitoringObject.DisplayName;
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Log a description of the exception.
            string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Resource.UnexpectedError, "while setting computer name. " + e.Message);
            Console.WriteLine(message);
            Common.LogEvent(message, EventLogEntryType.Error, 11);
            // The error is written to the console and event log (id 11) and then rethrown, so
            // callers still see the failure.
            throw;
        }
        return serverName;
    }

    /// <summary>
    /// Builds an "Alert Link: " line from the configured web console address and the alert id; a
    /// null or empty address is returned as is, without the prefix.
    /// </summary>
    private string GenerateWebConsoleUrl(ConnectorMonitoringAlert alert)
    {
        string result;
        try
        {
            result = m_managementGroup.GetAdministration().Settings.GetDefaultValue(Settings.NotificationServer.WebAddresses.WebConsole);

            if (result != null)
            {
                if (result.Length > 0)
                {
                    // Management group major versions below 10 use a query-string link with
                    // DisplayMode and AlertID; later versions use the monitoring drilldown path
                    // followed by the alert id.
                    if (m_managementGroup.Version.Major < 10)
                    {
                        result = result + "?DisplayMode=Pivot&AlertID=" + alert.Id.ToString();
                        result = "Alert Link: " + result;
                    }
                    else
                    {
                        result = result + "/#/monitoring/drilldown/alert/" + alert.Id.ToString();
                        result = "Alert Link: " + result;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Log a description of the exception.
            string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, Resource.UnexpectedError, "while setting WebConsoleURL. " + e.Message);
            Common.LogEvent(message, EventLogEntryType.Error, 11);
            throw;
        }
        return result;
    }

    /// <summary>
    /// Returns true for an empty filter without any lookup; otherwise asks whether the group
    /// contains the object, directly or through nested members.
    /// </summary>
    private bool IsMonitoringObjectMemberOfSpecifiedGroup(Guid monitoringObjectId, string groupIdFilter, ConnectorMonitoringAlert alert)
    {
        bool result;
        if (groupIdFilter.Length == 0)
        {
            result = true;
        }
        else
        {
            PartialMonitoringObject groupObject;
            try
            {
                // Lookup failures, such as a deleted group or a malformed id, are logged with
                // event id 8 and rethrown, aborting the alert's processing.
                groupObject = GetGroupObject(groupIdFilter);
            }
            catch (Exception e)
            {
                string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to lookup a group with id {0}. This can happen if the group was removed from the management group.\nThe following error occured: {1}.\nAlert Name: {2}.\nManaged Entity Id: {3}\nManaged Entity Name: {4}", groupIdFilter, e.Message, alert.Name, alert.MonitoringObjectId, alert.MonitoringObjectFullName);
                Common.LogEvent(message, EventLogEntryType.Error, 8);
                throw;
            }

            System.Collections.ObjectModel.ReadOnlyCollection<PartialMonitoringObject> relatedObjects;
            try
            {
                // The criteria narrow the related objects to the alert's own object, so a
                // non-empty result means membership.
                MonitoringObjectGenericCriteria criteria = new MonitoringObjectGenericCriteria(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Id = '{0}'", monitoringObjectId.ToString()));
                relatedObjects = groupObject.GetRelatedPartialMonitoringObjects(criteria, TraversalDepth.Recursive);
            }
            catch (Exception e)
            {
                string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to check whether the managed entity that generated the alert is part of the specified group with id {0}.\nThe following error occured: {1}.\n Alert Name: {2}.\nManaged Entity Id: {3}\nManaged Entity Name: {4}", groupIdFilter, e.Message, alert.Name, alert.MonitoringObjectId, alert.MonitoringObjectFullName);
                Common.LogEvent(message, EventLogEntryType.Error, 9);
                throw;
            }
            // Search failures are logged with event id 9 above; reaching here means the query ran,
            // and any hit counts as membership.
            result = relatedObjects.Count != 0;
        }
        return result;
    }

    /// <summary>
    /// Returns a cached group object or fetches and caches it; the key is the raw filter string, so
    /// the same id written in different letter case is fetched separately.
    /// </summary>
    private PartialMonitoringObject GetGroupObject(string groupIdFilter)
    {
        PartialMonitoringObject result;
        if (m_idToGroupMap.ContainsKey(groupIdFilter))
        {
            result = m_idToGroupMap[groupIdFilter];
        }
        else
        {
            // new Guid throws on a malformed filter before anything is cached, so a failing filter
            // is looked up again on every call.
            result = m_managementGroup.GetPartialMonitoringObject(new Guid(groupIdFilter));
            m_idToGroupMap.Add(groupIdFilter, result);
        }
        return result;
    }
}
}

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

/// <summary>
/// These classes mirror the nesting of the property configuration: ConnectorConfig holds
/// AlertSources, each AlertSource has PropertiesToModify, and that holds a list of Property
/// entries.
/// </summary>
public class AlertSource
{
    public string Id { get; set; }
    public string Type { get; set; }
    public string UserName { get; set; }
    public PropertiesToModify PropertiesToModify { get; set; }
}

/// <summary>
/// One override: the ServiceNow field name, the value to send, and the group id that restricts it,
/// or an empty string for all objects.
/// </summary>
public class Property
{
    public string Name { get; set; }
    public string NewValue { get; set; }
    public string GroupIdFilter { get; set; }
}

public class PropertiesToModify
{
    public List<Property> Property { get; set; }
}

public class AlertSources
{
    public List<AlertSource> AlertSource { get; set; }
}

public class ConnectorConfig
{
    public string GlobalResolutionState { get; set; }
    public AlertSources AlertSources { get; set; }
}

public class RootObject
{
    public ConnectorConfig ConnectorConfig { get; set; }
}
}

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

/// <summary>
/// Class with common functions
/// </summary>
internal static class Common
{
    /// <summary>
    /// The connector guid for the current connector.
    /// </summary>
    internal static Guid ConnectorGuid = new Guid("15dd74e5-e28f-464f-9440-640c565e0276");

    /// <summary>
    /// Handle to the event log to write events to.
    /// </summary>
    private static System.Diagnostics.EventLog logger;

    /// <summary>
    /// Registers the connector under the fixed ConnectorGuid with the management group named in the
    /// settings, initializes it and prints the manual steps still required.
    /// </summary>
    internal static void CreateConnector()
    {
        try
        {
            string rmsName = GetRootManagementServerName();
            ManagementGroup mg = new ManagementGroup(rmsName);
            ConnectorFrameworkAdministration cfa = mg.GetConnectorFrameworkAdministration();

            ConnectorInfo ci = new ConnectorInfo();
            ci.Description = "SCOM To Service Now Connector";
            ci.DisplayName = "SCOM To Service Now Connector";
            ci.Name = "SCOM To Service Now Connector";

            cfa.Setup(ci, Common.ConnectorGuid).Initialize();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "\nConnector installed successfully.\n"));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Please do the following before starting the 'SCOM To Service Now Connector' service:\n"));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "1- Create a connector subscription before starting the service using the Operations Console."));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "2- Configure the service to run under an account which is in the 'Operations Manager Administrators' role."));
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Deletes every subscription bound to ConnectorGuid, uninitializes the connector if it is
    /// initialized, and then cleans it up; any failure is printed and rethrown.
    /// </summary>
    internal static void RemoveConnector()
    {
        try
        {
            string rmsName = GetRootManagementServerName();
            ManagementGroup mg = new ManagementGroup(rmsName);
            ConnectorFrameworkAdministration cfa = mg.GetConnectorFrameworkAdministration();

            foreach (MonitoringConnectorSubscription mcs in cfa.GetConnectorSubscriptions())
            {
                if (mcs.MonitoringConnectorId == ConnectorGuid)
                {
                    cfa.DeleteConnectorSubscription(mcs);
                }
            }

            MonitoringConnector mc = cfa.GetMonitoringConnector(ConnectorGuid);
            if (mc.Initialized == true)
            {
                mc.Uninitialize();
            }

            cfa.Cleanup(mc);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Connector removed successfully.\n\n"));
        }
        catch (Exception e)
        {
            Console.WriteLine("Failed to remove connector. " + e.Message);
            throw;
        }
    }

    /// <summary>
    /// Get Root Management Server Name.
    /// </summary>
    /// <returns>
    /// Root management server name
    /// </returns>
    internal static string GetRootManagementServerName()
    {
        // The AppSettings indexer returns null when the key is absent.
        return ConfigurationManager.AppSettings["RootManagementServerName"];
    }

    /// <summary>
    /// Get Alert Property Configuration File Path.
    /// </summary>
    /// <returns>
    /// Alert Property Configuration file path
    /// </returns>
    internal static string GetConfigurationFilePath()
    {
        return ConfigurationManager.AppSettings["ConfigurationFilePath"];
    }

    internal static string GetExcludeResolutionState()
    {
        try
        {
            return ConfigurationManager.AppSettings["ExcludeResolutionState"];
        }
        catch (System.Exception err)
        {
            string message = "Error getting ExcludeResolutionState from ScomToServiceNowConnector.exe.config ";
            LogEvent(message + " " + err.Message, System.Diagnostics.EventLogEntryType.Error, 11);
            throw;
        }
    }

    /// <summary>
    /// RefreshSection makes the next read come from the file on disk, so an edited value is picked
    /// up without restarting.
    /// </summary>
    internal static string GetLicenseKey()
    {
        ConfigurationManager.RefreshSection("appSettings");
        return ConfigurationManager.AppSettings["Splinter"];
    }

    /// <summary>
    /// Creates the EventLog handle on first use and writes each message to the Application log
    /// under the connector's source.
    /// </summary>
    internal static void LogEvent(string msg, EventLogEntryType eventType, int evtId)
    {
        try
        {
            if (logger == null)
            {
                logger = new System.Diagnostics.EventLog("Application", ".", "SCOM To ServieNow Connector");
            }
            logger.WriteEntry(msg, eventType, evtId);
        }
        catch (System.ArgumentException)
        {
            if (System.Diagnostics.EventLog.SourceExists("SCOM To ServieNow Connector"))
            {
                System.Diagnostics.EventLog.DeleteEventSource("SCOM To ServieNow Connector");
            }
            if (!System.Diagnostics.EventLog.SourceExists("SCOM To ServieNow Connector"))
            {
                System.Diagnostics.EventLog.CreateEventSource("SCOM To ServieNow Connector", "Operations Manager");
            }
            Console.WriteLine("Event log is set to Operations Manager");
        }
        catch (System.Exception e)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, Resource.LogEventFailed, e.Message));
            throw;
        }
    }
}
}

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.EnterpriseManagement.ConnectorFramework;

/// <summary>
/// Loads the configuration file path and polling interval at construction and lets the caller
/// detect later edits to that file.
/// </summary>
internal class ConnectorConfiguration
{
    private ConnectorConfigurationStorage m_connectorConfigurationStorage;
    private DateTime m_latestConfigDateTime;

    public byte ProcessedAlertResolutionState
    {
        get
        {
            // Reads from the storage object on each access rather than caching the value here.
            return m_connectorConfigurationStorage.GetGlobalResolutionState();
        }
    }

    public int ExcludeResolutionState
    {
        get
        {
            return m_connectorConfigurationStorage.GetGlobalExcludeResolutionState();
        }
    }

    internal int PollingIntervalInSeconds { get; private set; }

    public ConnectorConfiguration()
    {
        LoadConfiguration();
        LoadPollingFrequencyInSeconds();
    }

    private void LoadPollingFrequencyInSeconds()
    {
        // A missing setting converts to 0, and a non-numeric value throws while the object is
        // being constructed.
        this.PollingIntervalInSeconds = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["PollingIntervalInSeconds"], CultureInfo.InvariantCulture);
    }

    private void LoadConfiguration()
    {
        string filePath = Common.GetConfigurationFilePath();
        // The write time is recorded before the storage object reads the file, which is the
        // reference point for IsConfigReloadRequired.
        m_latestConfigDateTime = new FileInfo(filePath).LastWriteTime;
        m_connectorConfigurationStorage = new ConnectorConfigurationStorage(filePath);
    }

    internal bool IsAlertSourcePresent(Guid alertSourceId)
    {
        return m_connectorConfigurationStorage.IsAlertSourcePresent(alertSourceId);
    }

    internal AlertSource GetPropertiesForAlertSourceJson(Guid alertSourceId)
    {
        return m_connectorConfigurationStorage.GetSourcesJson(alertSourceId);
    }

    /// <summary>
    /// Returns true only when the file's current write time is later than the recorded one; the
    /// recorded time is set only in LoadConfiguration, which only the constructor calls, so after a
    /// change this stays true until a new instance is built.
    /// </summary>
    internal bool IsConfigReloadRequired()
    {
        return DateTime.Compare(new FileInfo(Common.GetConfigurationFilePath()).LastWriteTime, m_latestConfigDateTime) > 0;
    }
}
}

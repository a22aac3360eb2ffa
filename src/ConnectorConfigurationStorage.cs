/*
 * Reads the JSON configuration file once, in the constructor, and answers every lookup from that
 * parsed copy: the global resolution state from the file, the excluded resolution state from
 * Common, and the alert source for a rule or monitor id.
 */
namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// The alert sources of the connector, read from the JSON configuration file.
/// </summary>
internal class ConnectorConfigurationStorage
{
    private RootObject m_rootObject;

    public ConnectorConfigurationStorage(string filePath)
    {
        m_rootObject = JsonConvert.DeserializeObject<RootObject>(File.ReadAllText(filePath));
    }

    public byte GetGlobalResolutionState()
    {
        return byte.Parse(m_rootObject.ConnectorConfig.GlobalResolutionState, CultureInfo.InvariantCulture);
    }

    public int GetGlobalExcludeResolutionState()
    {
        return Convert.ToInt32(Common.GetExcludeResolutionState(), CultureInfo.InvariantCulture);
    }

    public bool IsAlertSourcePresent(Guid alertSourceId)
    {
        return GetSourcesJson(alertSourceId) != null;
    }

    public AlertSource GetSourcesJson(Guid alertSourceId)
    {
        // Each source Id is parsed as a Guid during the search, so a malformed one throws. The
        // first match wins, and no match gives null, which IsAlertSourcePresent tests for.
        return m_rootObject.ConnectorConfig.AlertSources.AlertSource.Find(source => new Guid(source.Id) == alertSourceId);
    }
}
}

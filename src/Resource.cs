/*
 * Message format strings whose {0} is filled in by string.Format; ConnectorService passes
 * UnexpectedError the rest of its sentence.
 */
namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
/// <summary>
/// Message formats of the connector.
/// </summary>
internal static class Resource
{
    internal const string InvalidProperty = "Invalid property name '{0}' in the connector configuration file.";
    internal const string UnexpectedError = "An unexpected error occurred {0}";
    internal const string LogEventFailed = "Failed to write to the event log: {0}";
}
}

namespace Microsoft.EnterpriseManagement.Mom.AlertUpdateConnector
{
/// <summary>
/// One field of the ServiceNow incident payload.
/// </summary>
public class SnowAlert
{
    public string snowKey { get; set; }
    public string snowValue { get; set; }
}
}

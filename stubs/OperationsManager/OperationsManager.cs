// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.OperationsManager), not a SCOM server: only the types
// and members that ScomToServiceNowConnector calls. A management group is kept in the file <name>.json in the
// working directory, read again at each call and written back at each change; no such file is a failed connection.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Monitoring;
using Newtonsoft.Json;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroup
    {
        private readonly string m_file;

        public ManagementGroup(string name)
        {
            m_file = name + ".json";
            Read();
        }

        public Version Version
        {
            get { return new Version(Read().Version); }
        }

        public ConnectorFrameworkAdministration GetConnectorFrameworkAdministration()
        {
            return new ConnectorFrameworkAdministration(this);
        }

        public ManagementGroupAdministration GetAdministration()
        {
            return new ManagementGroupAdministration { Settings = new Settings(this) };
        }

        public PartialMonitoringObject GetPartialMonitoringObject(Guid id)
        {
            PartialMonitoringObject result = Read().Objects.FirstOrDefault(o => o.Id == id);
            if (result == null)
            {
                throw new KeyNotFoundException("No monitoring object with id " + id + " in the management group.");
            }
            return result;
        }

        public MonitoringClass GetMonitoringClass(SystemMonitoringClass monitoringClass)
        {
            // The argument is ignored and one fixed Id is returned, whereas the SDK looks the
            // class up in the management group.
            return new MonitoringClass { Id = new Guid("ea99500d-8d52-fc52-b5a5-10dcd1e9d2bd") };
        }

        public MonitoringRelationshipClass GetMonitoringRelationshipClass(SystemMonitoringRelationshipClass relationshipClass)
        {
            // Returns an empty object whatever is asked for; the SDK returns that relationship
            // class of the management group.
            return new MonitoringRelationshipClass();
        }

        internal Store Read()
        {
            Store store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(m_file));
            store.Objects.ForEach(o => o.Group = this);
            store.Alerts.ForEach(a => a.Group = this);
            store.Connectors.ForEach(c => c.Group = this);
            return store;
        }

        internal void Change(Action<Store> change)
        {
            Store store = Read();
            change(store);
            File.WriteAllText(m_file, JsonConvert.SerializeObject(store, Formatting.Indented));
        }
    }

    internal class Store
    {
        public string Version { get; set; }
        public string WebConsole { get; set; }
        public List<PartialMonitoringObject> Objects { get; set; }
        public List<ConnectorMonitoringAlert> Alerts { get; set; }
        public List<MonitoringConnector> Connectors { get; set; }
        public List<MonitoringConnectorSubscription> Subscriptions { get; set; }
    }
}

namespace Microsoft.EnterpriseManagement.Administration
{
    public class ManagementGroupAdministration
    {
        public Settings Settings { get; set; }
    }

    public class Settings
    {
        private readonly ManagementGroup m_group;

        internal Settings(ManagementGroup group)
        {
            m_group = group;
        }

        public string GetDefaultValue(string setting)
        {
            // Only the web console address is kept, so any other setting gives null here, unlike
            // the SDK, which reads the group's setting.
            return setting == NotificationServer.WebAddresses.WebConsole ? m_group.Read().WebConsole : null;
        }

        public static class NotificationServer
        {
            public static class WebAddresses
            {
                public const string WebConsole = "WebConsole";
            }
        }
    }
}

namespace Microsoft.EnterpriseManagement.Common
{
    public enum TraversalDepth { OneLevel, Recursive }

    public enum DerivedClassTraversalDepth { None, Recursive }

    public class MonitoringObjectGenericCriteria
    {
        public MonitoringObjectGenericCriteria(string criteria)
        {
            Criteria = criteria;
        }

        public string Criteria { get; private set; }
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum SystemMonitoringClass { WindowsComputer }

    public enum SystemMonitoringRelationshipClass { Hosting }

    public class MonitoringClass
    {
        public Guid Id { get; set; }
    }

    public class MonitoringRelationshipClass
    {
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class PartialMonitoringObject
    {
        [JsonIgnore]
        internal ManagementGroup Group;

        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        [JsonProperty("ClassId")]
        public Guid LeastDerivedNonAbstractMonitoringClassId { get; set; }
        public Guid? HostedBy { get; set; }
        public List<Guid> Members { get; set; } = new List<Guid>();

        // The objects reachable from this one through Members and HostedBy whose Id the criteria names.
        public ReadOnlyCollection<PartialMonitoringObject> GetRelatedPartialMonitoringObjects(MonitoringObjectGenericCriteria criteria, TraversalDepth traversalDepth)
        {
            List<PartialMonitoringObject> all = Group.Read().Objects;
            List<PartialMonitoringObject> reached = all.Where(o => o.Id == Id).ToList();
            for (int i = 0; i < reached.Count; i++)
            {
                PartialMonitoringObject from = reached[i];
                reached.AddRange(all.Where(o => !reached.Contains(o) && (o.HostedBy == from.Id || from.Members.Contains(o.Id))).ToList());
            }
            // The criteria is not evaluated as the SDK does: only the text between its first two
            // single quotes is read, as a Guid. The depth is also ignored, so the search is always
            // recursive.
            Guid id = new Guid(criteria.Criteria.Split('\'')[1]);
            return reached.Skip(1).Where(o => o.Id == id).ToList().AsReadOnly();
        }

        // One relationship for each host up the HostedBy chain.
        public ReadOnlyCollection<MonitoringRelationshipObject> GetMonitoringRelationshipObjectsWhereTarget(MonitoringRelationshipClass relationshipClass, DerivedClassTraversalDepth classTraversalDepth, TraversalDepth traversalDepth)
        {
            List<PartialMonitoringObject> all = Group.Read().Objects;
            List<MonitoringRelationshipObject> result = new List<MonitoringRelationshipObject>();
            // The class arguments and the depth are ignored; every host up the HostedBy chain is
            // returned, nearest first.
            for (Guid? host = HostedBy; host != null; host = result.Last().SourceMonitoringObject.HostedBy)
            {
                result.Add(new MonitoringRelationshipObject { SourceMonitoringObject = all.First(o => o.Id == host) });
            }
            return result.AsReadOnly();
        }
    }

    public class MonitoringRelationshipObject
    {
        public PartialMonitoringObject SourceMonitoringObject { get; set; }
    }

    public class MonitoringAlert
    {
        [JsonIgnore]
        internal ManagementGroup Group;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid MonitoringObjectId { get; set; }
        public string MonitoringObjectPath { get; set; }
        public string MonitoringObjectFullName { get; set; }
        public byte ResolutionState { get; set; }
        public string Owner { get; set; }
        public string TicketId { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string CustomField6 { get; set; }
        public string CustomField7 { get; set; }
        public string CustomField8 { get; set; }
        public string CustomField9 { get; set; }
        public string CustomField10 { get; set; }
        public Guid RuleId { get; set; }
        public Guid ProblemId { get; set; }
        public bool IsMonitorAlert { get; set; }
        public bool Acknowledged { get; set; }
    }
}

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    public class ConnectorMonitoringAlert : MonitoringAlert
    {
        /// <summary>
        /// The comments are dropped here, while the SDK adds them to the alert's history.
        /// </summary>
        public void Update(string comments)
        {
            Group.Change(s => s.Alerts[s.Alerts.FindIndex(a => a.Id == Id)] = this);
        }
    }

    public class ConnectorInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public class MonitoringConnectorSubscription
    {
        public Guid MonitoringConnectorId { get; set; }
    }

    public class MonitoringConnector
    {
        [JsonIgnore]
        internal ManagementGroup Group;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool Initialized { get; set; }

        public void Initialize()
        {
            SetInitialized(true);
        }

        public void Uninitialize()
        {
            SetInitialized(false);
        }

        private void SetInitialized(bool initialized)
        {
            Initialized = initialized;
            Group.Change(s => s.Connectors.First(c => c.Id == Id).Initialized = initialized);
        }

        public ReadOnlyCollection<ConnectorMonitoringAlert> GetMonitoringAlerts()
        {
            // Returns every unacknowledged alert in the file, whichever connector asks, and
            // acknowledgement is a single flag per alert. The SDK instead keeps new alerts and
            // acknowledgements per connector.
            return Group.Read().Alerts.Where(a => !a.Acknowledged).ToList().AsReadOnly();
        }

        public void AcknowledgeMonitoringAlerts(IEnumerable<ConnectorMonitoringAlert> alerts)
        {
            Group.Change(s => s.Alerts.Where(a => alerts.Any(b => b.Id == a.Id)).ToList().ForEach(a => a.Acknowledged = true));
        }
    }

    public class ConnectorFrameworkAdministration
    {
        private readonly ManagementGroup m_group;

        internal ConnectorFrameworkAdministration(ManagementGroup group)
        {
            m_group = group;
        }

        public MonitoringConnector Setup(ConnectorInfo info, Guid id)
        {
            MonitoringConnector connector = new MonitoringConnector { Group = m_group, Id = id, Name = info.Name, DisplayName = info.DisplayName, Description = info.Description };
            m_group.Change(s =>
            {
                if (s.Connectors.Any(c => c.Id == id))
                {
                    throw new InvalidOperationException("A connector with id " + id + " is already set up.");
                }
                s.Connectors.Add(connector);
            });
            return connector;
        }

        public MonitoringConnector GetMonitoringConnector(Guid id)
        {
            MonitoringConnector result = m_group.Read().Connectors.FirstOrDefault(c => c.Id == id);
            if (result == null)
            {
                throw new KeyNotFoundException("No connector with id " + id + " in the management group.");
            }
            return result;
        }

        public ReadOnlyCollection<MonitoringConnectorSubscription> GetConnectorSubscriptions()
        {
            return m_group.Read().Subscriptions.AsReadOnly();
        }

        public void DeleteConnectorSubscription(MonitoringConnectorSubscription subscription)
        {
            // Removes every subscription of the same connector, not only the one passed, unlike
            // the SDK.
            m_group.Change(s => s.Subscriptions.RemoveAll(x => x.MonitoringConnectorId == subscription.MonitoringConnectorId));
        }

        public void Cleanup(MonitoringConnector connector)
        {
            m_group.Change(s => s.Connectors.RemoveAll(c => c.Id == connector.Id));
        }
    }
}

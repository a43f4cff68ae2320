// Stand-in for the CRM: a small organization service on a loopback URL. It keeps entities in
// memory, loads them from its data file at start and saves them after each change, and answers
// Create, Update, Retrieve and RetrieveMultiple (QueryExpression evaluated for real).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CrmIntegration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmServer
{
    public static class Program
    {
        /// <summary>CrmServer.exe &lt;url&gt; &lt;data file&gt;</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: CrmServer.exe <url, e.g. http://127.0.0.1:5555/XRMServices/2011/Organization.svc> <data file>");
                return 2;
            }
            using (new OrganizationService(args[0], args[1]))
            {
                Console.WriteLine($"CRM stand-in listening on {args[0]}, data in {Path.GetFullPath(args[1])}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    public class OrganizationService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Store store;

        public OrganizationService(string url, string dataFile)
        {
            store = new Store(dataFile);
            listener.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    OrganizationResponse response;
                    lock (store)
                        response = store.Execute(Wire.Read<OrganizationRequest>(context.Request.InputStream));
                    Wire.Write(context.Response.OutputStream, response);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    byte[] message = Encoding.UTF8.GetBytes(e.Message);
                    context.Response.OutputStream.Write(message, 0, message.Length);
                }
                context.Response.Close();
            }
        }
    }

    internal class Store
    {
        private readonly string file;
        private readonly List<Entity> entities;

        public Store(string file)
        {
            this.file = file;
            entities = File.Exists(file) ? XElement.Load(file).Elements().Select(DataFile.Read).ToList() : new List<Entity>();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var response = new OrganizationResponse { ResponseName = request.RequestName };
            switch (request.RequestName)
            {
                case "Create":
                    response.Results["id"] = Create((Entity)request["Target"]);
                    break;
                case "Update":
                    var target = (Entity)request["Target"];
                    // Only the given attributes change and modifiedon is left as it was, whereas
                    // the CRM sets modifiedon on every update.
                    Merge(Find(target.LogicalName, target.Id), target);
                    Save();
                    break;
                case "Retrieve":
                    var reference = (EntityReference)request["Target"];
                    response.Results["Entity"] = Project(Find(reference.LogicalName, reference.Id), (ColumnSet)request["ColumnSet"]);
                    break;
                case "RetrieveMultiple":
                    response.Results["EntityCollection"] = RetrieveMultiple((QueryExpression)request["Query"]);
                    break;
                default:
                    // Only Create, Update, Retrieve and RetrieveMultiple are answered. Other
                    // messages the CRM handles, such as Delete, end here and come back as a 500
                    // carrying this message.
                    throw new NotSupportedException($"The request {request.RequestName} is not supported.");
            }
            return response;
        }

        /// <summary>Gives the id, the &lt;entity&gt;id attribute, createdon and an active state.</summary>
        private Guid Create(Entity target)
        {
            var entity = new Entity(target.LogicalName, target.Id == Guid.Empty ? Guid.NewGuid() : target.Id);
            if (entities.Any(e => e.LogicalName == entity.LogicalName && e.Id == entity.Id))
                throw new InvalidOperationException($"A {entity.LogicalName} with id {entity.Id} already exists.");
            // Only the id attribute, createdon and an active state are filled in here. The CRM
            // also sets fields such as modifiedon, createdby and ownerid on create.
            entity[entity.LogicalName + "id"] = entity.Id;
            entity["createdon"] = DateTime.UtcNow;
            entity["statecode"] = new OptionSetValue(0);
            entity["statuscode"] = new OptionSetValue(1);
            entity.FormattedValues["statecode"] = entity.FormattedValues["statuscode"] = "Active";
            Merge(entity, target);
            entities.Add(entity);
            Save();
            return entity.Id;
        }

        private Entity Find(string entityName, Guid id) =>
            entities.FirstOrDefault(e => e.LogicalName == entityName && e.Id == id) ?? throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");

        /// <summary>Sets the given attributes; a null value removes one. A contact's account follows its parent customer.</summary>
        private static void Merge(Entity entity, Entity changes)
        {
            if (changes.Contains("parentcustomerid"))
                changes["accountid"] = (changes["parentcustomerid"] as EntityReference)?.LogicalName == "account" ? changes["parentcustomerid"] : null;
            foreach (var attribute in changes.Attributes)
            {
                entity.FormattedValues.Remove(attribute.Key);
                if (attribute.Value == null)
                    entity.Attributes.Remove(attribute.Key);
                else
                    entity[attribute.Key] = attribute.Value;
            }
        }

        private void Save() => new XElement("crm", entities.Select(DataFile.Write)).Save(file);

        private EntityCollection RetrieveMultiple(QueryExpression query)
        {
            IEnumerable<Entity> rows = entities.Where(e => e.LogicalName == query.EntityName && Matches(e, query.Criteria));
            rows = rows.SelectMany(e => Enumerable.Repeat(e, Joined(e, query.LinkEntities)));
            foreach (OrderExpression order in query.Orders)
            {
                Func<Entity, object> key = e => Sortable(Value(e, order.AttributeName));
                var ordered = rows as IOrderedEnumerable<Entity>;
                rows = order.OrderType == OrderType.Descending
                    ? (ordered == null ? rows.OrderByDescending(key) : ordered.ThenByDescending(key))
                    : (ordered == null ? rows.OrderBy(key) : ordered.ThenBy(key));
            }

            var all = rows.ToList();
            int count = query.PageInfo?.Count > 0 ? query.PageInfo.Count : 5000;
            int page = Math.Max(query.PageInfo?.PageNumber ?? 1, 1);
            if (!string.IsNullOrEmpty(query.PageInfo?.PagingCookie) && query.PageInfo.PagingCookie != Cookie(page - 1))
                throw new InvalidOperationException($"The paging cookie does not belong to page {page - 1}.");
            var result = new EntityCollection(all.Skip((page - 1) * count).Take(count).Select(e => Project(e, query.ColumnSet)).ToList())
            {
                EntityName = query.EntityName,
                MoreRecords = all.Count > page * count
            };
            if (result.MoreRecords)
                result.PagingCookie = Cookie(page);
            return result;
        }

        /// <summary>
        /// This cookie carries only the page number, while the CRM's paging cookie also holds the
        /// ids of the page's first and last records.
        /// </summary>
        private static string Cookie(int page) => $"<cookie page=\"{page}\" />";

        /// <summary>How many rows an inner join with the link entities gives for this record.</summary>
        private int Joined(Entity entity, IEnumerable<LinkEntity> links) =>
            links.Aggregate(1, (rows, link) => rows * entities
                .Where(l => l.LogicalName == link.LinkToEntityName && Same(Value(entity, link.LinkFromAttributeName), Value(l, link.LinkToAttributeName)) && Matches(l, link.LinkCriteria))
                .Sum(l => Joined(l, link.LinkEntities)));

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            if (filter == null)
                return true;
            var results = filter.Conditions.Select(c => Test(entity, c)).Concat(filter.Filters.Select(f => Matches(entity, f))).ToList();
            return filter.FilterOperator == LogicalOperator.And || results.Count == 0 ? results.All(r => r) : results.Any(r => r);
        }

        private static bool Test(Entity entity, ConditionExpression condition)
        {
            object value = Value(entity, condition.AttributeName);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return condition.Values.Any(v => Same(value, v));
                case ConditionOperator.NotNull:
                    return value != null;
                default:
                    // Only Equal and NotNull are evaluated. The CRM's other condition operators,
                    // such as NotEqual, Like or In, throw here.
                    throw new NotSupportedException($"The condition operator {condition.Operator} is not supported.");
            }
        }

        private static object Value(Entity entity, string attribute) => entity.Contains(attribute) ? entity[attribute] : null;

        private static bool Same(object a, object b) => a != null && b != null && string.Equals(Key(a), Key(b), StringComparison.OrdinalIgnoreCase);

        private static string Key(object value) =>
            value is EntityReference reference ? reference.Id.ToString() : value is OptionSetValue option ? option.Value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object Sortable(object value) =>
            value is EntityReference reference ? reference.Name ?? reference.Id.ToString() : value is OptionSetValue option ? option.Value : value;

        /// <summary>The asked columns (and the id) of a record; attributes with no value are left out.</summary>
        private static Entity Project(Entity entity, ColumnSet columns)
        {
            var result = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes.Where(a => a.Value != null && (columns == null || columns.AllColumns || columns.Columns.Contains(a.Key))))
            {
                result[attribute.Key] = attribute.Value;
                if (entity.FormattedValues.Contains(attribute.Key))
                    result.FormattedValues[attribute.Key] = entity.FormattedValues[attribute.Key];
            }
            return result;
        }
    }

    /// <summary>
    /// The data file: &lt;crm&gt;&lt;contact id="..."&gt;&lt;firstname&gt;Ann&lt;/firstname&gt;...&lt;/contact&gt;&lt;/crm&gt;.
    /// A value with no type is text; type is bool, int, date, guid, option (label="...") or ref
    /// (entity="..." name="...").
    /// </summary>
    internal static class DataFile
    {
        public static Entity Read(XElement element)
        {
            var entity = new Entity(element.Name.LocalName, (Guid)element.Attribute("id"));
            entity[entity.LogicalName + "id"] = entity.Id;
            foreach (XElement attribute in element.Elements())
            {
                string name = attribute.Name.LocalName;
                switch ((string)attribute.Attribute("type"))
                {
                    case "bool": entity[name] = (bool)attribute; break;
                    case "int": entity[name] = (int)attribute; break;
                    case "date": entity[name] = (DateTime)attribute; break;
                    case "guid": entity[name] = (Guid)attribute; break;
                    case "option": entity[name] = new OptionSetValue((int)attribute); break;
                    case "ref": entity[name] = new EntityReference((string)attribute.Attribute("entity"), (Guid)attribute) { Name = (string)attribute.Attribute("name") }; break;
                    default: entity[name] = attribute.Value; break;
                }
                if (attribute.Attribute("label") != null)
                    entity.FormattedValues[name] = (string)attribute.Attribute("label");
            }
            return entity;
        }

        public static XElement Write(Entity entity)
        {
            var element = new XElement(entity.LogicalName, new XAttribute("id", entity.Id));
            foreach (var attribute in entity.Attributes.Where(a => a.Key != entity.LogicalName + "id"))
            {
                var value = new XElement(attribute.Key);
                switch (attribute.Value)
                {
                    case bool b: value.Add(new XAttribute("type", "bool"), b); break;
                    case int i: value.Add(new XAttribute("type", "int"), i); break;
                    case DateTime d: value.Add(new XAttribute("type", "date"), d); break;
                    case Guid g: value.Add(new XAttribute("type", "guid"), g); break;
                    case OptionSetValue o: value.Add(new XAttribute("type", "option"), o.Value); break;
                    case EntityReference r:
                        value.Add(new XAttribute("type", "ref"), new XAttribute("entity", r.LogicalName), r.Name == null ? null : new XAttribute("name", r.Name), r.Id);
                        break;
                    default: value.Value = Convert.ToString(attribute.Value, CultureInfo.InvariantCulture); break;
                }
                if (entity.FormattedValues.Contains(attribute.Key))
                    value.SetAttributeValue("label", entity.FormattedValues[attribute.Key]);
                element.Add(value);
            }
            return element;
        }
    }
}

// Stand-in for the CRM SDK's OrganizationServiceProxy, whose constructor can't run under Mono (it
// imports WCF metadata). It sends the SDK's own request objects to the stand-in organization
// service at the given URL. Namespace CrmIntegration, so that CrmConnector finds it before the SDK's.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmIntegration
{
    public class OrganizationServiceProxy : IDisposable
    {
        private readonly Uri uri;

        public OrganizationServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
        {
            this.uri = uri;
        }

        public Guid Create(Entity entity) => (Guid)Execute("Create", "Target", entity)["id"];

        public void Update(Entity entity) => Execute("Update", "Target", entity);

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            (Entity)Execute("Retrieve", "Target", new EntityReference(entityName, id), "ColumnSet", columnSet)["Entity"];

        public EntityCollection RetrieveMultiple(QueryBase query) => (EntityCollection)Execute("RetrieveMultiple", "Query", query)["EntityCollection"];

        public void Dispose() { }

        /// <summary>Posts the request; the service's error message comes back as an exception.</summary>
        private ParameterCollection Execute(string requestName, params object[] parameters)
        {
            var request = new OrganizationRequest(requestName);
            for (int i = 0; i < parameters.Length; i += 2)
                request[(string)parameters[i]] = parameters[i + 1];

            var http = WebRequest.Create(uri);
            http.Method = "POST";
            http.ContentType = "application/xml";
            using (Stream body = http.GetRequestStream())
                Wire.Write(body, request);
            try
            {
                using (WebResponse response = http.GetResponse())
                    return Wire.Read<OrganizationResponse>(response.GetResponseStream()).Results;
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                    throw new Exception(reader.ReadToEnd());
            }
        }
    }

    /// <summary>The SDK's objects as DataContractSerializer writes them.</summary>
    internal static class Wire
    {
        private static readonly Type[] KnownTypes =
        {
            typeof(Entity), typeof(EntityCollection), typeof(EntityReference), typeof(OptionSetValue), typeof(Money),
            typeof(ColumnSet), typeof(QueryExpression), typeof(Guid), typeof(DateTime)
        };

        public static void Write<T>(Stream stream, T value) => new DataContractSerializer(typeof(T), KnownTypes).WriteObject(stream, value);

        public static T Read<T>(Stream stream) => (T)new DataContractSerializer(typeof(T), KnownTypes).ReadObject(stream);
    }
}

// Stand-in for Dynamics 365: an in-memory organization service holding the CRM server's records,
// with only the members the plug-in calls.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrmHost
{
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<Guid, Entity> records = new Dictionary<Guid, Entity>();

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Entity stored = new Entity(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
                stored[attribute.Key] = attribute.Value;
            stored[entity.LogicalName + "id"] = id;
            records[id] = stored;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            Entity stored = records[id];
            if (stored.LogicalName != entityName)
                throw new KeyNotFoundException(entityName + " " + id + " does not exist");
            return Copy(stored, columnSet);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Any query other than a QueryExpression fails this cast, whereas the real service
            // also accepts FetchExpression and QueryByAttribute.
            QueryExpression expression = (QueryExpression)query;
            var found = records.Values.Where(r => r.LogicalName == expression.EntityName
                && expression.Criteria.Conditions.All(c => Matches(r, c)));
            return new EntityCollection(found.Select(r => Copy(r, expression.ColumnSet)).ToList());
        }

        public void Update(Entity entity)
        {
            Entity stored = records[entity.Id];
            foreach (var attribute in entity.Attributes)
                stored[attribute.Key] = attribute.Value;
            Console.WriteLine("Updated {0} {1}: {2}", entity.LogicalName, entity.Id,
                string.Join(", ", entity.Attributes.Select(a => a.Key + "=" + a.Value)));
        }

        /// <summary>
        /// This member and the three below throw NotSupportedException here, whereas the server
        /// carries them out.
        /// </summary>
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            // Only Equal conditions work here, and only their first value is compared; the server
            // supports the other operators.
            if (condition.Operator != ConditionOperator.Equal)
                throw new NotSupportedException(condition.Operator.ToString());
            return record.Contains(condition.AttributeName) && Equals(record[condition.AttributeName], condition.Values[0]);
        }

        // As the server does, the primary key comes back whatever the ColumnSet names.
        private static Entity Copy(Entity stored, ColumnSet columnSet)
        {
            Entity copy = new Entity(stored.LogicalName, stored.Id);
            foreach (var attribute in stored.Attributes)
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == stored.LogicalName + "id")
                    copy[attribute.Key] = attribute.Value;
            return copy;
        }
    }
}

using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace DueSendSms
{
    public static class DataContextHelper
    {
        /// <summary>
        /// Looks up the entity's table name and first key column from the model metadata, then asks
        /// GetNewId for the next id. Single throws unless exactly one mapped type matches the
        /// entity's runtime type.
        /// </summary>
        public static int GetNewIdLazy(this VelroVel.ORM.VelroVelModelContext context, object entity, string schema = "dbo")
        {
            var outputId = new ObjectParameter("newID", typeof(int));
            var metadata = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;

            // Get the part of the model that contains info about the actual CLR types
            var objectItemCollection = (ObjectItemCollection)metadata.GetItemCollection(DataSpace.OSpace);

            // Get the entity type from the model that maps to the CLR type
            var entityType = metadata
                    .GetItems<EntityType>(DataSpace.OSpace)
                    .Single(e => objectItemCollection.GetClrType(e) == entity.GetType());

            // The table name is the entity type name
            var tableName = entityType.Name;


            // Find table PK name
            var PK = entityType.KeyProperties.Select(p => p.Name).First();


            context.GetNewId(schema, tableName, PK, useLazy: true, outputId: outputId);
            // The output parameter is only read after the call has filled it.
            return Convert.ToInt32(outputId.Value);
        }
    }
}

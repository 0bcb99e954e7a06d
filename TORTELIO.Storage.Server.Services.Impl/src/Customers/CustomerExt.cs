/*
 * Converts between the stored customer entity and the customer info model in both directions, and
 * reads an email server's integration settings out of its JSON text. The two mapping methods copy
 * most fields one to one, but the parent travels differently. The model carries the parent as a
 * catalog value with an id and a name. The entity keeps a nullable parent id and a separate parent
 * name. MapCustomer sets neither ParentName nor IsRoot, so a model-to-entity-to-model round trip
 * loses the parent name and the root flag.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using Newtonsoft.Json;

namespace TORTELIO.Storage.Server.Services.Impl.Customers
{
    public static class CustomerExt
    {
        public static EmailServerIntegrationSettings GetEmailServerIntegrationSettings(this EmailServer emailServer)
        {
            // A null server, null JSON or whitespace-only JSON all give null rather than an
            // exception; any other text goes to the deserializer as is.
            if (string.IsNullOrWhiteSpace(emailServer?.Json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
        }

        public static Customer MapCustomer(this CustomerInfoModel model)
        {
            var customer = new Customer()
            {
                Id = model.Id,
                Company = model.Company,
                Title = model.Title,
                ParentId = (int?) model.Parent?.Id,
                IsParentSettings = model.IsParentSettings,
                OwnerId = model.OwnerId,
                Domain = model.Domain,
                Alias = model.Alias,
                CreatedAt = model.DateOfCreate
            };

            return customer;
        }

        /// <summary>
        /// The entity holds no user count, so usersCount comes from the caller and is copied
        /// unchanged into UsersCount.
        /// </summary>
        public static CustomerInfoModel MapCustomerInfoModel(this Customer customer, int usersCount)
        {
            var model = new CustomerInfoModel
            {
                Id = customer.Id,
                Company = customer.Company,
                Title = customer.Title,
                DateOfCreate = customer.CreatedAt,
                IsParentSettings = customer.IsParentSettings,
                UsersCount = usersCount,
                OwnerId = customer.OwnerId,
                Domain = customer.Domain,
                Alias = customer.Alias,
                IsRoot = customer.IsRoot
            };

            // Parent is built only when the entity has a parent id, so a customer without one
            // keeps the model's default Parent; the name comes from the entity's ParentName.
            if (customer.ParentId.HasValue)
            {
                model.Parent = new CatalogValue
                {
                    Id = customer.ParentId.Value,
                    Name = customer.ParentName
                };
            }

            return model;
        }
    }
}

/*
 * Manages provider records, each holding a name, an AE title, a port and anonymity flags, and
 * every operation here first refuses accounts whose Authority is below Admin. Search, All and Find
 * read through ApiHandler. Create and Update validate the AE title with
 * ApplicationEntity.TryParse. They keep ports unique by checking FindProviderFromPort before
 * saving. Providers are identified by a number, which Find, Create's result and Delete require to
 * be at least 1.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using LightNode.Server;
using CALVATIA.DICOM3;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
    public class Providers : ApiContractBase
    {
        [Get]
        public Task<SearchedItems<Provider>> Search(int offset, int limit, string aeTitle = null, string name = null, 
            int? no = null, int? port = null, string[] orderby = null)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Filters that QueryCreator.Create returns as null are dropped; unlike
                // Documents.Search and Instances.Search, a search with no filter is still passed
                // on, as an empty AndQuery.
                var qs = new List<QueryBase>();
                qs.AddIfNotNull(QueryCreator.Create("AETitle", aeTitle));
                qs.AddIfNotNull(QueryCreator.Create("Name", name));
                qs.AddIfNotNull(QueryCreator.Create("No", no));
                qs.AddIfNotNull(QueryCreator.Create("Port", port));

                return ApiHandler.SearchProviders(offset, limit, new AndQuery(qs.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Provider[]> All(string[] orderby = null)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                return ApiHandler.AllProviders(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Provider> Find(int? no)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // A missing number or one below 1 is BadRequest; a valid but unknown number is
                // NotFound.
                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var item = ApiHandler.FindProvider(no.Value);
                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                return item;
            });
        }

        [Post]
        public Task<Provider> Create(string name, string aeTitle, int? port, bool isAnonymous, bool allowAnonymousUsers)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(aeTitle)) 
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (!port.HasValue || port.Value < 1) 
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ApplicationEntity ae = null;
                // TryParse only validates the title; the parsed ApplicationEntity is not used, and
                // the raw aeTitle string is what gets stored.
                if (!ApplicationEntity.TryParse(aeTitle, out ae))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Ports must be unique: if any provider already uses the port, e.g. 104, the
                // create is rejected with BadRequest.
                var items = ApiHandler.FindProviderFromPort(port.Value);
                if (items != null && items.Length != 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var item = new Provider();
                item.AETitle = aeTitle;
                item.Port = port.Value;
                item.Name = name;
                item.AllowAnonymousUsers = allowAnonymousUsers;
                item.IsAnonymous = isAnonymous;

                var ret = ApiHandler.AddProvider(item);
                // AddProvider returns the new number, and anything below 1 is treated as failure;
                // the provider is then read back by that number.
                if (ret < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return ApiHandler.FindProvider(ret);
            });
        }

        [Patch]
        public Task Update(int? no, string name, string aeTitle, int? port)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                //check no
                if (!no.HasValue) 
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //exist check
                var item = ApiHandler.FindProvider(no.Value);
                if (item == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                //for update
                if (port.HasValue)
                {
                    if (port.Value < 1) 
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    
                    // The clash lookup runs only when the port changes, so resending a provider's
                    // own port, e.g. 104 for a provider on 104, does not collide with itself.
                    if (port.Value != item.Port)
                    {
                        var items = ApiHandler.FindProviderFromPort(port.Value);
                        if (items != null && items.Length != 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        item.Port = port.Value;
                    }                    
                }

                // A null or empty name or aeTitle leaves the stored value, and the anonymity flags
                // cannot be changed here; only name, AE title and port are patchable.
                if (!string.IsNullOrEmpty(name)) item.Name = name;

                if (!string.IsNullOrEmpty(aeTitle))
                {
                    ApplicationEntity ae = null;
                    if (!ApplicationEntity.TryParse(aeTitle, out ae))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    item.AETitle = aeTitle;
                }
                                
                // A false result from UpdateProvider is reported as BadRequest, not
                // InternalServerError.
                if (!ApiHandler.UpdateProvider(item))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                //no check
                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //exist check
                if (ApiHandler.FindProvider(no.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Deletion is attempted only after the provider is found, and a false result from
                // DeleteProvider is reported as BadRequest.
                if (!ApiHandler.DeleteProvider(no.Value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}

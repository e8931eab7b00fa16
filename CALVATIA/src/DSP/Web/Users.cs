/*
 * Lets administrators manage users, each tied to a provider and described by a DICOM application
 * entity title, an IPv4 address and a port. Each handler first compares SignedAccount.Authority
 * with Authority.Admin and answers 401 when it is lower. It then validates input and works through
 * ApiHandler, with its body passed to Run under the operation name. Create and Update share the
 * same checks on the AE title, which must parse through ApplicationEntity.TryParse and not be
 * found by the provider duplicate lookup, and on the dotted address. Create demands every field,
 * while Update changes only fields that are given and not empty.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Users : ApiContractBase
    {
        [Get]
        public Task<SearchedItems<User>> Search(int offset, int limit, string aeTitle, string name, int? no, int? port, string ipAddress, int? provider, string[] orderby)
        {
            return Run(() =>
            {
                // Authority is checked first, so a non-admin gets 401 whatever filters are sent.
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.AETitle), aeTitle));
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.No), no));
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.Provider), provider));
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.IPAddress), ipAddress));
                queries.AddIfNotNull(QueryCreator.Create(nameof(User.Port), port));

                // With no condition added, the search is refused with 404 instead of matching
                // every user; All returns the unfiltered list. Unlike the template searches, no
                // account condition is added here.
                if (queries.Count == 0) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return ApiHandler.SearchUsers(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));

            }, "Search");
        }

        [Get]
        public Task<User[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // Admin only, and sorting is the only input.
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ApiHandler.AllUsers(QueryCreator.CreateOrderBy(orderby));

            }, "All");
        }

        [Get]
        public Task<User> Find(int? no)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Numbers start at 1. A missing user is not mapped to 404 here, and whatever
                // FindUser returns is passed back.
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindUser(no.Value);

            }, "Find");
        }

        [Get]
        public Task<User[]> FromProvider(int? no, string[] orderby)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // The number is a provider number. The provider itself is not looked up here,
                // unlike in Create.
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindUsersFromProvider(no.Value, QueryCreator.CreateOrderBy(orderby));

            }, "FromProvider");
        }

        [Post]
        public Task<User> Create(int? provider, string name, string aeTitle, string ipAddress, int? port)
        {
            return Run(() =>
            {
                // The checks run in this order: required fields and ranges, then the provider
                // lookup, then AE title parsing and the duplicate lookup, then the address. The
                // first failure decides the 400.
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (provider == null || provider.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(aeTitle) || string.IsNullOrEmpty(ipAddress)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Only ports below 1 are refused, and no upper bound is checked here.
                if (port == null || port.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (ApiHandler.FindProvider(provider.Value) == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ApplicationEntity ae = null;
                // The title must parse as a DICOM application entity. The parsed value feeds the
                // duplicate lookup, while the raw text is what gets stored.
                if (!ApplicationEntity.TryParse(aeTitle, out ae)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var usersFromAeTitle = ApiHandler.FindUsersFromAETitle(provider.Value, ae);
                // The duplicate lookup is given this provider's number along with the parsed
                // title, and any match gives 400.
                if (usersFromAeTitle != null && usersFromAeTitle.Length > 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Only dotted IPv4 text is accepted: exactly four parts of up to three digits,
                // each 0 to 255, such as 192.168.0.10. Empty parts count and fail to parse, so
                // "1..2.3.4" is refused.
                var splitsIP = ipAddress.Split(new[] { '.' }, StringSplitOptions.None);
                if (splitsIP.Length != 4) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                uint numPerIP = 0;
                foreach (var splitIp in splitsIP)
                {
                    if (splitIp.Length > 3) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (!uint.TryParse(splitIp, out numPerIP)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (numPerIP > 255) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var user = new User(0, provider.Value);
                user.AETitle = aeTitle;
                user.IPAddress = ipAddress;
                user.Port = port.Value;
                user.Name = name;

                // A number below 1 from AddUser counts as a failed insert and gives 500. Otherwise
                // the saved user is read back by that number.
                var no = ApiHandler.AddUser(user);
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindUser(no);

            }, "Create");
        }

        [Patch]
        public Task Update(int? no, string name, string aeTitle, string ipAddress, int? port)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Only null is refused before the lookup. A number below 1 goes to FindUser, and a
                // null result gives 404.
                if (no == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var user = ApiHandler.FindUser(no.Value);
                if (user == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (!string.IsNullOrEmpty(aeTitle))
                {
                    // The comparison is exact and case-sensitive. Resending the stored title skips
                    // parsing and the duplicate lookup, while a title that differs only in case is
                    // checked as new.
                    if (user.AETitle != aeTitle)
                    {
                        ApplicationEntity ae = null;
                        if (!ApplicationEntity.TryParse(aeTitle, out ae)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        // The duplicate lookup uses the user's current provider, which this
                        // handler cannot change.
                        var usersFromAeTitle = ApiHandler.FindUsersFromAETitle(user.Provider, ae);
                        if (usersFromAeTitle != null && usersFromAeTitle.Length > 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        user.AETitle = aeTitle;
                    }
                }

                if (port != null)
                {
                    // As in Create, a port must be at least 1.
                    if (port.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    user.Port = port.Value;
                }

                if (!string.IsNullOrEmpty(ipAddress))
                {
                    // The same four-part rule as in Create applies. A bad address aborts the
                    // update with 400 before anything is saved, even if other fields were already
                    // changed on the loaded user.
                    var splitsIP = ipAddress.Split(new[] { '.' }, StringSplitOptions.None);
                    if (splitsIP.Length != 4) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    uint numPerIP = 0;
                    foreach (var splitIp in splitsIP)
                    {
                        if (splitIp.Length > 3) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (!uint.TryParse(splitIp, out numPerIP)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (numPerIP > 255) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    user.IPAddress = ipAddress;
                }

                // Empty strings count as absent in this handler, so a name cannot be cleared,
                // unlike the template text fields.
                if (!string.IsNullOrEmpty(name))
                    user.Name = name;

                // A failed update is reported as 400 here, not 500 as in the template endpoints.
                if (!ApiHandler.UpdateUser(user))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            }, "Update");
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Existence is checked first, so a missing user gives 404. A false result from
                // DeleteUser then gives 400.
                if (ApiHandler.FindUser(no.Value) == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (!ApiHandler.DeleteUser(no.Value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            }, "Delete");
        }
    }
}

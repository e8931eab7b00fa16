/*
 * Web endpoints for reading, creating, changing and deleting user accounts, each wrapped in
 * ApiContractBase.Run so that failures become HTTP status codes. Access depends on the caller's
 * SignedAccount. Ranks at or above Authority.Admin may act on any account, while others may read,
 * update or delete only their own, and only admins may search or create. Ids are compared
 * case-insensitively through ToLower. Each write goes through ApiHandler, and only after the
 * endpoint's own checks pass.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Accounts : ApiContractBase
    {
        /// <summary>
        /// A match must cover the whole id apart from optional leading and trailing padding
        /// characters. Its core is letters, digits and underscores, with spaces allowed only
        /// between them: "ab cd" passes, while "ab-cd" fails.
        /// </summary>
        private Regex IsId = new Regex("(?<=^[\\ \\0x00]*)[0-9a-zA-Z_](([0-9a-zA-Z_]|\\ +[0-9a-zA-Z_])*)(?=([\\ \\0x00]*$))");

        [Get]
        public Task<Account> Signed()
        {
            return Run(() =>
            {
                return SignedAccount;
            });
        }

        [Get]
        public Task<SearchedItems<Account>> Search(int offset, int limit, string id, string name, int? authority, string[] orderby)
        {
            return Run(() =>
            {
                // Only admins may search; others get 401 before any filter is read.
                if (SignedAccount.Authority < Authority.Admin)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                var queries = new List<QueryBase>();
                // AddIfNotNull skips any filter for which QueryCreator returns null.
                queries.AddIfNotNull(QueryCreator.Create<string>(nameof(Account.Id), id));
                queries.AddIfNotNull(QueryCreator.Create<string>(nameof(Account.Name), name));
                queries.AddIfNotNull(QueryCreator.Create<int?>(nameof(Account.Authority), authority));
                // A search with no filter at all, only paging or ordering, is answered with 404
                // instead of listing every account.
                if (queries.Count == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                // The filters are combined with AND, so every given field must match.
                return ((IDBHandler)ApiHandler).SearchAccounts(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Account[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // Non-admins receive a one-element array holding their own account, and orderby is
                // then ignored.
                if (SignedAccount.Authority >= Authority.Admin)
                {
                    return ((IDBHandler)ApiHandler).AllAccounts(QueryCreator.CreateOrderBy(orderby));
                }
                else
                {
                    return new[] { SignedAccount };
                }
            });
        }

        [Get]
        public Task<Account> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // The caller's own id returns the cached account without a lookup, whatever their
                // rank.
                if (SignedAccount.Id.ToLower() == id.ToLower())
                {
                    return SignedAccount;
                }
                // For someone else's id a non-admin gets 404, the same answer as for a missing
                // account, so existence is not revealed.
                if (SignedAccount.Authority >= Authority.Admin)
                {
                    var user = ApiHandler.FindAccount(id);
                    if (user != null)
                    {
                        return user;
                    }
                }
                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        [Post]
        public Task<Account> Create(string id, string name, string settings, int? authority, string password)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                // Creation is refused with 402 when Item1 is not greater than Item2. For example,
                // (10, 10) stops it while (10, 9) lets it continue.
                var count = ApiHandler.GetAccountCount();
                if (count.Item1 <= count.Item2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.PaymentRequired);
                }
                // The checks below run in order and stop at the first failure: missing id or
                // password, negative authority, id shorter than 2, id not matching IsId, the
                // reserved id "network" in any case, password shorter than 4, and finally an
                // existing id, which gives 409.
                if (string.IsNullOrEmpty(id)
                    || string.IsNullOrEmpty(password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (authority != null && authority.Value < 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (id.Length < 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (!IsId.IsMatch(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (id.ToLower() == "network")
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (password.Length < 4)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (ApiHandler.FindAccount(id) != null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                }
                var item = new Account(id);
                if (name != null)
                {
                    item.Name = name;
                }
                // An omitted authority becomes 0.
                item.Authority = authority == null ? 0 : authority.Value;

                if (settings != null)
                {
                    item.Settings = settings;
                }
                if (!ApiHandler.AddAccount(item, password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
                // Returns the account as read back after adding, not the local object.
                return ApiHandler.FindAccount(item.Id);
            });
        }

        [Patch]
        public Task Update(string id, string name, string settings, int? authority, string password)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // Non-admins may update only their own account.
                if (SignedAccount.Authority < Authority.Admin && SignedAccount.Id.ToLower() != id.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                // A null password is passed on to UpdateAccount; only a given password shorter
                // than 4 is rejected.
                if (password != null && password.Length < 4)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                var item = ApiHandler.FindAccount(id);
                if (item == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                if (authority != null)
                {
                    if (authority.Value < 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    // A non-admin may send authority only if it equals the current value, so they
                    // cannot change their own rank.
                    if (SignedAccount.Authority < Authority.Admin && authority.Value != item.Authority)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                    }
                    item.Authority = authority.Value;
                }
                // A null settings or name leaves the stored value as it is.
                if (settings != null)
                {
                    item.Settings = settings;
                }
                if (name != null)
                {
                    item.Name = name;
                }
                if (!ApiHandler.UpdateAccount(item, password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        [Delete]
        public Task Delete(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // Non-admins may delete only their own account; admins may delete any.
                if (SignedAccount.Authority < Authority.Admin && SignedAccount.Id.ToLower() != id.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                if (ApiHandler.FindAccount(id) == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                // When the account exists but the delete fails, the answer is 400, not 500.
                if (!ApiHandler.DeleteAccount(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}

/*
 * Serves the signed-in account's template items, each holding a name plus findings, impression and
 * comments text and placed in a template folder. The handlers follow the same flow as the folder
 * endpoints. Each body runs through Run with its operation name, failures surface as
 * ReturnStatusCodeException statuses, and ownership means Account matches SignedId ignoring case.
 * Parents are looked up as template folders, never as items, and 0 stands for top level. Create
 * picks an order after the sibling items when none is given, and Update writes back the loaded
 * item with only the supplied fields changed.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class TemplateItems : ApiContractBase
    {
        [Get]
        public Task<SearchedItems<TemplateItem>> Search(int offset, int limit, int? no, int? parent, string name, string[] orderby)
        {
            return Run(() =>
            {
                // Conditions are combined with AndQuery. The account condition is built from
                // SignedId with a "==" prefix on every call, and the others come from the request
                // as given.
                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateItem.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateItem.Parent), parent));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateItem.Account), "==" + SignedId));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateItem.No), no));

                return ApiHandler.SearchTemplateItems(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            }, "Search");
        }

        [Get]
        public Task<TemplateItem[]> FromParent(int? no, string[] orderby)
        {
            return Run(() =>
            {
                // The number here is a folder number. A value of 0 lists top-level items, while
                // negatives and null are refused.
                if (no == null || no.Value < 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (no.Value > 0)
                {
                    // The parent is checked as a folder before any items are read: a missing
                    // folder gives 400 and another account's folder gives 401.
                    var parent = ApiHandler.FindTemplateFolder(no.Value);
                    if (parent == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (parent.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return ApiHandler.FindTemplateItemsFromParent(SignedId, no.Value, QueryCreator.CreateOrderBy(orderby));

            }, "FromParent");
        }

        [Get]
        public Task<TemplateItem> Find(int? no)
        {
            return Run(() =>
            {
                // The same rule applies as for folders: 400 below 1, then 404 if missing, then 401
                // if Account differs from SignedId ignoring case.
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var ret = ApiHandler.FindTemplateItem(no.Value);
                if (ret == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (ret.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ret;

            }, "Find");
        }

        [Post]
        public Task<TemplateItem> Create(int? parent, int? orderno, string name, string findings, string impression, string comments)
        {
            return Run(() =>
            {
                // A parent is required, and 0 files the item at top level.
                if (parent == null || parent.Value < 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                /// orderno
                var order = -1;
                // -1 means no order was given, so a negative orderno is treated the same as a
                // missing one.
                if (orderno != null && orderno.Value > -1) order = orderno.Value;

                /// parent
                if (parent != null && parent.Value > 0)
                {
                    var par = ApiHandler.FindTemplateFolder(parent.Value);
                    if (par == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (par.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                    if (order == -1)
                    {
                        // Only items under this folder are counted, not subfolders, so item order
                        // numbers do not take sibling folders into account. Example: items with
                        // OrderNo 1 and 4 give order 5. With no siblings, or for a top-level item,
                        // order ends at 0 through Math.Max below.
                        var samedepths = ApiHandler.FindTemplateItemsFromParent(SignedId, parent.Value);
                        if (samedepths.Length > 0) order = samedepths.Select(s => s.OrderNo).Max() + 1;
                    }
                }

                var item = new TemplateItem
                {
                    Parent = parent != null ? parent.Value : 0,
                    Account = SignedAccount.Id,

                    OrderNo = Math.Max(0, order),
                };
                // Null text fields are left unset, while an empty string is stored as given.
                if (name != null) item.Name = name;
                if (findings != null) item.Findings = findings;
                if (impression != null) item.Impression = impression;
                if (comments != null) item.Comments = comments;

                // A number below 1 counts as a failed insert and gives 500. Otherwise the item is
                // read back from the store.
                var no = ApiHandler.AddTemplateItem(item);
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindTemplateItem(no);

            }, "Create");
        }

        [Patch]
        public Task Update(int? no, int? parent, int? orderno, string name, string findings, string impression, string comments)
        {
            return Run(() =>
            {
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Ownership of the item is checked before the new parent, so another account's
                // item gives 401 whatever parent is asked for.
                var item = ApiHandler.FindTemplateItem(no.Value);
                if (item == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (item.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (parent != null)
                {
                    // Only the target folder's existence and owner are checked. Parents are
                    // folders, not items, so no loop walk is done here.
                    if (parent.Value > 0)
                    {
                        var par = ApiHandler.FindTemplateFolder(parent.Value);
                        if (par == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (par.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                    }
                    // A parent of 0 moves the item to top level without a lookup.
                    item.Parent = parent.Value;
                }

                // Unlike folder updates, a negative orderno is ignored here rather than stored.
                if (orderno != null && orderno.Value > -1)
                    item.OrderNo = orderno.Value;

                if (name != null)
                    item.Name = name;

                // Text fields change only when present. Sending an empty string stores it, and
                // sending nothing keeps the old text.
                if (findings != null)
                    item.Findings = findings;

                if (impression != null)
                    item.Impression = impression;

                if (comments != null)
                    item.Comments = comments;

                // A false result from the store becomes 500.
                if (!ApiHandler.UpdateTemplateItem(item))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

            }, "Update");
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The same lookup and ownership checks as Find run before deleting, and a false
                // result becomes 500.
                var item = ApiHandler.FindTemplateItem(no.Value);
                if (item == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (item.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!ApiHandler.DeleteTemplateItem(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

            }, "Delete");
        }
    }
}

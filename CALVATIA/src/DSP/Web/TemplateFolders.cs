/*
 * Serves the signed-in account's template folders as a tree over HTTP: search, list children,
 * fetch, create, update and delete. Each operation body is passed to Run with its operation name,
 * and errors are raised as ReturnStatusCodeException carrying an HTTP status. A Parent of 0 marks
 * a top-level folder and skips any lookup. A positive Parent must name a folder whose Account
 * matches SignedId ignoring case: a missing folder gives 400 and another account's folder gives
 * 401. Create reads the new folder back by its number, and Update writes the loaded folder back
 * whole through ApiHandler.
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
    public class TemplateFolders : ApiContractBase
    {
        [Get]
        public Task<SearchedItems<TemplateFolder>> Search(int offset, int limit, int? no, int? parent, string name, string[] orderby)
        {
            return Run(() =>
            {
                // Request filters are collected into one list and combined with AndQuery. The
                // account condition is built from SignedId with a "==" prefix on every call, while
                // name, parent and number come straight from the request.
                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateFolder.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateFolder.Parent), parent));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateFolder.Account), "==" + SignedId));
                queries.AddIfNotNull(QueryCreator.Create(nameof(TemplateFolder.No), no));

                return ApiHandler.SearchTemplateFolders(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            }, "Search");
        }

        [Get]
        public Task<TemplateFolder[]> FromParent(int? no, string[] orderby)
        {
            return Run(() =>
            {
                // Null or negative numbers are refused. A number of 0 lists top-level folders
                // without any parent lookup.
                if (no == null || no.Value < 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (no.Value > 0)
                {
                    var parent = ApiHandler.FindTemplateFolder(no.Value);
                    // A missing parent gives 400 here, while Find answers 404 for a missing
                    // folder.
                    if (parent == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (parent.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                return ApiHandler.FindTemplateFoldersFromParent(SignedId, no.Value, QueryCreator.CreateOrderBy(orderby));

            }, "FromParent");
        }

        [Get]
        public Task<TemplateFolder> Find(int? no)
        {
            return Run(() =>
            {
                // Numbers start at 1, so 0 and below are refused before any lookup.
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var ret = ApiHandler.FindTemplateFolder(no.Value);
                if (ret == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                // Ownership is compared ignoring case, so an Account of "Abc" matches a SignedId
                // of "abc". This check runs after the null check, so a missing number and another
                // account's number give different statuses.
                if (ret.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ret;

            }, "Find");
        }

        [Post]
        public Task<TemplateFolder> Create(int? orderno, int? parent, string name)
        {
            return Run(() =>
            {
                // Parent is required, and 0 creates a top-level folder. After this check parent is
                // not null.
                if (parent == null || parent.Value < 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                /// orderno
                var order = -1;
                // A missing or negative orderno leaves order at -1, which means placing the folder
                // after its existing siblings.
                if (orderno != null && orderno.Value > -1) order = orderno.Value;

                /// parent
                if (parent != null && parent.Value > 0)
                {
                    var par = ApiHandler.FindTemplateFolder(parent.Value);
                    if (par == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (par.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                    if (order == -1)
                    {
                        var samedepths = ApiHandler.FindTemplateFoldersFromParent(SignedId, parent.Value);
                        // Example: siblings with OrderNo 0, 2 and 5 give order 6. With no
                        // siblings, or at top level where this lookup is skipped, order stays -1
                        // and Math.Max below stores 0.
                        if (samedepths.Length > 0) order = samedepths.Select(s => s.OrderNo).Max() + 1;
                    }
                }

                // Account is taken from SignedAccount.Id, while every ownership check compares
                // against SignedId.
                var item = new TemplateFolder
                {
                    Parent = parent != null ? parent.Value : 0,
                    Account = SignedAccount.Id,

                    OrderNo = Math.Max(0, order),
                };
                if (name != null) item.Name = name;

                // A returned number below 1 is treated as a failed insert. On success the folder
                // is read back, so the response carries the stored values.
                var no = ApiHandler.AddTemplateFolder(item);
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindTemplateFolder(no);

            }, "Create");
        }

        [Patch]
        public Task Update(int? no, int? parent, int? orderno, string name)
        {
            return Run(() =>
            {
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Only fields given in the request change, and the rest of the loaded folder is
                // written back as it was.
                var folder = ApiHandler.FindTemplateFolder(no.Value);
                if (folder == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (folder.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (parent != null)
                {
                    if (parent.Value > 0)
                    {
                        // The proposed parent must exist and belong to the signer. The walk below
                        // then climbs from it through Parent links and stops at a Parent of 0 or
                        // at a folder that cannot be found. Example: moving folder 3 under folder
                        // 7, whose Parent is 3, visits 7 and then 3, matches, and answers 400.
                        var par = ApiHandler.FindTemplateFolder(parent.Value);
                        if (par == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (par.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                        // The folder may not move under itself or one of its own subfolders.
                        for (var up = par; up != null; up = up.Parent > 0 ? ApiHandler.FindTemplateFolder(up.Parent) : null)
                            if (up.No == folder.No) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    // A parent of 0 moves the folder to top level without a lookup or a loop
                    // check.
                    folder.Parent = parent.Value;
                }

                // Any orderno, including a negative one, is stored as given, and siblings are not
                // renumbered.
                if (orderno != null)
                    folder.OrderNo = orderno.Value;

                if (name != null)
                    folder.Name = name;

                // A false result from the store becomes 500.
                if (!ApiHandler.UpdateTemplateFolder(folder))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

            }, "Update");
        }

        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (no == null || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Delete makes the same existence and ownership checks as Find. A false result
                // from the store becomes 500.
                var folder = ApiHandler.FindTemplateFolder(no.Value);
                if (folder == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (folder.Account.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!ApiHandler.DeleteTemplateFolder(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

            }, "Delete");
        }
    }
}

/*
 * Exposes an account's settings, stored as a JSON string on the account, as HTTP endpoints that
 * check, read, add, replace or remove values by a dot-separated key path such as "ui.theme". Every
 * endpoint first resolves the account through GetAccount, which limits callers to their own
 * account unless their authority is Admin or higher. It then parses the settings with DynamicJson
 * and walks the path with a recursive private helper. Mutating endpoints serialize the tree back
 * onto the account and save it through ApiHandler.UpdateAccount. Every failure is raised as a
 * ReturnStatusCodeException carrying 400, 401 or 404.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Settings : ApiContractBase
    {
        /// <summary>Gets value whether specified key exists or not.</summary>
        /// <param name="id">Account ID.</param>
        /// <param name="key">Key.</param>
        [Get]
        public Task Contains(string id, string key)
        {
            return Run(() =>
            {
                var settings = GetAccount(id).Settings;
                // Missing settings and a missing path both give 404, so a caller can't tell them
                // apart; on success nothing is returned.
                if (string.IsNullOrEmpty(settings)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var setting = DynamicJson.Parse(settings);
                if (!IsDefined(setting, key)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            },
            "Contains");
        }

        /// <summary>Gets value of specified key.</summary>
        /// <param name="id">Account ID.</param>
        /// <param name="key">Key.</param>
        [Get]
        public Task<dynamic> Value(string id, string key)
        {
            return Run<dynamic>(() =>
            {
                var settings = GetAccount(id).Settings;
                if (string.IsNullOrEmpty(settings)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var setting = DynamicJson.Parse(settings);
                // The result is a one-entry dictionary keyed by the last path segment, e.g. key
                // "ui.theme" on {"ui":{"theme":"dark"}} yields {"theme":"dark"}.
                return GetValue(setting, key);
            },
            "Value");
        }

        /// <summary>Adds the specified key and value.</summary>
        /// <param name="id">Account ID.</param>
        /// <param name="key">Key.</param>
        /// <param name="value">Json formatted string value.</param>
        [Post]
        public Task Add(string id, string key, string value)
        {
            return Run(() =>
            {
                var account = GetAccount(id);

                var settings = account.Settings;
                // Unlike Replace and Remove, Add doesn't reject an account with no settings; it
                // starts from an empty DynamicJson.
                var setting = new DynamicJson();
                if (!string.IsNullOrEmpty(settings))
                {
                    setting = DynamicJson.Parse(settings);
                }

                // The value is checked only after the account lookup, so an unauthorized caller
                // gets 401 before any 400 for an empty value.
                if (string.IsNullOrEmpty(value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var newValue = DynamicJson.Parse(value);

                Add(setting, key, newValue);

                account.Settings = setting.ToString();
                if (!ApiHandler.UpdateAccount(account)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The "Status" entry with 201 is added to Environment only after the update has
                // been saved.
                Environment.Add("Status", 201);
            },
            "Add");
        }

        /// <summary>Replaces the specified key to new value.</summary>
        /// <param name="id">Account ID.</param>
        /// <param name="key">Key.</param>
        /// <param name="value">Json formatted string value.</param>
        [Put]
        public Task Replace(string id, string key, string value)
        {
            return Run(() =>
            {
                var account = GetAccount(id);

                var settings = account.Settings;
                if (string.IsNullOrEmpty(settings)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (string.IsNullOrEmpty(value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var setting = DynamicJson.Parse(settings);
                var newValue = DynamicJson.Parse(value);
                Replace(setting, key, newValue);
                account.Settings = setting.ToString();

                if (!ApiHandler.UpdateAccount(account)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            },
            "Replace");
        }

        /// <summary>Removes the specified key.</summary>
        /// <param name="id">Account ID.</param>
        /// <param name="key">Key.</param>
        [Delete]
        public Task Remove(string id, string key)
        {
            return Run(() =>
            {
                var account = GetAccount(id);

                var settings = account.Settings;
                if (string.IsNullOrEmpty(settings)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var setting = DynamicJson.Parse(settings);
                Remove(setting, key);
                account.Settings = setting.ToString();

                if (!ApiHandler.UpdateAccount(account)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            },
            "Remove");
        }

        /// <summary>
        /// Resolves the account to act on: the signed-in account itself, or, for callers with Admin
        /// or higher authority, any account found by id.
        /// </summary>
        private Account GetAccount(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var account = SignedAccount;
            // Ids are compared case-insensitively, so "Alice" and "alice" both select the
            // signed-in account without a lookup.
            if (SignedAccount.Id.ToLower() != id.ToLower())
            {
                // This relies on the order of the Authority values, so any level ranked at or
                // above Admin may act on other accounts.
                if (SignedAccount.Authority >= Authority.Admin)
                {
                    account = ApiHandler.FindAccount(id);
                }
                else
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
            }

            // A null result from FindAccount becomes 404.
            if (account == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            return account;
        }

        /// <summary>
        /// Walks the path and hands value to the Add of the node it reaches. An empty key targets
        /// the root. Each named segment, including the last, must already exist, so this can't
        /// create a new top-level key by path.
        /// </summary>
        private void Add(dynamic data, string key, dynamic value)
        {
            var k = "";

            if (!string.IsNullOrEmpty(key)) k = key;

            var index = key.IndexOf('.');
            if (index > -1) k = key.Substring(0, index);

            bool hasKey = true;
            if (!string.IsNullOrEmpty(k))
            {
                hasKey = data.IsDefined(k);
            }

            // A segment that isn't defined in the current node gives 400.
            if (!hasKey) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            dynamic keyValue;
            if (index < 0)
            {
                keyValue = data;
                if (!string.IsNullOrEmpty(k))
                {
                    keyValue = data[k];
                    if (keyValue == null)
                    {
                        // A defined but null node is replaced with an empty object so that the
                        // value can be added to it.
                        data[k] = new { };
                        keyValue = data[k];
                    }

                    // Adding into a scalar such as a string or number is rejected.
                    if (!(keyValue is DynamicJson)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                keyValue.Add(value);
            }
            else
            {
                // Takes the text after the first dot, e.g. "a.b.c" gives k "a" and rest "b.c",
                // which the recursive call handles.
                var rest = key.Substring(index + 1, key.Length - index - 1);
                Add(data[k], rest, value);
            }
        }

        /// <summary>
        /// Replace, Remove, IsDefined and GetValue validate the key the same way. A blank key, a
        /// blank first segment (".a") or a trailing dot gives 400. For "a.b." the check passes
        /// here, but the recursive call on "b." fails it.
        /// </summary>
        private void Replace(dynamic data, string key, dynamic value)
        {
            if (data == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (string.IsNullOrWhiteSpace(key)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var k = key;

            var index = key.IndexOf('.');
            if (index > -1) k = key.Substring(0, index);

            if (string.IsNullOrWhiteSpace(k)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (index == key.Length - 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var hasKey = data.IsDefined(k);

            if (index < 0)
            {
                // Only the first property of the parsed body is used, e.g. {"theme":"dark"} gives
                // name "theme" and newValue "dark".
                var name = value.GetFirstName();
                var newValue = value[name];
                if (newValue is DynamicJson)
                {
                    // A missing, null or scalar node at k is overwritten by an empty object before
                    // the new object is merged into it through its Replace.
                    if (data[k] == null || !(data[k] is DynamicJson))
                    {
                        data[k] = new { };
                    }

                    data[k].Replace(newValue);
                    return;
                }

                data[name] = newValue;
            }
            else
            {
                // Only intermediate segments must exist; at the final segment hasKey is not
                // consulted.
                if (!hasKey) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var rest = key.Substring(index + 1, key.Length - index - 1);
                Replace(data[k], rest, value);
            }
        }

        /// <summary>
        /// Deletes the final segment from its parent node. As in Replace, every intermediate
        /// segment must exist or the call fails with 400.
        /// </summary>
        private void Remove(dynamic data, string key)
        {
            if (data == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (string.IsNullOrWhiteSpace(key)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var k = key;

            var index = key.IndexOf('.');
            if (index > -1) k = key.Substring(0, index);

            if (string.IsNullOrWhiteSpace(k)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (index == key.Length - 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var hasKey = data.IsDefined(k);

            if (index < 0)
            {
                data.Delete(k);
            }
            else
            {
                if (!hasKey) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var rest = key.Substring(index + 1, key.Length - index - 1);
                Remove(data[k], rest);
            }
        }

        /// <summary>
        /// A missing segment yields false rather than an error, which Contains turns into 404. A
        /// malformed key still throws 400.
        /// </summary>
        private bool IsDefined(dynamic data, string key)
        {
            if (data == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (string.IsNullOrWhiteSpace(key)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var k = key;

            var index = key.IndexOf('.');
            if (index > -1) k = key.Substring(0, index);

            if (string.IsNullOrWhiteSpace(k)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (index == key.Length - 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var hasKey = data.IsDefined(k);
            if (index < 0) return hasKey;

            // The walk stops at the first missing segment, so data[k] is never read for an
            // undefined key.
            if (!hasKey) return hasKey;

            var rest = key.Substring(index + 1, key.Length - index - 1);
            return IsDefined(data[k], rest);
        }

        /// <summary>
        /// Unlike IsDefined, a missing segment here throws 400 rather than returning a value.
        /// </summary>
        private dynamic GetValue(dynamic data, string key)
        {
            if (data == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (string.IsNullOrWhiteSpace(key)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var k = key;

            var index = key.IndexOf('.');
            if (index > -1) k = key.Substring(0, index);

            if (string.IsNullOrWhiteSpace(k)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (index == key.Length - 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var hasKey = data.IsDefined(k);
            if (!hasKey) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (index < 0)
            {
                var result = new Dictionary<string, dynamic>(1);

                // Object values are converted with ToDictionary, while scalars are stored as they
                // are.
                if (data[k] is DynamicJson)
                {
                    result.Add(k, data[k].ToDictionary());
                }
                else
                {
                    result.Add(k, data[k]);
                }

                return result;
            }

            var rest = key.Substring(index + 1, key.Length - index - 1);
            return GetValue(data[k], rest);
        }
    }
}

/*
 * Manages image send destinations, each made of a name, called and calling AE titles, an IPv4
 * address and a port, through admin-only web API endpoints. Every endpoint first compares the
 * signed-in account's authority with Admin. It then checks its input and throws
 * ReturnStatusCodeException to end with an HTTP status. Create and Update share the same checks:
 * AE titles are tried with ApplicationEntity.TryParse, the address must be a dotted quad of values
 * 0–255, and the port must be at least 1. Create records the caller as the owner and reads the
 * stored record back, while Update changes only the fields supplied.
 */
using CALVATIA.DICOM3;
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
    /// <summary>
    /// 画像の送信先に関する操作を行います。
    /// </summary>
    public class SendSettings : ApiContractBase
    {
        /// <summary>
        /// 画像の送信先を検索します。
        /// </summary>
        /// <param name="no"></param>
        /// <param name="port"></param>
        /// <param name="ipAddress"></param>
        /// <param name="calledAETitle"></param>
        /// <param name="callingAETitle"></param>
        /// <param name="account"></param>
        /// <param name="name"></param>
        /// <param name="offset">検索範囲の最初位置。</param>
        /// <param name="limit">検索件数。</param>
        /// <returns></returns>
        [Get]
        public Task<SearchedItems<SendSetting>> Search(int offset, int limit, string calledAETitle, string name, int? no, int? port, string ipAddress, string account, string callingAETitle, string[] orderby)
        {
            return Run(() =>
            {
                // Authority levels are compared by order, so any level below Admin gives 401.
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                var queries = new List<QueryBase>();
                // Filters are collected as in the report search, one per supplied criterion.
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.CalledAETitle), calledAETitle));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.No), no));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.Account), account));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.CallingAETitle), callingAETitle));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.IPAddress), ipAddress));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.SendSetting.Port), port));
                
                // Unlike the report search, there is no unfiltered fallback: a search with no
                // criteria gives 404. All serves the full listing instead.
                if (queries.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                return ApiHandler.SearchSendSettings(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// すべての画像の送信先を取得します。
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<SendSetting[]> All(string[] orderby)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Every setting is returned in the requested order, with no offset or limit.
                return ApiHandler.AllSendSettings(QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 指定した番号の画像の送信先を取得します。
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<SendSetting> Find(int? no)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // A missing number, 0 or a negative number gives 400 before the lookup.
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindSendSetting(no.Value);
            });
        }

        /// <summary>
        /// 指定したアカウントに属している画像の送信先を取得します。
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<SendSetting[]> FromAccount(string id, string[] orderby)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // A null or empty account id gives 400.
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindSendSettingsFromAccount(id, QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 画像の送信先を作成します。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="calledAETitle"></param>
        /// <param name="ipAddress"></param>
        /// <param name="callingAETitle"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        [Post]
        public Task<SendSetting> Create(string name, string calledAETitle, string ipAddress, string callingAETitle, int? port)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // All four strings are required, and an empty string counts as missing.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (!port.HasValue || port.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // TryParse serves only as a format check. The parsed value in ae is discarded, and
                // the same variable is reused for both titles.
                ApplicationEntity ae = null;
                if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // StringSplitOptions.None keeps empty segments. For example, "10.0.1" yields three
                // parts and gives 400, while "1..2.3" yields four parts, one of them empty.
                var hosts = ipAddress.Split(new[] { '.' }, StringSplitOptions.None);
                if (hosts.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                uint octetLong = 0;
                foreach (var host in hosts)
                {
                    // The length test comes before parsing, so "1000" is rejected here. "256"
                    // passes this test but fails the range check below, which leaves each part in
                    // 0–255.
                    if (host.Length > 3)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    // An empty segment, such as the one from "1..2.3", fails to parse here and
                    // gives 400.
                    if (!uint.TryParse(host, out octetLong))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (octetLong > 255)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                var setting             = new SendSetting();
                setting.CalledAETitle   = calledAETitle;
                setting.CallingAETitle  = callingAETitle;
                setting.IPAddress       = ipAddress;
                setting.Port            = port.Value;
                setting.Name            = name;
                // The owner is the caller's SignedId, not an id passed in the request.
                setting.Account         = SignedId;
                var no = ApiHandler.AddSendSetting(setting);
                // A number below 1 from AddSendSetting counts as failure and gives 500. Otherwise
                // the stored record is read back and returned.
                if (no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return ApiHandler.FindSendSetting(no);
            });
        }

        /// <summary>
        /// 画像の送信先を更新します。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="calledAETitle"></param>
        /// <param name="ipAddress"></param>
        /// <param name="callingAETitle"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        [Patch]
        public Task Update(int? no, string name, string calledAETitle, string callingAETitle, string ipAddress, int? port)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Only presence is checked here. A 0 or negative number goes on to the lookup and
                // gives 404 when nothing is found.
                if (!no.HasValue)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                var setting = ApiHandler.FindSendSetting(no.Value);
                if (setting == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                // The port is checked before any field is assigned, so a supplied port below 1
                // gives 400 with nothing changed.
                if (port.HasValue && port.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Fields are copied onto the fetched object one at a time. A later failure, such
                // as a bad AE title or address, throws before UpdateSendSetting runs, so nothing
                // is saved.
                if (port.HasValue)
                    setting.Port = port.Value;
                // Null and empty strings both mean "not supplied", so this endpoint cannot clear a
                // text field.
                if (!string.IsNullOrEmpty(name))
                    setting.Name = name;
                if (!string.IsNullOrEmpty(calledAETitle))
                {
                    ApplicationEntity ae = null;
                    if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    setting.CalledAETitle = calledAETitle;
                }
                if (!string.IsNullOrEmpty(callingAETitle))
                {
                    ApplicationEntity ae = null;
                    if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    setting.CallingAETitle = callingAETitle;
                }
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    // This is the same four-part, 0–255 check that Create uses.
                    var hosts = ipAddress.Split(new[] { '.' }, StringSplitOptions.None);
                    if (hosts.Length != 4)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    uint octetLong = 0;
                    foreach (var host in hosts)
                    {
                        if (host.Length > 3)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (!uint.TryParse(host, out octetLong))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        if (octetLong > 255)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    setting.IPAddress = ipAddress;
                }
                // A false result from UpdateSendSetting gives 400.
                if (!ApiHandler.UpdateSendSetting(setting))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// 指定した番号の画像の送信先を削除します。
        /// </summary>
        /// <param name="no"></param>
        /// <returns></returns>
        [Delete]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Existence is checked first, so a missing destination gives 404, while a failed
                // delete gives 400.
                var server = ApiHandler.FindSendSetting(no.Value);
                if (server == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (!ApiHandler.DeleteSendSetting(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}

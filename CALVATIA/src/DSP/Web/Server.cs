/*
 * Provides admin-only server diagnostics: a status snapshot and the list of errors that have
 * occurred. Both endpoints reject any account below Admin with 401 before calling ApiHandler.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// サーバーに関する操作を行います。
    /// </summary>
    public class Server : ApiContractBase
    {
        /// <summary>
        /// 状態を確認します。
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<ServerStatus> Status()
        {
            return Run(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                return ApiHandler.GetServerStatus();
            });
        }

        /// <summary>
        /// 発生したエラー一覧を取得します。
        /// </summary>
        /// <returns></returns>
        [Get]
        public Task<object> Errors()
        {
            // The cast gives Run a delegate returning object, which matches the Task<object>
            // return type.
            return Run((Func<object>)(() =>
            {
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                return ApiHandler.GetErrorMessages();
            }));
        }
    }
}

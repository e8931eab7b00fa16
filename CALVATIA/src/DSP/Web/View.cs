/*
 * Web API actions for viewing sessions tied to the signed-in account. Request creates a ViewStatus
 * through ApiHandler.View. Find returns a status only to its owner. HeartBeat and Refresh pass the
 * lowercased account and id to ApiHandler.UpdateViewStatus and ApiHandler.RefreshView.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class View : ApiContractBase
    {
        [Post]
        public Task<ViewStatus> Request()
        {
            return Run(() =>
            {
                // The account is passed lowercased, matching the lowercased comparisons below.
                return ApiHandler.View(SignedId.ToLower());
            });
        }

        [Get]
        public Task<ViewStatus> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var result = ApiHandler.FindViewStatus(id.ToLower());

                if (result == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Both sides are lowercased, so ownership ignores case; another account's status
                // gives 401.
                if (result.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return result;
            });
        }

        [Get]
        public Task HeartBeat(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var result = ApiHandler.UpdateViewStatus(SignedId.ToLower(), id.ToLower());

                if (result == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Only SignedId is lowercased here, so the returned Account must already be
                // lowercase to pass.
                if (result.Account != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
            });
        }

        [Put]
        public Task Refresh(string id, string[] series)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // At least one series id is required. Nothing from RefreshView is checked, so the
                // call succeeds whenever RefreshView returns without throwing.
                if (series == null || series.Length == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ApiHandler.RefreshView(SignedId.ToLower(), id.ToLower(), series);
            });
        }
    }
}

/*
 * Base for the web endpoint classes. It reads the signed-in account id and the model handler from
 * the request's Environment dictionary, and wraps each endpoint body in Run. Run moves the body to
 * the thread pool and logs its start and stop, with elapsed milliseconds, through the handler's
 * logger. It passes ReturnStatusCodeException through and turns any other exception into a logged
 * 500. The Write helpers set OWIN response headers and copy a file or stream into the response
 * body. The account, handler and class name are fetched lazily and cached per contract instance.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public abstract class ApiContractBase : LightNodeContract
    {
        private Account _account;
        private IApiHandler _handler;
        private string _name;

        /// <summary>
        /// FindAccount runs once per instance. A null result is not cached, so the next read looks
        /// the account up again.
        /// </summary>
        protected Account SignedAccount
        {
            get
            {
                if (_account == null)
                {
                    _account = ApiHandler.FindAccount(SignedId);
                }
                return _account;
            }
        }

        /// <summary>
        /// Reads Environment["Account"]; the entry must exist and be non-null, or the indexer or
        /// ToString throws.
        /// </summary>
        protected string SignedId
        {
            get
            {
                return Environment["Account"].ToString();
            }
        }

        protected IApiHandler ApiHandler
        {
            get
            {
                if (_handler == null)
                {
                    _handler = (IApiHandler)Environment["ModelHandler"];
                }
                return _handler;
            }
        }

        /// <summary>
        /// With a null logger, every logging call below becomes a no-op through ?.
        /// </summary>
        private IWebServerLogger Logger
        {
            get { return ApiHandler.WebServerLogger; }
        }

        protected string Id
        {
            get { return ApiHandler.Id; }
        }

        /// <summary>
        /// CallerMemberName fills memberName with the calling endpoint's name, for example "Search"
        /// when Accounts.Search calls Run, which then passes it on explicitly.
        /// </summary>
        private void Start([System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            Logger?.Start(ApiHandler.Id, ClassName, memberName);
        }

        private void Stop(bool interrupted, double elapsed, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            Logger?.Stop(ApiHandler.Id, ClassName, memberName, interrupted, elapsed);
        }

        protected void Warning(string message, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            Logger?.Warning(ApiHandler.Id, ClassName, memberName, message);
        }

        protected void Error(string message, Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            Logger?.Error(ApiHandler.Id, ClassName, memberName, message, ex);
        }

        /// <summary>
        /// This message is logged with every unexpected exception; a derived class may replace it.
        /// </summary>
        protected string ErrorMessage { get; set; } = "[Web Server] An error occurred while processing.";

        protected string ClassName
        {
            get
            {
                if (_name == null)
                {
                    _name = GetType().FullName;
                }
                return _name;
            }
        }

        /// <summary>
        /// Used by endpoints with no result. On success it records status 200 in Environment,
        /// unless a Status entry is already there.
        /// </summary>
        protected Task Run(Action action, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            return Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Start(memberName);
                    action.Invoke();
                    // The stopwatch stops before logging, so logging time is not counted in the
                    // elapsed value.
                    sw.Stop();
                    if (!Environment.ContainsKey("Status")) Environment.Add("Status", 200);
                    Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
                }
                catch (ReturnStatusCodeException)
                {
                    // Status exceptions thrown on purpose are logged as interrupted but not as
                    // errors. They are rethrown unchanged so the intended HTTP code reaches the
                    // client.
                    sw.Stop();
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // Any other exception is logged with its details and then replaced by a bare
                    // 500, so the client never sees its message.
                    Error(ErrorMessage, ex, memberName);
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Works like the Action overload but awaits the returned task, so exceptions thrown after
        /// its first await are caught and mapped the same way.
        /// </summary>
        protected Task Run(Func<Task> action, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            return Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Start(memberName);
                    await action.Invoke();
                    sw.Stop();
                    if (!Environment.ContainsKey("Status")) Environment.Add("Status", 200);
                    Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
                }
                catch (ReturnStatusCodeException)
                {
                    sw.Stop();
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Error(ErrorMessage, ex, memberName);
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Result-returning variant; unlike the two overloads above, it does not add a Status entry
        /// to Environment.
        /// </summary>
        protected Task<T> Run<T>(Func<T> func, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            return Task.Run<T>(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Start(memberName);
                    var result = func.Invoke();
                    sw.Stop();
                    Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
                    return result;
                }
                catch (ReturnStatusCodeException)
                {
                    sw.Stop();
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Error(ErrorMessage, ex, memberName);
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        /// <summary>
        /// Awaits the function's task inside Task.Run, so the logged time covers all of the
        /// asynchronous work, not just its start.
        /// </summary>
        protected Task<T> Run<T>(Func<Task<T>> func, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            return Task.Run<T>(async () =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Start(memberName);
                    var result = await func.Invoke();
                    sw.Stop();
                    Stop(false, sw.Elapsed.TotalMilliseconds, memberName);
                    return result;
                }
                catch (ReturnStatusCodeException)
                {
                    sw.Stop();
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Error(ErrorMessage, ex, memberName);
                    Stop(true, sw.Elapsed.TotalMilliseconds, memberName);
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }
            });
        }

        protected Task WriteFileToOwin(FileInfo fileInfo)
        {
            var name = fileInfo.Name;
            var type = "application/octet-stream";
            // The extension check ignores case, so "data.ZIP" gets the zip type; every other file
            // is sent as octet-stream.
            if (fileInfo.Extension.ToLower() == ".zip")
            {
                type = "application/x-zip-compressed";
            }
            var headers = (IDictionary<string, string[]>)Environment["owin.ResponseHeaders"];
            headers["Content-Type"] = new[] { type };
            headers["Content-Length"] = new[] { fileInfo.Length.ToString() };
            headers["Content-Disposition"] = new[] { "attachment; filename=" + name };
            // FileShare.Read lets other readers open the file during the copy. The stream is owned
            // here and closed in the continuation.
            var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            {
                var body = (Stream)Environment["owin.ResponseBody"];
                // The continuation closes the stream whether or not the copy succeeded. GetResult
                // then rethrows any copy failure, so the returned task still faults.
                return stream.CopyToAsync(body).ContinueWith(t => { stream.Close(); t.GetAwaiter().GetResult(); });
            }
        }

        /// <summary>
        /// Takes ownership of stream and closes it after copying. The stream must support Length,
        /// and because the copy starts at its current position, it should be at the start for
        /// Content-Length to match.
        /// </summary>
        protected Task WriteStreamToOwin(Stream stream, string mediaType = "application/octet-stream")
        {
            var headers = (IDictionary<string, string[]>)Environment["owin.ResponseHeaders"];
            headers["Content-Type"] = new[] { mediaType };
            headers["Content-Length"] = new[] { stream.Length.ToString() };
            {
                var body = (Stream)Environment["owin.ResponseBody"];
                return stream.CopyToAsync(body).ContinueWith(t => { stream.Close(); t.GetAwaiter().GetResult(); });
            }
        }
    }
}

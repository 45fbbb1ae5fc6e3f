using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CameraController
{
    public class ExecHttpCommand
    {
        /// <summary>
        /// URLからホスト部をIPアドレスであることを確認する
        /// また、DNSサーバの登録チェック
        /// </summary>
        /// <param name="accessUri"></param>
        /// <returns></returns>
        static private bool isEnableUri(String accessUri)
        {
            // Returns true or throws, never false. Order matters: a parse failure gives
            // OtherError, a literal IP skips DNS entirely, and a host name with isEnableDnsServer
            // false is only flagged inside the try and thrown after it, so the catch-all below
            // cannot remap NotSetDnsServer to DnsError.
            Uri httpUri = null;
            bool isNotSetDnsServer = false;
            try
            {
                // Relative or malformed strings throw UriFormatException and null throws
                // ArgumentNullException; both are reported as OtherError.
                httpUri = new Uri(accessUri);
            }
            catch (Exception)
            {
                throw new ConnectionException(ConnectionException.ErrorType.OtherError, HttpStatusCode.BadRequest);
            }
            try
            {
                // IP Address check
                if (IPAddress.TryParse(httpUri.Host, out var _) == false)
                {
                    if (isEnableDnsServer == false)
                    {
                        isNotSetDnsServer = true;
                    }
                    else
                    {
                        // The returned entry is discarded; the lookup is there only to throw, e.g.
                        // an unknown host name raises SocketException and so AddressNotFoundByDns.
                        Dns.GetHostEntry(httpUri.Host);
                    }
                }
            }
            catch (SocketException se)         //DNSにないドメイン名
            {
                Console.WriteLine(se);
                throw new ConnectionException(ConnectionException.ErrorType.AddressNotFoundByDns, HttpStatusCode.BadRequest);
            }
            catch (ArgumentException ae)    //IPアドレス、無効なIPアドレス
            {
                Console.WriteLine(ae);
                throw new ConnectionException(ConnectionException.ErrorType.AddressNotFoundByDns, HttpStatusCode.BadRequest);
            }
            catch (Exception ex)   //その他の例外
            {
                Console.WriteLine(ex);
                throw new ConnectionException(ConnectionException.ErrorType.DnsError, HttpStatusCode.BadRequest);
            }
            if (isNotSetDnsServer == true)
            {
                throw new ConnectionException(ConnectionException.ErrorType.NotSetDnsServer, HttpStatusCode.BadRequest);
            }
            return true;
        }


        /// <summary>
        /// HttpRequestExceptionのハンドラ
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="accessUri"></param>
        static private void HttpRequestExceptionAction(HttpRequestException ex, String accessUri)
        {
            // Only the exact message "No route to host" is treated as a timeout; any other text
            // becomes ConnectionError. Both branches throw, so a caller never continues past this
            // call.
            Console.WriteLine(ex.Message + " " + accessUri);
            if (ex.Message.Equals("No route to host"))
            {
                throw new ConnectionException(ConnectionException.ErrorType.ConnectionTimeOut, HttpStatusCode.BadRequest);
            }
            else
            {
                throw new ConnectionException(ConnectionException.ErrorType.ConnectionError, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// TaskCanceledExceptionのハンドラ
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="accessUri"></param>
        static private void TaskCanceledExceptionAction(TaskCanceledException ex, String accessUri)
        {
            // The exception is not inspected, so HttpClient timeouts, the polling-loop timeout in
            // ExecCommand and other cancellations all map to ConnectionTimeOut.
            Console.WriteLine("timeout " + accessUri);
            throw new ConnectionException(ConnectionException.ErrorType.ConnectionTimeOut, HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Used by the GET polling loop and by the HttpClient timeout of both GET and POST.
        /// </summary>
        static private int execCmdTimeoutMilisec = 5000;

        /// <summary>
        /// Static and public, so a change affects every later call from any thread; when false, any
        /// URL whose host is not a literal IP fails with NotSetDnsServer.
        /// </summary>
        public static bool isEnableDnsServer = true;

        /// <summary>
        /// Http GETリクエスト
        /// </summary>
        /// <param name="accessUri"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal async Task<HttpCommandResult> ExecCommand(String accessUri, String userId, String password)
        {
            HttpCommandResult commandResult = new HttpCommandResult();

            // Throws ConnectionException for a bad URL or unresolvable host before any connection
            // is attempted; the bool result is not needed.
            isEnableUri(accessUri);
            // These defaults never reach the caller as they stand: the try either fills both
            // fields or ends in a thrown ConnectionException.
            commandResult.status = HttpStatusCode.BadRequest;
            commandResult.body = "";

            using (HttpClientHandler sysHandler = new HttpClientHandler())
            {
                // A null userId throws NullReferenceException here; an empty one means no
                // credentials are attached.
                if (userId.Length > 0)
                {
                    sysHandler.Credentials = new NetworkCredential(userId, password);
                }
                using (HttpClient client = new HttpClient(sysHandler))
                {
                    // HttpClient cancels the send after this time, which shows up as
                    // TaskCanceledException inside httpTask.
                    client.Timeout = TimeSpan.FromMilliseconds(execCmdTimeoutMilisec);

                    HttpRequestMessage httpMessage = new HttpRequestMessage(HttpMethod.Get, accessUri);
                    // Asks the server to close the connection after the reply, so no kept-alive
                    // socket outlives the disposed client.
                    httpMessage.Headers.TryAddWithoutValidation("Connection", "close");

                    try
                    {
                        HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                        
                        // Not awaited directly; the loop below polls it so the wait is bounded
                        // even if the send never finishes.
                        Task<HttpResponseMessage> httpTask = client.SendAsync(httpMessage);

                        // Polls every 10 ms and adds 10 per pass: with the 5000 default there are
                        // at most 500 passes, about 5 s plus timer slack, before giving up.
                        int sleepTime = 0;
                        bool isCompleted = false;
                        do
                        {
                            await Task.Delay(10);
                            sleepTime += 10;
                            if( httpTask.IsCompleted )
                            {
                                // The task is complete, so Result does not block; if it faulted,
                                // Result throws AggregateException wrapping the cause, handled by
                                // the AggregateException catch below.
                                response = httpTask.Result;
                                isCompleted = true;
                                break;
                            }
                        } while (sleepTime < execCmdTimeoutMilisec);
                        // Throwing TaskCanceledException routes this case to the same
                        // ConnectionTimeOut as an HttpClient timeout; the send task is left
                        // running.
                        if( isCompleted == false )
                        {
                            Console.WriteLine("Task does not complete for more than 5 seconds");
                            throw new TaskCanceledException();
                        }

                        // Error codes such as 401 or 404 are returned as results, not thrown; only
                        // transport failures become exceptions.
                        commandResult.status = response.StatusCode;
                        // This read is awaited without the polling bound used for the send.
                        commandResult.body = await response.Content.ReadAsStringAsync();

                        Console.WriteLine("exec " + accessUri);
                        Console.WriteLine("resCode={0}:{1}", (int)commandResult.status, commandResult.body);
                    }
                    catch (HttpRequestException ex )
                    {
                        HttpRequestExceptionAction(ex, accessUri);
                    }
                    catch (TaskCanceledException ex )
                    {
                        TaskCanceledExceptionAction(ex, accessUri);
                    }
                    catch (AggregateException aex)
                    {
                        // Inner exceptions are checked in order and the first HttpRequestException
                        // or TaskCanceledException throws from its handler, so later ones are not
                        // seen; only when none matches is the generic ConnectionError below
                        // thrown.
                        foreach ( var ex in aex.InnerExceptions )
                        {
                            if (ex is HttpRequestException )
                            {
                                HttpRequestExceptionAction((HttpRequestException)ex, accessUri);
                            }
                            else if (ex is TaskCanceledException)
                            {
                                TaskCanceledExceptionAction((TaskCanceledException)ex, accessUri);
                            }
                        }
                        Console.WriteLine("task error " + accessUri);
                        throw new ConnectionException(ConnectionException.ErrorType.ConnectionError, HttpStatusCode.BadRequest);
                    }
                }
            }
            return commandResult;
        }

        /// <summary>
        /// Http GETリクエスト
        /// </summary>
        /// <param name="Scheme"></param> ex. http https
        /// <param name="ipAddr"></param> 
        /// <param name="port"></param> ex. 80
        /// <param name="PathAndQuery"></param> ex. /live/stream.m3u8
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal async Task<HttpCommandResult> ExecCommand(String Scheme, String ipAddr, String port, String PathAndQuery, String userId, String password)
        {
            // Exact empty-string test; a null ipAddr throws NullReferenceException instead of
            // UnregisteredUnit.
            if (ipAddr.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredUnit, HttpStatusCode.BadRequest);
            }
            String accessUri = Scheme + "://" + ipAddr + ":" + port + PathAndQuery;
            return await ExecCommand(accessUri, userId, password);
        }

        /// <summary>
        /// Http GETリクエスト
        /// キャッシュ確認防止のため, "&_=ミリ秒"（, Unix経過時間）を付加する
        /// </summary>
        /// <param name="Scheme"></param> ex. http https
        /// <param name="ipAddr"></param> 
        /// <param name="port"></param> ex. 80
        /// <param name="PathAndQuery"></param> ex. /live/stream.m3u8
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal async Task<HttpCommandResult> ExecCommandNoCash(String Scheme, String ipAddr, String port, String PathAndQuery, string userId, string password)
        {
            if (ipAddr.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredUnit, HttpStatusCode.BadRequest);
            }

            // Adds "?_=" when the path has no query yet, otherwise "&_=". Ticks are 100 ns units,
            // so dividing by 10000 gives milliseconds of local time counted from year 1; the value
            // changes every millisecond, so repeated calls produce different URLs and caches are
            // bypassed.
            if (PathAndQuery.IndexOf('?') < 0)
            {
                PathAndQuery += String.Format("?_={0}", DateTime.Now.Ticks / 10000);
            }
            else
            {
                PathAndQuery += String.Format("&_={0}", DateTime.Now.Ticks / 10000);
            }
            return await ExecCommand(Scheme + "://" + ipAddr + ":" + port + PathAndQuery, userId, password);
        }


        /// <summary>
        /// URLに対してPOSTリクエストを発行する
        /// </summary>
        /// <param name="accessUri"></param>
        /// <param name="reqBody"></param>
        /// <param name="contentType"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        static internal HttpStatusCode ExecPostCommandSync(string accessUri, String reqBody, string contentType, string userId, string password, out string body)
        {
            // Throws before any request for a bad URL or an unresolvable host.
            isEnableUri(accessUri);
            HttpStatusCode status = HttpStatusCode.BadRequest;

            using (HttpClientHandler sysHandler = new HttpClientHandler())
            {
                // The out parameter must hold a value on every normal return; since each catch
                // throws, body ends up either "" or the text read below.
                body = "";
                if (userId.Length > 0)
                {
                    sysHandler.Credentials = new NetworkCredential(userId, password);
                }
                using (HttpClient client = new HttpClient(sysHandler))
                {
                    client.Timeout = TimeSpan.FromMilliseconds(execCmdTimeoutMilisec);
                    // Sends the body at once instead of waiting for a 100-continue reply first.
                    client.DefaultRequestHeaders.ExpectContinue = false;
                    try
                    {
                        // contentType becomes the media type, e.g. "application/json" yields
                        // Content-Type: application/json; charset=utf-8.
                        using (var content = new StringContent(reqBody, Encoding.UTF8, contentType))
                        {

                            var task = client.PostAsync(accessUri, content);
                            // Blocks the calling thread; any failure, including the client
                            // timeout, arrives as an AggregateException handled below.
                            task.Wait();
                            HttpResponseMessage response = task.Result;
                            Task<string> task2 = response.Content.ReadAsStringAsync();

                            // Waits in 10 ms steps with no upper limit until the body is read;
                            // Result then cannot block but throws AggregateException if the read
                            // failed.
                            while (true)
                            {
                                if (task2.IsCompleted) break;
                                Task.Delay(10).Wait();
                            }
                            body = task2.Result;

                            Console.WriteLine("execPost " + accessUri + "---" + reqBody);
                            Console.WriteLine("resCode={0}:{1}", (int)response.StatusCode, body);
                            status = response.StatusCode;
                            // Disposal happens only on this success path.
                            response.Dispose();
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        HttpRequestExceptionAction(ex, accessUri);
                    }
                    catch (TaskCanceledException ex)
                    {
                        TaskCanceledExceptionAction(ex, accessUri);
                    }
                    catch (AggregateException aex)
                    {
                        // Same mapping as for GET: the first matching inner exception throws from
                        // its handler, otherwise ConnectionError is thrown.
                        foreach (var ex in aex.InnerExceptions)
                        {
                            if (ex is HttpRequestException)
                            {
                                HttpRequestExceptionAction((HttpRequestException)ex, accessUri);
                            }
                            else if (ex is TaskCanceledException)
                            {
                                TaskCanceledExceptionAction((TaskCanceledException)ex, accessUri);
                            }
                        }
                        Console.WriteLine("task error " + accessUri);
                        throw new ConnectionException(ConnectionException.ErrorType.ConnectionError, HttpStatusCode.BadRequest);
                    }

                }
            }
            // As with GET, any HTTP status, including error codes, is returned rather than thrown.
            return status;
        }

        /// <summary>
        /// URLに対してPOSTリクエストを発行する
        /// </summary>
        /// <param name="Scheme"></param>
        /// <param name="ipAddr"></param>
        /// <param name="port"></param>
        /// <param name="path"></param>
        /// <param name="reqBody"></param>
        /// <param name="contentType"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal async Task<HttpStatusCode> ExecPostCommand(string Scheme, String ipAddr, String port, String path, String reqBody, string contentType, string userId, string password)
        {
            string resBody;

            // Runs the blocking POST on a thread-pool thread; the response text from the out
            // parameter is discarded and only the status is returned.
            return await Task.Run(() =>
            {
                return ExecPostCommandSync(Scheme, ipAddr, port, path, reqBody, contentType, userId, password, out resBody);
            });
        }
        static internal HttpStatusCode ExecPostCommandSync(string Scheme, String ipAddr, String port, String path, String reqBody, string contentType, string userId, string password, out string resBody)
        {
            if (ipAddr.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredUnit, HttpStatusCode.BadRequest);
            }
            return ExecPostCommandSync(Scheme + "://" + ipAddr + ":" + port + path, reqBody, contentType, userId, password, out resBody);
        }

        /// <summary>
        /// URLに対してPOSTリクエストを発行する
        /// </summary>
        /// <param name="Scheme"></param>
        /// <param name="ipAddr"></param>
        /// <param name="port"></param>
        /// <param name="path"></param>
        /// <param name="body"></param>
        /// <param name="contentType"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        static internal async Task<HttpStatusCode> ExecPostCommandNoCash(string Scheme, String ipAddr, String port, String path, String body, string contentType, string userId, string password)
        {
            string resBody;

            // Same pattern as ExecPostCommand: blocking work on the thread pool, response body
            // dropped.
            return await Task.Run(() =>
            {
                return ExecPostCommandNoCashSync(Scheme, ipAddr, port, path, body, contentType, userId, password, out resBody);
            });
        }
        static internal HttpStatusCode ExecPostCommandNoCashSync(string Scheme, String ipAddr, String port, String path, String body, string contentType, string userId, string password, out string resBody)
        {
            // A null ipAddr throws NullReferenceException here rather than UnregisteredUnit.
            if (ipAddr.Equals(""))
            {
                throw new ConnectionException(ConnectionException.ErrorType.UnregisteredUnit, HttpStatusCode.BadRequest);
            }
            return ExecPostCommandSync(Scheme + "://" + ipAddr + ":" + port + path, body, contentType, userId, password, out resBody);
        }
    }
}

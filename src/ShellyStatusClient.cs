/*
 * Sends HTTP GET requests to a Shelly device URL over one reused Crestron HttpClient, answers a
 * digest challenge once, and reports the body or a failure message through a callback. All shared
 * state sits behind one lock. A sequence counter tags each request, so after Reset or a newer
 * GetAsync, callbacks from older requests return without reporting. GetAsync decides whether the
 * cached client must be replaced and whether a remembered rejection or rate-limit window answers
 * at once. Send dispatches the request, handles the reply, and calls itself once more when a 401
 * carries a usable challenge.
 */
using System;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;

namespace ExtensionDevice_Shelly_Pro1PM_IP
{
    internal sealed class ShellyStatusClient
    {
        /// <summary>
        /// Guards every mutable field below; Retire and the completed callback are always called
        /// outside it.
        /// </summary>
        private readonly object gate = new object();
        private readonly ShellyDigest digest = new ShellyDigest();
        /// <summary>
        /// Scheme, host and port of the previous call, compared with the password below to detect a
        /// change of target or credentials.
        /// </summary>
        private string lastAuthority;
        private string lastPassword;
        /// <summary>
        /// While a block is active, this message is returned without contacting the device;
        /// blockMilliseconds of zero means there is no rate-limit window.
        /// </summary>
        private string blockedMessage;
        private int blockedAt;
        private int blockMilliseconds;
        private bool rateLimited;
        private bool credentialsRejected;
        /// <summary>
        /// Counts consecutive 429 replies, capped at 4, giving windows of 2, 4 and 8 minutes, then
        /// 15 minutes because 16 minutes exceeds the 900000 ms cap.
        /// </summary>
        private int rateLimitAttempts;
        /// <summary>
        /// Raised by each GetAsync and Reset; every request carries its value as a token and goes
        /// quiet once the two differ.
        /// </summary>
        private long sequence;
        private HttpClient sharedClient;
        /// <summary>
        /// Set after transport or dispatch failures so the next GetAsync discards sharedClient
        /// instead of reusing it.
        /// </summary>
        private bool renewClient;
        /// <summary>
        /// Holds the client while its dispatch is outstanding; if it is still set when a new call
        /// arrives, that client is discarded.
        /// </summary>
        private HttpClient pending;
        /// <summary>
        /// Replaceable tick source used for all block-window arithmetic.
        /// </summary>
        internal Func<int> TickCount = () => Environment.TickCount;

        /// <summary>
        /// Aborts and then disposes the client, swallowing exceptions so that tearing down a broken
        /// client cannot escape.
        /// </summary>
        private static void Retire(HttpClient client)
        {
            if (client == null)
            {
                return;
            }

            try { client.Abort(); } catch { }
            try { client.Dispose(); } catch { }
        }

        /// <summary>
        /// Keeps the block state and last credentials, but raising sequence silences every
        /// in-flight callback, including one that never calls completed.
        /// </summary>
        internal void Reset()
        {
            HttpClient retiring;
            lock (gate)
            {
                sequence++;
                retiring = sharedClient;
                sharedClient = null;
                pending = null;
                renewClient = false;
                digest.Clear();
            }
            Retire(retiring);
        }

        internal void GetAsync(string url, string password, Action<string, string> completed)
        {
            string authority = new Uri(url).GetLeftPart(UriPartial.Authority);
            long token;
            HttpClient retiring = null;
            string blocked = null;

            lock (gate)
            {
                token = ++sequence;
                // A still-pending client is dropped because its callback will be ignored under the
                // new token.
                if (pending != null || renewClient || authority != lastAuthority)
                {
                    retiring = sharedClient;
                    sharedClient = null;
                    renewClient = false;
                }
                pending = null;
                // A new password on the same host keeps an active 429 window, since rateLimited is
                // still true, but clears the credential rejection.
                if (authority != lastAuthority || password != lastPassword)
                {
                    digest.Clear();
                    credentialsRejected = false;
                    if (authority != lastAuthority)
                    {
                        rateLimited = false;
                        rateLimitAttempts = 0;
                        blockMilliseconds = 0;
                    }
                    else if (!rateLimited)
                    {
                        blockMilliseconds = 0;
                    }
                    lastAuthority = authority;
                    lastPassword = password;
                }
                if (credentialsRejected)
                {
                    blocked = blockedMessage;
                }
                else if (blockMilliseconds > 0 && unchecked((uint)(TickCount() - blockedAt)) < unchecked((uint)blockMilliseconds))
                {
                    blocked = blockedMessage;
                }
                else
                {
                    // The window has expired, but rateLimitAttempts is kept, so the next 429 gets
                    // a longer window.
                    blockMilliseconds = 0;
                }
            }
            Retire(retiring);
            if (blocked != null)
            {
                completed(null, blocked);
                return;
            }

            // A null password becomes empty, which Send treats as no credentials.
            Send(token, url, password ?? string.Empty, 0, completed);
        }

        private void Send(long token, string url, string password, int attempt,
            Action<string, string> completed)
        {
            HttpClient client = null;
            try
            {
                Uri uri = new Uri(url);
                // Only plain http without embedded user info is sent; anything else lands in the
                // outer catch as a could-not-start failure.
                if (uri.Scheme != "http" || !string.IsNullOrEmpty(uri.UserInfo))
                {
                    throw new ArgumentException();
                }

                HttpClientRequest request = new HttpClientRequest();
                request.Url.Parse(url);
                request.RequestType = RequestType.Get;
                lock (gate)
                {
                    if (token != sequence)
                    {
                        return;
                    }
                    // The Authorization header is added only after digest has accepted a
                    // challenge, so the first request to a host goes unauthenticated and learns
                    // the challenge from its 401.
                    if (password.Length > 0 && digest.HasChallenge)
                    {
                        request.Header.SetHeaderValue("Authorization",
                            digest.Header("GET", uri.PathAndQuery, password));
                    }
                    if (sharedClient == null)
                    {
                        sharedClient = new HttpClient
                        {
                            TimeoutEnabled = true,
                            Timeout = 5,
                            AllowAutoRedirect = false
                        };
                    }
                    client = sharedClient;
                    pending = client;
                }

                HttpClient.DISPATCHASYNC_ERROR started = client.DispatchAsync(request,
                    (response, error) =>
                    {
                        string contents = null;
                        string failure = null;
                        bool retry = false;
                        try
                        {
                            lock (gate)
                            {
                                if (token != sequence)
                                {
                                    return;
                                }
                                pending = null;

                                // A retry happens only on the first attempt with a parsable
                                // challenge; any other 401 sets credentialsRejected, so later
                                // calls fail at once until the host or password changes.
                                if (response != null && response.Code == 401)
                                {
                                    if (password.Length == 0)
                                    {
                                        failure = "Shelly password required";
                                    }
                                    else if (attempt == 0 && digest.Accept(response.Header.GetHeaderValue("WWW-Authenticate")))
                                    {
                                        retry = true;
                                    }
                                    else
                                    {
                                        failure = "Shelly authentication failed";
                                    }
                                    if (!retry)
                                    {
                                        digest.Clear();
                                        credentialsRejected = true;
                                        blockedMessage = failure;
                                    }
                                }
                                else if (response != null && response.Code == 429)
                                {
                                    failure = "Shelly requests limited";
                                    blockedAt = TickCount();
                                    rateLimited = true;
                                    rateLimitAttempts = Math.Min(rateLimitAttempts + 1, 4);
                                    // For example, a third consecutive 429 gives 120000 * 4 =
                                    // 480000 ms, and a fifth stays at min(960000, 900000).
                                    blockMilliseconds = Math.Min(120000 * (1 << (rateLimitAttempts - 1)), 900000);
                                    int delay;
                                    if (int.TryParse(response.Header.GetHeaderValue("Retry-After"), out delay) && delay > 0)
                                    {
                                        // Retry-After, read as whole seconds, can lengthen the
                                        // window but never shorten it; the long multiplication is
                                        // clamped to int.MaxValue.
                                        blockMilliseconds = Math.Max(blockMilliseconds, (int)Math.Min((long)delay * 1000L, int.MaxValue));
                                    }
                                    blockedMessage = failure;
                                }
                                else if (error != HTTP_CALLBACK_ERROR.COMPLETED || response == null)
                                {
                                    // A transport error or missing response marks the client for
                                    // replacement before the next request.
                                    renewClient = true;
                                    failure = "Shelly request failed: " + error +
                                        (response == null ? " (no response)" : " (HTTP " + response.Code + ")");
                                }
                                else if (response.Code != 200)
                                {
                                    failure = "Shelly HTTP " + response.Code;
                                }
                                else
                                {
                                    // Success clears every block so that a later 429 starts again
                                    // at two minutes.
                                    contents = response.ContentString;
                                    rateLimited = false;
                                    rateLimitAttempts = 0;
                                    blockMilliseconds = 0;
                                    credentialsRejected = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (gate)
                            {
                                if (token != sequence)
                                {
                                    return;
                                }
                                // An exception while reading the reply also retires the client,
                                // unless the request has been superseded.
                                renewClient = true;
                            }
                            failure = "Shelly response error: " + ex.GetType().Name;
                        }
                        finally
                        {
                            if (response != null)
                            {
                                // The finally block runs on the superseded returns too, so every
                                // response is disposed.
                                try { response.Dispose(); } catch { }
                            }
                        }

                        if (retry)
                        {
                            // The retry reuses the same token, so a newer call still cancels it;
                            // attempt + 1 prevents a third request.
                            Send(token, url, password, attempt + 1, completed);
                        }
                        else
                        {
                            completed(contents, failure);
                        }
                    });

                // When dispatch does not report PENDING, the failure is reported here and the
                // client is flagged for replacement.
                if (started != HttpClient.DISPATCHASYNC_ERROR.PENDING)
                {
                    lock (gate)
                    {
                        if (token != sequence)
                        {
                            return;
                        }
                        pending = null;
                        renewClient = true;
                    }
                    completed(null, "Shelly request could not start: " + started);
                }
            }
            catch (Exception ex)
            {
                // Covers URI validation, request building and a dispatch that throws; a superseded
                // request reports nothing.
                lock (gate)
                {
                    if (token != sequence)
                    {
                        return;
                    }
                    pending = null;
                    renewClient = true;
                }
                completed(null, "Shelly request could not start: " + ex.GetType().Name);
            }
        }
    }
}

/*
 * Lets System.Net.Http callers, such as a SignalR client, send their requests through
 * UnityWebRequest. SendAsync copies the body and headers on the calling thread, then hands request
 * creation to the Unity main thread through the nested MainThread queue, since UnityWebRequest is
 * used only there. Completion, abort or cancellation settle a TaskCompletionSource, which the
 * caller awaits. MainThread is created before the first scene loads and runs queued actions in
 * Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using HttpStatusCode = System.Net.HttpStatusCode;

public sealed class UnityWebRequestHttpHandler : HttpMessageHandler {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        // The body is read before switching threads so the main-thread callback only works with a
        // byte array.
        byte[] body = request.Content != null ? await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
        List<KeyValuePair<string, string>> headers = new();
        foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
            headers.Add(new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value)));
        if (request.Content != null)
            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Content.Headers)
                if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) headers.Add(new KeyValuePair<string, string>(header.Key, string.Join(", ", header.Value)));

        // Asynchronous continuations keep the awaiting code from running inline inside Unity's
        // completion callback on the main thread.
        TaskCompletionSource<HttpResponseMessage> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        UnityWebRequest web = null;
        bool aborted = false;
        MainThread.Run(() => {
            // Cancellation that arrives before the queued action runs ends the task without
            // creating a request.
            if (cancellationToken.IsCancellationRequested) { completion.TrySetCanceled(cancellationToken); return; }
            try {
                // Timeout 0 means no UnityWebRequest timeout, so timing out is left to the
                // caller's cancellation token.
                web = new UnityWebRequest(request.RequestUri.AbsoluteUri, request.Method.Method) { downloadHandler = new DownloadHandlerBuffer(), timeout = 0 };
                if (body != null && body.Length > 0) web.uploadHandler = new UploadHandlerRaw(body);
                // Host is skipped because UnityWebRequest derives it from the URL.
                foreach (var header in headers) if (!string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) {
                        // SetRequestHeader throws for headers it refuses to set; such headers are
                        // skipped, and the rest of the request is still sent.
                        try { web.SetRequestHeader(header.Key, header.Value); } catch (Exception) { }
                    }
                web.SendWebRequest().completed += _ => {
                    try {
                        if (aborted || cancellationToken.IsCancellationRequested) { completion.TrySetCanceled(cancellationToken); return; }
                        // HTTP error statuses count as protocol errors here, so callers get an
                        // HttpRequestException carrying web.error rather than a response with that
                        // status code.
                        if (web.result == UnityWebRequest.Result.ConnectionError || web.result == UnityWebRequest.Result.ProtocolError) {
                            completion.TrySetException(new HttpRequestException(web.error)); return;
                        }
                        HttpResponseMessage response = new((HttpStatusCode)(int)web.responseCode) { RequestMessage = request, Content = new ByteArrayContent(web.downloadHandler.data ?? Array.Empty<byte>()) };
                        var responseHeaders = web.GetResponseHeaders();
                        if (responseHeaders != null)
                            foreach (var header in responseHeaders)
                                if (!response.Headers.TryAddWithoutValidation(header.Key, header.Value))
                                    response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        completion.TrySetResult(response);
                    }
                    catch (Exception exception) { completion.TrySetException(exception); }
                    finally { web.Dispose(); }
                };
            } catch (Exception exception) { web?.Dispose(); completion.TrySetException(exception); }
        });
        using CancellationTokenRegistration registration = cancellationToken.Register(() => MainThread.Run(() => {
            aborted = true;
            try { web?.Abort(); } catch (Exception) { }
            completion.TrySetCanceled(cancellationToken);
        }));
        return await completion.Task.ConfigureAwait(false);
    }
    /// <summary>
    /// Captures the main thread's managed id at startup so Run can tell whether it is already on
    /// that thread.
    /// </summary>
    private sealed class MainThread : MonoBehaviour {
        private static readonly ConcurrentQueue<Action> Queue = new();
        private static MainThread instance;
        private static int mainThreadId = -1;

        /// <summary>
        /// Runs once before the first scene loads, on the main thread, and the DontDestroyOnLoad
        /// host keeps Update running across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Create() {
            if (instance != null) return;
            mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            GameObject host = new("UnityWebRequestHttpHandler");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MainThread>();
        }
        /// <summary>
        /// Runs the action at once on the main thread; from other threads it waits in the queue
        /// until the next Update.
        /// </summary>
        public static void Run(Action action) {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == mainThreadId)
                action();
            else Queue.Enqueue(action);
        }
        /// <summary>
        /// Drains the whole queue in each frame, and an exception from one action is logged without
        /// stopping the rest.
        /// </summary>
        private void Update() { while (Queue.TryDequeue(out Action action)) { try { action(); } catch (Exception exception) { Debug.LogException(exception); } } }
    }
}

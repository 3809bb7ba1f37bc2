/*
 * Collects log entries that any thread queues into two static queues, and drains them on the main
 * thread each frame into a pooled scrolling text view. Plain messages are colored by severity with
 * rich-text tags. Exception messages are always shown in red, with the exception on the following
 * line. Enqueuing stops once Start detects batch mode, and the view's capacity is set once server
 * settings become available.
 */
using Welremex;
using Welremex.Collections.Threadsafe;
using Welremex.UI;
using UnityEngine;

/// <summary>
/// Redirects incoming unity logs to the server log UI.
/// </summary>
[RequireComponent(typeof(PooledScrollRectTextUGUI))]
public class ServerLog : MonoBehaviour
{
    /// <summary>
    /// Holds unity logs which are pushed into this from other threads.
    /// </summary>
    private static readonly ThreadedQueue<LogMessage> StringsToLog = new ThreadedQueue<LogMessage>(4);

    /// <summary>
    /// Exceptions get their own queue so each entry carries the exception alongside its text. This
    /// queue is drained after the plain one each frame, so order between the two kinds isn't kept.
    /// </summary>
    private static readonly ThreadedQueue<LogExceptionMessage> StringsToLogExceptions = new ThreadedQueue<LogExceptionMessage>(4);

    /// <summary>
    /// Whether we should write into the log.
    /// </summary>
    private static bool ShouldLog = true;

    /// <summary>
    /// Ensures the capacity is applied only once, on the first frame where server settings are
    /// non-null.
    /// </summary>
    private bool didCapacity;

    private PooledScrollRectTextUGUI textView;

    /// <summary>
    /// Called from any thread to queue a log message.
    /// </summary>
    public static void LogAsyncMessage(LogMessage message)
    {
        if (ShouldLog)
        {
            StringsToLog.Enqueue(message);
        }
    }

    public static void LogAsyncExceptionMessage(LogExceptionMessage message)
    {
        if (ShouldLog)
        {
            StringsToLogExceptions.Enqueue(message);
        }
    }

    private void Awake()
    {
        this.textView = GetComponent<PooledScrollRectTextUGUI>();
    }

    private void Start()
    {
        // Turns off enqueuing for all callers and hides this object when running headless.
        ShouldLog = !UnityEngine.Application.isBatchMode;

        if (!ShouldLog)
        {
            this.gameObject.SetActive(false);
        }
    }

    public void Update()
    {
        if (!this.didCapacity)
        {
            // Settings may not be loaded yet, so this check repeats each frame until they are.
            ServerManager.ServerSettingsData serverSettingsData = ServerManager.ServerSettings;
            if (serverSettingsData != null)
            {
                this.didCapacity = true;
                this.textView.Implementation.SetCapacity(serverSettingsData.LogHistoryUICapacity);
            }
        }

        while (StringsToLog.TryDequeue(out LogMessage result))
        {
            string toadd = null;
            // A type other than Error, Warning or Log, such as Assert or Exception, leaves toadd
            // null, and that null is still appended.
            switch (result.type)
            {
                case LogType.Error:
                    toadd = string.Format("<color=#ff0000ff>{0}</color>", result.payload);
                    break;
                case LogType.Warning:
                    toadd = string.Format("<color=#ff6347ff>{0}</color>", result.payload);
                    break;
                case LogType.Log:
                    toadd = result.payload;
                    break;
            }

            AddText(toadd);
        }

        while (StringsToLogExceptions.TryDequeue(out LogExceptionMessage exception))
        {
            AddText(string.Format("<color=#ff0000ff>{0}</color>\n{1}", exception.payload, exception.exception));
        }
    }

    private void AddText(string multiline)
    {
        this.textView.Implementation.AppendEntry(multiline);
    }
}

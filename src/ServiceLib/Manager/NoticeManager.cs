using ServiceLib.Common;
using ServiceLib.Events;

namespace ServiceLib.Manager;

/// <summary>Hands short notices to whichever window shows them, and keeps them in the log.</summary>
public sealed class NoticeManager
{
    private static readonly Lazy<NoticeManager> _instance = new(() => new NoticeManager());
    public static NoticeManager Instance => _instance.Value;

    public void Enqueue(string? content)
    {
        if (content.IsNullOrEmpty())
        {
            return;
        }
        Logging.SaveLog($"Notice: {content}");
        AppEvents.SendSnackMsgRequested.Publish(content);
    }
}

using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;

namespace PritaVio
{
    /// <summary>
    /// Remembers the permission requests sent from this session, so a second request for the same
    /// action only shows the request-sent notice again.
    /// </summary>
    public static class NotificationHelper
    {
        private static readonly ConcurrentDictionary<string, bool> _pendingApprovals = new ConcurrentDictionary<string, bool>();

        public static bool HasPendingApproval(EvroRiaAction action) => _pendingApprovals.ContainsKey(Crypto.GetIgnoredItemsKey(action));

        public static void ShowRequestSent(fmPushNotification form, EvroRiaAction action, Rectangle workingArea)
        {
            _pendingApprovals[Crypto.GetIgnoredItemsKey(action)] = true;
            form.ShowMessage($"Your request to access {Path.GetFileName(action.fullpath)} has been sent. You will be notified once it has been reviewed.", workingArea);
        }
    }
}

/*
 * Caches, on a client that is not the server, the server's answer about which device each screen
 * block is linked to, keyed by the screen's block position. TryGetRemoteResult marks a screen as
 * active, returns any cached answer and sends throttled requests: every second while there is no
 * answer or the link was not found, and every three seconds once it was found. Answers arrive
 * through Store, which keeps them only for screens that are still active, and ReleaseMonitor drops
 * all entries for one screen. EnsureSession wipes everything whenever the world or connection
 * object changes, and it tracks those objects through weak references so the cache does not keep
 * them alive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZombieCam
{
    /// <summary>
    /// Hält aufgelöste Kameralinks pro Monitorposition für die aktive Spieler-Session fest.
    /// Dedizierte Clients erfragen Serverzustände lazy; ein seltener Refresh verfolgt entfernte Zustandsänderungen nach.
    /// </summary>
    internal static class ZombieCamLinkCache
    {
        private const float UnresolvedRequestIntervalSeconds = 1.0f;
        private const float StableRequestIntervalSeconds = 3.0f;

        /// <summary>
        /// Last answer per screen. A missing key means no answer has arrived yet, and
        /// IsRemoteResultPending relies on that; a stored answer with Found false counts as
        /// resolved.
        /// </summary>
        private static readonly Dictionary<Vector3i, ZombieCamLinkResult> Results = new Dictionary<Vector3i, ZombieCamLinkResult>();
        /// <summary>
        /// Time of the last request sent per screen, in Time.unscaledTime seconds.
        /// </summary>
        private static readonly Dictionary<Vector3i, float> LastRequestTimes = new Dictionary<Vector3i, float>();
        /// <summary>
        /// Screens queried since their last release; Store drops answers for positions not in this
        /// set.
        /// </summary>
        private static readonly HashSet<Vector3i> ActiveMonitors = new HashSet<Vector3i>();

        /// <summary>
        /// When a weak target is collected it reads as null, which never equals a live world, so
        /// the next EnsureSession call resets the cache.
        /// </summary>
        private static System.WeakReference currentWorld;
        private static System.WeakReference currentConnection;

        public static void Clear()
        {
            Results.Clear();
            LastRequestTimes.Clear();
            ActiveMonitors.Clear();
            currentWorld = null;
            currentConnection = null;
        }

        public static bool TryGetRemoteResult(WorldBase world, Vector3i monitorPosition, out ZombieCamLinkResult result)
        {
            result = default(ZombieCamLinkResult);

            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The server, or a game without a connection manager, resolves links locally, so the
            // cache stays untouched and the method reports no remote result.
            if (world == null || connection == null || connection.IsServer)
            {
                return false;
            }

            EnsureSession(world, connection);
            ActiveMonitors.Add(monitorPosition);

            bool hasResult = Results.TryGetValue(monitorPosition, out result);
            // A found link refreshes slowly and anything else retries quickly. For example, with
            // the last request at 10.0 s, an unresolved screen asks again at 11.0 s and a found
            // one at 13.0 s.
            float requestInterval = hasResult && result.Found ? StableRequestIntervalSeconds : UnresolvedRequestIntervalSeconds;
            float currentTime = Time.unscaledTime;
            float lastRequestTime;
            // The first call for a position always sends, because it has no stored time yet.
            if (!LastRequestTimes.TryGetValue(monitorPosition, out lastRequestTime) || currentTime >= lastRequestTime + requestInterval)
            {
                // The time is stamped before the package is built, so calls within the interval
                // send nothing even while the answer is still outstanding.
                LastRequestTimes[monitorPosition] = currentTime;
                NetPackageZcLinkRequest request = NetPackageManager.GetPackage<NetPackageZcLinkRequest>()
                    .Setup(monitorPosition);
                connection.SendToServer(request, false);
            }

            // The last cached answer is returned even while a refresh is in flight; when this is
            // false, result stays at its default.
            return hasResult;
        }

        public static bool IsRemoteResultPending(WorldBase world, Vector3i monitorPosition)
        {
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (world == null || connection == null || connection.IsServer)
            {
                return false;
            }

            EnsureSession(world, connection);
            // Only the absence of any answer counts as pending, so "no device linked" is reported
            // as resolved.
            return !Results.ContainsKey(monitorPosition);
        }

        public static void Store(WorldBase world, ConnectionManager connection, Vector3i monitorPosition, ZombieCamLinkResult result)
        {
            // If the session changed, EnsureSession empties ActiveMonitors first, so an answer
            // from the old session is then dropped by the check below.
            EnsureSession(world, connection);
            // Ältere Antworten dürfen nach Schließen/Neuöffnen keinen falschen Link zurückbringen.
            if (!ActiveMonitors.Contains(monitorPosition))
            {
                return;
            }

            Results[monitorPosition] = result;
        }

        public static void ReleaseMonitor(WorldBase world, Vector3i monitorPosition)
        {
            // A release for a world other than the tracked one is ignored. That world's entries
            // were already wiped, or will be wiped, by EnsureSession.
            if (GetWeakTarget(currentWorld) != world)
            {
                return;
            }

            ActiveMonitors.Remove(monitorPosition);
            Results.Remove(monitorPosition);
            LastRequestTimes.Remove(monitorPosition);
        }

        private static void EnsureSession(WorldBase world, ConnectionManager connection)
        {
            // Uses reference equality on both objects; a change to either one starts a fresh
            // session.
            if (GetWeakTarget(currentWorld) == world && GetWeakTarget(currentConnection) == connection)
            {
                return;
            }

            Results.Clear();
            LastRequestTimes.Clear();
            ActiveMonitors.Clear();
            currentWorld = world != null ? new System.WeakReference(world) : null;
            currentConnection = connection != null ? new System.WeakReference(connection) : null;
        }

        private static object GetWeakTarget(System.WeakReference reference)
        {
            return reference == null ? null : reference.Target;
        }
    }
}

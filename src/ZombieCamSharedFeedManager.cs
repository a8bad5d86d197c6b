/*
 * Defines the data that lets several in-game screens share one feed camera: a key naming the
 * source device, a width and height pair naming an output size, entries per feed and per size, the
 * lease each screen holds, and a component that runs after the feed camera renders. Leases forward
 * validity checks, feed requests and release to ZombieCamSharedFeedManager, which works on the
 * entries. After each render of the feed camera, the post-renderer asks the manager to refresh
 * that entry's downscaled textures.
 *
 * ZombieCamSharedFeedManager keeps one entry per device and session: a feed camera under the
 * device's camera transform that renders into a texture of the current profile's size, only while
 * some screen requests the feed. A screen of another size gets a texture of that size, shared by
 * every screen of the size and refreshed from the feed after each render.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace ZombieCam
{
    /// <summary>
    /// Two screens resolve to the same shared feed only when session, block position and device
    /// type all match; Equals and GetHashCode use the same three fields so they agree as a
    /// dictionary key.
    /// </summary>
    internal struct ZombieCamSharedFeedKey : IEquatable<ZombieCamSharedFeedKey>
    {
        public int SessionId;
        public Vector3i DevicePosition;
        public ZombieCamConnectedDeviceType DeviceType;

        public bool Equals(ZombieCamSharedFeedKey other)
        {
            return SessionId == other.SessionId &&
                   DevicePosition.Equals(other.DevicePosition) &&
                   DeviceType == other.DeviceType;
        }

        public override bool Equals(object obj)
        {
            return obj is ZombieCamSharedFeedKey && Equals((ZombieCamSharedFeedKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines fields by multiply-and-xor with 397, and unchecked lets the products
                // wrap instead of throwing. Example: SessionId 1, position hash 5 and type 2 give
                // ((1 × 397) ^ 5) × 397 ^ 2 = 392 × 397 ^ 2 = 155626.
                int hash = SessionId;
                hash = (hash * 397) ^ DevicePosition.GetHashCode();
                hash = (hash * 397) ^ (int)DeviceType;
                return hash;
            }
        }
    }

    /// <summary>
    /// Compared by value, so equal width and height count as one size; the hash is (Width × 397) ^
    /// Height, for example 384×216 gives 152448 ^ 216 = 152408.
    /// </summary>
    internal struct ZombieCamSharedFeedResolution : IEquatable<ZombieCamSharedFeedResolution>
    {
        public int Width;
        public int Height;

        public bool Equals(ZombieCamSharedFeedResolution other)
        {
            return Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj)
        {
            return obj is ZombieCamSharedFeedResolution && Equals((ZombieCamSharedFeedResolution)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (Width * 397) ^ Height;
            }
        }
    }

    internal sealed class ZombieCamSharedDownscaleEntry
    {
        public ZombieCamSharedFeedResolution Resolution;
        public int ActiveRequestCount;
        public RenderTexture RenderTexture;
    }

    internal sealed class ZombieCamSharedFeedEntry
    {
        public ZombieCamSharedFeedKey Key;
        public Transform SourceTransform;
        public int ReferenceCount;
        public int ActiveRequestCount;
        public GameObject CameraObject;
        public Camera FeedCamera;
        public RenderTexture RenderTexture;
        /// <summary>
        /// Leases lists every screen attached to this feed, and DownscaledTextures holds one copy
        /// per distinct output size, keyed by value so screens asking for the same size share it.
        /// </summary>
        public readonly List<ZombieCamSharedFeedLease> Leases = new List<ZombieCamSharedFeedLease>();
        public readonly Dictionary<ZombieCamSharedFeedResolution, ZombieCamSharedDownscaleEntry> DownscaledTextures =
            new Dictionary<ZombieCamSharedFeedResolution, ZombieCamSharedDownscaleEntry>();
        public bool OcclusionCameraRegistered;
        public bool Disposed;
    }

    internal sealed class ZombieCamSharedFeedLease
    {
        internal ZombieCamSharedFeedEntry Entry;
        internal Action<RenderTexture> RenderTextureChanged;
        internal int DisplayWidth;
        internal int DisplayHeight;
        internal bool IsCrtOutput;
        internal ZombieCamSharedDownscaleEntry DownscaleEntry;
        internal bool FeedRequested;
        internal bool Released;

        /// <summary>
        /// Once Released is set, the lease reports no request even if FeedRequested was left true.
        /// </summary>
        public bool IsFeedRequested
        {
            get { return !Released && FeedRequested; }
        }

        /// <summary>
        /// Every lease operation forwards to ZombieCamSharedFeedManager; the lease itself keeps
        /// only its own flags and links.
        /// </summary>
        public bool IsValid(WorldBase world,
                            Vector3i devicePosition,
                            ZombieCamConnectedDeviceType deviceType,
                            Transform sourceTransform)
        {
            return ZombieCamSharedFeedManager.IsLeaseValid(this, world, devicePosition,
                                                           deviceType, sourceTransform);
        }

        public bool TrySetFeedRequested(bool requested, out RenderTexture renderTexture)
        {
            return ZombieCamSharedFeedManager.TrySetFeedRequested(this, requested,
                                                                   out renderTexture);
        }

        public void Release()
        {
            ZombieCamSharedFeedManager.Release(this);
        }
    }

    internal sealed class ZombieCamSharedFeedPostRenderer : MonoBehaviour
    {
        internal ZombieCamSharedFeedEntry Entry;

        /// <summary>
        /// Unity calls OnPostRender after the camera on this GameObject renders, so the downscaled
        /// copies are refreshed from the frame just drawn.
        /// </summary>
        private void OnPostRender()
        {
            ZombieCamSharedFeedManager.RefreshDownscaledTextures(Entry);
        }

        private void OnDestroy()
        {
            Entry = null;
        }
    }

    internal static class ZombieCamSharedFeedManager
    {
        private static readonly Dictionary<ZombieCamSharedFeedKey, ZombieCamSharedFeedEntry> Entries =
            new Dictionary<ZombieCamSharedFeedKey, ZombieCamSharedFeedEntry>();
        /// <summary>
        /// Held weakly, as in the link cache, so an unloaded world is not kept alive by the manager.
        /// </summary>
        private static WeakReference currentWorld;
        private static int currentSessionId;

        /// <summary>
        /// A new world starts a new session. The old session's entries are disposed, since no
        /// screen of that world can use them any more.
        /// </summary>
        public static void PrepareSession(WorldBase world)
        {
            if (world == null || IsCurrentWorld(world))
                return;

            foreach (ZombieCamSharedFeedEntry entry in Entries.Values)
                DisposeEntry(entry);
            Entries.Clear();
            currentSessionId++;
            currentWorld = new WeakReference(world);
        }

        public static ZombieCamSharedFeedLease Acquire(WorldBase world,
                                                       Vector3i devicePosition,
                                                       ZombieCamConnectedDeviceType deviceType,
                                                       Transform sourceTransform,
                                                       int displayWidth,
                                                       int displayHeight,
                                                       bool isCrtOutput,
                                                       Action<RenderTexture> renderTextureChanged)
        {
            if (world == null || sourceTransform == null || deviceType == ZombieCamConnectedDeviceType.None)
                return null;

            PrepareSession(world);
            ZombieCamSharedFeedKey key = new ZombieCamSharedFeedKey
            {
                SessionId = currentSessionId,
                DevicePosition = devicePosition,
                DeviceType = deviceType
            };

            ZombieCamSharedFeedEntry entry;
            if (!Entries.TryGetValue(key, out entry))
            {
                ZombieCamResolutionDefinition definition = ZombieCamResolutionSettings.CurrentDefinition;
                entry = new ZombieCamSharedFeedEntry { Key = key };
                entry.RenderTexture = CreateTexture("ZombieCam_Feed_", key, definition.Width, definition.Height, 24);
                Entries[key] = entry;
            }

            // A replaced device model brings a new camera transform. The camera moves there, and
            // leases that still name the old transform fail IsLeaseValid and acquire again.
            if (entry.SourceTransform != sourceTransform || entry.CameraObject == null)
                AttachCamera(entry, sourceTransform);

            ZombieCamSharedFeedLease lease = new ZombieCamSharedFeedLease
            {
                Entry = entry,
                RenderTextureChanged = renderTextureChanged,
                DisplayWidth = displayWidth,
                DisplayHeight = displayHeight,
                IsCrtOutput = isCrtOutput
            };
            entry.Leases.Add(lease);
            entry.ReferenceCount++;
            AssignOutputTexture(lease);
            return lease;
        }

        public static bool IsLeaseValid(ZombieCamSharedFeedLease lease,
                                        WorldBase world,
                                        Vector3i devicePosition,
                                        ZombieCamConnectedDeviceType deviceType,
                                        Transform sourceTransform)
        {
            if (lease == null || lease.Released || lease.Entry == null || lease.Entry.Disposed)
                return false;

            ZombieCamSharedFeedKey key = lease.Entry.Key;
            return IsCurrentWorld(world) &&
                   key.SessionId == currentSessionId &&
                   key.DevicePosition.Equals(devicePosition) &&
                   key.DeviceType == deviceType &&
                   sourceTransform != null &&
                   lease.Entry.SourceTransform == sourceTransform;
        }

        /// <summary>
        /// Counts each lease once however often it repeats its request, and switches the camera on
        /// while at least one lease requests the feed. The texture handed back is the one this
        /// lease shows: its own size's texture, or else the feed texture.
        /// </summary>
        public static bool TrySetFeedRequested(ZombieCamSharedFeedLease lease, bool requested, out RenderTexture renderTexture)
        {
            renderTexture = null;
            if (lease == null || lease.Released || lease.Entry == null || lease.Entry.Disposed)
                return false;

            if (lease.FeedRequested != requested)
            {
                int change = requested ? 1 : -1;
                lease.FeedRequested = requested;
                lease.Entry.ActiveRequestCount += change;
                if (lease.DownscaleEntry != null)
                    lease.DownscaleEntry.ActiveRequestCount += change;
                UpdateCameraEnabled(lease.Entry);
            }

            renderTexture = GetOutputTexture(lease);
            return renderTexture != null;
        }

        /// <summary>
        /// Drops a lease once. The last lease of a size frees that size's texture, and the last
        /// lease of an entry destroys its camera and texture.
        /// </summary>
        public static void Release(ZombieCamSharedFeedLease lease)
        {
            if (lease == null || lease.Released)
                return;

            RenderTexture ignored;
            TrySetFeedRequested(lease, false, out ignored);
            lease.Released = true;
            ZombieCamSharedFeedEntry entry = lease.Entry;
            if (entry == null || entry.Disposed)
                return;

            entry.Leases.Remove(lease);
            SetDownscaleEntry(lease, null);
            entry.ReferenceCount--;
            if (entry.ReferenceCount <= 0)
            {
                DisposeEntry(entry);
                Entries.Remove(entry.Key);
            }
        }

        public static void RefreshDownscaledTextures(ZombieCamSharedFeedEntry entry)
        {
            if (entry == null || entry.Disposed || entry.RenderTexture == null)
                return;

            foreach (ZombieCamSharedDownscaleEntry downscale in entry.DownscaledTextures.Values)
            {
                if (downscale.ActiveRequestCount > 0 && downscale.RenderTexture != null)
                    Graphics.Blit(entry.RenderTexture, downscale.RenderTexture);
            }
        }

        /// <summary>
        /// Rebuilds every live feed texture at the new profile size. A screen's own size may now
        /// match the feed or stop matching it, so each lease's texture is chosen again and handed
        /// to its screen.
        /// </summary>
        public static void RecreateActiveRenderTextures(int width, int height)
        {
            foreach (ZombieCamSharedFeedEntry entry in Entries.Values)
            {
                RenderTexture previous = entry.RenderTexture;
                entry.RenderTexture = CreateTexture("ZombieCam_Feed_", entry.Key, width, height, 24);
                if (entry.FeedCamera != null)
                    entry.FeedCamera.targetTexture = entry.RenderTexture;
                foreach (ZombieCamSharedFeedLease lease in entry.Leases.ToArray())
                {
                    AssignOutputTexture(lease);
                    NotifyLease(lease);
                }
                if (previous != null)
                    UnityEngine.Object.Destroy(previous);
            }
        }

        public static void UpdateActiveCrtOutputResolution(int width, int height)
        {
            foreach (ZombieCamSharedFeedEntry entry in Entries.Values)
            {
                foreach (ZombieCamSharedFeedLease lease in entry.Leases.ToArray())
                {
                    if (!lease.IsCrtOutput)
                        continue;
                    lease.DisplayWidth = width;
                    lease.DisplayHeight = height;
                    AssignOutputTexture(lease);
                    NotifyLease(lease);
                }
            }
        }

        private static bool IsCurrentWorld(WorldBase world)
        {
            return world != null && currentWorld != null && currentWorld.Target == world;
        }

        private static void AttachCamera(ZombieCamSharedFeedEntry entry, Transform sourceTransform)
        {
            if (entry.CameraObject != null)
                UnityEngine.Object.Destroy(entry.CameraObject);

            entry.SourceTransform = sourceTransform;
            entry.CameraObject = new GameObject("ZombieCam_FeedCamera_" + FormatPosition(entry.Key));
            entry.CameraObject.transform.SetParent(sourceTransform, false);
            entry.FeedCamera = entry.CameraObject.AddComponent<Camera>();
            entry.FeedCamera.targetTexture = entry.RenderTexture;
            entry.CameraObject.AddComponent<ZombieCamSharedFeedPostRenderer>().Entry = entry;
            UpdateCameraEnabled(entry);
        }

        private static void UpdateCameraEnabled(ZombieCamSharedFeedEntry entry)
        {
            if (entry.FeedCamera != null)
                entry.FeedCamera.enabled = entry.ActiveRequestCount > 0;
        }

        /// <summary>
        /// A screen whose positive size differs from the feed's gets the texture of its size;
        /// any other screen shows the feed texture itself.
        /// </summary>
        private static void AssignOutputTexture(ZombieCamSharedFeedLease lease)
        {
            ZombieCamSharedFeedEntry entry = lease.Entry;
            ZombieCamSharedDownscaleEntry downscale = null;
            if (lease.DisplayWidth > 0 && lease.DisplayHeight > 0 &&
                (lease.DisplayWidth != entry.RenderTexture.width || lease.DisplayHeight != entry.RenderTexture.height))
            {
                ZombieCamSharedFeedResolution resolution = new ZombieCamSharedFeedResolution
                {
                    Width = lease.DisplayWidth,
                    Height = lease.DisplayHeight
                };
                if (!entry.DownscaledTextures.TryGetValue(resolution, out downscale))
                {
                    downscale = new ZombieCamSharedDownscaleEntry
                    {
                        Resolution = resolution,
                        RenderTexture = CreateTexture("ZombieCam_Downscale_", entry.Key, resolution.Width, resolution.Height, 0)
                    };
                    entry.DownscaledTextures[resolution] = downscale;
                }
            }

            SetDownscaleEntry(lease, downscale);
        }

        private static void SetDownscaleEntry(ZombieCamSharedFeedLease lease, ZombieCamSharedDownscaleEntry downscale)
        {
            ZombieCamSharedDownscaleEntry previous = lease.DownscaleEntry;
            if (previous == downscale)
                return;

            lease.DownscaleEntry = downscale;
            if (lease.FeedRequested)
            {
                if (previous != null)
                    previous.ActiveRequestCount--;
                if (downscale != null)
                    downscale.ActiveRequestCount++;
            }

            if (previous != null && !lease.Entry.Leases.Any(other => other.DownscaleEntry == previous))
            {
                lease.Entry.DownscaledTextures.Remove(previous.Resolution);
                UnityEngine.Object.Destroy(previous.RenderTexture);
            }
        }

        private static RenderTexture GetOutputTexture(ZombieCamSharedFeedLease lease)
        {
            return lease.DownscaleEntry != null ? lease.DownscaleEntry.RenderTexture : lease.Entry.RenderTexture;
        }

        /// <summary>
        /// A screen that does not request the feed keeps an empty material, so it is handed null.
        /// </summary>
        private static void NotifyLease(ZombieCamSharedFeedLease lease)
        {
            if (lease.RenderTextureChanged != null)
                lease.RenderTextureChanged(lease.FeedRequested ? GetOutputTexture(lease) : null);
        }

        private static void DisposeEntry(ZombieCamSharedFeedEntry entry)
        {
            entry.Disposed = true;
            foreach (ZombieCamSharedDownscaleEntry downscale in entry.DownscaledTextures.Values)
                UnityEngine.Object.Destroy(downscale.RenderTexture);
            entry.DownscaledTextures.Clear();
            UnityEngine.Object.Destroy(entry.CameraObject);
            UnityEngine.Object.Destroy(entry.RenderTexture);
            entry.CameraObject = null;
            entry.FeedCamera = null;
            entry.RenderTexture = null;
        }

        private static RenderTexture CreateTexture(string prefix, ZombieCamSharedFeedKey key, int width, int height, int depth)
        {
            RenderTexture texture = new RenderTexture(width, height, depth);
            texture.name = prefix + FormatPosition(key) + "_" + width + "x" + height;
            return texture;
        }

        private static string FormatPosition(ZombieCamSharedFeedKey key)
        {
            return key.DevicePosition.x + "_" + key.DevicePosition.y + "_" + key.DevicePosition.z;
        }
    }
}

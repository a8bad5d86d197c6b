/*
 * Defines the data that lets several in-game screens share one feed camera: a key naming the
 * source device, a width and height pair naming an output size, entries per feed and per size, the
 * lease each screen holds, and a component that runs after the feed camera renders. Leases forward
 * validity checks, feed requests and release to ZombieCamSharedFeedManager, which works on the
 * entries. After each render of the feed camera, the post-renderer asks the manager to refresh
 * that entry's downscaled textures.
 */
using System;
using System.Collections.Generic;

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
}

/*
 * Lists client connection states, keeping a first connect separate from reconnecting.
 */
using UnityEngine;

namespace HotUpdate.Net
{
    public enum WsState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting
    }
}
